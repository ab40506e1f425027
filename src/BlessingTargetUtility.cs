/*
 * Decides from the mod settings whether a pawn may receive the blessing, testing the most specific
 * category first.
 */
using Verse;

namespace KoelimeCompatFix;

public static class BlessingTargetUtility
{
    public static bool IsAllowed(Pawn source, Pawn target)
    {
        var settings = KoelimeCompatMod.Settings;
        if (settings == null)
        {
            return true;
        }

        // The self test comes first and is skipped when source is null. Mechanoids are tested
        // before animals. Every remaining pawn, including pawns from outside the colony, falls
        // back to blessColonists.
        if (source != null && target == source)
        {
            return settings.blessKoelimeSelf;
        }

        if (target.RaceProps.IsMechanoid)
        {
            return settings.blessMechanoids;
        }

        if (target.RaceProps.Animal)
        {
            return settings.blessAnimals;
        }

        return settings.blessColonists;
    }
}
