/*
 * Holds Realm Shift runtime data and policy: a mutable hazard record, a pulsing overlay colour,
 * reward lookups over the catalog, and the checks for when a shift may start. IsEligible gates a
 * shift on phase, active fights, cooldowns and the upcoming wave. SelectRealm then picks a realm
 * not yet completed in the current cycle, mixing the wave number with a random draw.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreDex.Runtime;

/// <summary>
/// Runtime state for an active localized hazard inside a Realm Shift.
/// </summary>
internal sealed class RealmHazardState
{
    public RealmHazardState(string realmId, Vector2 position, float radius, double duration, double tickCadence)
    {
        RealmId = realmId;
        Position = position;
        Radius = radius;
        Duration = duration;
        // Remaining starts at the full duration. Only it and TickTimer have setters, so they hold
        // the countdown state while every other member stays fixed.
        Remaining = duration;
        TickCadence = tickCadence;
    }

    public string RealmId { get; }

    public Vector2 Position { get; }

    public float Radius { get; }

    public double Duration { get; }

    public double Remaining { get; set; }

    public double TickCadence { get; }

    public double TickTimer { get; set; }
}

/// <summary>
/// Read-only drawing policy for Realm Shift atmospheres so renderer work has no simulation side effects.
/// </summary>
internal static class FortDefenseRealmShiftRendering
{
    public static Color OverlayColor(RealmDefinition realm, double elapsedSeconds)
    {
        // The pulse swings between 0.64 and 1.0, with a period of about 3.7 seconds. Only alpha is
        // scaled, so a tint alpha of 0.5 varies from 0.32 to 0.5.
        var pulse = 0.82f + 0.18f * Mathf.Sin((float)elapsedSeconds * 1.7f);
        return new Color(realm.Tint.R, realm.Tint.G, realm.Tint.B, realm.Tint.A * pulse);
    }
}

/// <summary>
/// Read-only catalog helpers for Realm Echo rewards.
/// </summary>
internal static class FortDefenseRealmShiftRewards
{
    public static IEnumerable<string> RewardIds => FortDefenseRealmShiftCatalog.Rewards.Select(reward => reward.Id);

    public static bool IsReward(string id) => FortDefenseRealmShiftCatalog.IsRealmReward(id);

    public static RealmRewardDefinition Definition(string id)
    {
        // Unknown ids throw instead of returning null, so callers unsure of an id should check
        // IsReward first.
        if (!FortDefenseRealmShiftCatalog.TryGetReward(id, out var reward)) throw new KeyNotFoundException("Unknown Realm Echo reward id: " + id);
        return reward;
    }

    public static IEnumerable<RealmRewardDefinition> RewardsForRealm(string realmId) =>
        FortDefenseRealmShiftCatalog.Rewards.Where(reward => reward.RealmId == realmId);

    public static IEnumerable<string> ChoicesForRealm(string realmId) => RewardsForRealm(realmId).Select(reward => reward.Id);

    /// <summary>
    /// Unknown realm ids throw, so every realm needing a stone cache must be listed here.
    /// </summary>
    public static string StoneCacheForRealm(string realmId) => realmId switch
    {
        "sidhe_mound" => "realm_echo_sidhe_mound_ward_stone_cache",
        "drowned_sea_road" => "realm_echo_drowned_sea_road_mist_stone_cache",
        "blackthorn_grove" => "realm_echo_blackthorn_grove_spear_stone_cache",
        "fomorian_shore" => "realm_echo_fomorian_shore_spear_stone_cache",
        "red_anvil_threshold" => "realm_echo_red_anvil_threshold_hearth_stone_cache",
        _ => throw new KeyNotFoundException("Unknown Realm Shift stone cache: " + realmId)
    };
}

/// <summary>
/// Eligibility and realm selection policy for Realm Shifts.
/// </summary>
internal static class FortDefenseRealmShiftSystem
{
    public static bool IsEligible(
        int wave,
        GamePhase phase,
        bool bossFightActive,
        bool rivalFightActive,
        bool eventFightActive,
        bool realmShiftActive,
        int lastEventWave,
        int lastRealmShiftWave,
        bool hasSeenRealmShift)
    {
        if (phase != GamePhase.Upgrade || wave < FortDefenseRealmShiftCatalog.FirstEligibleWave || bossFightActive || rivalFightActive || eventFightActive || realmShiftActive)
        {
            return false;
        }

        // The wave must be at least the cooldown past both the last event and the last realm
        // shift.
        if (wave - lastEventWave < FortDefenseRealmShiftCatalog.SpecialWaveCooldown || wave - lastRealmShiftWave < FortDefenseRealmShiftCatalog.SpecialWaveCooldown) return false;
        // This looks at the upcoming wave, so a shift never sits right before a boss, rival or
        // mythic-reward wave.
        if (FortDefenseWaveRules.IsBossWave(wave + 1) || FortDefenseWaveRules.IsRivalWave(wave + 1) || (wave + 1) % FortDefenseWaveRules.MythicRewardInterval == 0)
        {
            return false;
        }

        var firstSoftWave = hasSeenRealmShift || wave <= FortDefenseRealmShiftCatalog.FirstGuaranteedWindowEnd;
        // Until a shift has been seen and once past the guaranteed window, only waves with
        // remainder 2 or 5 mod 9 qualify, such as 11, 14, 20 and 23.
        return firstSoftWave || wave % 9 == 2 || wave % 9 == 5;
    }

    public static string SelectRealm(IReadOnlySet<string> cycleCompleted, int wave, Random random)
    {
        var all = FortDefenseRealmShiftCatalog.Realms.Select(realm => realm.Id).ToList();
        var unused = all.Where(id => !cycleCompleted.Contains(id)).ToList();
        // Once every realm is completed in the cycle, the full list is used again.
        if (unused.Count == 0) unused = all;
        // Math.Abs covers a negative remainder if the sum wraps. With wave 4, draw 100 and 3
        // realms, (68+100)%3 gives index 0.
        var index = Math.Abs((wave * 17 + random.Next(0, int.MaxValue)) % unused.Count);
        return unused[index];
    }
}
