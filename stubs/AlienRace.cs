/*
 * Stand-in for the alien race framework's race def: only the field chain that the surgery fix
 * reaches by reflection.
 */
using Verse;

namespace AlienRace;

public class ThingDef_AlienRace : ThingDef
{
    public AlienSettings alienRace = new();
}

public class AlienSettings
{
    public GeneralSettings generalSettings = new();
}

public class GeneralSettings
{
    public bool humanRecipeImport;
}
