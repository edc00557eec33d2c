/*
 * Builds mini-bosses and rival champions whose stats scale with the wave, works out which damage
 * category and type an enemy's attacks use, and closes out regular waves, boss fights, rival
 * fights and event waves. The creation methods copy a damage profile from the id or clan tables
 * onto the new enemy, so the later profile lookup reads it back from the enemy. Each completion
 * method grants its rewards, clears the combat state it owns, and then either hands control to a
 * fate choice or an oath reward, or switches to an upgrade phase and shows the upgrade panel. The
 * order matters: rewards are granted before any early return, so a diverted completion still keeps
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;

namespace MelreDex.Runtime
{
    public partial class FortDefenseRuntime : Control
    {
        /// <summary>
        /// Creates one large mini-boss for the given wave and spawn index. Health is (520 + 72 per
        /// wave) times (1 + 0.28 per chapter), times the post-50 multiplier, and times 0.55 when
        /// smoke assist is on. For wave 10 in chapter 1 that is 1240 × 1.28 = 1587.2 before the
        /// last two factors. When emitVfx is false, no aura is spawned.
        /// </summary>
        private EnemyState CreateMiniBoss(int wave, int index, bool emitVfx = true, Vector2? forcedPosition = null)
        {
            // The chapter is never below 1, even when the late-wave chapter lookup returns a
            // negative value.
            int chapter = Math.Max(1, FortDefenseWaveRules.LateWaveChapter(wave) + 1);
            // Division and modulo bind left to right, so this is 8 × (1 + (index / interval) % 3)
            // and the argument can only be 8, 16 or 24. With an interval of 5, index 12 gives 12 /
            // 5 = 2, 2 % 3 = 2, and 8 × 3 = 24. A zero interval is treated as 1.
            string id = BossIdForWave(8 * (1 + index / Math.Max(1, FortDefenseWaveRules.MiniBossSpawnInterval(wave)) % 3));
            // The base term is an integer sum that turns into a float at the first multiplication.
            float health = (520 + wave * 72) * (1f + chapter * 0.28f) * FortDefenseWaveRules.Post50EnemyHealthMultiplier(wave) * (_smokeAssist ? 0.55f : 1f);
            // A forced position takes precedence over the index-based spawn point.
            Vector2 position = forcedPosition ?? SpawnPosition(index);
            // Ids with no case of their own build a Mini Bog Titan with the base health.
            EnemyState created = id switch
            {
                "enemy.boss_crowned_dullahan" => new EnemyState(id, "Mini Crowned Dullahan", position, health * 1.08f, 44 + chapter * 2, 20 + chapter * 3, 66f, 42f, new Color(0.78f, 0.18f, 0.14f, 1f)),
                "enemy.boss_banshee_matron" => new EnemyState(id, "Mini Banshee Matron", position, health * 0.95f, 58 + chapter * 2, 18 + chapter * 3, 74f, 42f, new Color(0.72f, 0.9f, 1f, 1f)),
                "enemy.boss_cursed_oak_king" => new EnemyState(id, "Mini Cursed Oak King", position, health * 1.22f, 34 + chapter, 24 + chapter * 3, 76f, 50f, new Color(0.28f, 0.5f, 0.22f, 1f)),
                "enemy.boss_kelpie_lord" => new EnemyState(id, "Mini Kelpie Lord", position, health * 1.1f, 56 + chapter * 2, 22 + chapter * 3, 74f, 46f, new Color(0.16f, 0.52f, 0.62f, 1f)),
                "enemy.boss_name_eater_wyrm" => new EnemyState(id, "Mini Name-Eater Wyrm", position, health * 1.18f, 52 + chapter * 2, 18 + chapter * 3, 72f, 48f, new Color(0.34f, 0.48f, 0.76f, 1f)),
                _ => new EnemyState(id, "Mini Bog Titan", position, health, 38 + chapter * 2, 24 + chapter * 3, 70f, 46f, new Color(0.34f, 0.6f, 0.36f, 1f))
            };
            created.IsLarge = true;
            // Copying the table category and type onto the enemy means EnemyAttackDamageProfile
            // later returns them from its first branch, unless the category is Auto.
            FortDamageProfile attackDamageProfile = EnemyAttackDamageProfileForId(created.Id);
            created.AttackDamageCategory = attackDamageProfile.Category;
            created.AttackDamageType = attackDamageProfile.Type;
            // Resistance grows by 0.04 per chapter from 0.34, so chapter 2 gives 0.42, and it is
            // clamped to the enemy's cap.
            created.KnockbackResistance = Math.Min(KnockbackResistanceCap(created), 0.34f + chapter * 0.04f);
            created.KnockbackIndicatorSeconds = 3.5;
            if (emitVfx)
            {
                AddVfx("vfx.flail_aura", created.Position, 210f, 0.55);
            }
            // Vow modifiers run after every base field is set, so nothing later in this method
            // overwrites what they change.
            ApplyBossVowEnemyModifiers(created);
            return created;
        }

        /// <summary>
        /// Never returns null. A wave with no chapter throws, and so does a chapter whose clan id
        /// matches no loaded clan. If several clans share the id, the first one found is used.
        /// </summary>
        private ClanDefinition RivalClanForWave(int wave)
        {
            if (!TryGetChapterForWave(wave, out FortDefenseChapterDefinition chapter))
            {
                throw new InvalidOperationException($"Wave {wave} has no scheduled rival chapter.");
            }
            return Clans.FirstOrDefault(clan => clan.Id == chapter.ClanId)
                ?? throw new InvalidOperationException($"Rival chapter {chapter.Id} references unknown clan {chapter.ClanId}.");
        }

        /// <summary>
        /// Builds the rival clan's champion as an enemy. Health is 900 + 155 per wave + 180 per
        /// allied champion already recruited, times 0.55 with smoke assist. At wave 20 with 2
        /// allies that is 900 + 3100 + 360 = 4360, or 2398 with smoke assist.
        /// </summary>
        private EnemyState CreateRivalChampion(ClanDefinition rivalClan, int wave)
        {
            // The encounter number is at least 1, so the fifth constructor argument is at least 28
            // and the spawn index is at least wave + 1.
            int encounter = Math.Max(1, FortDefenseWaveRules.RivalEncounterNumberForWave(wave));
            float health = (900 + wave * 155 + _alliedChampions.Count * 180) * (_smokeAssist ? 0.55f : 1f);
            // The champion's own range is scaled by 0.22, with a floor
            // of 72. A range of 650 becomes 143, while a range of 120 would give 26.4 and rise to
            // 72.
            float attackRange = Math.Max(72f, rivalClan.Champion.AttackRange * 0.22f);
            // Cleave champions hit for 68 and all other attack styles for 52, whatever the wave.
            int damage = rivalClan.Champion.AttackStyle == AttackStyle.MeleeCleave ? 68 : 52;
            // The champion's sprite key goes in the slot where CreateMiniBoss passes its id, and
            // the display name is formed as "Name, Role".
            EnemyState created = new EnemyState(rivalClan.Champion.SpriteKey, rivalClan.Champion.Name + ", " + rivalClan.Champion.Role, SpawnPosition(wave + encounter), health, damage, 22 + encounter * 6, attackRange, 46f, new Color(0.98f, 0.62f, 0.28f, 1f), false, true, BossObjectiveKind.None);
            // The damage profile comes from the clan and the champion's attack style, not from the
            // id tables.
            FortDamageProfile rivalDamageProfile = RivalAttackDamageProfile(rivalClan);
            created.AttackDamageCategory = rivalDamageProfile.Category;
            created.AttackDamageType = rivalDamageProfile.Type;
            ApplyBossVowEnemyModifiers(created);
            return created;
        }

        /// <summary>
        /// Picks the enemy id for the index-th add in a rival clan's wave by cycling on index
        /// remainders. Each clan's earlier test wins, so for clan.ceardai index 20 gives a wild
        /// boar (20 % 6 == 2) even though 20 % 5 == 0. Index 30 gives a battle dullahan. Clans not
        /// listed, including clan.ri, use the boss add pattern for wave 7.
        /// </summary>
        private static string EnemyTypeForRivalClan(ClanDefinition rivalClan, int index)
        {
            return rivalClan.Id switch
            {
                "clan.dorcha" => index % 3 == 0 ? "enemy.dead_eye" : "enemy.bog_blight_walker",
                "clan.farraige" => index % 4 == 0 ? "enemy.will_o_wisp" : index % 2 == 0 ? "enemy.cu_sidhe_hound" : "enemy.dead_eye",
                "clan.ceardai" => index % 6 == 2 ? "enemy.wild_boar" : index % 5 == 0 ? "enemy.battle_dullahan" : "enemy.bog_blight_walker",
                "clan.luatha" => index % 4 == 0 ? "enemy.redcap" : index % 2 == 0 ? "enemy.cu_sidhe_hound" : "enemy.bog_blight_walker",
                "clan.solais" => index % 5 == 1 ? "enemy.raven_swarm" : index % 4 == 0 ? "enemy.dead_eye" : "enemy.cu_sidhe_hound",
                "clan.darach" => index % 5 == 2 ? "enemy.wild_boar" : index % 4 == 1 ? "enemy.cu_sidhe_hound" : "enemy.bog_blight_walker",
                "clan.siocain" => index % 5 == 0 ? "enemy.will_o_wisp" : index % 3 == 1 ? "enemy.cu_sidhe_hound" : "enemy.dead_eye",
                _ => BossAddType(7, index)
            };
        }

        /// <summary>
        /// Passes both arguments unchanged to the wave rules.
        /// </summary>
        private static string BossAddType(int wave, int index)
        {
            return FortDefenseWaveRules.BossAddType(wave, index);
        }

        /// <summary>
        /// Maps an enemy id to its attack damage type. Any id that is not listed, including an
        /// empty one, gets Melee.
        /// </summary>
        private static FortDamageType EnemyAttackDamageTypeForId(string id)
        {
            return id switch
            {
                "enemy.boss_bog_titan" => FortDamageType.Siege,
                "enemy.boss_crowned_dullahan" => FortDamageType.Melee,
                "enemy.boss_banshee_matron" => FortDamageType.Spirit,
                "enemy.boss_cursed_oak_king" => FortDamageType.Siege,
                "enemy.boss_kelpie_lord" => FortDamageType.Frost,
                "enemy.boss_name_eater_wyrm" => FortDamageType.Spirit,
                "enemy.siege_ram" => FortDamageType.Siege,
                "enemy.fomorian_brute" => FortDamageType.Siege,
                "enemy.sea_serpent" => FortDamageType.Siege,
                "enemy.cursed_tree" => FortDamageType.Siege,
                "enemy.wild_boar" or "enemy.event_dire_wolf" => FortDamageType.Melee,
                "enemy.event_wolf" => FortDamageType.Melee,
                "enemy.cu_sidhe_hound" => FortDamageType.Melee,
                "enemy.restless_warrior" => FortDamageType.Melee,
                "enemy.battle_dullahan" => FortDamageType.Melee,
                "enemy.raven_swarm" => FortDamageType.Bleed,
                "enemy.redcap" => FortDamageType.Bleed,
                "enemy.dead_eye_oathbow" => FortDamageType.Projectile,
                "enemy.dead_eye" => FortDamageType.Projectile,
                "enemy.will_o_wisp" => FortDamageType.Spirit,
                "enemy.sluagh_spirit" => FortDamageType.Spirit,
                "enemy.living_mist" => FortDamageType.Frost,
                "enemy.kelpie" => FortDamageType.Frost,
                "enemy.hostile_druid" => FortDamageType.Spirit,
                "enemy.barrow_spirit" => FortDamageType.Spirit,
                "enemy.drowned_dead" => FortDamageType.Frost,
                "enemy.oathbreaker_wraith" => FortDamageType.Spirit,
                "enemy.banshee" => FortDamageType.Spirit,
                "enemy.puca" => FortDamageType.Spirit,
                _ => FortDamageType.Melee
            };
        }

        /// <summary>
        /// The type always comes from the type table. The category is overridden only for the
        /// listed ids, and every other id takes the category FromLegacy derives from that type. For
        /// example, a raven swarm keeps the Bleed type but is placed in the Projectile category.
        /// </summary>
        private static FortDamageProfile EnemyAttackDamageProfileForId(string id)
        {
            FortDamageProfile fallback = FortDamageProfile.FromLegacy(EnemyAttackDamageTypeForId(id));
            FortDamageCategory category = id switch
            {
                "enemy.dead_eye" or "enemy.dead_eye_oathbow" or "enemy.raven_swarm" => FortDamageCategory.Projectile,
                "enemy.restless_warrior" or "enemy.redcap" or "enemy.wild_boar" or "enemy.event_dire_wolf" or "enemy.battle_dullahan" or "enemy.event_wolf" or "enemy.cu_sidhe_hound" => FortDamageCategory.Melee,
                "enemy.sea_serpent" or "enemy.cursed_tree" or "enemy.siege_ram" or "enemy.boss_bog_titan" or "enemy.fomorian_brute" or "enemy.boss_cursed_oak_king" => FortDamageCategory.Siege,
                _ => fallback.Category
            };
            return new FortDamageProfile(category, fallback.Type);
        }

        /// <summary>
        /// clan.ri and any clan not listed both map to Melee.
        /// </summary>
        private static FortDamageType RivalAttackDamageType(ClanDefinition rivalClan)
        {
            return rivalClan.Id switch
            {
                "clan.ri" or "clan.luatha" => FortDamageType.Melee,
                "clan.dorcha" or "clan.farraige" => FortDamageType.Projectile,
                "clan.darach" or "clan.solais" => FortDamageType.Spirit,
                "clan.ceardai" => FortDamageType.Fire,
                "clan.siocain" => FortDamageType.Frost,
                _ => FortDamageType.Melee
            };
        }

        /// <summary>
        /// A Ranged champion is placed in the Projectile category and a MeleeCleave champion in the
        /// Melee category, while other styles take the category derived from the clan's type. The
        /// type always comes from the clan.
        /// </summary>
        private static FortDamageProfile RivalAttackDamageProfile(ClanDefinition rivalClan)
        {
            FortDamageProfile fallback = FortDamageProfile.FromLegacy(RivalAttackDamageType(rivalClan));
            FortDamageCategory category = rivalClan.Champion.AttackStyle switch
            {
                AttackStyle.Ranged => FortDamageCategory.Projectile,
                AttackStyle.MeleeCleave => FortDamageCategory.Melee,
                _ => fallback.Category
            };
            return new FortDamageProfile(category, fallback.Type);
        }

        /// <summary>
        /// Returns only the type part of the full profile resolution below.
        /// </summary>
        private static FortDamageType EnemyAttackDamageType(EnemyState enemy)
        {
            return EnemyAttackDamageProfile(enemy).Type;
        }

        /// <summary>
        /// Resolution order is: a category stored on the enemy, then a realm enemy's own data, then
        /// the id tables. Enemies built by CreateMiniBoss or CreateRivalChampion always stop at the
        /// first branch, as long as the table category is not Auto.
        /// </summary>
        private static FortDamageProfile EnemyAttackDamageProfile(EnemyState enemy)
        {
            if (enemy.AttackDamageCategory != FortDamageCategory.Auto)
            {
                // An explicit category wins outright; the stored type is normalized but not
                // checked against the id tables.
                return new FortDamageProfile(enemy.AttackDamageCategory, FortDamageProfile.NormalizeType(enemy.AttackDamageType));
            }
            if (!string.IsNullOrEmpty(enemy.RealmId))
            {
                // A realm enemy's type is derived from its stored attack type, so its id plays no
                // part here.
                FortDamageProfile realmProfile = FortDamageProfile.FromLegacy(enemy.AttackDamageType);
                // For a realm enemy, its own realm category wins unless it is Auto. Its type comes
                // from its stored attack type, not from its id.
                return new FortDamageProfile(enemy.RealmDamageCategory == FortDamageCategory.Auto ? realmProfile.Category : enemy.RealmDamageCategory, realmProfile.Type);
            }
            // A stored type of Melee is replaced by the id table's type, and any other stored type
            // overrides it. For example, a raven swarm stored as Melee resolves to Bleed, but one
            // stored as Frost stays Frost with the Projectile category.
            FortDamageProfile fromId = EnemyAttackDamageProfileForId(enemy.Id);
            return enemy.AttackDamageType == FortDamageType.Melee ? fromId : new FortDamageProfile(fromId.Category, FortDamageProfile.NormalizeType(enemy.AttackDamageType));
        }

        private static string RaidNameForWave(int wave)
        {
            // Ordinary waves no longer begin with a boss-presence title.
            return string.Empty;
        }

        /// <summary>
        /// Ends a regular wave. It grants the per-wave rewards and upgrade bonuses, repairs the
        /// walls, then offers a fate choice or an oath reward if one is pending. Otherwise it opens
        /// the regular upgrade panel. Only the field state is cleared here, not the enemy or
        /// projectile lists.
        /// </summary>
        private void CompleteWave()
        {
            GrantPreWaveScoutingClearReward();
            _mistFields.Clear();
            _groundAreaFields.Clear();
            _groundFieldInteractionCooldowns.Clear();
            _groundFieldInteractionCheckSeconds = 0.0;
            // Each wave pays one ember, and wave 3 pays two.
            _embers += 1 + (_wave == 3 ? 1 : 0);
            // The sacred well pays an extra ember every max(2, 5 − min(3, level)) waves: every 4th
            // wave at level 1, every 3rd at level 2, and every 2nd at level 3 or above. Wave 8 at
            // level 1 qualifies because 8 % 4 == 0.
            if (_upgradeLevels["sacred_well"] > 0 && _wave % Math.Max(2, 5 - Math.Min(3, _upgradeLevels["sacred_well"])) == 0)
            {
                _embers++;
            }

            if (_upgradeLevels["trade_caravan"] > 0 && _wave % 4 == 0)
            {
                // Every fourth wave grants 1 + level / 3 rerolls, so level 3 gives 2.
                AddRerolls(1 + _upgradeLevels["trade_caravan"] / 3);
            }

            if (_upgradeLevels["granaries"] > 0)
            {
                // The repair grows with the wave and with the granary level capped at 4: wave 10
                // at level 2 repairs 18 + 20 = 38.
                RepairFort(18 + _wave * Math.Min(4, _upgradeLevels["granaries"]));
            }
            if (_upgradeLevels["victory_feast"] > 0)
            {
                AddEffect("morale_feast", 4 + _upgradeLevels["victory_feast"] * 0.5);
            }

            if (_upgradeLevels["honored_dead"] > 0)
            {
                // Charges stack by the upgrade level each wave but never go above 30.
                _memorySpiritCharges = Math.Min(30, _memorySpiritCharges + _upgradeLevels["honored_dead"]);
            }
            RepairWallsBetweenWaves();
            AdvanceUpgradeOfferSeed(0);
            PlaySfx("run.wave_clear", 1f, 0.7);
            AppendDiagnosticLog("wave_complete");

            // A fate choice takes priority over everything after it. Returning here leaves the
            // phase unchanged and does not show the upgrade panel.
            if (TryStartNamedEnemyFateChoice())
            {
                return;
            }

            // Short-circuiting means the damage conversion oath is tried only when the conversion
            // oath did not start.
            if (TryStartConversionOathReward() || TryStartDamageConversionOathReward())
            {
                return;
            }

            // The reward flag is set before the panel is rendered, and only on this path and the
            // rival non-cadence path.
            _fortDefenseRewardActive = IsFortDefenseRewardWave(_wave);
            _phase = GamePhase.Upgrade;
            _upgradeLayer.Visible = true;
            RenderUpgradePanel();
        }

        /// <summary>
        /// Ends a boss fight. It counts the defeated bosses, clears all boss, enemy, projectile and
        /// field state, grants the talent and treasury rewards, and marks a vow reward as pending.
        /// Then it either diverts to an oath reward or opens the major upgrade panel.
        /// </summary>
        private void CompleteBossFight()
        {
            GrantPreWaveScoutingClearReward();
            _bossFightActive = false;
            _bossDefeatedPending = false;
            _currentBoss = null;
            // At least one boss is counted even when none were tallied this wave. A tally of 3
            // adds 3.
            _bossesDefeated += Math.Max(1, _bossesDefeatedThisWave);
            _activeBosses.Clear();
            ResetBossMechanicState();
            _currentRaidName = string.Empty;
            _enemies.Clear();
            _projectiles.Clear();
            _projectileTrails.Clear();
            _mistFields.Clear();
            _groundAreaFields.Clear();
            _groundFieldInteractionCooldowns.Clear();
            _groundFieldInteractionCheckSeconds = 0.0;
            // Ranks 3 and 1 give 3 / 2 + 1 = 2 rerolls, because integer division drops the half.
            AddRerolls(TalentRank("major_oath_memory") / 2 + TalentRank("chosen_responsibility"));
            if (_upgradeLevels["royal_treasury"] > 0)
            {
                // Luck rises by the treasury level, but by at most 2 per boss.
                _luck += Math.Min(2, _upgradeLevels["royal_treasury"]);
                AddRerolls(1 + _upgradeLevels["royal_treasury"] / 3);
            }
            RepairFort(12 * TalentRank("major_oath_memory") + 28 * TalentRank("chosen_responsibility"));
            AddVfx("vfx.chain_arrow", FortPosition, 360f, 1.1);
            PlaySfx("run.boss_defeated", 1f, 0.5);
            AppendDiagnosticLog("boss_complete");
            // The vow reward is marked before the oath check, so it stays pending when an oath
            // reward takes over.
            _pendingBossVowReward = true;
            if (TryStartConversionOathReward() || TryStartDamageConversionOathReward())
            {
                return;
            }
            _phase = GamePhase.MajorUpgrade;
            _upgradeLayer.Visible = true;
            RenderUpgradePanel();
        }

        /// <summary>
        /// Ends a rival fight. It clears combat state, recruits the rival champion as an ally the
        /// first time its clan is beaten, and clears the rival clan. The reward then depends on the
        /// wave: boss-cadence waves get boss-style rewards and a major upgrade, and other waves get
        /// embers and a regular upgrade.
        /// </summary>
        private void CompleteRivalFight()
        {
            GrantPreWaveScoutingClearReward();
            _rivalFightActive = false;
            _rivalDefeatedPending = false;
            _currentRivalChampion = null;
            _currentRaidName = string.Empty;
            _enemies.Clear();
            _projectiles.Clear();
            _projectileTrails.Clear();
            _mistFields.Clear();
            _groundAreaFields.Clear();
            _groundFieldInteractionCooldowns.Clear();
            _groundFieldInteractionCheckSeconds = 0.0;
            // Add runs last, so the recruited set changes only for a rival that exists and is not
            // the player's own clan. Beating an already recruited clan again adds no ally.
            if (_rivalClan != null && _rivalClan.Id != _clan.Id && _recruitedClanIds.Add(_rivalClan.Id))
            {
                // Allies line up 54 units apart, starting 180 left of the fort. The row sits
                // 220 below the fort. The x offset keeps growing with
                // each ally and is never bounded.
                AiChampionState ally = new AiChampionState(_rivalClan, FortPosition + new Vector2(-180f + _alliedChampions.Count * 54f, 220f));
                // The position uses the ally count from before this add, so the first ally sits at
                // −180 and the second at −126.
                _alliedChampions.Add(ally);
                _lastRecruitmentText = _rivalClan.Champion.Name + " of " + _rivalClan.DisplayName + " joins the defense";
                AddVfx("vfx.chain_arrow", ally.Position, 260f, 1.15);
            }
            else
            {
                _lastRecruitmentText = "The rival oath is resolved without another champion joining";
            }
            _rivalClan = null;
            AppendDiagnosticLog("rival_complete");

            // Cadence waves repeat the boss-fight rewards plus one luck and one extra reroll.
            // Unlike the other branch, this one does not advance the offer seed or set the fort
            // defense reward flag.
            if (IsBossRewardCadence(_wave))
            {
                _bossesDefeated++;
                _luck++;
                AddRerolls(1);
                AddRerolls(TalentRank("major_oath_memory") / 2 + TalentRank("chosen_responsibility"));
                RepairFort(12 * TalentRank("major_oath_memory") + 28 * TalentRank("chosen_responsibility"));
                _pendingBossVowReward = true;
                if (TryStartConversionOathReward() || TryStartDamageConversionOathReward())
                {
                    return;
                }
                // Falls through to the shared panel display below instead of returning.
                _phase = GamePhase.MajorUpgrade;
            }
            else
            {
                // Non-cadence rival waves pay two embers instead of boss rewards.
                _embers += 2;
                AdvanceUpgradeOfferSeed(0);
                if (TryStartConversionOathReward() || TryStartDamageConversionOathReward())
                {
                    return;
                }
                _fortDefenseRewardActive = IsFortDefenseRewardWave(_wave);
                _phase = GamePhase.Upgrade;
            }

            _upgradeLayer.Visible = true;
            RenderUpgradePanel();
        }

        /// <summary>
        /// Ends an event wave. It records the event as done, clears combat state, and grants the
        /// reward for the current event id. Then it applies the cattle wealth bonus and opens the
        /// regular upgrade panel. An unlisted event id gets no event reward, but still gets the
        /// cattle bonus and the upgrade phase.
        /// </summary>
        private void CompleteEventWave()
        {
            _eventFightActive = false;
            _eventDefeatedPending = false;
            // The event is recorded in three collections while _currentEventId still holds it; the
            // id is cleared only further down.
            _completedEventKeys.Add(EventKey(_wave, _currentEventId));
            _completedEventIds.Add(_currentEventId);
            _eventCycleCompletedIds.Add(_currentEventId);
            _lastEventWave = _wave;
            _currentRaidName = string.Empty;
            _enemies.Clear();
            _projectiles.Clear();
            _projectileTrails.Clear();
            _mistFields.Clear();
            _groundAreaFields.Clear();
            _groundFieldInteractionCooldowns.Clear();
            _groundFieldInteractionCheckSeconds = 0.0;

            if (_currentEventId == "wolf_attack")
            {
                // The first wolf victory unlocks the pack at level 1, and later ones raise it up
                // to the upgrade's maximum level.
                if (_upgradeLevels["wolf_pack"] <= 0)
                {
                    _upgradeLevels["wolf_pack"] = 1;
                    _lastEventRewardText = "The defeated wolves bind themselves to the fort. Wolf Pack unlocked";
                }
                else
                {
                    _upgradeLevels["wolf_pack"] = Math.Min(MaxUpgradeLevel("wolf_pack"), _upgradeLevels["wolf_pack"] + 1);
                    _lastEventRewardText = "The wolf pack grows stronger from the hunt";
                }
                // One ember plus the ember memory rank plus half the hearthroot bridge rank,
                // rounded down.
                _embers += 1 + TalentRank("ember_memory") + TalentRank("darach_hearthroot_bridge") / 2;
                AddVfx("vfx.wolf_howl", FortPosition, 520f, 1.2);
            }
            else if (_currentEventId == "boar_stampede")
            {
                _upgradeLevels["boar_tusks"] = Math.Min(MaxUpgradeLevel("boar_tusks"), _upgradeLevels["boar_tusks"] + 1);
                // The bonus reads the tusk level after the raise above: reaching level 2 with no
                // talents adds 55 + 30 = 85 max HP, before the 120 repair.
                _fortMaxHp += 55 + _upgradeLevels["boar_tusks"] * 15 + TalentRank("ri_stone_wall") * 5 + TalentRank("ri_gate_memory") * 8 + TalentRank("ri_fifth_wall") * 30;
                RepairFort(120f);
                _lastEventRewardText = "Boar tusks brace the palisade. Boar-Tusk Bulwark improved";
                AddVfx("vfx.forge_burst", FortPosition, 340f, 0.9);
            }
            else if (_currentEventId == "raven_omen")
            {
                _upgradeLevels["raven_omen"] = Math.Min(MaxUpgradeLevel("raven_omen"), _upgradeLevels["raven_omen"] + 1);
                // Luck is temporary and may not be granted. The second argument starts at 22
                // and adds 4 per crown level. The level is raised
                // whether luck is granted or not.
                if (TryGrantRavenTemporaryLuck(2 + _upgradeLevels["raven_omen"] + _upgradeLevels["raven_omen_crown"] * 2 + TalentRank("lucky_omens") + TalentRank("dorcha_raven_scouts") + TalentRank("dorcha_raven_court"), 22 + _upgradeLevels["raven_omen_crown"] * 4))
                    _lastEventRewardText = "Ravens leave an omen over the fort. Temporary Luck rises";
                else
                    _lastEventRewardText = "Ravens circle without granting Luck this time. Raven Omen improved";
                AddVfx("vfx.truth_beam", FortPosition, 360f, 0.9);
            }
            else if (_currentEventId == "wisp_lights")
            {
                _upgradeLevels["wisp_lantern"] = Math.Min(MaxUpgradeLevel("wisp_lantern"), _upgradeLevels["wisp_lantern"] + 1);
                // Two rerolls plus the web level plus half of each talent rank, rounded down.
                AddRerolls(2 + _upgradeLevels["wisp_lantern_web"] + TalentRank("oath_seed_cache") / 2 + TalentRank("luatha_quiet_builder") / 2);
                _lastEventRewardText = "Captured wisps become lanterns. Rerolls restored";
                AddVfx("vfx.tide_wave", FortPosition, 360f, 0.9);
            }

            // This must follow the event branches because it appends to _lastEventRewardText. For
            // an unlisted event id, it appends to whatever text was left from before.
            ApplyCattleWealthEventBonus();
            _currentEventId = string.Empty;
            AdvanceUpgradeOfferSeed(0);
            PlaySfx("event.reward", 1f, 0.45);
            // Event waves never set the fort defense reward flag.
            _fortDefenseRewardActive = false;
            _phase = GamePhase.Upgrade;
            _upgradeLayer.Visible = true;
            RenderUpgradePanel();
            AppendDiagnosticLog("event_complete");
        }

        /// <summary>
        /// Adds the cattle wealth bonus to an event reward and does nothing at level 0 or below.
        /// Embers are 1 + level / 3 and repair is 35 + 18 per level. Rerolls are 0 at level 1, 1 at
        /// levels 2 and 3, and 2 from level 4.
        /// </summary>
        private void ApplyCattleWealthEventBonus()
        {
            int wealth = _upgradeLevels["cattle_wealth"];
            if (wealth <= 0)
            {
                return;
            }
            int ember = 1 + wealth / 3;
            int reroll = wealth >= 4 ? 2 : wealth >= 2 ? 1 : 0;
            _embers += ember;
            AddRerolls(reroll);
            RepairFort(35 + wealth * 18);
            // The leading space joins this to the event sentence. Level 3 appends " Cattle Wealth
            // adds 2 embers, 1 reroll, and repair.", and level 1 appends " Cattle Wealth adds 1
            // ember and repair."
            _lastEventRewardText += $" Cattle Wealth adds {ember} ember{(ember == 1 ? string.Empty : "s")}" + (reroll > 0 ? $", {reroll} reroll{(reroll == 1 ? string.Empty : "s")}, and repair." : " and repair.");
        }
    }
}
