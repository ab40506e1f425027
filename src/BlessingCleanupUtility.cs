/*
 * Removes the blessing hediff from pawns on every map when the current settings no longer allow
 * them as targets. The link component on each hediff supplies the source pawn for that check.
 */
using System.Linq;
using Verse;

namespace KoelimeCompatFix;

public static class BlessingCleanupUtility
{
    private const string BlessingDefName = "KoelimeBuff";

    public static void CleanupAllMaps()
    {
        if (Find.Maps == null)
        {
            return;
        }

        foreach (var map in Find.Maps)
        {
            CleanupMap(map);
        }
    }

    public static void CleanupMap(Map map)
    {
        if (map?.mapPawns == null)
        {
            return;
        }

        var blessingDef = DefDatabase<HediffDef>.GetNamedSilentFail(BlessingDefName);
        if (blessingDef == null)
        {
            return;
        }

        // Loops over a copy so that removals cannot disturb the loop. Carried pawns are checked
        // separately because a carried pawn is not in the spawned list.
        foreach (var target in map.mapPawns.AllPawnsSpawned.ToList())
        {
            RemoveIfDisallowed(target, blessingDef);

            if (target.carryTracker?.CarriedThing is Pawn carriedPawn)
            {
                RemoveIfDisallowed(carriedPawn, blessingDef);
            }
        }
    }

    private static void RemoveIfDisallowed(Pawn target, HediffDef blessingDef)
    {
        if (target?.health?.hediffSet == null)
        {
            return;
        }

        // Only the first blessing hediff on each pawn is checked and removed.
        var hediff = target.health.hediffSet.GetFirstHediffOfDef(blessingDef);
        if (hediff == null)
        {
            return;
        }

        // Without a link component the source is null, so the self case cannot match. The target
        // is then judged as a mechanoid, an animal or a colonist.
        var comp = hediff.TryGetComp<HediffComp_Link>();
        var source = comp?.other as Pawn;
        if (!BlessingTargetUtility.IsAllowed(source, target))
        {
            target.health.RemoveHediff(hediff);
        }
    }
}
