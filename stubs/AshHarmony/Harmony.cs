// Stand-in for the RenriMex Mod Loader's own Harmony copy (AshHarmony): a Harmony instance that hands each patch on to Lib.Harmony.
extern alias LibHarmony;
using System.Reflection;

namespace HarmonyLib;

public class Harmony
{
    private readonly LibHarmony::HarmonyLib.Harmony inner;

    public Harmony(string id) => inner = new LibHarmony::HarmonyLib.Harmony(id);

    public MethodInfo Patch(MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null,
        HarmonyMethod transpiler = null, HarmonyMethod finalizer = null)
        => inner.Patch(original, prefix?.Inner, postfix?.Inner, transpiler?.Inner, finalizer?.Inner);
}
