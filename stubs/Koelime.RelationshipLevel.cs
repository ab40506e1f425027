/*
 * A small working replacement for the other mod's relationship component, morph tracker and
 * RelationData, written from the compat mod's callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace Koelime.RelationshipLevel;

public class RelationData : DefModExtension
{
    public List<RelationStage> stages = new();
}

public class RelationStage
{
    public List<AbilityDef>? abilities;
    public List<AbilityDef>? discardAbilities;
    public List<HediffDef>? hediffs;
    public List<AbilityDef>? animalAbilities;
    public List<AbilityDef>? discardAnimalAbilities;
    public List<HediffDef>? animalHediffs;
}

public class GameComponent_RelationshipLevel : GameComponent
{
    private readonly Dictionary<Pawn, float> relationshipLevelCurrent = new();
    private readonly Dictionary<Pawn, int> relationshipLevelPocessed = new();
#pragma warning disable CS0169 // Written through reflection.
    private Pawn? givenPawn;
#pragma warning restore CS0169

    public MorphTracker_GameComponent? MorphTracker_GameComponent => Current.Game.GetComponent<MorphTracker_GameComponent>();

    public void RegisterPawn(Pawn pawn)
    {
        relationshipLevelCurrent[pawn] = 0f;
        relationshipLevelPocessed[pawn] = 0;
    }

    /// <summary>
    /// Grants the rewards of every stage from the processed count up to the whole part of the level,
    /// hers to her and the animal ones to her animal form, and stores the new processed count.
    /// </summary>
    public void RecalculateRelationAbility(Pawn pawn)
    {
        var stages = pawn.def.GetModExtension<RelationData>()?.stages ?? new List<RelationStage>();
        var reached = Math.Min((int)relationshipLevelCurrent[pawn], stages.Count - 1);
        var animalForm = MorphTracker_GameComponent?.GetAnimalForm(pawn);
        for (var i = relationshipLevelPocessed[pawn]; i <= reached; i++)
        {
            Grant(pawn, stages[i].abilities, stages[i].hediffs, stages[i].discardAbilities);
            Grant(animalForm, stages[i].animalAbilities, stages[i].animalHediffs, stages[i].discardAnimalAbilities);
        }

        relationshipLevelPocessed[pawn] = reached + 1;
    }

    private static void Grant(Pawn? pawn, List<AbilityDef>? abilities, List<HediffDef>? hediffs, List<AbilityDef>? discard)
    {
        if (pawn == null)
        {
            return;
        }

        abilities?.ForEach(pawn.abilities.GainAbility);
        hediffs?.ForEach(hediff => pawn.health.AddHediff(hediff));
        discard?.ForEach(pawn.abilities.RemoveAbility);
    }
}

public class MorphTracker_GameComponent : GameComponent
{
    private readonly Dictionary<Pawn, Pawn> animalForms = new();

    public bool IsMorphedAnimal(Pawn pawn) => animalForms.ContainsValue(pawn);

    public Pawn? GetColonistForm(Pawn animal) => animalForms.FirstOrDefault(pair => pair.Value == animal).Key;

    public Pawn? GetAnimalForm(Pawn colonist) => animalForms.TryGetValue(colonist, out var animal) ? animal : null;

    /// <summary>Her animal form takes her place on her map.</summary>
    public void Morph(Pawn colonist, Pawn animalForm)
    {
        animalForms[colonist] = animalForm;
        animalForm.SetFaction(colonist.Faction);
        GenSpawn.Spawn(animalForm, colonist.Position, colonist.Map!);
        colonist.DeSpawn();
    }
}
