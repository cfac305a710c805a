/*
 * Turns an arm definition into a buildable piece. Def wraps it in a KwDef whose setup callback,
 * Fit, adds the yaw, pitch, muzzle and attach joints, meshes each joint's parts grouped by look,
 * and adds motion, the Finish hook, the KwArm script and the cannon body. It then writes the
 * health and description. KwArmControls patches Player.SetControls while the local player tows an
 * arm: it blocks running and jumping and caps the movement speed.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

public static class KwArmBuild
{
    public static KwDef Def(KwArmDef arm)
    {
        return new KwDef(arm.Prefab, arm.Label, "arm")
        {
            Shape = b => KwShipCarriage.Model(b, arm.Ship),
            Wood = true,
            Setup = prefab => Fit(prefab, arm),
            Description = arm.Description,
        };
    }

    private static void Fit(GameObject prefab, KwArmDef arm)
    {
        var root = prefab.transform;
        var model = root.Find("model");
        KwArmMeshes.Wear(model, arm.Ship.Metal);

        var yaw = Joint(root, "yaw", arm.YawPivot);
        var pitch = Joint(yaw, "pitch", arm.PitchPivot);
        Joint(pitch, "muzzle", arm.Muzzle);
        // Attach is parented under yaw, but Stand is given from the root, so YawPivot is
        // subtracted to keep it in place.
        Joint(yaw, "attach", arm.Stand - arm.YawPivot);

        Draw(root, arm, KwJoint.Foot);
        Draw(yaw, arm, KwJoint.Yaw);
        Draw(pitch, arm, KwJoint.Pitch);
        KwArmMotionBuild.Add(root, arm);
        arm.Finish?.Invoke(prefab);
        // The script is added after Finish runs, and Id is set here so FindFrame can resolve the
        // definition later.
        var script = prefab.AddComponent<KwArm>();
        script.Id = arm.Id;
        KwCannonBody.Fit(prefab, arm, arm.Ship);
        Describe(prefab, arm);
    }

    private static Transform Joint(Transform parent, string name, Vector3 kit)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        var t = go.transform;
        t.SetParent(parent, false);
        t.localPosition = KwMesh.ToUnity(kit);
        return t;
    }

    private static void Draw(Transform joint, KwArmDef arm, KwJoint which)
    {
        foreach (var group in arm.Parts.Where(p => p.Joint == which).GroupBy(p => p.Look))
        {
            // Each mesh child gets a lowercased joint-and-look name of the form "yaw_<look>".
            var name = which.ToString().ToLowerInvariant() + "_" + group.Key.ToString().ToLowerInvariant();
            KwArmMeshes.Child(joint, name, b => Shapes(b, group), group.Key);
        }
    }

    private static void Shapes(MeshBuilder b, IGrouping<KwLook, KwArmPart> group)
    {
        foreach (var p in group) p.Shape(b);
    }

    private static void Describe(GameObject prefab, KwArmDef arm)
    {
        var nt = prefab.GetComponent<WearNTear>();
        if (nt != null) nt.m_health = arm.Health;
        // Two ammo labels A and B give " Fires A or B."; an empty ammo list adds nothing.
        var fires = arm.Primary.Ammo.Count == 0 ? "" : " Fires " + string.Join(" or ", arm.Primary.Ammo.Select(KwArmory.Label)) + ".";
        var p = prefab.GetComponent<Piece>();
        p.m_description = (arm.Description + " Built on a launched ship's deck on its four trucks; E mans it, Shift+E hauls it about the deck." + fires).Trim();
    }
}

[HarmonyPatch(typeof(Player), "SetControls")]
public static class KwArmControls
{
    [HarmonyPrefix]
    private static void Prefix(ref bool run, ref bool jump)
    {
        if (KwArmTow.Mine != null)
        {
            run = false;
            jump = false;
        }
    }

    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        if (KwArmTow.Mine == null)
            return;
        Hauling(__instance, KwArmTow.Mine.Spec.Pace);
        PatchGuard.Guard.Run("Broadside cannon tow", (Player p) => KwArmTow.Mine?.Hitch.Steer(p), __instance);
    }

    private static void Hauling(Player player, float pace)
    {
        player.SetWalk(true);
        // Walk speed is floored at 0.1. For example, a pace of 1 with a walk speed of 2 gives a
        // stride of 0.5, so the input vector is clamped to length 0.5; a pace of 0 or less gives
        // 1, which leaves movement unchanged.
        var stride = pace > 0 ? pace / Mathf.Max(0.1f, player.m_walkSpeed) : 1f;
        if (stride < 1 && player.m_moveDir.sqrMagnitude > stride * stride)
            player.m_moveDir = Vector3.ClampMagnitude(player.m_moveDir, stride);
    }
}
