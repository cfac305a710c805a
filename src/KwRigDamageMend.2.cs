/*
 * When the local player is in build mode, a Harmony postfix on Player.UpdateWearNTearHover casts a
 * ray from the camera against the player's remove mask plus the rig damage box layer. If that ray
 * hits a rig hit part or hit frame within Reach of the player's eye, the owning piece becomes the
 * hovered piece and is highlighted. KwRigMendAsk turns an aimed collider or a deck point into one
 * of two requests. A fallen piece is raised once the player holds its materials; otherwise a notch
 * is mended if a matching mark exists. Each request is sent as an RPC on the damage object's
 * ZNetView, and Raised charges the piece's cost and reports it.
 */
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    [HarmonyPatch]
    public static class KwRigDamageMend
    {
        /// <summary>
        /// Reach is measured from the player's eye, while the ray itself starts at the camera and
        /// runs up to 50 units, so a hit can be found and then rejected as too far.
        /// </summary>
        public const float Reach = 12f;

        public const float Step = 1.5f;

        /// <summary>
        /// Zero means the mask has not been built yet; Mask fills it on first use.
        /// </summary>
        private static int mask;

        /// <summary>
        /// The mask is built from the first player passed in and reused after that; later calls
        /// ignore `me`. The shift adds the rig damage box layer to the player's removal layers.
        /// </summary>
        private static int Mask(Player me)
        {
            if (mask == 0)
            {
                return mask = me.m_removeRayMask | 1 << KwRigDamageBoxes.Layer;
            }
            return mask;
        }

        [HarmonyPatch(typeof(Player), "UpdateWearNTearHover"), HarmonyPostfix]
        private static void Hovered(Player __instance)
        {
            // Only the local player's own hover is touched, and only while placing.
            if (__instance != Player.m_localPlayer ||
                !__instance.InPlaceMode() || GameCamera.instance == null)
            {
                return;
            }
            Vector3 at;
            bool rig;
            Collider aimed = Aimed(__instance, out at, out rig);
            // Aimed returns null with rig false on a miss, so the lookup only runs when the hit
            // really was rig.
            KwRigDamage damage = rig ? aimed.GetComponentInParent<KwRigDamage>() : null;
            Piece piece = damage != null ? damage.GetComponent<Piece>() : null;
            // If the game's own hover already found a piece, it is left in place; this only fills
            // an empty hover.
            if (piece == null || __instance.m_hoveringPiece != null)
            {
                return;
            }
            __instance.m_hoveringPiece = piece;
            piece.GetComponent<WearNTear>()?.Highlight();
        }

        /// <summary>
        /// On a miss, or on a hit farther than Reach from the eye, this returns null with point
        /// zero and rig false. Trigger colliders are ignored.
        /// </summary>
        internal static Collider Aimed(Player me, out Vector3 point, out bool rig)
        {
            point = Vector3.zero;
            rig = false;
            Transform eye = GameCamera.instance.transform;
            RaycastHit hit;
            if (!Physics.Raycast(eye.position, eye.forward, out hit, 50f,
                Mask(me), QueryTriggerInteraction.Ignore) ||
                Vector3.Distance(me.m_eye.position, hit.point) > Reach)
            {
                return null;
            }
            point = hit.point;
            // A collider counts as rig if it sits under a KwShipHitPart or if KwRigHitFrame.Of
            // finds a frame for it.
            rig = hit.collider.GetComponentInParent<KwShipHitPart>() != null ||
                KwRigHitFrame.Of(hit.collider) != null;
            return hit.collider;
        }

        /// <summary>
        /// `piece` is a blueprint index looked up in Parts. Nothing happens if there is no local
        /// player or the index names no rig piece. Otherwise the cost is taken and the message
        /// lists it.
        /// </summary>
        public static void Raised(KwRigDamage damage, int piece)
        {
            Player me = Player.m_localPlayer;
            KwRigPiece parts = damage.Parts.Get(piece);
            if (me == null || parts == null)
            {
                return;
            }
            KwBpCost.Take(me, parts.Cost);
            me.Message(MessageHud.MessageType.Center, parts.Called + " is put back (" +
                KwBpCost.Words(parts.Cost) + ")");
        }
    }

    internal static class KwRigMendAsk
    {
        /// <summary>
        /// A tagged collider names its piece directly. An untagged one is matched to a rudder
        /// through its hit frame; a -1 from that finds no piece, so this returns false. A fallen
        /// piece is raised whatever part was aimed at.
        /// </summary>
        public static bool Part(KwRigDamage damage, Collider aimed, Player me)
        {
            KwShipHitPart tag = aimed.GetComponentInParent<KwShipHitPart>();
            KwRigPiece piece = damage.Parts.Get(
                tag != null ? tag.Piece : Rudder(damage, aimed));
            if (piece == null)
            {
                return false;
            }
            if (damage.Condition.Fallen(piece.Index))
            {
                return Raise(damage, piece, me);
            }
            var (type, part) = What(piece, tag);
            return Mend(damage, piece.Index, part, type);
        }

        /// <summary>
        /// Maps the piece and tag to a type letter and part number. A cap gives ('c', -1) and a
        /// rudder gives ('r', -1). A sail tag with Part 2 gives ('h', 2), a yard tag with Part 1
        /// gives ('n', 1), and an untagged mast hit gives ('n', -1).
        /// </summary>
        private static (char, int) What(KwRigPiece piece, KwShipHitPart tag)
        {
            if (piece.Kind == KwRigPiece.CapKind)
            {
                return ('c', -1);
            }
            if (piece.Kind == KwRigPiece.RudderKind)
            {
                return ('r', -1);
            }
            if (tag != null && tag.Kind == "sail")
            {
                return ('h', tag.Part);
            }
            return ('n', tag != null && tag.Kind == "yard" ? tag.Part : -1);
        }

        /// <summary>
        /// Compares the hit frame's parent local position with each rudder's blueprint position,
        /// accepting a match within 0.1 units (squared 0.01). If there is no frame, every pass
        /// continues and -1 is returned.
        /// </summary>
        private static int Rudder(KwRigDamage damage, Collider aimed)
        {
            Transform hit = KwRigHitFrame.Of(aimed);
            foreach (KwRigPiece piece in damage.Parts.Pieces)
            {
                if (hit == null || piece.Kind != KwRigPiece.RudderKind)
                {
                    continue;
                }
                if ((piece.Piece.Position - hit.parent.localPosition).sqrMagnitude < 0.01f)
                {
                    return piece.Index;
                }
            }
            return -1;
        }

        /// <summary>
        /// The point is taken into the damage frame's local space and compared on x and z only with
        /// each fallen piece's main spar start. The first fallen piece within 1.5 units, in Pieces
        /// order, is raised.
        /// </summary>
        public static bool Deck(KwRigDamage damage, Vector3 point, Player me)
        {
            Vector3 stood = damage.Frame.InverseTransformPoint(point);
            foreach (KwRigPiece piece in damage.Parts.Pieces)
            {
                Vector3 at = piece.ToShip(piece.Main.A);
                if (!damage.Condition.Fallen(piece.Index))
                {
                    continue;
                }
                if (new Vector2(stood.x - at.x, stood.z - at.z).magnitude < 1.5f)
                {
                    return Raise(damage, piece, me);
                }
            }
            return false;
        }

        /// <summary>
        /// The request is only sent when some mark satisfies KwRigDamage.Mends. The payload is
        /// written as piece, part, then the type as an int, and the receiving handler must read it
        /// in that order.
        /// </summary>
        public static bool Mend(KwRigDamage damage, int piece, int part, char type)
        {
            if (!damage.Marks.Exists(delegate (KwRigMark m)
            {
                return KwRigDamage.Mends(m, piece, type, part);
            }))
            {
                return false;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(piece);
            pkg.Write(part);
            pkg.Write((int)type);
            damage.GetComponent<ZNetView>()?.InvokeRPC("KW_RigMend", pkg);
            return true;
        }

        /// <summary>
        /// Missing returns null when the player has everything. Otherwise it names what is lacking,
        /// and that name is shown. The cost is not taken here; Raised takes it.
        /// </summary>
        public static bool Raise(KwRigDamage damage, KwRigPiece piece, Player me)
        {
            string lacks = KwBpCost.Missing(me, piece.Cost);
            if (lacks != null)
            {
                me.Message(MessageHud.MessageType.Center,
                    piece.Called + " needs " + lacks + " to put back");
                return false;
            }
            damage.GetComponent<ZNetView>()?.InvokeRPC("KW_RigRaise", piece.Index);
            return true;
        }
    }
}
