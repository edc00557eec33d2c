/*
 * Holds a fixed list of eight enemy aura kinds, builds a display definition for any kind, and
 * picks a kind from an integer seed. Get maps each kind to its name, description, effect key, a
 * second key string, tint colour and the same 380 value, and falls back to a no-aura definition.
 * Select indexes into AuraKinds, so the list's order decides which seed yields which aura.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace MelreDex.Runtime;

internal static class FortDefenseEnemyAuraCatalog
{
    /// <summary>
    /// The order of this list is what Select indexes into, so reordering or adding entries changes
    /// the aura every existing seed maps to.
    /// </summary>
    public static IReadOnlyList<EnemyAuraKind> AuraKinds { get; } = new[]
    {
        EnemyAuraKind.HoarfrostMantle,
        EnemyAuraKind.AshenWard,
        EnemyAuraKind.MistVeil,
        EnemyAuraKind.OathbreakerStandard,
        EnemyAuraKind.ThornCommunion,
        EnemyAuraKind.SaltIronHide,
        EnemyAuraKind.GraveChoir,
        EnemyAuraKind.BellOfSilence
    };

    /// <summary>
    /// Each call builds a new definition rather than returning a cached one. None, and any value
    /// without its own arm, falls through to the last arm.
    /// </summary>
    public static EnemyAuraDefinition Get(EnemyAuraKind kind)
    {
        // The fallback arm has an empty effect key and a colour with zero alpha, so it draws
        // nothing visible. It reports its kind as None even when the kind passed in was some other
        // unmatched value.
        return kind switch
        {
            EnemyAuraKind.HoarfrostMantle => new EnemyAuraDefinition(kind, "Hoarfrost Mantle", "Nearby allies resist Frost, Chill, and Freeze.", "vfx.enemy_aura.hoarfrost_mantle", "spellcraft", new Color(0.58f, 0.88f, 1f, 0.68f), 380f),
            EnemyAuraKind.AshenWard => new EnemyAuraDefinition(kind, "Ashen Ward", "Nearby allies resist Fire and Bleed.", "vfx.enemy_aura.ashen_ward", "oath_recovery", new Color(1f, 0.42f, 0.18f, 0.64f), 380f),
            EnemyAuraKind.MistVeil => new EnemyAuraDefinition(kind, "Mist Veil", "Nearby enemies take less Projectile damage unless Exposed.", "vfx.enemy_aura.mist_veil", "projectile_focus", new Color(0.58f, 0.84f, 0.86f, 0.58f), 380f),
            EnemyAuraKind.OathbreakerStandard => new EnemyAuraDefinition(kind, "Oathbreaker Standard", "Nearby enemies deal more damage.", "vfx.enemy_aura.oathbreaker_standard", "oath_damage", new Color(0.92f, 0.22f, 0.18f, 0.66f), 380f),
            EnemyAuraKind.ThornCommunion => new EnemyAuraDefinition(kind, "Thorn Communion", "Nearby enemies take less Melee damage.", "vfx.enemy_aura.thorn_communion", "melee_pressure", new Color(0.76f, 0.12f, 0.22f, 0.62f), 380f),
            EnemyAuraKind.SaltIronHide => new EnemyAuraDefinition(kind, "Salt-Iron Hide", "Nearby allies resist Siege and projectiles.", "vfx.enemy_aura.salt_iron_hide", "projectile_force", new Color(0.76f, 0.78f, 0.68f, 0.62f), 380f),
            EnemyAuraKind.GraveChoir => new EnemyAuraDefinition(kind, "Grave Choir", "Nearby fallen allies may leave spirit echoes.", "vfx.enemy_aura.grave_choir", "oath_recovery", new Color(0.72f, 0.86f, 1f, 0.58f), 380f),
            EnemyAuraKind.BellOfSilence => new EnemyAuraDefinition(kind, "Bell of Silence", "Nearby allies cannot be critically hit.", "vfx.enemy_aura.bell_silence", "critical_chance", new Color(0.92f, 0.82f, 0.56f, 0.62f), 380f),
            _ => new EnemyAuraDefinition(EnemyAuraKind.None, "No Aura", "No special aura.", string.Empty, "oath_damage", new Color(1f, 1f, 1f, 0f), 380f)
        };
    }

    /// <summary>
    /// The seed may be negative, but it must not be int.MinValue, because Math.Abs throws
    /// OverflowException for that value.
    /// </summary>
    public static EnemyAuraKind Select(int seed)
    {
        // Taking the absolute value before the modulo keeps the index in 0..Count-1. For example,
        // a seed of -11 gives 11 % 8 = 3, which selects OathbreakerStandard.
        var index = Math.Abs(seed) % AuraKinds.Count;
        return AuraKinds[index];
    }
}
