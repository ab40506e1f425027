/*
 * A Harmony postfix on the original mod's blessing check that can only narrow its answer. A target
 * the original rejects stays rejected. An accepted target is rechecked against the settings, with
 * the hediff's own pawn as the source.
 */
using System.Reflection;
using HarmonyLib;
using Verse;

namespace KoelimeCompatFix;

[HarmonyPatch]
public static class BlessingTargetPatch
{
    private static MethodBase TargetMethod()
    {
        var type = AccessTools.TypeByName("Koelime.Hediffs.Hediff_Level_CauseHediffAoEOnlyPlayerFaction");
        return AccessTools.Method(type, "IsPawnAffected");
    }

    private static void Postfix(object __instance, Pawn target, ref bool __result)
    {
        if (!__result || target == null)
        {
            return;
        }

        var source = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
        __result = BlessingTargetUtility.IsAllowed(source, target);
    }
}
