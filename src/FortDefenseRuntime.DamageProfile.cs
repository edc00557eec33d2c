using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Names the component kind of a damage-conversion rule. A rule whose category side is Auto
    /// converts an elemental component (a damage type); any other category names a delivery kind.
    /// </summary>
    private static class DamageComponentCategory
    {
        public const FortDamageCategory Elemental = FortDamageCategory.Auto;
    }

    /// <summary>
    /// Seconds between two manual champion attacks at the fastest; the manual attack cooldown is
    /// floored at the same value.
    /// </summary>
    private const double MinimumPlayerAttackCadenceSeconds = 0.16;

    private int PassiveLevel(string id) => _passiveUpgradeLevels.GetValueOrDefault(id);

    private int RealmEchoLevel(string id) => _upgradeLevels.GetValueOrDefault(id);

    private bool BardSongActive => HasEffect("bard_song_damage") || HasEffect("bard_song_cadence") || HasEffect("bard_song_defense");

    /// <summary>
    /// The profile a hit starts with, before damage conversions. An explicit type or category wins;
    /// otherwise the registered source decides; a delivery type (Melee, Projectile, Siege) also
    /// brings its category; what is still unresolved takes the fallback category, and a delivery
    /// category with no type deals Physical damage.
    /// </summary>
    private static FortDamageProfile ResolveBaseFortDamageProfile(string source, FortDamageType damageType, FortDamageCategory damageCategory, FortDamageCategory fallbackCategory)
    {
        FortDamageSourceDefinition definition = null;
        bool known = !string.IsNullOrEmpty(source) && FortDefenseDamageSources.TryGet(source, out definition);
        FortDamageProfile legacy = FortDamageProfile.FromLegacy(damageType);
        FortDamageType type = damageType != FortDamageType.Auto
            ? legacy.Type
            : known ? FortDamageProfile.NormalizeType(definition.DamageType) : FortDamageType.Auto;
        FortDamageCategory category = damageCategory != FortDamageCategory.Auto
            ? damageCategory
            : FortDamageProfile.IsLegacyCategory(damageType)
                ? legacy.Category
                : known && definition.Category != FortDamageCategory.Auto
                    ? definition.Category
                    : fallbackCategory != FortDamageCategory.Auto
                        ? fallbackCategory
                        : FortDamageProfile.DefaultCategoryForType(type);
        if (type == FortDamageType.Auto && category is FortDamageCategory.Melee or FortDamageCategory.Projectile or FortDamageCategory.Siege)
        {
            type = FortDamageType.Physical;
        }
        return new FortDamageProfile(category, type);
    }

    /// <summary>
    /// The profile a source's damage is recorded under: its base profile after the owned damage
    /// conversions.
    /// </summary>
    private FortDamageProfile ResolveFortDamageProfile(string source, FortDamageType damageType, FortDamageCategory damageCategory)
    {
        return ConvertFortDamageProfile(ResolveBaseFortDamageProfile(source, damageType, damageCategory, FortDamageCategory.Auto));
    }

    /// <summary>
    /// Applies each owned damage-conversion oath once, in table order. The active rules are cached
    /// and rebuilt after InvalidateDamageConversionCache.
    /// </summary>
    private FortDamageProfile ConvertFortDamageProfile(FortDamageProfile profile)
    {
        if (!_damageConversionCacheValid)
        {
            _activeDamageConversionCount = 0;
            foreach (var (id, level) in _majorUpgradeLevels)
            {
                if (level <= 0 || _activeDamageConversionCount >= _activeDamageConversions.Length)
                    continue;
                FortDamageConversionRule rule = DamageConversionRule(id);
                if (rule != default)
                    _activeDamageConversions[_activeDamageConversionCount++] = rule;
            }
            _damageConversionCacheValid = true;
        }

        for (int i = 0; i < _activeDamageConversionCount; i++)
        {
            if (_activeDamageConversions[i].Matches(profile))
                profile = _activeDamageConversions[i].Apply(profile);
        }
        return profile;
    }

    private void InvalidateDamageConversionCache()
    {
        _damageConversionCacheValid = false;
        _activeDamageConversionCount = 0;
    }

    /// <summary>
    /// Fort and champion damage: the oath_damage passive, unbroken vow damage boons and an active
    /// bard song (stronger with the song upgrades).
    /// </summary>
    private float PassiveDamageMultiplier()
    {
        float multiplier = (1f + PassiveLevel("oath_damage") * 0.03f) * BossVowDamageMultiplier();
        if (HasEffect("bard_song_damage"))
            multiplier *= 1.05f + _upgradeLevels["bard_song"] * 0.015f + _upgradeLevels["bard_battle_hymn"] * 0.02f + _upgradeLevels["epic_ballad"] * 0.01f;
        return multiplier;
    }

    /// <summary>
    /// Melee-specific scaling on top of the Melee category passive: Master Smith, the Hundred Blows
    /// mythic and the vow melee boon.
    /// </summary>
    private float PassiveMeleeDamageMultiplier()
    {
        return (1f + _upgradeLevels["master_smith"] * 0.02f + HundredBlowsMeleeBonus()) * BossVowMeleeDamageMultiplier();
    }

    /// <summary>
    /// Spell and spell-status potency: Spellcraft (its potency stays besides its category bonus)
    /// and the vow spell boon.
    /// </summary>
    private float PassiveSpellPotencyMultiplier()
    {
        return (1f + PassiveLevel("spellcraft") * 0.03f) * BossVowSpellPotencyMultiplier();
    }

    /// <summary>
    /// Applied by DealDamage to Siege-category sources: the Wall Answers Back mythic and the
    /// Giant-Answering realm echo (+5% Siege per level).
    /// </summary>
    private float PassiveSiegePotencyMultiplier()
    {
        return 1f + WallAnswersBackBonus() + RealmEchoLevel("realm_echo_fomorian_shore_giant_answering") * 0.05f;
    }

    /// <summary>
    /// Applied by DealDamage to Spirit damage: the Fifth Breath Remembers mythic.
    /// </summary>
    private float SpiritMythicPotencyMultiplier()
    {
        return 1f + FifthBreathRemembersBonus();
    }

    /// <summary>
    /// Bleed pools and bleed builds: the Wound Keeps Count mythic.
    /// </summary>
    private float PassiveBleedPotencyMultiplier()
    {
        return 1f + WoundKeepsCountBonus();
    }

    /// <summary>
    /// Damage that statuses deal when applied (freeze bite, heavy fog, winter chill): the
    /// status_weaving passive.
    /// </summary>
    private float PassiveStatusApplicationPotencyMultiplier()
    {
        return 1f + PassiveLevel("status_weaving") * 0.03f;
    }

    /// <summary>
    /// A cooldown factor, so lower is faster: champion_cadence (2% per level), the vow cadence
    /// boon, and an active bard song with Battle Hymn and War Drums.
    /// </summary>
    private float PassiveCadenceMultiplier()
    {
        float multiplier = Math.Max(0.55f, 1f - PassiveLevel("champion_cadence") * 0.02f) * BossVowCadenceMultiplier();
        if (HasEffect("bard_song_cadence"))
            multiplier *= Math.Max(0.78f, 0.96f - _upgradeLevels["bard_battle_hymn"] * 0.02f - _upgradeLevels["war_drums"] * 0.015f);
        return multiplier;
    }

    /// <summary>
    /// The category axis of DealDamage: one category passive per delivery kind.
    /// </summary>
    private float PassiveDamageCategoryMultiplier(FortDamageCategory category)
    {
        return category switch
        {
            FortDamageCategory.Melee => 1f + PassiveLevel("melee_pressure") * 0.035f,
            FortDamageCategory.Projectile => 1f + PassiveLevel("projectile_focus") * 0.03f,
            FortDamageCategory.Siege => 1f + PassiveLevel("siege_focus") * 0.03f,
            FortDamageCategory.Spell => 1f + PassiveLevel("spellcraft") * 0.03f,
            FortDamageCategory.Status => 1f + PassiveLevel("status_weaving") * 0.03f,
            _ => 1f
        };
    }

    /// <summary>
    /// The type axis of DealDamage: the damage-type passives (5% per level) and the realm echoes
    /// that name a damage type.
    /// </summary>
    private float PassiveDamageTypeMultiplier(FortDamageType type)
    {
        return FortDamageProfile.NormalizeType(type) switch
        {
            FortDamageType.Physical => 1f + PassiveLevel("physical_potency") * 0.05f,
            FortDamageType.Fire => 1f + PassiveLevel("fire_potency") * 0.05f
                + RealmEchoLevel("realm_echo_fomorian_shore_ashen_conversion") * 0.03f
                + RealmEchoLevel("realm_echo_red_anvil_threshold_banked_embers") * 0.04f
                + RealmEchoLevel("realm_echo_red_anvil_threshold_red_anvil_word") * 0.02f,
            FortDamageType.Frost => 1f + PassiveLevel("frost_potency") * 0.05f
                + RealmEchoLevel("realm_echo_fomorian_shore_ashen_conversion") * 0.03f,
            FortDamageType.Spirit => 1f + PassiveLevel("spirit_potency") * 0.05f
                + RealmEchoLevel("realm_echo_sidhe_mound_spoken_names") * 0.04f,
            FortDamageType.Bleed => 1f + PassiveLevel("bleed_potency") * 0.05f
                + RealmEchoLevel("realm_echo_blackthorn_grove_thorn_debt") * 0.07f,
            _ => 1f
        };
    }

    /// <summary>
    /// Projectile speed and reach: projectile_force (4% per level), the Farraige projectile
    /// talents, Resonant Refrain while a bard song plays, and the vow projectile-speed boon.
    /// </summary>
    private float PassiveProjectileSpeedMultiplier()
    {
        return (1f + PassiveLevel("projectile_force") * 0.04f
            + TalentRank("farraige_tidecraft") * 0.02f
            + TalentRank("farraige_storm_fletching") * 0.03f
            + TalentRank("farraige_saltroad_arrows") * 0.04f
            + (BardSongActive ? _upgradeLevels["bard_resonant_refrain"] * 0.03f : 0f)) * BossVowProjectileSpeedMultiplier();
    }

    /// <summary>
    /// Repairs and heals: oath_recovery (4% per level), the Drowned Repair and Mercy Hearth realm
    /// echoes, and the vow repair boon.
    /// </summary>
    private float PassiveRepairMultiplier()
    {
        return (1f + PassiveLevel("oath_recovery") * 0.04f
            + RealmEchoLevel("realm_echo_drowned_sea_road_drowned_repair") * 0.06f
            + RealmEchoLevel("realm_echo_red_anvil_threshold_mercy_hearth") * 0.08f) * BossVowRepairMultiplier();
    }

    /// <summary>
    /// Damage a projectile carries when fired: Steel Arrowheads and Master Smith, Tempered Spears
    /// for spears, the Farraige projectile talents, the Ninth Tide realm echo and the vow
    /// projectile boon.
    /// </summary>
    private float ProjectileDamageMultiplier(ProjectileKind kind)
    {
        float multiplier = 1f
            + _upgradeLevels["steel_arrowheads"] * 0.04f
            + _upgradeLevels["master_smith"] * 0.02f
            + TalentRank("farraige_storm_fletching") * 0.03f
            + TalentRank("farraige_saltroad_arrows") * 0.05f
            + RealmEchoLevel("realm_echo_drowned_sea_road_ninth_tide") * 0.04f;
        if (kind == ProjectileKind.Spear)
            multiplier += _upgradeLevels["tempered_spears"] * 0.04f;
        return multiplier * BossVowProjectileDamageMultiplier();
    }

    /// <summary>
    /// Mist (and, through the same boons, chill) duration: the White-Mist Pact talent, the Ninth
    /// Tide realm echo, an active Siocain clan and the vow status-duration boon.
    /// </summary>
    private double MistDurationMultiplier()
    {
        return (1.0
            + TalentRank("siocain_white_mist") * 0.05
            + RealmEchoLevel("realm_echo_drowned_sea_road_ninth_tide") * 0.06
            + (ActiveClanIds().Contains("clan.siocain", StringComparer.Ordinal) ? 0.12 : 0.0)) * BossVowStatusDurationMultiplier();
    }

    /// <summary>
    /// The player's clan repair multiplier is applied separately; this adds half of each allied
    /// champion clan's repair bonus.
    /// </summary>
    private float ClanRepairMultiplier()
    {
        float bonus = 0f;
        foreach (var ally in _alliedChampions)
            bonus += Math.Max(0f, ally.Clan.RepairMultiplier - 1f) * 0.5f;
        return 1f + bonus;
    }

    /// <summary>
    /// Siocain's winter-breath oath lengthens freezes while the clan is the player's or an ally's.
    /// </summary>
    private double ClanFreezeDurationMultiplier()
    {
        return ActiveClanIds().Contains("clan.siocain", StringComparer.Ordinal) ? 1.15 : 1.0;
    }

    /// <summary>
    /// The player's clan passive for the hit: categories come from the source profile and types
    /// from the converted one, as in DealDamage.
    /// </summary>
    private float ClanDamageProfileMultiplier(EnemyState enemy, FortDamageProfile sourceProfile, FortDamageProfile convertedProfile)
    {
        FortDamageCategory category = sourceProfile.Category;
        FortDamageType type = convertedProfile.Type;
        return _clan.Id switch
        {
            "clan.ri" when category is FortDamageCategory.Melee or FortDamageCategory.Siege => 1.08f,
            "clan.dorcha" when type == FortDamageType.Bleed && enemy.ExposedSeconds > 0 => 1.15f,
            "clan.dorcha" when category == FortDamageCategory.Projectile => 1.06f,
            "clan.farraige" when category == FortDamageCategory.Projectile && (HasMistStatus(enemy) || HasChillStatus(enemy)) => 1.12f,
            "clan.solais" when type == FortDamageType.Spirit => 1.08f,
            "clan.ceardai" when category == FortDamageCategory.Status && type is FortDamageType.Fire or FortDamageType.Bleed => 1.12f,
            "clan.ceardai" when type == FortDamageType.Fire || category == FortDamageCategory.Siege => 1.08f,
            "clan.siocain" when type == FortDamageType.Frost => enemy.FreezeSeconds > 0 ? 1.16f : 1.1f,
            _ => 1f
        };
    }

    /// <summary>
    /// While a Name-Eater's Name Fragment lives in a boss fight, the suppressed damage type deals
    /// 35% to everything except the fragment itself.
    /// </summary>
    private float BossNameSuppressionMultiplier(EnemyState enemy, FortDamageType type)
    {
        if (!_bossFightActive || type == FortDamageType.Auto || type != _nameEaterSuppressedDamageType || enemy.ObjectiveKind == BossObjectiveKind.NameFragment)
            return 1f;
        foreach (var other in _enemies)
        {
            if (other.ObjectiveKind == BossObjectiveKind.NameFragment && other.Hp > 0f)
                return 0.35f;
        }
        return 1f;
    }

    /// <summary>
    /// The damage type with the most damage recorded this run; Physical when nothing is recorded.
    /// </summary>
    private FortDamageType TopDamageTypeThisRun()
    {
        var top = _damageByType
            .Where(item => item.Key != FortDamageType.Auto && item.Value > 0f)
            .OrderByDescending(item => item.Value)
            .FirstOrDefault();
        return top.Value > 0f ? top.Key : FortDamageType.Physical;
    }

    /// <summary>
    /// Upgrades on the melee path, counted like SiegePathInvestment.
    /// </summary>
    private int MeleePathInvestment()
    {
        return _upgradeLevels["warrior_patrol"] + _upgradeLevels["warrior_company"] + _upgradeLevels["warrior_veterans"] + _upgradeLevels["spear_company"] + _upgradeLevels["hedge_spears"] + _upgradeLevels["veteran_phalanx"] + _majorUpgradeLevels["many_speared_oath"] + _majorUpgradeLevels["walking_spear_hedge"] + _majorUpgradeLevels["living_bulwark"];
    }

    /// <summary>
    /// Upgrades on the bleed path, counted like SiegePathInvestment.
    /// </summary>
    private int BleedPathInvestment()
    {
        return _upgradeLevels["blackthorn_stakes"] + _upgradeLevels["blood_axe"] + _upgradeLevels["hidden_spears"] + _upgradeLevels["spike_ditch"] + _upgradeLevels["thorn_woven_walls"] + _upgradeLevels["banner_red_snow"] + _majorUpgradeLevels["red_branch_rite"] + _majorUpgradeLevels["wolf_bleed"] + _majorUpgradeLevels["blood_burst"];
    }

    /// <summary>
    /// Run luck plus the temporary luck granted for the current reward screen.
    /// </summary>
    private int EffectiveLuck() => _luck + _temporaryLuck;

    /// <summary>
    /// Grants temporary luck with the given percent chance; returns whether it was granted.
    /// </summary>
    private bool TryGrantRavenTemporaryLuck(int amount, int chancePercent)
    {
        if (amount <= 0 || _random.Next(100) >= chancePercent)
            return false;
        _temporaryLuck += amount;
        return true;
    }
}
