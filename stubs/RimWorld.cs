/*
 * Stand-in for the game's namespace RimWorld: only the members that the mod, the other mod's
 * replacement and the example call, each doing its plain work.
 */
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace RimWorld;

public class Faction
{
    public static readonly Faction OfPlayer = new("Player");
    public readonly string Name;

    public Faction(string name) => Name = name;
}

public class AbilityDef : Def
{
}

public class Pawn_AbilityTracker
{
    public readonly List<AbilityDef> abilities = new();

    public AbilityDef? GetAbility(AbilityDef def) => abilities.Find(ability => ability == def);

    public void GainAbility(AbilityDef def)
    {
        if (GetAbility(def) == null)
        {
            abilities.Add(def);
        }
    }

    public void RemoveAbility(AbilityDef def) => abilities.Remove(def);
}

public static class PawnsFinder
{
    /// <summary>There are no caravans or transporters here.</summary>
    public static List<Pawn> AllMapsCaravansAndTravellingTransporters_Alive_OfPlayerFaction =>
        Find.Maps!.SelectMany(map => map.mapPawns.AllPawnsSpawned)
            .SelectMany(pawn => pawn.carryTracker.CarriedThing is Pawn carried ? new[] { pawn, carried } : new[] { pawn })
            .Where(pawn => pawn.Faction == Faction.OfPlayer)
            .ToList();
}

public static class MessageTypeDefOf
{
    public static readonly MessageTypeDef RejectInput = new() { defName = "RejectInput" };
    public static readonly MessageTypeDef PositiveEvent = new() { defName = "PositiveEvent" };
}

public static class LetterDefOf
{
    public static readonly LetterDef PositiveEvent = new() { defName = "PositiveEvent" };
}
