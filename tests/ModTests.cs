/*
 * One test per job, then the rules the jobs rest on. The mod is loaded once as the example loads
 * it; each test gets a fresh game from the example and the default settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlienRace;
using Example;
using HarmonyLib;
using Koelime.Hediffs;
using Koelime.RelationshipLevel;
using RimWorld;
using Verse;
using Xunit;
using static KoelimeCompatFix.BlessingTargetUtility;

namespace KoelimeCompatFix.Tests;

/// <summary>
/// xUnit builds this fixture once for ModTests, so the defs and the mod are loaded once for all its
/// tests. DefDatabase is static, so a test that removes a def adds it back.
/// </summary>
public sealed class LoadedMod
{
    public readonly Mod Mod;

    public LoadedMod()
    {
        // A fresh temporary config folder is set before loading. The first settings read then
        // finds no file and yields defaults, and written settings stay out of the example's Config
        // folder.
        LoadedModManager.ConfigFolderPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Program.AddDefs();
        Mod = Program.LoadMod();
    }
}

public class ModTests : IClassFixture<LoadedMod>
{
    private readonly Mod mod;
    private readonly Map map;
    /// <summary>
    /// KoelimeCompatMod.Settings is one static instance shared by every test, so each test must
    /// leave it usable for the next.
    /// </summary>
    private readonly KoelimeCompatSettings settings = KoelimeCompatMod.Settings;

    /// <summary>
    /// xUnit makes a new ModTests for each test, so this runs before every test. It gives the test
    /// a new game and map and resets the shared settings to their defaults: every blessing category
    /// on and developer options off.
    /// </summary>
    public ModTests(LoadedMod loaded)
    {
        mod = loaded.Mod;
        map = Program.NewGame();
        settings.blessKoelimeSelf = settings.blessColonists = settings.blessAnimals = settings.blessMechanoids = true;
        settings.showDevOptions = false;
    }

    [Fact]
    public void ModStartLoadsSettingsPatchesAndQueuesTheSurgeryFix()
    {
        // The postfix owner is the mod's Harmony id. The recipe order RemoveBodyPart, Euthanize
        // shows that the surgery fix ran at load.
        var patched = AccessTools.Method(typeof(Hediff_Level_CauseHediffAoEOnlyPlayerFaction), "IsPawnAffected");

        Assert.Same(settings, mod.GetSettings<KoelimeCompatSettings>());
        Assert.Contains(Harmony.GetPatchInfo(patched).Postfixes, patch => patch.owner == "obsalia.koelime.compat.fix");
        Assert.Equal(new[] { "RemoveBodyPart", "Euthanize" }, Race().recipes!.Select(recipe => recipe.defName));
        Assert.Equal("Koelime Compat Fix", mod.SettingsCategory());
    }

    [Fact]
    public void SettingsWindowCleansUpOnlyOnABlessingChangeAndShowsButtonsWhileTicked()
    {
        // Join now is not drawn while developer options are off, so that click matches nothing.
        // Ticking Animals changes a blessing setting and removes Rex's blessing.
        Bless(Named("Rex"), Named("Ann"));
        Run("Join now");
        Run("Animals");
        Assert.Empty(Hediffs(Named("Rex")));

        // Showing developer options changes no blessing setting, so Rex keeps the new blessing.
        // Only now is Join now drawn, and clicking it sends one letter.
        Bless(Named("Rex"), Named("Ann"));
        Run("Show developer options");
        Assert.Single(Hediffs(Named("Rex")));
        Assert.Empty(Find.LetterStack.letters);
        Run("Join now");
        Assert.Single(Find.LetterStack.letters);
    }

    [Fact]
    public void SettingsAreSavedAndLoadedBackWithDefaultsForMissingKeys()
    {
        settings.blessKoelimeSelf = settings.blessColonists = settings.blessAnimals = settings.blessMechanoids = false;
        settings.showDevOptions = true;
        mod.WriteSettings();
        Assert.Equal(new[] { false, false, false, false, true }, ReadSettings());

        // An empty ModSettings node lacks every key, so each value comes back as its defaultValue.
        File.WriteAllText(LoadedModManager.SettingsFile(mod.Content, nameof(KoelimeCompatMod)), "<ModSettings />");
        Assert.Equal(new[] { true, true, true, true, false }, ReadSettings());
    }

    [Fact]
    public void BlessingFilterNarrowsTheOtherModsTargets()
    {
        // Favour level 2 gives her KoelimeBuffMaker. One tick lets it bless each player pawn that
        // the patched IsPawnAffected accepts: Ann and herself get a blessing with her as source,
        // but Lancer gets none because mechanoids are off, and Visitor gets none as a member of
        // another faction.
        settings.blessMechanoids = false;
        var companion = Join();
        DeveloperUtility.SetFavorLevel(2);

        Current.Game.Tick();

        Assert.Same(companion, Source(Named("Ann")));
        Assert.Same(companion, Source(companion));
        Assert.Empty(Hediffs(Named("Lancer")));
        Assert.Empty(Hediffs(Named("Visitor")));
    }

    [Fact]
    public void CleanupRemovesBlessingsThatTheSettingsNoLongerAllow()
    {
        // Cleanup judges each blessing by its target. Ann, a colonist, loses hers; Rex, an animal,
        // keeps his even though Ann was its source.
        Bless(Named("Ann"), Named("Rex"));
        Bless(Named("Rex"), Named("Ann"));
        settings.blessColonists = false;

        BlessingCleanupUtility.CleanupAllMaps();

        Assert.Empty(Hediffs(Named("Ann")));
        Assert.Single(Hediffs(Named("Rex")));
    }

    [Fact]
    public void CleanupReachesCarriedPawnsAndJudgesUnlinkedBlessingsByCategory()
    {
        // Her unlinked blessing cannot count as blessing herself, so it is judged as a colonist's
        // and stays allowed. The carried Puppy's blessing is an animal's and is removed even
        // though Puppy is not spawned.
        var companion = Join();
        Bless(companion, null);
        settings.blessKoelimeSelf = settings.blessAnimals = false;

        BlessingCleanupUtility.CleanupAllMaps();

        Assert.Empty(Hediffs((Pawn)Named("Ann").carryTracker.CarriedThing!));
        Assert.Single(Hediffs(companion));
    }

    [Fact]
    public void IsAllowedTestsSelfThenMechanoidThenAnimalThenEveryoneElse()
    {
        // IsAllowed takes the source, then the target. A pawn blessing itself passes even with
        // mechanoids off. With no source, a pawn that is both mechanoid and animal is judged as a
        // mechanoid first: refused here, and allowed below even with animals off.
        var lancer = Named("Lancer");
        var mechanoidAnimal = new Pawn { def = new ThingDef { race = new RaceProperties { Animal = true, IsMechanoid = true } } };
        settings.blessMechanoids = false;
        Assert.True(IsAllowed(lancer, lancer));
        Assert.False(IsAllowed(Named("Ann"), lancer));
        Assert.False(IsAllowed(null!, mechanoidAnimal));

        settings.blessMechanoids = true;
        settings.blessAnimals = settings.blessColonists = false;
        Assert.True(IsAllowed(null!, mechanoidAnimal));
        Assert.False(IsAllowed(null!, Named("Rex")));

        // With no settings loaded, every target is allowed. The settings are put back before the
        // assert, so a failure cannot leave later tests with null.
        KoelimeCompatMod.Settings = null!;
        var allowed = IsAllowed(null!, Named("Visitor"));
        KoelimeCompatMod.Settings = settings;
        Assert.True(allowed);
    }

    [Fact]
    public void SurgeryFixAddsEachRecipeOnceAndSkipsAMissingRecipeOrRace()
    {
        var race = Race();
        var euthanize = DefDatabase<RecipeDef>.GetNamedSilentFail("Euthanize")!;
        // Starting from no recipe list, a cleared import flag and no Euthanize def, Apply sets the
        // flag and lists only the recipe it finds. Two more runs then add Euthanize exactly once.
        race.recipes = null;
        race.alienRace.generalSettings.humanRecipeImport = false;
        DefDatabase<RecipeDef>.Remove(euthanize);
        SurgeryRecipeUtility.Apply();
        DefDatabase<RecipeDef>.Add(euthanize);
        Assert.True(race.alienRace.generalSettings.humanRecipeImport);
        Assert.Equal(new[] { "RemoveBodyPart" }, race.recipes!.Select(recipe => recipe.defName));

        SurgeryRecipeUtility.Apply();
        SurgeryRecipeUtility.Apply();
        Assert.Equal(new[] { "RemoveBodyPart", "Euthanize" }, race.recipes.Select(recipe => recipe.defName));

        // With the race def gone, Apply must return without throwing. Re-adding the race puts it
        // last in DefDatabase<ThingDef>.
        DefDatabase<ThingDef>.Remove(race);
        SurgeryRecipeUtility.Apply();
        DefDatabase<ThingDef>.Add(race);
    }

    [Fact]
    public void SetFavourLevelButtonResetsRewardsAndGrantsThatLevel()
    {
        settings.showDevOptions = true;
        // With no companion, the button only sends a message.
        Run("Set favour level 1");
        Assert.EndsWith("There is no Koelime in your colony.", Messages.sent.Last());

        var companion = Join();
        // Level 3 grants every stage. Setting level 2 afterwards leaves her only the rewards of
        // stages 0 and 1, Heal and KoelimeBuffMaker, so Wish and Koelime_Glow are taken back.
        // Favour 2 is stored as 1.001, whose whole part 1 is the last stage granted. Rex's
        // blessing, which animals no longer allow, is also gone afterwards.
        DeveloperUtility.SetFavorLevel(3);
        settings.blessAnimals = false;
        Bless(Named("Rex"), companion);
        Run("Set favour level 2");

        Assert.Empty(Hediffs(Named("Rex")));
        Assert.Equal(new[] { "Koelime_Heal" }, companion.abilities.abilities.Select(ability => ability.defName));
        Assert.Equal(new[] { "KoelimeBuffMaker" }, Hediffs(companion).Select(hediff => hediff.def.defName));
        Assert.Equal(1.001f, Levels()[companion]);
        Assert.EndsWith("Koelime's favour level is now 2.", Messages.sent.Last());
    }

    [Fact]
    public void SetFavourLevelClampsAndFindsTheMorphedCompanionAndClearsHerAnimalForm()
    {
        var companion = Join();
        Run("morph");
        // The Dog form is the last pawn spawned.
        var animalForm = map.mapPawns.AllPawnsSpawned.Last();
        // With three stages, favour 5 clamps to 3 and is stored as 2.001, while 0 clamps to 1 and
        // is stored as 0.001. She is found even though she is morphed and not spawned. Going down
        // to favour 1 keeps only Heal and strips her animal form of Pounce and its hediffs.
        DeveloperUtility.SetFavorLevel(5);
        Assert.Equal(2.001f, Levels()[companion]);

        DeveloperUtility.SetFavorLevel(0);

        Assert.Equal(0.001f, Levels()[companion]);
        Assert.Equal(new[] { "Koelime_Heal" }, companion.abilities.abilities.Select(ability => ability.defName));
        Assert.Empty(Hediffs(companion));
        Assert.Empty(animalForm.abilities.abilities);
        Assert.Empty(Hediffs(animalForm));
    }

    [Fact]
    public void JoinNowSpawnsARegisteredFemaleCompanionAtAnOpenEdge()
    {
        settings.showDevOptions = true;

        Run("Join now");

        var companion = Named("Koelime");
        Assert.Equal(Gender.Female, companion.gender);
        Assert.Same(Faction.OfPlayer, companion.Faction);
        // The map fogs the x = 0 column, so the chosen edge cell lies on one of the other three
        // edges.
        Assert.True(map.IsEdge(companion.Position) && !companion.Position.Fogged(map));
        Assert.True(Levels().ContainsKey(companion));
        // Traverse reads the private givenPawn field, which the join sets to her.
        Assert.Same(companion, Traverse.Create(Component()).Field("givenPawn").GetValue<Pawn>());
        Assert.Single(Find.LetterStack.letters);
    }

    [Fact]
    public void JoinNowRefusesWhenSheExistsOrThereIsNoHomeMapOrPawnKind()
    {
        Join();
        // Two sent messages in all: the join itself sent none, and she still counts as present
        // while morphed and not spawned.
        DeveloperUtility.TryJoinKoelimeNow();
        Assert.EndsWith("Koelime is already in your colony.", Messages.sent.Last());
        Run("morph");
        DeveloperUtility.TryJoinKoelimeNow();
        Assert.Equal(2, Messages.sent.Count);

        // Each NewGame replaces Current.Game and clears sent messages; this first one is made
        // without a home map.
        Program.NewGame().IsPlayerHome = false;
        DeveloperUtility.TryJoinKoelimeNow();
        Assert.EndsWith("There is no home map.", Messages.sent.Last());

        Program.NewGame();
        var kind = DefDatabase<PawnKindDef>.GetNamedSilentFail("Koelime")!;
        DefDatabase<PawnKindDef>.Remove(kind);
        DeveloperUtility.TryJoinKoelimeNow();
        DefDatabase<PawnKindDef>.Add(kind);
        Assert.EndsWith("The Koelime pawn kind is missing.", Messages.sent.Last());
        // Letters belong to the latest game, in which nobody joined.
        Assert.Empty(Find.LetterStack.letters);
    }

    [Fact]
    public void JoinNowFallsBackNearTheCentreWhenEveryEdgeIsFogged()
    {
        // Every edge cell is fogged, so the join falls back to a cell near the centre (10, 0, 10).
        // A squared distance of at most 100 means within a radius of 10.
        map.fogGrid.UnionWith(map.AllCells.Where(map.IsEdge));

        var position = Join().Position;

        Assert.InRange((position.x - 10) * (position.x - 10) + (position.z - 10) * (position.z - 10), 0, 100);
    }

    private static ThingDef_AlienRace Race() => (ThingDef_AlienRace)DefDatabase<ThingDef>.GetNamedSilentFail("Alien_Koelime")!;

    private static GameComponent_RelationshipLevel Component() => Current.Game.GetComponent<GameComponent_RelationshipLevel>()!;

    /// <summary>
    /// Traverse reads the component's private level dictionary, keyed by pawn.
    /// </summary>
    private static Dictionary<Pawn, float> Levels() =>
        Traverse.Create(Component()).Field("relationshipLevelCurrent").GetValue<Dictionary<Pawn, float>>();

    private bool[] ReadSettings()
    {
        var loaded = LoadedModManager.ReadModSettings<KoelimeCompatSettings>(mod.Content, nameof(KoelimeCompatMod));
        return new[] { loaded.blessKoelimeSelf, loaded.blessColonists, loaded.blessAnimals, loaded.blessMechanoids, loaded.showDevOptions };
    }

    private static List<Hediff> Hediffs(Pawn pawn) => pawn.health.hediffSet.hediffs;

    private void Run(string step) => Program.Run(step, mod, map);

    /// <summary>
    /// Single throws if no spawned pawn, or more than one, has the name, so a companion who has
    /// morphed away cannot be found here.
    /// </summary>
    private Pawn Named(string name) => map.mapPawns.AllPawnsSpawned.Single(pawn => pawn.Name == name);

    private Pawn Join()
    {
        DeveloperUtility.TryJoinKoelimeNow();
        return Named("Koelime");
    }

    /// <summary>
    /// Without a source the blessing has no HediffComp_Link, like Puppy's.
    /// </summary>
    private static void Bless(Pawn target, Pawn? source)
    {
        var blessing = target.health.AddHediff(DefDatabase<HediffDef>.GetNamedSilentFail("KoelimeBuff")!);
        if (source != null)
        {
            blessing.comps.Add(new HediffComp_Link { other = source });
        }
    }

    /// <summary>
    /// Reads only the last hediff, which is the blessing in the tests that call this.
    /// </summary>
    private static Pawn? Source(Pawn target) => target.health.hediffSet.hediffs.Last().TryGetComp<HediffComp_Link>()?.other as Pawn;
}
