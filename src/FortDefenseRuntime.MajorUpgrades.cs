using System;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Takes one pick from the major reward screen (Major, Mythic or conversion oath). Most majors
    /// work through their level alone; the few whose text promises an immediate effect apply it
    /// here. A boss vow left pending by the boss follows; otherwise the next wave begins.
    /// </summary>
    private bool ApplyMajorUpgrade(string id)
    {
        if (_phase != GamePhase.MajorUpgrade || !CanApplyMajorUpgrade(id))
        {
            return false;
        }

        _majorUpgradeLevels[id]++;
        _discoveredUpgradeIds.Add(id);
        PlaySfx(DamageConversionSfxKey(id), 1f, 0.25);
        var level = _majorUpgradeLevels[id];
        switch (id)
        {
            case "abundance_cauldron":
                _fortMaxHp += 120f;
                RepairFort(240f);
                break;
            case "silver_hand":
                _abilityOneCooldown = 0;
                _abilityTwoCooldown = 0;
                _abilityThreeCooldown = 0;
                break;
            case "legendary_echoes":
                _memorySpiritCharges = Math.Min(30, _memorySpiritCharges + 2 + level);
                break;
            case "never_drink_alone":
                // The two drunken lines normally exclude each other; this oath brings in the one
                // still missing.
                if (_upgradeLevels["drunken_warrior"] <= 0)
                {
                    _upgradeLevels["drunken_warrior"] = 1;
                    _drunkenWarriorPosition = FortPosition + new Vector2(-280, 260.0f);
                    _drunkenWarriorTimer = 0;
                }
                if (_upgradeLevels["drunken_bard"] <= 0)
                {
                    _upgradeLevels["drunken_bard"] = 1;
                    _bardSongTimer = 0;
                }
                break;
            case "living_ramparts" or "wall_has_names":
                foreach (var segment in _wallSegments)
                {
                    segment.MaxHp = Math.Max(segment.MaxHp, WallSegmentMaxHp(segment.Ring));
                }
                break;
        }

        if (IsDamageConversionOath(id))
        {
            InvalidateDamageConversionCache();
        }
        _conversionOathRewardActive = false;
        _damageConversionOathRewardActive = false;
        AppendDiagnosticLog("major_upgrade:" + id);
        if (!TryStartBossVowReward())
        {
            BeginNextWave();
        }
        return true;
    }
}
