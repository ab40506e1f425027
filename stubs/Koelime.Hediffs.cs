/*
 * A small working replacement for the other mod's area blessing hediff, written from the compat
 * mod's callers: only the members they reach.
 */
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;

namespace Koelime.Hediffs;

public class Hediff_Level_CauseHediffAoEOnlyPlayerFaction : Hediff
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPawnAffected(Pawn target) => target.Faction == Faction.OfPlayer;

    /// <summary>Blesses each spawned pawn on her map that IsPawnAffected accepts, once.</summary>
    public override void Tick()
    {
        var blessing = DefDatabase<HediffDef>.GetNamedSilentFail("KoelimeBuff");
        if (pawn.Map == null || blessing == null)
        {
            return;
        }

        foreach (var target in pawn.Map.mapPawns.AllPawnsSpawned)
        {
            if (target.health.hediffSet.GetFirstHediffOfDef(blessing) == null && IsPawnAffected(target))
            {
                target.health.AddHediff(blessing).comps.Add(new HediffComp_Link { other = pawn });
            }
        }
    }
}
