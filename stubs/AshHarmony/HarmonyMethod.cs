// Stand-in for the RenriMex Mod Loader's own Harmony copy (AshHarmony): a patch method, handed on to Lib.Harmony's HarmonyMethod.
extern alias LibHarmony;
using System.Reflection;

namespace HarmonyLib;

public class HarmonyMethod
{
    internal readonly LibHarmony::HarmonyLib.HarmonyMethod Inner;

    public HarmonyMethod(MethodInfo method) => Inner = new LibHarmony::HarmonyLib.HarmonyMethod(method);
}
