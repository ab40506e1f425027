/*
 * Developer actions for the Koelime companion. SetFavorLevel finds her, even in morphed animal
 * form, and registers her with the relationship component if needed. It strips every stage's
 * rewards from both her forms, writes a new level into the component's private dictionaries, asks
 * the component to recalculate, and then prunes blessings. TryJoinKoelimeNow generates a new
 * female Koelime for the player, spawns her at a reachable map edge and stores her as the
 * component's given pawn. Private fields and the morph tracker are reached by name through
 * Harmony's Traverse.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Koelime.RelationshipLevel;
using RimWorld;
using UnityEngine;
using Verse;

namespace KoelimeCompatFix;

public static class DeveloperUtility
{
    private const string KoelimeRaceDefName = "Alien_Koelime";
    private const string KoelimePawnKindDefName = "Koelime";
    private const string KoelimeBuffMakerDefName = "KoelimeBuffMaker";
    /// <summary>
    /// Added to the whole-number level so the stored value sits just above the stage boundary. For
    /// example, level 2 is stored as 1.001.
    /// </summary>
    private const float FavorStageActivationOffset = 0.001f;

    public static void SetFavorLevel(int level)
    {
        var pawn = FindKoelime();
        if (pawn == null)
        {
            Messages.Message("KoelimeCompatFix_NoKoelime".Translate(), MessageTypeDefOf.RejectInput, false);
            return;
        }

        // Out-of-range requests are clamped. A request for 0 becomes level 1, stored as 0.001, and
        // a request for 5 becomes level 3, stored as 2.001.
        level = Mathf.Clamp(level, 1, 3);
        var component = Current.Game.GetComponent<GameComponent_RelationshipLevel>();
        EnsureRegistered(component, pawn);

        // Rewards from every stage are removed first, so nothing granted at another level remains
        // when RecalculateRelationAbility runs on the new value.
        ResetRelationRewards(pawn);

        var target = level - 1 + FavorStageActivationOffset;
        Traverse.Create(component)
            .Field("relationshipLevelCurrent")
            .GetValue<Dictionary<Pawn, float>>()[pawn] = target;

        Traverse.Create(component)
            .Field("relationshipLevelPocessed")
            .GetValue<Dictionary<Pawn, int>>()[pawn] = 0;

        component.RecalculateRelationAbility(pawn);

        BlessingCleanupUtility.CleanupAllMaps();

        Messages.Message(
            "KoelimeCompatFix_FavorSet".Translate(level),
            pawn,
            MessageTypeDefOf.PositiveEvent,
            false);
    }

    public static void TryJoinKoelimeNow()
    {
        // FindKoelime also counts her morphed animal form, so a morphed companion blocks a second
        // one from being created.
        if (FindKoelime() != null)
        {
            Messages.Message("KoelimeCompatFix_AlreadyExists".Translate(), MessageTypeDefOf.RejectInput, false);
            return;
        }

        var map = Find.AnyPlayerHomeMap;
        if (map == null)
        {
            Messages.Message("KoelimeCompatFix_NoHomeMap".Translate(), MessageTypeDefOf.RejectInput, false);
            return;
        }

        var kindDef = DefDatabase<PawnKindDef>.GetNamedSilentFail(KoelimePawnKindDefName);
        if (kindDef == null)
        {
            Messages.Message("KoelimeCompatFix_MissingPawnKind".Translate(), MessageTypeDefOf.RejectInput, false);
            return;
        }

        var request = new PawnGenerationRequest(
            kindDef,
            Faction.OfPlayer,
            PawnGenerationContext.NonPlayer,
            forceGenerateNewPawn: true,
            mustBeCapableOfViolence: true,
            colonistRelationChanceFactor: 20f,
            fixedGender: Gender.Female);

        var pawn = PawnGenerator.GeneratePawn(request);

        // Prefers a random map-edge cell that is unfogged and can reach the colony. If no such
        // cell exists, she appears on a walkable cell within 10 cells of the map centre.
        if (!CellFinder.TryFindRandomEdgeCellWith(
                cell => map.reachability.CanReachColony(cell) && !cell.Fogged(map),
                map,
                CellFinder.EdgeRoadChance_Neutral,
                out var spawnCell))
        {
            spawnCell = CellFinder.RandomClosewalkCellNear(map.Center, map, 10);
        }

        GenSpawn.Spawn(pawn, spawnCell, map);
        pawn.SetFaction(Faction.OfPlayer);

        var component = Current.Game.GetComponent<GameComponent_RelationshipLevel>();
        component.RegisterPawn(pawn);
        Traverse.Create(component)
            .Field("givenPawn")
            .SetValue(pawn);

        Find.LetterStack.ReceiveLetter(
            "KoelimeCompatFix_JoinLetterLabel".Translate(),
            "KoelimeCompatFix_JoinLetterText".Translate(),
            LetterDefOf.PositiveEvent,
            pawn);
    }

    private static Pawn? FindKoelime()
    {
        var koelimeRace = DefDatabase<ThingDef>.GetNamedSilentFail(KoelimeRaceDefName);
        if (koelimeRace == null)
        {
            return null;
        }

        // Each player pawn is mapped to its Koelime colonist form, and all other pawns are
        // dropped. Distinct covers a pawn and its animal form both mapping to the same colonist.
        // Sorting by Spawned in descending order puts a spawned match ahead of one in a caravan or
        // transporter.
        return PawnsFinder.AllMapsCaravansAndTravellingTransporters_Alive_OfPlayerFaction
            .Select(pawn => TryGetKoelimeColonistForm(pawn, koelimeRace))
            .Where(pawn => pawn != null)
            .Where(pawn => pawn.Faction == Faction.OfPlayer)
            .Distinct()
            .OrderByDescending(pawn => pawn.Spawned)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the pawn itself when it is of the Koelime race. Otherwise it returns the pawn's
    /// colonist form, but only when the morph tracker reports a morphed animal whose colonist form
    /// is a Koelime. Any other pawn gives null.
    /// </summary>
    private static Pawn? TryGetKoelimeColonistForm(Pawn? pawn, ThingDef koelimeRace)
    {
        if (pawn == null)
        {
            return null;
        }

        if (pawn.def == koelimeRace)
        {
            return pawn;
        }

        var tracker = GetMorphTracker();
        if (tracker == null)
        {
            return null;
        }

        var isMorphed = Traverse.Create(tracker)
            .Method("IsMorphedAnimal", pawn)
            .GetValue<bool>();

        if (!isMorphed)
        {
            return null;
        }

        var colonistForm = Traverse.Create(tracker)
            .Method("GetColonistForm", pawn)
            .GetValue<Pawn>();

        return colonistForm != null && colonistForm.def == koelimeRace
            ? colonistForm
            : null;
    }

    /// <summary>
    /// Registers only when the pawn is absent, so a pawn already tracked keeps its entry until
    /// SetFavorLevel overwrites the value.
    /// </summary>
    private static void EnsureRegistered(GameComponent_RelationshipLevel component, Pawn pawn)
    {
        var dict = Traverse.Create(component)
            .Field("relationshipLevelCurrent")
            .GetValue<Dictionary<Pawn, float>>();

        if (dict == null || !dict.ContainsKey(pawn))
        {
            component.RegisterPawn(pawn);
        }
    }

    private static void ResetRelationRewards(Pawn pawn)
    {
        // The reward lists come from the RelationData extension on her race def. Without that
        // extension nothing is removed.
        var data = pawn.def.GetModExtension<RelationData>();
        if (data == null)
        {
            return;
        }

        // Null when the morph tracker is missing or returns no animal form, and in that case only
        // the colonist form is cleared.
        var animalForm = TryGetAnimalForm(pawn);

        foreach (var stage in data.stages)
        {
            RemoveAbilities(pawn, stage.abilities);
            RemoveAbilities(pawn, stage.discardAbilities);
            RemoveHediffs(pawn, stage.hediffs);

            if (animalForm != null)
            {
                RemoveAbilities(animalForm, stage.animalAbilities);
                RemoveAbilities(animalForm, stage.discardAnimalAbilities);
                RemoveHediffs(animalForm, stage.animalHediffs);
            }
        }

        // The buff maker hediff is stripped from both forms outside the stage loop. A missing def
        // is ignored by RemoveHediff.
        RemoveHediff(pawn, DefDatabase<HediffDef>.GetNamedSilentFail(KoelimeBuffMakerDefName));
        if (animalForm != null)
        {
            RemoveHediff(animalForm, DefDatabase<HediffDef>.GetNamedSilentFail(KoelimeBuffMakerDefName));
        }
    }

    private static Pawn? TryGetAnimalForm(Pawn pawn)
    {
        var tracker = GetMorphTracker();
        return tracker == null
            ? null
            : Traverse.Create(tracker)
                .Method("GetAnimalForm", pawn)
                .GetValue<Pawn>();
    }

    /// <summary>
    /// Read through a property by name. A component without that property gives null, and the morph
    /// lookups are then skipped.
    /// </summary>
    private static object? GetMorphTracker()
    {
        var component = Current.Game.GetComponent<GameComponent_RelationshipLevel>();
        return Traverse.Create(component)
            .Property("MorphTracker_GameComponent")
            .GetValue();
    }

    private static void RemoveAbilities(Pawn pawn, List<AbilityDef>? abilities)
    {
        if (pawn?.abilities == null || abilities == null)
        {
            return;
        }

        foreach (var ability in abilities)
        {
            // Skips null entries and abilities the pawn does not have, so the lists may name
            // abilities that were never granted.
            if (ability != null && pawn.abilities.GetAbility(ability) != null)
            {
                pawn.abilities.RemoveAbility(ability);
            }
        }
    }

    private static void RemoveHediffs(Pawn pawn, List<HediffDef>? hediffs)
    {
        if (hediffs == null)
        {
            return;
        }

        foreach (var hediff in hediffs)
        {
            RemoveHediff(pawn, hediff);
        }
    }

    private static void RemoveHediff(Pawn pawn, HediffDef? hediff)
    {
        if (pawn?.health?.hediffSet == null || hediff == null)
        {
            return;
        }

        // Loops until none remain, removing every instance of the def rather than just the first.
        while (pawn.health.hediffSet.GetFirstHediffOfDef(hediff) != null)
        {
            pawn.health.RemoveHediff(pawn.health.hediffSet.GetFirstHediffOfDef(hediff));
        }
    }
}
