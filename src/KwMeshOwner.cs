using UnityEngine;

namespace Broadside
{
    // The mesh a generated piece holds is destroyed with the piece, or it stays loaded.
    public sealed class KwMeshOwner : MonoBehaviour
    {
        /// <summary>
        /// Generated meshes are not freed with their object, so this frees the one this piece
        /// holds.
        /// </summary>
        private void OnDestroy()
        {
            var filter = GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
                Destroy(filter.sharedMesh);
        }
    }
}
