/*
 * Does the game's part of loading and driving the mod through the stand-in in stubs/. Each argument
 * is a step: "tick" ticks the game, "morph" morphs the companion, anything else clicks the settings
 * row with that label. At the end the settings are written as when the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlienRace;
using Koelime.Hediffs;
using Koelime.RelationshipLevel;
using RimWorld;
using UnityEngine;
using Verse;

namespace Example;

public static class Program
{
    /// <summary>
    /// One rectangle serves every settings draw; the stub Listing_Standard's Begin ignores its size
    /// and prints the rows.
    /// </summary>
    private static readonly Rect Window = new(0, 0, 600, 700);

    public static void Main(string[] args)
    {
        // AddDefs must run before LoadMod. Loading runs the mod's startup code and queued actions
        // at once, and ModTests shows that startup fills the race's recipes from these defs, which
        // the recipe line below prints.
        AddDefs();
        var mod = LoadMod();
        // The cast holds because AddDefs registers Alien_Koelime as a ThingDef_AlienRace.
        var race = (ThingDef_AlienRace)DefDatabase<ThingDef>.GetNamedSilentFail("Alien_Koelime")!;
        Console.WriteLine($"Mod list: {mod.SettingsCategory()}");
        Console.WriteLine($"Alien_Koelime recipes: [{Names(race.recipes!)}], humanRecipeImport: {race.alienRace.generalSettings.humanRecipeImport}");
        Console.WriteLine("Loaded settings:");
        // No click is queued yet, so this draw only prints each row with the settings as loaded.
        mod.DoSettingsWindowContents(Window);

        // The game is made after loading because NewGame replaces Current.Game and clears
        // Messages.sent.
        var map = NewGame();
        PrintPawns(map);
        // Steps run in order against the same map and game, so each step sees what the earlier
        // ones left, such as a companion already joined or morphed.
        foreach (var step in args)
        {
            Console.WriteLine($"> {step}");
            Run(step, mod, map);
            PrintPawns(map);
        }

        // WriteSettings saves only if GetSettings has been called on this handle. The file path is
        // built from the same name it uses, the mod class's type name, under
        // LoadedModManager.ConfigFolderPath.
        mod.WriteSettings();
        var file = LoadedModManager.SettingsFile(mod.Content, mod.GetType().Name);
        Console.WriteLine($"{file}:{Environment.NewLine}{File.ReadAllText(file)}");
    }

    /// <summary>The defs that the game and the other mod load before the mods.</summary>
    public static void AddDefs()
    {
        Def<HediffDef>("KoelimeBuff");
        var buffMaker = Def<HediffDef>("KoelimeBuffMaker");
        // AddHediff instantiates hediffClass, so a KoelimeBuffMaker hediff is the other mod's area
        // hediff, whose Tick blesses player pawns on its holder's map.
        buffMaker.hediffClass = typeof(Hediff_Level_CauseHediffAoEOnlyPlayerFaction);
        var heal = Def<AbilityDef>("Koelime_Heal");
        var glow = Def<HediffDef>("Koelime_Glow");
        // Stage i's rewards are granted once the whole part of her level reaches i. From a fresh
        // count at level 2.001, RecalculateRelationAbility walks stages 0, 1 and 2 in order: Heal
        // is gained at 0 and discarded at 2, leaving Wish, with KoelimeBuffMaker and Koelime_Glow
        // as hediffs; her animal form gets Pounce, KoelimeBuffMaker and Koelime_Glow.
        var relation = new RelationData
        {
            stages =
            {
                new RelationStage { abilities = new() { heal } },
                new RelationStage
                {
                    hediffs = new() { buffMaker },
                    animalAbilities = new() { Def<AbilityDef>("Koelime_Pounce") },
                    animalHediffs = new() { buffMaker }
                },
                new RelationStage
                {
                    abilities = new() { Def<AbilityDef>("Koelime_Wish") },
                    discardAbilities = new() { heal },
                    hediffs = new() { glow },
                    animalHediffs = new() { glow }
                }
            }
        };
        // Registered through Add rather than Def<T>, because the race needs the alien type and the
        // relation extension.
        var race = Add<ThingDef>(new ThingDef_AlienRace
        {
            defName = "Alien_Koelime",
            race = new RaceProperties(),
            modExtensions = new() { relation }
        });
        // PawnGenerator gives pawns of this kind the Alien_Koelime def, which Morph looks for.
        Def<PawnKindDef>("Koelime").race = race;
        Def<RecipeDef>("RemoveBodyPart");
        Def<RecipeDef>("Euthanize");
        // One race for each category the blessing settings judge: a colonist, an animal (Animal)
        // and a mechanoid (IsMechanoid).
        Add(new ThingDef { defName = "Human", race = new RaceProperties() });
        Add(new ThingDef { defName = "Dog", race = new RaceProperties { Animal = true } });
        Add(new ThingDef { defName = "Lancer", race = new RaceProperties { IsMechanoid = true } });
    }

    public static Mod LoadMod()
    {
        // Walks up from the build output folder to the first folder that holds About/About.xml,
        // the mod's root. If no such folder exists, Parent turns null at the drive root and the
        // loop condition throws.
        var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "About", "About.xml")))
        {
            root = root.Parent!;
        }

        LoadedModManager.LoadMod(root.FullName);
        // LoadMod appends a handle for each concrete Mod subclass in the mod's assemblies, so the
        // last handle is the one just created when the assembly defines a single such class.
        return LoadedModManager.ModHandles.Last();
    }

    /// <summary>A home map with a fogged west edge, pawns of each kind and a carried puppy blessed without a link.</summary>
    public static Map NewGame()
    {
        // A 20 by 20 map whose Center is (10, 0, 10). AllCells ranges over x and z only, so every
        // cell has y 0.
        var map = new Map(new IntVec3(20, 1, 20)) { IsPlayerHome = true };
        // Fogging the x = 0 column leaves three open edges, so Join now has to pick a cell on one
        // of those.
        map.fogGrid.UnionWith(map.AllCells.Where(cell => cell.x == 0));
        // A new Game also brings an empty letter stack. Sent messages are kept in a static list,
        // so they are cleared by hand.
        Current.Game = new Game { components = { new GameComponent_RelationshipLevel(), new MorphTracker_GameComponent() }, Maps = { map } };
        Messages.sent.Clear();

        // Spawn places each pawn at x = 5 plus the number already spawned: Ann at (5, 0, 5), Rex
        // at 6, Lancer at 7 and Visitor at 8.
        var colonist = Spawn(NewPawn("Ann", "Human", Faction.OfPlayer), map);
        Spawn(NewPawn("Rex", "Dog", Faction.OfPlayer), map);
        Spawn(NewPawn("Lancer", "Lancer", Faction.OfPlayer), map);
        // Visitor is spawned but does not belong to the player faction, so the other mod's
        // IsPawnAffected never accepts it.
        Spawn(NewPawn("Visitor", "Human", new Faction("Visitors")), map);
        // Puppy is never spawned. It is reachable only as Ann's carried thing, which PawnsFinder's
        // player list includes, and its KoelimeBuff has no HediffComp_Link, so it has no source.
        var puppy = NewPawn("Puppy", "Dog", Faction.OfPlayer);
        puppy.health.AddHediff(DefDatabase<HediffDef>.GetNamedSilentFail("KoelimeBuff")!);
        colonist.carryTracker.CarriedThing = puppy;
        return map;
    }

    public static void Run(string step, Mod mod, Map map)
    {
        if (step == "tick")
        {
            Current.Game.Tick();
        }
        else if (step == "morph")
        {
            Morph(map);
        }
        else
        {
            // A queued label is removed by the first drawn row that carries it, and that row then
            // acts as clicked. A label still queued after the draw matched no row, for example
            // Join now while developer options are hidden.
            Listing_Standard.QueuedClicks.Add(step);
            mod.DoSettingsWindowContents(Window);
            if (Listing_Standard.QueuedClicks.Remove(step))
            {
                Console.WriteLine($"No row is labelled \"{step}\".");
            }
        }
    }

    private static void Morph(Map map)
    {
        // After a morph she is despawned and her Dog form takes her place, so a second morph finds
        // no companion.
        var companion = map.mapPawns.AllPawnsSpawned.FirstOrDefault(pawn => pawn.def.defName == "Alien_Koelime");
        if (companion == null)
        {
            Console.WriteLine("No companion to morph.");
            return;
        }

        // The animal form is a new Dog pawn named after her and given her faction; Morph spawns it
        // on her cell.
        Current.Game.GetComponent<MorphTracker_GameComponent>()!
            .Morph(companion, NewPawn($"{companion.Name} (animal form)", "Dog", companion.Faction));
    }

    private static Pawn NewPawn(string name, string race, Faction? faction)
    {
        var pawn = new Pawn { Name = name, def = DefDatabase<ThingDef>.GetNamedSilentFail(race)! };
        pawn.SetFaction(faction);
        return pawn;
    }

    private static Pawn Spawn(Pawn pawn, Map map) =>
        (Pawn)GenSpawn.Spawn(pawn, new IntVec3(5 + map.mapPawns.AllPawnsSpawned.Count, 0, 5), map);

    private static void PrintPawns(Map map)
    {
        var tracker = Current.Game.GetComponent<MorphTracker_GameComponent>()!;
        foreach (var pawn in map.mapPawns.AllPawnsSpawned)
        {
            Print(pawn, "spawned");
            // Carried pawns and the colonist behind an animal form are not in AllPawnsSpawned, so
            // they are printed after the pawn that holds or replaced them.
            if (pawn.carryTracker.CarriedThing is Pawn carried)
            {
                Print(carried, $"carried by {pawn.Name}");
            }

            // GetColonistForm gives null for a pawn that is no animal form, because the default
            // pair's Key is null.
            if (tracker.GetColonistForm(pawn) is { } colonistForm)
            {
                Print(colonistForm, $"morphed into {pawn.Name}");
            }
        }
    }

    private static void Print(Pawn pawn, string place) =>
        Console.WriteLine(
            $"  {pawn.Name}: {pawn.def.defName}, {pawn.Faction?.Name}, {place}; " +
            $"hediffs [{string.Join(", ", pawn.health.hediffSet.hediffs.Select(Describe))}]; " +
            $"abilities [{Names(pawn.abilities.abilities)}]");

    /// <summary>
    /// Names the pawn in the blessing's HediffComp_Link, if it has one; a hediff added without that
    /// comp prints only its def name.
    /// </summary>
    private static string Describe(Hediff hediff) =>
        hediff.TryGetComp<HediffComp_Link>()?.other is Pawn source ? $"{hediff.def.defName} from {source.Name}" : hediff.def.defName;

    private static string Names(IEnumerable<Def> defs) => string.Join(", ", defs.Select(def => def.defName));

    /// <summary>
    /// Creates a def of that type with only a name and registers it. Add returns the def so that
    /// callers can set more fields.
    /// </summary>
    private static T Def<T>(string defName) where T : Def, new() => Add(new T { defName = defName });

    private static T Add<T>(T def) where T : Def
    {
        DefDatabase<T>.Add(def);
        return def;
    }
}
