using UnityEngine;

namespace Broadside
{
    // Which post a cap would stand on, how it is turned, and whether it is
    // capped already.
    public sealed class KwCapSite
    {
        public KwCapSite(Vector3 top, Quaternion turn, KwKeelBody body, KwBiomeTier tier, bool capped)
        {
            Top = top;
            Turn = turn;
            Body = body;
            Tier = tier;
            Capped = capped;
        }

        public Vector3 Top { get; }

        // The rotation the cap is placed with.
        public Quaternion Turn { get; }

        // The keel the post belongs to, which gives the size of its top.
        public KwKeelBody Body { get; }
        public KwBiomeTier Tier { get; }
        public bool Capped { get; }

        // The post's top, across and fore and aft.
        public float Width { get { return Body.PostHalf * 2; } }
        public float Depth { get { return Body.PostDepth; } }
    }
}
