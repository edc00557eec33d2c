/*
 * Resolves what a critical hit does, what certain kills trigger and how frost shatters split their
 * damage, and it drives the control's Godot lifecycle: setup, input, per-frame update and drawing.
 * Most gameplay paths read the same shared state: the live enemy list, the selected clan's id and
 * the upgrade, major-upgrade and talent levels. Each frame, _Process updates audio, diagnostics,
 * controller and ceremony. During play it hands off to UpdatePlayingWithSpeed, which splits the
 * scaled frame time into capped UpdatePlaying steps. _Draw then paints the world under a scale and
 * offset transform and overlays screen-space damage numbers. The ForSmoke members read or reset
 * runtime state directly for automated smoke runs.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using static MelreDex.Runtime.FortDefenseClanCatalog;

namespace MelreDex.Runtime
{
    public partial class FortDefenseRuntime : Control
    {
        /// <summary>
        /// Effect size grows with the damage dealt: radius is 145 + min(90, damage × 0.18), so 300
        /// damage gives 199 and anything from 500 up is capped at 235. The sound pitch varies
        /// randomly between 0.95 and 1.05. The category switch and the type switch run one after
        /// the other and do not exclude each other, so a fire projectile crit gets both the
        /// ricochet and the burn.
        /// </summary>
        private void ApplyCriticalEffect(EnemyState enemy, FortDamageProfile profile, float appliedDamage, string source)
        {
            AddVfx(CriticalVfxKey(profile), enemy.Position, 145f + Math.Min(90f, appliedDamage * 0.18f), 0.48);
            PlaySfx("critical." + CriticalIdentityName(profile), 0.95f + _random.NextSingle() * 0.1f, 0.16);
            switch (profile.Category)
            {
                case FortDamageCategory.Melee:
                    ApplyFracture(enemy, 0.65);
                    // Melee crits splash 18% of the applied damage onto enemies within 96 units of
                    // the target.
                    DamageEnemiesNearDerived(enemy.Position, 96f, appliedDamage * 0.18f, FortDefenseDamageSources.MeleeCriticalCleave);
                    if (_clan.Id == "clan.luatha")
                    {
                        ReduceLuathaCriticalCooldowns();
                    }

                    break;
                case FortDamageCategory.Projectile:
                    // The ricochet picks the nearest other living enemy inside the scaled 260-unit
                    // radius, never the crit target itself. If none qualifies, nothing else
                    // happens in this branch except the Dorcha exposure.
                    EnemyState ricochet = _enemies
                        .Where(item => item != enemy && item.Hp > 0f && item.Position.DistanceTo(enemy.Position) <= AreaRadius(260.0f))
                        .OrderBy(item => item.Position.DistanceTo(enemy.Position))
                        .FirstOrDefault();

                    if (ricochet != null)
                    {
                        DealDerivedDamage(ricochet, appliedDamage * 0.38f, FortDefenseDamageSources.ProjectileCriticalRicochet);
                        AddVfx("vfx.piercing_shot_lane", ricochet.Position, 110f, 0.28);
                    }

                    if (_clan.Id == "clan.dorcha")
                    {
                        ApplyExposed(enemy, 0.75);
                    }

                    break;
                case FortDamageCategory.Siege:
                    // The Rí clan multiplies siege strength by 1.35. That raises knockback from 32
                    // to 43.2 and exposure from 1.2 to 1.305.
                    float siegeStrength = _clan.Id == "clan.ri" ? 1.35f : 1f;
                    KnockEnemiesBack(enemy.Position, 180f, 32f * siegeStrength);
                    ApplyExposed(enemy, 0.9 + (siegeStrength * 0.30));
                    // Only large enemies, bosses or enemies whose id contains "siege"
                    // (case-insensitive) take the extra stagger damage, which is 28% of the
                    // applied damage × strength ÷ PassiveSiegePotencyMultiplier().
                    if (enemy.IsLarge || enemy.IsBoss || enemy.Id.Contains("siege", StringComparison.OrdinalIgnoreCase))
                    {
                        DealDamage(enemy, appliedDamage * 0.28f * siegeStrength / PassiveSiegePotencyMultiplier(), FortDefenseDamageSources.SiegeCriticalStagger, false, false, true, false);
                    }

                    break;
            }

            switch (profile.Type)
            {
                case FortDamageType.Fire:
                    float emberStrength = _clan.Id == "clan.ceardai" ? 1.22f : 1f;
                    // Burn potency is at least 8. For example, 200 applied damage without Ceardaí
                    // gives 24 ÷ the passive fire multiplier, and Ceardaí stretches the duration
                    // from 3.0 to 3.66 seconds.
                    ApplyBurn(enemy, Math.Max(8f, appliedDamage * 0.12f * emberStrength / PassiveDamageTypeMultiplier(FortDamageType.Fire)), 3.0 * emberStrength, FortDefenseDamageSources.FireCritical);
                    DamageEnemiesNearDerived(enemy.Position, 125f, appliedDamage * 0.16f * emberStrength, FortDefenseDamageSources.FireCriticalEmber);
                    break;
                case FortDamageType.Frost:
                    // An already-chilled non-boss is frozen, while everything else, bosses
                    // included, only gets chilled. Siocain lengthens both durations.
                    if (HasChillStatus(enemy) && !enemy.IsBoss)
                    {
                        ApplyFreeze(enemy, _clan.Id == "clan.siocain" ? 0.58 : 0.35);
                    }
                    else
                    {
                        ApplyChill(enemy, _clan.Id == "clan.siocain" ? 1.9 : 1.4);
                    }

                    if (_clan.Id == "clan.farraige")
                    {
                        // Up to eight living enemies within the scaled 135-unit radius get the
                        // slow indicator, and the crit target itself counts among them.
                        foreach (EnemyState neighbor in _enemies.Where(item => item.Hp > 0f && item.Position.DistanceTo(enemy.Position) <= AreaRadius(135f)).Take(8))
                        {
                            ApplySlowIndicator(neighbor, 0.45);
                        }
                    }

                    break;
                case FortDamageType.Spirit:
                    ApplyExposed(enemy, _clan.Id == "clan.solais" ? 1.7 : 1.2);
                    // Solais raises the echo share from 14% to 22% of applied damage, then divides
                    // by the spirit mythic potency multiplier.
                    DamageEnemiesNearDerived(enemy.Position, 120f, appliedDamage * (_clan.Id == "clan.solais" ? 0.22f : 0.14f) / SpiritMythicPotencyMultiplier(), FortDefenseDamageSources.SpiritCriticalEcho);
                    break;
                case FortDamageType.Bleed:
                    float bleedStrength = _clan.Id == "clan.ceardai" ? 1.18f : 1f;
                    // Bleed potency has a floor of 12. Ceardaí scales both potency and duration by
                    // 1.18, so the duration goes from 3.6 to about 4.25 seconds.
                    ApplyBleed(enemy, Math.Max(12f, appliedDamage * 0.34f * bleedStrength / PassiveDamageTypeMultiplier(FortDamageType.Bleed)), 3.6 * bleedStrength, "Bleed Critical");
                    MarkBleedLineage(enemy, 4.0);
                    break;
            }
        }

        /// <summary>
        /// Cuts 0.35 s from each of the three ability cooldowns and from every clan ability timer,
        /// never going below zero.
        /// </summary>
        private void ReduceLuathaCriticalCooldowns()
        {
            _abilityOneCooldown = Math.Max(0.0, _abilityOneCooldown - 0.35);
            _abilityTwoCooldown = Math.Max(0.0, _abilityTwoCooldown - 0.35);
            _abilityThreeCooldown = Math.Max(0.0, _abilityThreeCooldown - 0.35);
            // The shared scratch list is cleared and filled with the timer ids first. The loop
            // below then enumerates that copy while writing back into the dictionary.
            _stringScratch.Clear();
            foreach (string id in _clanAbilityTimers.Keys)
            {
                _stringScratch.Add(id);
            }

            foreach (string id in _stringScratch)
            {
                _clanAbilityTimers[id] = Math.Max(0.0, _clanAbilityTimers[id] - 0.35);
            }
        }

        /// <summary>
        /// Non-physical damage is named by its type and physical damage by its category,
        /// lowercased. ApplyCriticalEffect appends this to "critical." as the sound key.
        /// </summary>
        private static string CriticalIdentityName(FortDamageProfile profile)
        {
            return profile.Type != FortDamageType.Physical
                ? FortDamageTypeName(profile.Type).ToLowerInvariant()
                : FortDamageCategoryName(profile.Category).ToLowerInvariant();
        }

        /// <summary>
        /// Uses the same precedence as the sound name: a non-physical type picks the effect,
        /// otherwise the category does.
        /// </summary>
        private static string CriticalVfxKey(FortDamageProfile profile)
        {
            return profile.Type != FortDamageType.Physical
                ? CriticalTypeVfxKey(profile.Type)
                : CriticalCategoryVfxKey(profile.Category);
        }

        private static string CriticalCategoryVfxKey(FortDamageCategory category)
        {
            // Spell and Status borrow the spirit and bleed critical effects, and any other
            // category falls back to the oath echo effect.
            return category switch
            {
                FortDamageCategory.Melee => "vfx.critical_melee",
                FortDamageCategory.Projectile => "vfx.critical_projectile",
                FortDamageCategory.Siege => "vfx.critical_siege",
                FortDamageCategory.Spell => "vfx.critical_spirit",
                FortDamageCategory.Status => "vfx.critical_bleed",
                _ => "vfx.oath_echo",
            };
        }

        private static string CriticalTypeVfxKey(FortDamageType type)
        {
            return type switch
            {
                FortDamageType.Fire => "vfx.critical_fire",
                FortDamageType.Frost => "vfx.critical_frost",
                FortDamageType.Spirit => "vfx.critical_spirit",
                FortDamageType.Bleed => "vfx.critical_bleed",
                _ => "vfx.oath_echo",
            };
        }
        /// <summary>
        /// These accessors only read runtime state. BossHp reports 0 when no boss exists, the wall
        /// count includes only segments with HP above zero, and a raid counts as active whenever
        /// its name is non-empty.
        /// </summary>
        public string SelectedClanId => _clan.Id;
        public string PhaseName => _phase.ToString();
        public int Wave => _wave;
        public int Embers => _embers;
        public float FortHp => _fortHp;
        public int EnemyCount => _enemies.Count;
        public int ProjectileCount => _projectiles.Count;
        public int ProjectileTrailCountForSmoke => _projectileTrails.Count;
        public int TroopCountForSmoke => _troops.Count;
        public int WallSegmentCountForSmoke => _wallSegments.Count(segment => segment.Hp > 0f);
        public int ActiveVfxCount => _vfx.Count;
        public int DamageNumberCountForSmoke => _damageNumbers.Count;
        public bool IsBossFightActive => _bossFightActive;
        public bool IsRaidActive => !string.IsNullOrEmpty(_currentRaidName);
        public int BossesDefeated => _bossesDefeated;
        public float BossHp => _currentBoss?.Hp ?? 0f;
        public int AlliedChampionCount => _alliedChampions.Count;
        public Vector2 CurrentArenaSizeForSmoke => CurrentArenaSize();
        public int TerrainTileDrawCountForSmoke => TerrainTileDrawCount();
        public int TerrainDetailCountForSmoke => TerrainDetailCount();
        public int TerrainUpgradeVisualCountForSmoke => TerrainUpgradeVisualCount();
        public int StrategicUpgradeVisualCountForSmoke => StrategicUpgradeVisualCount();
        public int AvailableTalentPointsForSmoke => AvailableTalentPoints();
        public int MajorUpgradeLevel(string id) => _majorUpgradeLevels.GetValueOrDefault(id);
        public int PassiveUpgradeLevel(string id) => _passiveUpgradeLevels.GetValueOrDefault(id);
        public int Luck => _luck;
        public int TemporaryLuckForSmoke => _temporaryLuck;
        public bool IsHoverPanelVisible => _hoverPanel != null && _hoverPanel.Visible;
        public string ChampionName => _clan.Champion.Name;
        public string ChampionRole => _clan.Champion.Role;
        /// <summary>
        /// True only when every sprite key loads a texture and every catalog sprite path exists as
        /// a file. Both checks are re-evaluated on every read.
        /// </summary>
        public bool UsesGeneratedSprites =>
            SpritePaths.Keys.All(key => Sprite(key) != null) &&
            FortDefenseClanCatalog.SpritePaths.Values.All(Godot.FileAccess.FileExists);
        public int UpgradeLevel(string id) => _upgradeLevels.GetValueOrDefault(id);
        public int ChampionUpgradeLevel(string id) => _championUpgradeLevels.GetValueOrDefault(id);
        public int ClanLevelForSmoke(string clanId) => ClanLevel(clanId);
        public int ClanXpForSmoke(string clanId) => _clanXpByClan.GetValueOrDefault(clanId);
        public int TalentRankForSmoke(string id) => TalentRank(id);

        public void EnableScreenshotAssistForSmoke()
        {
            _smokeAssist = true;
        }

        /// <summary>
        /// The warrior and wolf kill bonuses are counter based: each qualifying kill bumps a
        /// running count, and the area effect fires on every Nth kill. The upgrade levels here are
        /// read by direct index, not GetValueOrDefault, so these keys are expected to be present.
        /// </summary>
        private void HandleNonDruidAoeKillEffects(EnemyState defeated)
        {
            // Only kills credited to "Warriors" count, and only when the killing blow was not from
            // a temporary troop and warrior_patrol has at least one level.
            if (defeated.LastDamageSource == "Warriors" && !defeated.LastDamageWasTemporaryTroop && _upgradeLevels["warrior_patrol"] > 0)
            {
                _warriorCleaveKillCount++;
                // The interval shrinks with company plus banner levels and is clamped to 2..6.
                // Zero levels cleave every 6th kill, 2 levels every 4th and 4 or more every 2nd.
                int cleaveEvery = Math.Max(2, 6 - Math.Min(4, _upgradeLevels["warrior_company"] + _upgradeLevels["warrior_oath_banner"]));
                if (_warriorCleaveKillCount % cleaveEvery == 0)
                {
                    // For example, company 2, banner 1 and heroic charge 0 give a radius of 120 +
                    // 36 + 14 = 170.
                    int cleaveRadius = 120 + _upgradeLevels["warrior_company"] * 18 + _upgradeLevels["warrior_oath_banner"] * 14 + _upgradeLevels["heroic_charge"] * 10;
                    float cleaveDamage = (14f + _wave * 0.45f + _upgradeLevels["warrior_patrol"] * 5 + _upgradeLevels["warrior_company"] * 8 + _upgradeLevels["warrior_oath_banner"] * 6) * PassiveDamageMultiplier() * PassiveMeleeDamageMultiplier();
                    DamageEnemiesNearWithMelee(defeated.Position, cleaveRadius, cleaveDamage, FortDefenseDamageSources.WarriorCleave, 10 + _upgradeLevels["warrior_company"] * 2, statusScale: 0.48f);
                    // Red Snow reaches 70 units beyond the cleave and hits up to 12 + 3 × level
                    // enemies. It stacks bleed, chill and a slice of the cleave damage on each
                    // one.
                    if (_upgradeLevels["banner_red_snow"] > 0)
                    { foreach (EnemyState target in _enemies.Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(defeated.Position) <= AreaRadius(cleaveRadius + 70)).Take(12 + _upgradeLevels["banner_red_snow"] * 3))
                        {
                            ApplyBleed(target, 12 + _upgradeLevels["banner_red_snow"] * 10 + _majorUpgradeLevels["red_branch_rite"] * 8, 3.2 + _upgradeLevels["banner_red_snow"] * 0.3, FortDefenseDamageSources.BannerRedSnow);
                            ApplyChill(target, 0.8 + _upgradeLevels["banner_red_snow"] * 0.22);
                            DealDamage(target, cleaveDamage * (0.16f + _upgradeLevels["banner_red_snow"] * 0.04f), FortDefenseDamageSources.BannerRedSnow);
                        }
                    }

                    AddVfx(_upgradeLevels["banner_red_snow"] > 0 ? "vfx.red_snow_banner" : "vfx.warrior_cleave", defeated.Position, cleaveRadius + 48 + _upgradeLevels["banner_red_snow"] * 18, 0.45);
                }
            }

            if (defeated.LastDamageSource == "Wolf Pack" && _upgradeLevels["wolf_pack"] > 0)
            {
                _wolfPounceKillCount++;
                // The pounce interval starts at every 5th wolf kill and drops to every 2nd once
                // hunters plus Sídhe bond reach 3.
                int pounceEvery = Math.Max(2, 5 - Math.Min(3, _upgradeLevels["wolf_hunters"] + _upgradeLevels["wolf_sidhe_bond"]));
                if (_wolfPounceKillCount % pounceEvery == 0)
                {
                    int pounceRadius = 125 + _upgradeLevels["wolf_alpha"] * 16 + _upgradeLevels["wolf_sidhe_bond"] * 14;
                    float pounceDamage = (12f + _wave * 0.38f + _upgradeLevels["wolf_pack"] * 4 + _upgradeLevels["wolf_hunters"] * 6 + _upgradeLevels["wolf_alpha"] * 7) * PassiveDamageMultiplier() * PassiveMeleeDamageMultiplier();
                    // Targets are any living enemies within the pounce radius, capped at 8 plus
                    // the hunters level, taken in list order rather than by distance.
                    foreach (EnemyState target in _enemies.Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(defeated.Position) <= AreaRadius(pounceRadius)).Take(8 + _upgradeLevels["wolf_hunters"]))
                    {
                        DamageEnemyWithMelee(target, pounceDamage, FortDefenseDamageSources.PackPounce, 0.55f, false);
                        ApplyBleed(target, 10 + _upgradeLevels["wolf_hunters"] * 7 + _majorUpgradeLevels["wolf_bleed"] * 10, 3.2 + _upgradeLevels["wolf_sidhe_bond"] * 0.22, FortDefenseDamageSources.PackPounce);
                        if (_upgradeLevels["frost_bitten_fangs"] > 0)
                        {
                            ApplyChill(target, 0.9 + _upgradeLevels["frost_bitten_fangs"] * 0.2);
                        }

                        if (_upgradeLevels["wolf_winter_hunt"] > 0)
                        {
                            ApplyMist(target, 0.8 + _upgradeLevels["wolf_winter_hunt"] * 0.16);
                            ApplyChill(target, 0.9 + _upgradeLevels["wolf_winter_hunt"] * 0.22);
                            // Winter Hunt's bonus damage lands only on targets that have a bleed
                            // at this point in the loop.
                            if (HasBleedStatus(target))
                            {
                                DealDamage(target, pounceDamage * (0.18f + _upgradeLevels["wolf_winter_hunt"] * 0.05f), FortDefenseDamageSources.WolfWinterHunt);
                            }
                        }
                    }

                    AddVfx(_upgradeLevels["wolf_winter_hunt"] > 0 ? "vfx.wolf_winter_hunt" : "vfx.wolf_pack_pounce", defeated.Position, pounceRadius + 52 + _upgradeLevels["wolf_winter_hunt"] * 16, 0.48);
                }
            }
        }

        /// <summary>
        /// Three independent checks run on the same kill, so one defeated enemy can trigger several
        /// shatters or mist bursts.
        /// </summary>
        private void HandleFrostMistKillEffects(EnemyState defeated)
        {
            if (_upgradeLevels["frostroot_thicket"] > 0 && HasChillStatus(defeated))
            {
                ApplyFrostShatter(defeated.Position, 110 + _upgradeLevels["frostroot_thicket"] * 24, 16 + _upgradeLevels["frostroot_thicket"] * 8, FortDefenseDamageSources.FrostrootThicket, allowSecondaryEffects: true);
            }

            if (_upgradeLevels["raven_white_fog"] > 0)
            {
                // White Fog triggers on a chilled or misted corpse, or when the last damage source
                // contains "Raven" in any letter case.
                if (HasChillStatus(defeated) || HasMistStatus(defeated) || defeated.LastDamageSource.Contains("Raven", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (EnemyState target in _enemies.Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(defeated.Position) <= AreaRadius(160 + _upgradeLevels["raven_white_fog"] * 24)).Take(6 + _upgradeLevels["raven_white_fog"]))
                    {
                        ApplyMist(target, 1.4 + _upgradeLevels["raven_white_fog"] * 0.28);
                        ApplyChill(target, 0.55 + _upgradeLevels["raven_white_fog"] * 0.16);
                    }

                    AddVfx("vfx.mist_chill_patch", defeated.Position, 190 + _upgradeLevels["raven_white_fog"] * 26, 0.55);
                }
            }

            if (_majorUpgradeLevels["lake_remembers_winter"] > 0 && HasFreezeStatus(defeated))
            {
                // Damage scales with the defeated enemy's max HP: level 1 gives 4.7%.
                // ApplyFrostShatter still raises this to its own base total when that is larger.
                ApplyFrostShatter(defeated.Position, 155 + _majorUpgradeLevels["lake_remembers_winter"] * 35, defeated.MaxHp * (0.035f + _majorUpgradeLevels["lake_remembers_winter"] * 0.012f), FortDefenseDamageSources.LakeRemembersWinter, allowSecondaryEffects: true);
            }
        }

        /// <summary>
        /// Damage is a pool shared out, not dealt to each enemy in full. The pool is the larger of
        /// the given damage and a base of 70 + 3 per wave plus upgrade and talent terms. It is
        /// split evenly among the capped set of living enemies in the enlarged radius, then scaled
        /// by spell potency and Siocain talents. For example, at wave 10 with no upgrades, 24 given
        /// damage becomes a 100 pool, and four enemies take 25 each before potency.
        /// </summary>
        private void ApplyFrostShatter(Vector2 position, float radius, float damage, string source, float damageMultiplier = 1f, bool allowSecondaryEffects = true)
        {
            float talentPotency = 1f +
                TalentRank("siocain_white_mist") * 0.035f +
                TalentRank("siocain_black_ice") * 0.045f +
                TalentRank("siocain_shatter_vow") * 0.06f +
                TalentRank("siocain_lake_memory") * 0.055f +
                TalentRank("siocain_white_world_capstone") * 0.08f;
            float siocainRadiusBonus = 1f +
                TalentRank("siocain_black_ice") * 0.018f +
                TalentRank("siocain_shatter_vow") * 0.026f +
                TalentRank("siocain_lake_memory") * 0.02f;
            List<EnemyState> affected = _enemies
                .Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(position) <= AreaRadius(radius * siocainRadiusBonus))
                .Take(18 + TalentRank("siocain_black_ice") + TalentRank("siocain_lake_memory") * 2 + TalentRank("siocain_white_world_capstone") * 3)
                .ToList();
            float amount = 70f + _wave * 3f + _majorUpgradeLevels["frozen_oath_rings"] * 24 + _majorUpgradeLevels["lake_remembers_winter"] * 32 + _upgradeLevels["black_ice_moat"] * 16 + _upgradeLevels["winter_tide"] * 12 + _upgradeLevels["winter_frost"] * 10 + TalentRank("siocain_lake_memory") * 28 + TalentRank("siocain_white_world_capstone") * 48;
            float totalDamage = Math.Max(damage, amount);
            // The multiplier is clamped to 0..1, so it can only shrink the pool. With no enemies
            // in range the share is zero, but the visual below still plays.
            float each = affected.Count == 0 ? 0f : (totalDamage * Math.Clamp(damageMultiplier, 0f, 1f)) / affected.Count;
            foreach (EnemyState enemy in affected)
            {
                DealStatusGeneratedDamage(
                    enemy,
                    each * PassiveSpellPotencyMultiplier() * talentPotency,
                    source);
                double chillDuration = 1 + _majorUpgradeLevels["lake_remembers_winter"] * 0.2 + _upgradeLevels["frostroot_thicket"] * 0.12;
                // Without secondary effects, the Direct variants apply chill and mist with the
                // refresh visual and sound cue turned off.
                if (allowSecondaryEffects)
                {
                    ApplyChill(enemy, chillDuration);
                }
                else
                {
                    ApplyChillDirect(enemy, chillDuration, refreshVisual: false);
                }

                if (_majorUpgradeLevels["lake_remembers_winter"] > 0 || _majorUpgradeLevels["mist_sidhe"] > 0)
                {
                    double mistDuration = 0.8 + _majorUpgradeLevels["lake_remembers_winter"] * 0.15 + _majorUpgradeLevels["mist_sidhe"] * 0.12;
                    if (allowSecondaryEffects)
                    {
                        ApplyMist(enemy, mistDuration);
                    }
                    else
                    {
                        ApplyMistDirect(enemy, mistDuration, playCue: false);
                    }
                }
            }

            // The drawn radius uses the same talent bonus as the hit radius, plus 52 units.
            AddVfx("vfx.frost_shatter", position, radius * siocainRadiusBonus + 52, 0.52);
        }

        /// <summary>
        /// Switches off saving, restores default options and 1x speed, and zeroes the clan, talent,
        /// unlock and deed progress for every catalog entry. It also resets unlocks to the starter
        /// clans, so smoke runs start from the same baseline.
        /// </summary>
        public void DisablePersistenceForSmoke()
        {
            _persistenceEnabled = false;
            ResetCommunityRecordsForSmoke();
            _diagnosticsEnabled = false;
            _showDamageNumbers = true;
            _combatClarityMode = false;
            _colorblindStatusMode = false;
            _skipRewardAnimationsByDefault = false;
            _uiScalePreference = 1f;
            _gameSpeedMultiplier = 1;
            _bestWavesByClan.Clear();
            foreach (ClanDefinition clan in Clans)
            {
                _bestWavesByClan[clan.Id] = 0;
                _clanXpByClan[clan.Id] = 0;
            }

            foreach (TalentDefinition talent in TalentDefinitions)
            {
                _talentRanks[talent.Id] = 0;
            }

            _unlockedClanIds.Clear();
            foreach (string id in StarterClanIds)
            {
                _unlockedClanIds.Add(id);
            }

            _clanUnlockProgress.Clear();
            foreach (ClanUnlockDefinition unlock in ClanUnlockDefinitions)
            {
                _clanUnlockProgress[unlock.ClanId] = 0;
            }

            _clanDeedProgress.Clear();
            foreach (ClanDeedDefinition deed in ClanDeedDefinitions)
            {
                _clanDeedProgress[deed.Id] = 0;
            }

            _completedClanDeedIds.Clear();
        }

        public override void _Ready()
        {
            EnsureRuntimeInitialized();
        }

        /// <summary>
        /// Runs only once, because the flag is checked first. When the control has no size yet, it
        /// takes the viewport size while in the tree, otherwise the ViewportSize constant. Best
        /// waves load before the UI is built, and the main menu is shown only after UI, controller,
        /// audio and community records exist.
        /// </summary>
        private void EnsureRuntimeInitialized()
        {
            if (_runtimeInitialized)
                return;

            if (Size == Vector2.Zero)
            {
                Vector2 viewport = IsInsideTree() ? GetViewportRect().Size : Vector2.Zero;
                Size = viewport == Vector2.Zero ? ViewportSize : viewport;
            }

            LoadBestWaves();
            SetAnchorsPreset(LayoutPreset.FullRect);
            BuildUi();
            InitializeControllerSupport();
            BuildAudio();
            InitializeCommunityRecords();
            ShowMainMenu();
            _runtimeInitialized = true;
            // A launch that started cleanly tells the updater so, and brings the installed
            // launcher up to the one bundled with this build.
            MarkLauncherHealthIfRequested();
            TryPromoteBundledLauncher(InstalledLauncherPath());
            AppendDiagnosticLog("runtime_ready");
        }

        /// <summary>
        /// Controller input is always observed first. Then the ceremony skip, hover scrolling and
        /// controller navigation each get a chance to consume the event and stop further handling.
        /// </summary>
        public override void _UnhandledInput(InputEvent @event)
        {
            ObserveControllerInput(@event);

            if (TryHandleResultCeremonySkip(@event))
            {
                GetViewport().SetInputAsHandled();
                return;
            }

            if (TryScrollHoverInfo(@event))
            {
                GetViewport().SetInputAsHandled();
                return;
            }

            if (TryHandleControllerNavigation(@event))
            {
                GetViewport().SetInputAsHandled();
                return;
            }

            // Past this point the event is treated as a rebind capture. That only happens on the
            // options screen with a rebind pending, and only for a fresh key press, not a release
            // or a repeat.
            if (_phase != GamePhase.Options || _pendingRebind == null || @event is not InputEventKey keyEvent || !keyEvent.Pressed || keyEvent.Echo)
            {
                return;
            }

            // Falls back to the physical key when the event carries no logical keycode. Escape
            // cancels the rebind instead of being bound.
            Key keycode = keyEvent.Keycode == Key.None ? keyEvent.PhysicalKeycode : keyEvent.Keycode;
            if (keycode == Key.Escape)
            {
                _pendingRebind = null;
                ShowOptionsMenu("Rebind cancelled. Choose a control or return to the main menu.");
            }
            else
            {
                ApplyControlBinding(_pendingRebind.Value, keycode);
            }

            GetViewport().SetInputAsHandled();
        }

        /// <summary>
        /// Audio, diagnostics, controller and ceremony update in every phase. Simulation runs only
        /// while playing, and an open run menu pauses it while automation buttons and redraws
        /// continue.
        /// </summary>
        public override void _Process(double delta)
        {
            UpdateAudio(delta);
            UpdateDiagnostics(delta);
            UpdateControllerSupport(delta);
            UpdateResultCeremony(delta);
            if (_phase != GamePhase.Playing)
            {
                return;
            }

            if (IsRunMenuOpen())
            {
                UpdateAutomationButtonsThrottled(delta);
                QueueRedraw();
                return;
            }

            UpdatePlayingWithSpeed(delta);
            UpdateAutomationButtonsThrottled(delta);
            QueueRedraw();
        }

        /// <summary>
        /// Counts down the frame time and refreshes the automation buttons once the timer reaches
        /// zero, then restarts the full interval. A long frame still causes only one refresh.
        /// </summary>
        private void UpdateAutomationButtonsThrottled(double delta)
        {
            _automationUiRefreshTimer -= delta;
            if (_automationUiRefreshTimer > 0.0)
            {
                return;
            }

            _automationUiRefreshTimer = AutomationUiRefreshIntervalSeconds;
            UpdateAutomationButtons();
        }

        /// <summary>
        /// The frame time is capped, scaled by game speed and capped again at the step budget. It
        /// is then run as chunks no longer than MaxRuntimeGameplayDeltaSeconds. For example, at 4x
        /// a 0.02 s frame yields 0.08 s of simulation. Time beyond the budget is dropped, not
        /// carried over, and a leftover under 0.0001 s is ignored.
        /// </summary>
        private void UpdatePlayingWithSpeed(double delta)
        {
            double capped = Math.Min(delta, MaxRuntimeGameplayDeltaSeconds);
            int maxSteps = PerformanceSimulationStepBudget();
            double remaining = Math.Min(capped * EffectiveGameSpeedMultiplier(), MaxRuntimeGameplayDeltaSeconds * maxSteps);
            int steps = 0;
            while (remaining > 0.0001 && steps++ < maxSteps)
            {
                double step = Math.Min(MaxRuntimeGameplayDeltaSeconds, remaining);
                UpdatePlaying(step, false);
                remaining -= step;
                // Stops stepping as soon as an update leaves the playing phase, for example on
                // defeat, so no further steps run in another phase.
                if (_phase != GamePhase.Playing)
                {
                    break;
                }
            }

            if (!_simulationFastForward)
            {
                UpdateHud(refreshAutomation: false);
            }
        }

        /// <summary>
        /// Speed applies only while playing, and stored values are snapped to a listed option.
        /// </summary>
        private int EffectiveGameSpeedMultiplier()
        {
            if (_phase != GamePhase.Playing)
            {
                return 1;
            }

            return NormalizeGameSpeedMultiplier(_gameSpeedMultiplier);
        }

        /// <summary>
        /// Returns the closest entry in GameSpeedOptions. Because the comparison is strict, a tie
        /// keeps the earlier option, and the list must contain at least one entry.
        /// </summary>
        private static int NormalizeGameSpeedMultiplier(int speed)
        {
            int normalized = GameSpeedOptions[0];
            int bestDistance = Math.Abs(speed - normalized);
            foreach (int option in GameSpeedOptions)
            {
                int distance = Math.Abs(speed - option);
                if (distance < bestDistance)
                {
                    normalized = option;
                    bestDistance = distance;
                }
            }

            return normalized;
        }

        /// <summary>
        /// Advances to the option after the normalized current speed and wraps from the last option
        /// back to the first.
        /// </summary>
        private static int NextGameSpeedMultiplier(int current)
        {
            int normalized = NormalizeGameSpeedMultiplier(current);
            int index = Array.IndexOf(GameSpeedOptions, normalized);
            return GameSpeedOptions[(index + 1 + GameSpeedOptions.Length) % GameSpeedOptions.Length];
        }

        private string GameSpeedText()
        {
            return NormalizeGameSpeedMultiplier(_gameSpeedMultiplier) + "x";
        }

        /// <summary>
        /// Paints a dark background over the control, or over ViewportSize when it has no size yet.
        /// It then applies the cached world scale and offset so everything up to the reset
        /// transform is in world coordinates. Later calls draw on top: trails and fields first,
        /// then hazards, fort, player, champions, turrets, troops, enemies, projectiles and visual
        /// effects last.
        /// </summary>
        public override void _Draw()
        {
            _drawWorldScale = WorldScale();
            _drawWorldOffset = WorldOffset();
            DrawRect(new Rect2(Vector2.Zero, Size == Vector2.Zero ? ViewportSize : Size), new Color(0.006f, 0.008f, 0.010f, 1f));
            DrawSetTransform(_drawWorldOffset, 0f, new Vector2(_drawWorldScale, _drawWorldScale));
            DrawArena();

            if (_phase is GamePhase.Playing or GamePhase.PreWaveScouting or GamePhase.Upgrade or GamePhase.BossVow or GamePhase.NamedEnemyFate
                or GamePhase.Victory or GamePhase.Defeat or GamePhase.MajorUpgrade or GamePhase.TalentTree)
            {
                foreach (ProjectileTrailState trail in _projectileTrails)
                {
                    DrawProjectileTrail(trail);
                }

                DrawMistFields();
                DrawGroundAreaFields();
                DrawRealmShiftHazards();
                DrawBossMechanicHazards();
                DrawFort();
                DrawPlayer();
                DrawAlliedChampions();
                DrawSparkTurrets();
                foreach (TroopState troop in _troops)
                {
                    DrawTroop(troop);
                }

                foreach (EnemyState enemy in _enemies)
                {
                    DrawEnemy(enemy);
                }

                foreach (ProjectileState projectile in _projectiles)
                {
                    // A projectile without its own sprite key uses the spear or generic projectile
                    // sprite, and a missing texture falls back to a small pale circle.
                    Texture2D projectileTexture = Sprite(string.IsNullOrEmpty(projectile.SpriteKey) ? (projectile.Kind == ProjectileKind.Spear ? "projectile.spear" : "projectile") : projectile.SpriteKey);
                    if (projectileTexture != null)
                    {
                        DrawTextureFacing(projectileTexture, projectile.Position, 0.035f, projectile.Velocity, rotate: true);
                    }
                    else
                    {
                        DrawCircle(projectile.Position, 5, new Color(0.90f, 0.96f, 1.0f, 0.95f));
                    }
                }

                foreach (VfxState effect in _vfx)
                {
                    DrawVfx(effect);
                }
            }

            // Restores the identity transform so damage numbers and the realm shift banner are
            // drawn in screen space. Unlike the world layers, damage numbers are hidden in the
            // major upgrade and talent tree phases.
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
            if (_showDamageNumbers && _phase is GamePhase.Playing or GamePhase.PreWaveScouting or GamePhase.Upgrade or GamePhase.BossVow or GamePhase.NamedEnemyFate or GamePhase.Victory or GamePhase.Defeat)
            {
                DrawDamageNumbers();
            }

            DrawRealmShiftBanner();
        }
        /// <summary>
        /// Returns false for an unknown clan id. Otherwise it starts the run, and if the pre-wave
        /// upgrade screen is open it skips that screen: it grants the pending starting embers and
        /// starts the first counted wave at once.
        /// </summary>
        public bool StartClanForSmoke(string clanId)
        {
            ClanDefinition clan = Clans.FirstOrDefault(item => item.Id == clanId);
            if (clan == null)
            {
                return false;
            }

            StartRun(clan, true);
            if (_preWaveUpgradeActive)
            {
                _preWaveUpgradeActive = false;
                _checkpointSaveSuppressed = false;
                _embers = _pendingStartingEmbers;
                StartNextCountedWave();
            }

            return true;
        }
        public int BestWaveForClanForSmoke(string clanId) => BestWaveForClan(clanId);
        /// <summary>
        /// Negative waves are stored as 0.
        /// </summary>
        public void SetBestWaveForSmoke(string clanId, int wave)
        {
            _bestWavesByClan[clanId] = Math.Max(0, wave);
        }
    }
}
