using UnityEngine;

namespace Broadside;

// Each crate wears the pattern picked by the seed kept in its ZDO; crates with
// the same seed share one texture.
public sealed class KwCrateCoat : MonoBehaviour
{
    public const string SeedName = "bs_crate_seed";
    private const int PerFrame = 1;
    private const float Wait = 1f; // the ZDO caught up late, so look again this often

    /// <summary>
    /// Seeds saved in ZDOs are found by this hash, so renaming SeedName loses them.
    /// </summary>
    public static readonly int SeedKey = SeedName.GetStableHashCode();
    public string Bundle = "";
    private static int frame = -1;
    private static int madeThisFrame;
    private ZNetView view;
    private int seed;
    private float nextLook;
    private Material[] own;

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        // Rolling in Awake lets the owner store a seed before the first Update.
        Roll();
    }

    private void Start()
    {
        if (view == null || view.GetZDO() == null || !KwIcons.CanRender)
        {
            enabled = false; // headless, or no ZDO
        }
    }

    private void Update()
    {
        if (Time.time < nextLook || !Turn())
        {
            return;
        }
        int rolled = Roll();
        if (rolled == 0)
        {
            nextLook = Time.time + Wait;
            return; // try again once the crate's ZDO arrives
        }
        // Disabled before dressing, so a crate is dressed at most once.
        enabled = false;
        PatchGuard.Guard.Run("Broadside crate marks",
            (KwCrateCoat c, int s) => c.Dress(s), this, rolled);
    }

    private int Roll()
    {
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null)
        {
            return 0;
        }
        int rolled = zdo.GetInt(SeedKey, 0);
        if (rolled == 0 && view.IsOwner())
        {
            // Only the owner writes. Seeds run from 1 to 2^25 - 1, with 0 meaning unset, and fit
            // KwCrateMarks.SeedMask.
            zdo.Set(SeedKey, rolled = UnityEngine.Random.Range(1, 1 << 25), false);
        }
        return rolled;
    }

    private static bool Turn()
    {
        if (frame != Time.frameCount)
        {
            frame = Time.frameCount;
            madeThisFrame = 0;
        }
        // At most PerFrame crates across all instances get a turn per frame. The turn is used up
        // even when no seed is found yet.
        return madeThisFrame++ < PerFrame;
    }

    private void Dress(int rolled)
    {
        Transform wood = transform.Find(KwCrateModel.LookName);
        Renderer[] boards = (wood != null ? wood : transform).GetComponentsInChildren<Renderer>(true);
        Texture2D coat = boards.Length == 0 ? null : KwCratePattern.Take(Bundle,
            rolled, boards[0].sharedMaterial?.mainTexture);
        if (coat == null)
        {
            return; // the crate stays plain
        }
        // The seed is kept only once a texture was taken, so OnDestroy releases only what this
        // crate holds.
        seed = rolled;
        own = new Material[boards.Length];
        for (int i = 0; i < boards.Length; i++)
        {
            own[i] = new Material(boards[i].sharedMaterial)
            {
                name = boards[i].sharedMaterial.name + " (crate " + rolled + ")",
                mainTexture = coat,
            };
            boards[i].sharedMaterial = own[i];
        }
    }

    // The instance's own material goes with it; the shared paint goes when the
    // last instance is gone.
    private void OnDestroy()
    {
        if (seed != 0)
        {
            KwCratePattern.Release(Bundle, seed);
        }
        foreach (Material m in own ?? new Material[0])
        {
            if (m != null)
            {
                Destroy(m);
            }
        }
    }
}
