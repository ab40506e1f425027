/*
 * Stand-in for the game's pawns, hediffs, maps and game (namespace Verse): only the members that
 * are called. Messages and letters are printed and kept in lists that a driver can read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse;

public class Thing
{
    public ThingDef def = null!;
    public IntVec3 Position;
    public Map? Map;

    public Faction? Faction { get; private set; }

    public bool Spawned => Map != null;

    public void SetFaction(Faction? faction) => Faction = faction;
}

public enum Gender { None, Male, Female }

public class Pawn : Thing
{
    public string Name = "";
    public Gender gender;
    public readonly Pawn_HealthTracker health;
    public readonly Pawn_AbilityTracker abilities = new();
    public readonly Pawn_CarryTracker carryTracker = new();

    public Pawn() => health = new Pawn_HealthTracker(this);

    public RaceProperties RaceProps => def.race!;

    public void DeSpawn()
    {
        Map?.mapPawns.AllPawnsSpawned.Remove(this);
        Map = null;
    }
}

public class Pawn_CarryTracker
{
    public Thing? CarriedThing;
}

public class Pawn_HealthTracker
{
    private readonly Pawn pawn;
    public readonly HediffSet hediffSet = new();

    public Pawn_HealthTracker(Pawn pawn) => this.pawn = pawn;

    public Hediff AddHediff(HediffDef def)
    {
        // This creates the hediffClass with no comps, so a HediffComp_Link exists only when a
        // caller adds it. The game's HediffMaker also builds the comps that the def lists for a
        // hediff class with comps.
        var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
        hediff.def = def;
        hediff.pawn = pawn;
        hediffSet.hediffs.Add(hediff);
        return hediff;
    }

    public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);
}

public class HediffSet
{
    public readonly List<Hediff> hediffs = new();

    public Hediff? GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(hediff => hediff.def == def);
}

public class Hediff
{
    public HediffDef def = null!;
    public Pawn pawn = null!;
    public readonly List<HediffComp> comps = new();

    public virtual void Tick()
    {
    }

    public T? TryGetComp<T>() where T : HediffComp => comps.OfType<T>().FirstOrDefault();
}

public class HediffComp
{
}

public class HediffComp_Link : HediffComp
{
    public Thing? other;
}

public record struct IntVec3(int x, int y, int z);

public static class GridsUtility
{
    public static bool Fogged(this IntVec3 cell, Map map) => map.fogGrid.Contains(cell);
}

public class Map
{
    public readonly IntVec3 Size;
    public readonly MapPawns mapPawns = new();
    public readonly HashSet<IntVec3> fogGrid = new();
    public readonly Reachability reachability;
    public bool IsPlayerHome;

    public Map(IntVec3 size)
    {
        Size = size;
        reachability = new Reachability(this);
    }

    public IntVec3 Center => new(Size.x / 2, 0, Size.z / 2);

    public IEnumerable<IntVec3> AllCells =>
        Enumerable.Range(0, Size.x).SelectMany(x => Enumerable.Range(0, Size.z).Select(z => new IntVec3(x, 0, z)));

    public bool IsEdge(IntVec3 cell) => cell.x == 0 || cell.z == 0 || cell.x == Size.x - 1 || cell.z == Size.z - 1;
}

public class MapPawns
{
    public readonly List<Pawn> AllPawnsSpawned = new();
}

public class Reachability
{
    private readonly Map map;

    public Reachability(Map map) => this.map = map;

    /// <summary>Nothing blocks the way here.</summary>
    public bool CanReachColony(IntVec3 cell) => map.AllCells.Contains(cell);
}

public static class CellFinder
{
    public const float EdgeRoadChance_Neutral = 0.75f;
    private static readonly Random random = new();

    /// <summary>There are no roads here.</summary>
    public static bool TryFindRandomEdgeCellWith(Predicate<IntVec3> validator, Map map, float roadChance, out IntVec3 result)
    {
        var cells = map.AllCells.Where(cell => map.IsEdge(cell) && validator(cell)).ToList();
        result = cells.Count > 0 ? cells[random.Next(cells.Count)] : default;
        return cells.Count > 0;
    }

    /// <summary>Every cell is walkable here.</summary>
    public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius)
    {
        var cells = map.AllCells
            .Where(cell => (cell.x - root.x) * (cell.x - root.x) + (cell.z - root.z) * (cell.z - root.z) <= radius * radius)
            .ToList();
        return cells[random.Next(cells.Count)];
    }
}

public static class GenSpawn
{
    public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
    {
        thing.Position = cell;
        thing.Map = map;
        if (thing is Pawn pawn)
        {
            map.mapPawns.AllPawnsSpawned.Add(pawn);
        }

        return thing;
    }
}

public enum PawnGenerationContext { NonPlayer }

public class PawnGenerationRequest
{
    public readonly PawnKindDef KindDef;
    public readonly Faction? Faction;
    public readonly Gender? FixedGender;

    public PawnGenerationRequest(PawnKindDef kind, Faction? faction = null, PawnGenerationContext context = default,
        bool forceGenerateNewPawn = false, bool mustBeCapableOfViolence = false, float colonistRelationChanceFactor = 1f,
        Gender? fixedGender = null)
    {
        KindDef = kind;
        Faction = faction;
        FixedGender = fixedGender;
    }
}

public static class PawnGenerator
{
    /// <summary>
    /// This stub names the pawn after the kind's defName and copies only the race, faction and
    /// fixed gender. The game's generator makes a fresh name and fills in the rest of the pawn.
    /// </summary>
    public static Pawn GeneratePawn(PawnGenerationRequest request)
    {
        var pawn = new Pawn
        {
            def = request.KindDef.race,
            Name = request.KindDef.defName,
            gender = request.FixedGender ?? Gender.None
        };
        pawn.SetFaction(request.Faction);
        return pawn;
    }
}

public abstract class GameComponent
{
}

public class Game
{
    public readonly List<GameComponent> components = new();
    public readonly List<Map> Maps = new();
    public readonly LetterStack letterStack = new();

    public T? GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

    /// <summary>Ticks every hediff of every spawned pawn.</summary>
    public void Tick()
    {
        foreach (var hediff in Maps.SelectMany(map => map.mapPawns.AllPawnsSpawned)
                     .SelectMany(pawn => pawn.health.hediffSet.hediffs)
                     .ToList())
        {
            hediff.Tick();
        }
    }
}

public static class Current
{
    public static Game Game = null!;
}

public static class Find
{
    public static List<Map>? Maps => Current.Game?.Maps;

    public static Map? AnyPlayerHomeMap => Maps?.FirstOrDefault(map => map.IsPlayerHome);

    public static LetterStack LetterStack => Current.Game.letterStack;
}

public class LetterStack
{
    public readonly List<string> letters = new();

    public void ReceiveLetter(string label, string text, LetterDef def, Thing lookTarget) =>
        Messages.Record(letters, $"Letter ({def.defName}) {label}: {text}");
}

public static class Messages
{
    public static readonly List<string> sent = new();

    public static void Message(string text, MessageTypeDef def, bool historical) =>
        Record(sent, $"Message ({def.defName}): {text}");

    public static void Message(string text, Thing lookTarget, MessageTypeDef def, bool historical) =>
        Message(text, def, historical);

    internal static void Record(List<string> list, string line)
    {
        Console.WriteLine(line);
        list.Add(line);
    }
}
