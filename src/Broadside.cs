/*
 * Plugin entry point: on load it binds the logger, applies every class in this assembly that
 * carries a HarmonyPatch attribute, lets each feature class install its own patches, and then logs
 * the version together with the number of failed attribute patches before installing the guard.
 */
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace Broadside;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Broadside : BaseUnityPlugin
{
    public const string PluginGuid = "evdenia.broadside";
    public const string PluginName = "Broadside";
    public const string PluginVersion = "0.3.0";

    private void Awake()
    {
        Log.Bind(Logger);
        var harmony = new Harmony(PluginGuid);
        var errors = PatchEverything(harmony);
        KwPrefabs.Install(harmony);
        KwCannonPrefabs.Install(harmony);
        KwRepairKit.Install(harmony);
        KwPierPrefabs.Install(harmony);
        KwPiles.Install(harmony);
        KwCargoPrefabs.Install(harmony);
        KwCrates.Install(harmony);
        KwDockside.Install(harmony);
        KwDecorTool.Install(harmony);
        KwHammocks.Install(harmony);
        KwTrawl.Install(harmony);
        KwBpCamera.Install();
        KwHelmKeys.Install();
        KwReadyShips.Install();
        // The failure count covers only PatchEverything, not the Install calls above.
        Log.Info("Loading [" + PluginName + " " + PluginVersion + "]" + (errors > 0 ? " with " + errors + " failed patches, see above" : ""));
        PatchGuard.Guard.Install(harmony, Logger, Assembly.GetExecutingAssembly());
    }

    private static int PatchEverything(Harmony harmony)
    {
        var failed = 0;
        foreach (var type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
        {
            // The HarmonyPatch attribute is looked up with inheritance, and classes without one
            // are skipped.
            if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
            try
            {
                // A class that throws is counted and only its message is logged, so the loop still
                // goes on to the remaining classes.
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (System.Exception e)
            {
                failed++;
                Log.Error("Patch " + type.FullName + " failed to apply: " + e.Message);
            }
        }
        return failed;
    }
}
