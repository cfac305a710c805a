namespace Broadside
{
    using UnityEngine;

    /// <summary>
    /// A sail's clew: tied to the ship through the mast's rig plan where it can be, its
    /// tie then drawn; else the authored end.
    /// </summary>
    public static class KwSailAnchor
    {
        public static Vector3 On(Transform piece, Vector3 from, Vector3 aim)
        {
            // The id is built from positions rounded to centimetres, so the same clew always gives
            // the same id; x = 1.234 becomes 123.
            string id = "tie_" + Key(from) + "_" + Key(aim);
            KwRigTie tie = KwRigState.Of(piece, null).Side(id, from, aim, KwTieKind.Cleat);
            if (tie == null)
            {
                // Without a tie nothing is drawn and the authored end is returned.
                return aim;
            }

            KwTieLook.Draw(piece, new[] { tie }, id);
            return tie.End;
        }

        private static string Key(Vector3 p)
        {
            return string.Format(
                "{0}_{1}_{2}",
                Mathf.RoundToInt(p.x * 100f),
                Mathf.RoundToInt(p.y * 100f),
                Mathf.RoundToInt(p.z * 100f));
        }
    }
}
