namespace Broadside;

// Names of the generated pieces' prefabs.
public static class KwGenerate
{
    public const string LadderPrefab = "KW_gen_ladder";
}
