/*
 * Turns on human recipe import for the Koelime race defs and adds body-part removal and euthanasia
 * to the race's recipe list. Both Startup and the mod constructor queue Apply after loading, so
 * every step must stay repeatable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;

namespace KoelimeCompatFix;

[StaticConstructorOnStartup]
public static class Startup
{
    static Startup()
    {
        LongEventHandler.ExecuteWhenFinished(SurgeryRecipeUtility.Apply);
    }
}

public static class SurgeryRecipeUtility
{
    private static readonly string[] ExtraRecipes =
    {
        "RemoveBodyPart",
        "Euthanize"
    };

    public static void Apply()
    {
        var baseDef = DefDatabase<ThingDef>.GetNamedSilentFail("Alien_Koelime");
        // Matches the first def in database order that has either name, so it can be the same def
        // as baseDef. Setting the flag twice on the same def is harmless.
        var raceDef = DefDatabase<ThingDef>.AllDefs.FirstOrDefault(def => def.defName == "KoelimeBase" || def.defName == "Alien_Koelime");

        SetHumanRecipeImport(baseDef, true);
        SetHumanRecipeImport(raceDef, true);

        if (raceDef != null)
        {
            EnsureRecipes(raceDef);
        }
    }

    /// <summary>
    /// Reaches alienRace.generalSettings.humanRecipeImport by reflection. A def without that field
    /// chain yields null and is left unchanged.
    /// </summary>
    private static void SetHumanRecipeImport(ThingDef? def, bool enabled)
    {
        if (def == null)
        {
            return;
        }

        var generalSettings = Traverse.Create(def)
            .Field("alienRace")
            .Field("generalSettings")
            .GetValue();

        if (generalSettings == null)
        {
            return;
        }

        Traverse.Create(generalSettings)
            .Field("humanRecipeImport")
            .SetValue(enabled);
    }

    private static void EnsureRecipes(ThingDef def)
    {
        if (def.recipes == null)
        {
            def.recipes = new List<RecipeDef>();
        }

        // Names missing from the database are skipped, and a recipe already on the list is not
        // added again.
        foreach (var defName in ExtraRecipes)
        {
            var recipe = DefDatabase<RecipeDef>.GetNamedSilentFail(defName);
            if (recipe != null && !def.recipes.Contains(recipe))
            {
                def.recipes.Add(recipe);
            }
        }
    }
}
