/*
 * Stand-in for the game's defs (namespace Verse): only the members that the mod, the other mod's
 * replacement and the example call, each doing its plain work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse;

public class Def
{
    public string defName = "";
    public List<DefModExtension>? modExtensions;

    public T? GetModExtension<T>() where T : DefModExtension => modExtensions?.OfType<T>().FirstOrDefault();
}

public class DefModExtension
{
}

public static class DefDatabase<T> where T : Def
{
    private static readonly List<T> defs = new();

    /// <summary>In the order the defs were added.</summary>
    public static IEnumerable<T> AllDefs => defs;

    public static void Add(T def) => defs.Add(def);

    public static void Remove(T def) => defs.Remove(def);

    public static T? GetNamedSilentFail(string defName) => defs.FirstOrDefault(def => def.defName == defName);
}

public class ThingDef : Def
{
    public List<RecipeDef>? recipes;
    public RaceProperties? race;
}

public class RaceProperties
{
    public bool Animal;
    public bool IsMechanoid;
}

public class RecipeDef : Def
{
}

public class HediffDef : Def
{
    public Type hediffClass = typeof(Hediff);
}

public class PawnKindDef : Def
{
    public ThingDef race = null!;
}

public class MessageTypeDef : Def
{
}

public class LetterDef : Def
{
}
