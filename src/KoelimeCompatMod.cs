/*
 * Registers the mod: it loads the saved settings into a static field, applies the Harmony patches
 * in this assembly, and queues the surgery recipe fix to run once loading finishes. The settings
 * window draws blessing-target checkboxes that edit the shared settings object through ref
 * arguments. It also draws optional developer buttons that call DeveloperUtility. The four
 * blessing flags are compared before and after drawing, so a change strips blessings that the new
 * choices no longer allow.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Verse;

namespace KoelimeCompatFix;

public class KoelimeCompatMod : Mod
{
    /// <summary>
    /// Shared with BlessingTargetUtility and the Harmony postfix. It stays null until the
    /// constructor runs, and until then IsAllowed lets every target through.
    /// </summary>
    public static KoelimeCompatSettings Settings;

    public KoelimeCompatMod(ModContentPack content) : base(content)
    {
        Settings = GetSettings<KoelimeCompatSettings>();

        var harmony = new Harmony("obsalia.koelime.compat.fix");
        // Picks up every [HarmonyPatch] class in this assembly, including the blessing postfix.
        harmony.PatchAll(Assembly.GetExecutingAssembly());

        // The Startup static constructor also queues Apply. Running it twice adds no duplicate
        // recipes because EnsureRecipes checks before adding.
        LongEventHandler.ExecuteWhenFinished(SurgeryRecipeUtility.Apply);
    }

    public override string SettingsCategory()
    {
        return "KoelimeCompatFix_SettingsCategory".Translate();
    }

    public override void DoSettingsWindowContents(Rect inRect)
    {
        // Snapshot of the blessing flags, taken before the checkboxes can change them through
        // their ref arguments.
        var prevSelf = Settings.blessKoelimeSelf;
        var prevColonists = Settings.blessColonists;
        var prevAnimals = Settings.blessAnimals;
        var prevMechanoids = Settings.blessMechanoids;

        var listing = new Listing_Standard();
        listing.Begin(inRect);

        listing.Label("KoelimeCompatFix_SurgeryFixEnabled".Translate());
        listing.GapLine();

        listing.Label("KoelimeCompatFix_BlessingTargets".Translate());
        listing.CheckboxLabeled(
            "KoelimeCompatFix_TargetSelf".Translate(),
            ref Settings.blessKoelimeSelf,
            "KoelimeCompatFix_TargetSelfTip".Translate());
        listing.CheckboxLabeled(
            "KoelimeCompatFix_TargetColonists".Translate(),
            ref Settings.blessColonists,
            "KoelimeCompatFix_TargetColonistsTip".Translate());
        listing.CheckboxLabeled(
            "KoelimeCompatFix_TargetAnimals".Translate(),
            ref Settings.blessAnimals,
            "KoelimeCompatFix_TargetAnimalsTip".Translate());
        listing.CheckboxLabeled(
            "KoelimeCompatFix_TargetMechanoids".Translate(),
            ref Settings.blessMechanoids,
            "KoelimeCompatFix_TargetMechanoidsTip".Translate());

        listing.GapLine();
        listing.CheckboxLabeled(
            "KoelimeCompatFix_ShowDevOptions".Translate(),
            ref Settings.showDevOptions,
            "KoelimeCompatFix_ShowDevOptionsTip".Translate());

        if (Settings.showDevOptions)
        {
            listing.Label("KoelimeCompatFix_DevOptions".Translate());
            if (listing.ButtonText("KoelimeCompatFix_SetFavor1".Translate()))
            {
                DeveloperUtility.SetFavorLevel(1);
            }

            if (listing.ButtonText("KoelimeCompatFix_SetFavor2".Translate()))
            {
                DeveloperUtility.SetFavorLevel(2);
            }

            if (listing.ButtonText("KoelimeCompatFix_SetFavor3".Translate()))
            {
                DeveloperUtility.SetFavorLevel(3);
            }

            if (listing.ButtonText("KoelimeCompatFix_JoinNow".Translate()))
            {
                DeveloperUtility.TryJoinKoelimeNow();
            }
        }

        listing.End();

        // Only the four blessing flags count, so toggling showDevOptions alone triggers no
        // cleanup. For example, unticking Animals strips the blessing from every animal on every
        // map whose blessing fails the new check.
        if (prevSelf != Settings.blessKoelimeSelf
            || prevColonists != Settings.blessColonists
            || prevAnimals != Settings.blessAnimals
            || prevMechanoids != Settings.blessMechanoids)
        {
            BlessingCleanupUtility.CleanupAllMaps();
        }
    }
}

public class KoelimeCompatSettings : ModSettings
{
    public bool blessKoelimeSelf = true;
    public bool blessColonists = true;
    public bool blessAnimals = true;
    public bool blessMechanoids = true;
    public bool showDevOptions;

    /// <summary>
    /// The defaults passed here match the field initializers. A key missing from the saved file
    /// therefore leaves every blessing target on and the developer options off.
    /// </summary>
    public override void ExposeData()
    {
        Scribe_Values.Look(ref blessKoelimeSelf, "blessKoelimeSelf", true);
        Scribe_Values.Look(ref blessColonists, "blessColonists", true);
        Scribe_Values.Look(ref blessAnimals, "blessAnimals", true);
        Scribe_Values.Look(ref blessMechanoids, "blessMechanoids", true);
        Scribe_Values.Look(ref showDevOptions, "showDevOptions");
    }
}
