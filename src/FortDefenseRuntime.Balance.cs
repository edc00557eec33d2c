/*
 * Builds the Markdown balance feedback from automated simulation results, provides smoke-test
 * helpers that force game states, and supplies codex lookup tables plus the boss mechanic
 * scheduler. The smoke helpers write private runtime fields directly, run the normal update or
 * completion paths, and report success by checking where `_phase` ended up. The codex tables pair
 * an id list with switch lookups for name, icon and text, each with a fallback for unknown ids.
 * The boss mechanic code shares objectives, hazards, a cast counter and a round-robin cursor
 * across `UpdateBossMechanicSystem`, `NextBossForMechanic` and `ResetBossMechanicState`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
	/// <summary>
	/// Appends Markdown feedback bullets and a fixed "Suggested improvements" section. `results`
	/// must be non-empty, because `Average` and `First` throw on an empty sequence and
	/// `clanAverages[0]` needs at least one clan.
	/// </summary>
	private static void AddBalanceFeedback(StringBuilder builder, IReadOnlyList<BalanceSimulationResult> results)
	{
		var overallAverage = results.Average(item => item.Wave);
		var defeats = results.Count(item => item.Defeated);
		builder.AppendLine($"- Overall average wave reached: **{overallAverage:0.0}** with **{defeats}/{results.Count}** automated runs ending in defeat before the wave cap.");
		// Plans are ranked by mean wave. For example, plan A averaging 10 and plan B averaging 14
		// gives B as strongest and A as weakest. With a single plan, both variables hold the same
		// group.
		var strongestPlan = results.GroupBy(item => item.Plan).OrderByDescending(group => group.Average(item => item.Wave)).First();
		var weakestPlan = results.GroupBy(item => item.Plan).OrderBy(group => group.Average(item => item.Wave)).First();
		builder.AppendLine($"- Best automated plan by average wave: **{strongestPlan.Key}** ({strongestPlan.Average(item => item.Wave):0.0}). Weakest: **{weakestPlan.Key}** ({weakestPlan.Average(item => item.Wave):0.0}).");
		// Sorted ascending by average, so `[0]` is the lowest clan and `[^1]` the highest. With
		// only one clan, both sentences describe the same entry.
		var clanAverages = results.GroupBy(item => item.ClanName).Select(group => new
		{
			Clan = group.Key,
			Avg = group.Average(item => item.Wave),
			Defeats = group.Count(item => item.Defeated),
			Count = group.Count()
		}).OrderBy(item => item.Avg).ToList();
		builder.AppendLine($"- Lowest clan average: **{clanAverages[0].Clan}** ({clanAverages[0].Avg:0.0}, defeats {clanAverages[0].Defeats}/{clanAverages[0].Count}). Highest clan average: **{clanAverages[^1].Clan}** ({clanAverages[^1].Avg:0.0}, defeats {clanAverages[^1].Defeats}/{clanAverages[^1].Count}).");
		// `TopDamageShare` is compared and printed as a percentage (0–100). Only the six most
		// concentrated runs are listed, highest share first.
		var concentrated = results.Where(item => item.TopDamageShare >= 55f).OrderByDescending(item => item.TopDamageShare).Take(6).ToList();
		if (concentrated.Count > 0)
		{
			builder.AppendLine("- Watch damage concentration: these runs had one source over 55% of damage, which can indicate overcentralized builds:");
			foreach (var item in concentrated)
			{
				builder.AppendLine($"  - {item.ClanName} / {item.Plan}: {item.TopDamageSource} at {item.TopDamageShare:0}%.");
			}
		}
		else
		{
			builder.AppendLine("- Damage-source concentration looked healthy in this batch; no run had a single source above 55%.");
		}

		// Only runs with walls are averaged, so runs without walls do not pull the breach and
		// wall-HP averages toward zero.
		var wallRuns = results.Where(item => item.WallTotal > 0).ToList();
		if (wallRuns.Count > 0)
		{
			builder.AppendLine($"- Wall runs averaged **{wallRuns.Average(item => item.WallBreaches):0.0}** breaches and ended with **{wallRuns.Average(item => item.WallHpPercent):0}%** wall HP. High breach counts with high survival are good; high breach counts with early defeat suggests wall repair/HP tuning is needed.");
		}

		// Unlike the concentration list, early defeats are not capped: every defeated run below
		// wave 12 gets its own line.
		var earlyDefeats = results.Where(item => item.Defeated && item.Wave < 12).ToList();
		if (earlyDefeats.Count > 0)
		{
			builder.AppendLine("- Early defeats before wave 12 occurred and should be inspected:");
			foreach (var item in earlyDefeats)
			{
				builder.AppendLine($"  - {item.ClanName} / {item.Plan}: wave {item.Wave}, top damage {item.TopDamageSource}.");
			}
		}

		builder.AppendLine();
		builder.AppendLine("## Suggested improvements");
		builder.AppendLine();
		// Counts every run not flagged `Defeated`, which covers both runs that hit the wave cap
		// and runs that stopped early without losing.
		var deeperRuns = results.Count(item => !item.Defeated);
		builder.AppendLine($"- **Survival improved.** {deeperRuns}/{results.Count} scripted runs reached the wave cap or stopped without defeat, and average wave rose to **{overallAverage:0.0}**. Keep future tuning buff-only unless intentionally changing difficulty.");
		builder.AppendLine($"- **Next weak-path buffs:** prioritize **{weakestPlan.Key}**, Champion Carry, Clan Techniques, Frost Mist Engine, and Chill Freeze Shatter. These still fail early and need earlier non-champion damage/control payoffs rather than reductions to stronger builds.");
		builder.AppendLine("- **Monitor Ogham, don't nerf by default.** Ogham Engine and Hybrid Ogham Troops reached the cap in this automated batch; treat them as proof the buffed spell path works, but future balance should lift weaker paths before considering any reductions.");
		builder.AppendLine("- **Weather is now contributing.** Driving Rain appears as a top damage source in weather scripts; follow-up work should diversify Heavy Fog, Winter Frost, and Thunderstorm so the branch is not rain-only.");
		builder.AppendLine("- **Walls survived better but still breach often.** Prefer more repair/HP/sustain knobs over extra wall damage if wall paths need help, because the best wall runs already have strong kill pressure.");
		builder.AppendLine("- **Repeat simulation after buffing the new weakest plans.** Current results are now useful for comparing build ramp instead of only diagnosing universal early deaths.");
	}
	/// <summary>
	/// Starts a fresh `clan.ri` run and zeroes fort HP so that the following tick has a defeat
	/// condition to evaluate.
	/// </summary>
	public bool ForceDefeatForSmoke()
	{
		StartClanForSmoke("clan.ri");
		_fortHp = 0;
		// Passing a 0.01 s delta with fort HP at 0 forces one update tick to
		// evaluate defeat. The return value reports whether the phase actually switched to Defeat.
		UpdatePlaying(0.01, true);
		return _phase == GamePhase.Defeat;
	}

	/// <summary>
	/// Recreates the state of an event fight whose defeat is pending, then calls the real
	/// `CompleteEventWave`. Success requires both the Upgrade phase and `EventCompleted(eventId)`.
	/// Passing `resetRun` false keeps the current run, so several events can be granted in
	/// sequence.
	/// </summary>
	private bool GrantEventRewardForSmoke(string eventId, int wave, bool resetRun = true)
	{
		if (resetRun)
		{
			StartClanForSmoke("clan.ri");
		}
		_preWaveUpgradeActive = false;
		// Guarantees at least one ember before completion; a larger existing count is kept.
		_embers = Math.Max(1, _embers);
		_wave = wave;
		_phase = GamePhase.Playing;
		_eventFightActive = true;
		_eventDefeatedPending = true;
		_currentEventId = eventId;
		CompleteEventWave();
		return _phase == GamePhase.Upgrade && EventCompleted(eventId);
	}

	/// <summary>
	/// Starts the event from the Upgrade phase, then simulates 0.18 s ticks while killing every
	/// enemy each tick, until the phase leaves Playing. It returns true only if the phase ends in
	/// Upgrade, so a defeat or hitting the guard gives false.
	/// </summary>
	private bool CompleteEventForSmoke(string eventId, int wave)
	{
		StartClanForSmoke("clan.ri");
		_wave = wave;
		_phase = GamePhase.Upgrade;
		StartEventWave(eventId);
		var guard = 0;
		// The post-increment guard allows at most 4000 ticks, about 720 simulated seconds.
		while (_phase == GamePhase.Playing && guard++ < 4000)
		{
			UpdatePlaying(0.18, true);
			// HP is zeroed after the update so enemies spawned during that tick are also killed.
			// The cull then processes them before the next check.
			foreach (var enemy in _enemies)
			{
				enemy.Hp = 0;
			}
			QueueDefeatedEnemyCull();
		}
		return _phase == GamePhase.Upgrade;
	}

	/// <summary>
	/// Sets the level of each status-conversion oath id to 0, so smoke tests can start without
	/// those oaths active.
	/// </summary>
	private void ClearStatusConversionOathsForSmoke()
	{
		foreach (var id in StatusConversionOathIds())
		{
			_majorUpgradeLevels[id] = 0;
		}
	}

	/// <summary>
	/// Applies the same offset-and-scale transform used for rendering. With offset (100,50), scale
	/// 2 and world position (10,5), the result is (120,60).
	/// </summary>
	public Vector2 WorldToScreenForSmoke(Vector2 worldPosition)
	{
		return WorldOffset() + worldPosition * WorldScale();
	}

	/// <summary>
	/// Gives the distance to the fort's edge rather than its centre. At 130 units from centre with
	/// a radius of 100 the result is 30; anywhere inside the radius it is clamped to 0.
	/// </summary>
	private static float DistanceToFortPerimeter(Vector2 position)
	{
		return Math.Max(0f, position.DistanceTo(FortPosition) - FortHitRadius);
	}

	/// <summary>
	/// Returns false without touching state if the clan cannot start. Otherwise it fakes a wave-8
	/// run with one boss already defeated and no active fight. It clears enemies, projectiles and
	/// VFX so the major-upgrade panel renders over an empty battlefield.
	/// </summary>
	public bool EnterMajorUpgradeForSmoke(string clanId = "clan.dorcha")
	{
		if (!StartClanForSmoke(clanId))
		{
			return false;
		}
		_wave = 8;
		_bossesDefeated = 1;
		_bossFightActive = false;
		_bossDefeatedPending = false;
		_currentBoss = null;
		_currentRaidName = string.Empty;
		_phase = GamePhase.MajorUpgrade;
		_enemies.Clear();
		_projectiles.Clear();
		_vfx.Clear();
		_upgradeLayer.Visible = true;
		RenderUpgradePanel();
		return true;
	}


	/// <summary>
	/// Ids listed here are the ones the three category switches below recognise by name. Any other
	/// id falls through to generic name, icon and text.
	/// </summary>
	private static IReadOnlyList<string> DamageCategoryCodexEntries() => new[]
	{
		"damage_category.melee",
		"damage_category.projectile",
		"damage_category.siege",
		"damage_category.spell",
		"damage_category.status"
	};

	private static string DamageCategoryCodexName(string id) => id switch
	{
		"damage_category.melee" => "Melee",
		"damage_category.projectile" => "Projectile",
		"damage_category.siege" => "Siege",
		"damage_category.spell" => "Spell",
		"damage_category.status" => "Status",
		_ => PlayerFacingIdentifier(id)
	};

	private static string DamageCategoryCodexIcon(string id) => id switch
	{
		"damage_category.melee" => "upgrade.passive_melee_pressure",
		"damage_category.projectile" => "upgrade.passive_projectile_focus",
		"damage_category.siege" => "upgrade.passive_siege_focus",
		"damage_category.spell" => "upgrade.passive_spellcraft",
		"damage_category.status" => "upgrade.passive_status_weaving",
		_ => "upgrade.passive_oath_damage"
	};

	private static string DamageCategoryCodexText(string id) => id switch
	{
		"damage_category.melee" => "Melee covers close attacks, cleaves, warriors, wolves, and hand-held techniques. It is usually Physical, but can carry Fire, Frost, Spirit, or Bleed.\nCritical hits Fracture the target and cleave nearby enemies once; Luatha Melee criticals also reduce cooldowns.",
		"damage_category.projectile" => "Projectile covers arrows, sling stones, thrown spears, knives, harpoons, and Spirit or Frost shots. The projectile's damage type determines its color and resistance.\nCritical hits ricochet once; Dorcha Projectile criticals also Expose the target.",
		"damage_category.siege" => "Siege covers walls, gates, traps, terrain works, heavy engines, and fort-scale impacts. Siege attacks may be Physical, Fire, Frost, Spirit, or Bleed.\nCritical hits knock enemies back, Expose them, and deal extra stagger damage to large targets.",
		"damage_category.spell" => "Spell is a delivery category for Ogham, weather, ritual, ancestor, truth, tide, and direct mystical effects. Spellcraft scales this category independently from its Fire, Frost, Spirit, or other damage type.",
		"damage_category.status" => "Status covers ongoing Burn, Bleed, Chill, shatter, trail, and follow-up damage. Ongoing damage and follow-up effects cannot score critical hits.",
		_ => "Damage categories describe how damage is delivered. Category scaling, resistance, and critical effects are independent from damage type."
	};


	/// <summary>
	/// Same pattern as the damage categories: the id list plus name, icon and text switches, with
	/// generic fallbacks for unknown ids.
	/// </summary>
	private static IReadOnlyList<string> DamageTypeCodexEntries() => new[]
	{
		"damage_type.physical",
		"damage_type.fire",
		"damage_type.frost",
		"damage_type.spirit",
		"damage_type.bleed"
	};

	private static string DamageTypeCodexName(string id) => id switch
	{
		"damage_type.physical" => "Physical",
		"damage_type.fire" => "Fire",
		"damage_type.frost" => "Frost",
		"damage_type.spirit" => "Spirit",
		"damage_type.bleed" => "Bleed",
		_ => PlayerFacingIdentifier(id)
	};

	private static string DamageTypeCodexIcon(string id) => id switch
	{
		"damage_type.physical" => "upgrade.passive_physical_potency",
		"damage_type.fire" => "vfx.critical_fire",
		"damage_type.frost" => "vfx.critical_frost",
		"damage_type.spirit" => "vfx.critical_spirit",
		"damage_type.bleed" => "vfx.critical_bleed",
		_ => "upgrade.passive_oath_damage"
	};

	private static string DamageTypeCodexText(string id) => id switch
	{
		"damage_type.physical" => "Physical is the common material damage type for blades, arrows, stones, impacts, and heavy construction attacks. It can be delivered through Melee, Projectile, or Siege and receives that category's critical effect.",
		"damage_type.fire" => "Fire damage can come from flaming weapons, projectiles, siege engines, spells, or Burn effects.\nCritical hits apply a stronger Burn and release one nearby ember burst.",
		"damage_type.frost" => "Frost damage comes from Chill, Freeze, black ice, winter techniques, frost shatters, and frost conversions.\nCritical effect: Chills the target or briefly Freezes already-chilled non-boss enemies.",
		"damage_type.spirit" => "Spirit damage comes from Ogham, ancestors, bards, truth and light effects, Sídhe mist, and Storm Volley.\nCritical hits Expose the target and release one Spirit echo that cannot trigger another critical effect.",
		"damage_type.bleed" => "Bleed damage can come from wounds, thorns, traps, weapons, spells, or ongoing Bleed effects.\nCritical hits apply a stronger Bleed and keep the target treated as Bleeding for related effects.",
		_ => "Damage types describe what the damage is. Type scaling, color, resistance, and elemental critical effects are independent from delivery category."
	};


	/// <summary>
	/// Status ids for the codex. The last entry describes field combinations rather than a single
	/// status, which is why its icon reuses a tide VFX.
	/// </summary>
	private static IReadOnlyList<string> StatusEffectCodexEntries() => new[]
	{
		"status.burn",
		"status.bleed",
		"status.exposed",
		"status.slow",
		"status.chill",
		"status.freeze",
		"status.mist",
		"status.fracture",
		"status.knockback_resist",
		"status.field_interactions"
	};

	private static string StatusEffectCodexName(string id) => id switch
	{
		"status.burn" => "Burn",
		"status.bleed" => "Bleed",
		"status.exposed" => "Exposed",
		"status.slow" => "Slow",
		"status.chill" => "Chill",
		"status.freeze" => "Freeze",
		"status.mist" => "Mist",
		"status.fracture" => "Fracture",
		"status.knockback_resist" => "Knockback Resist",
		"status.field_interactions" => "Field Combos",
		_ => PlayerFacingIdentifier(id)
	};

	private static string StatusEffectCodexIcon(string id) => id switch
	{
		"status.burn" => "vfx.status_burn",
		"status.bleed" => "vfx.status_bleed",
		"status.exposed" => "vfx.status_exposed",
		"status.slow" => "vfx.status_slow",
		"status.chill" => "vfx.status_chill",
		"status.freeze" => "vfx.status_freeze",
		"status.mist" => "vfx.status_mist",
		"status.fracture" => "vfx.status_fracture",
		"status.knockback_resist" => "vfx.status_knockback_resist",
		"status.field_interactions" => "vfx.tide_wave",
		_ => "ui.status_legend"
	};

	private static string StatusEffectCodexText(string id) => id switch
	{
		"status.burn" => "Burn deals Fire damage over time. Stronger burn applications replace weaker ones, and fire-focused builds can spread or amplify it.",
		"status.bleed" => "Bleed deals stored damage steadily over its duration. Critical Bleed applications can create stronger wounds.",
		"status.exposed" => "Exposed enemies take more damage from Spirit and Truth effects and trigger several Solais and Dorcha effects when defeated.",
		"status.slow" => "Slow reduces enemy movement speed. It stacks through control tools, terrain, Tide Channel, and several frost/mist effects.",
		"status.chill" => "Chill is Frost control that slows enemies and prepares them for Freeze, frost shatter, and winter-build bonuses.",
		"status.freeze" => "Freeze briefly stops non-boss enemies. Frozen kills can shatter for shared Frost damage across nearby enemies.",
		"status.mist" => "Mist creates a field on the battlefield. Enemies inside move more slowly and deal less direct damage to the fort; the Misted mark lingers briefly after they leave. Sídhe, sea, and winter upgrades can add Chill, Freeze, or follow-up damage.",
		"status.fracture" => "Fracture marks enemies after heavy melee attacks and critical hits, making them more vulnerable to follow-up damage.",
		"status.knockback_resist" => "Large enemies, bosses, siege enemies, and recently shoved enemies may resist repeated knockback. This icon explains why push effects are weaker.",
		"status.field_interactions" => "When certain fields overlap, they create four special reactions: Fire and Black Ice cause Thermal Shatter; Fire and Tide create a Steam Veil Mist field; Tide and Rootbind deepen control through Drowned Roots; Tide and Blackthorn release a Thorn Current Bleed pulse. Each pair has a cooldown, these reactions cannot score critical hits, and Steam Veil cannot trigger another reaction.",
		_ => "Status icons appear over enemies to show current damage-over-time, control, vulnerability, or resistance effects."
	};
	/// <summary>
	/// Walks `_enemies` backwards so each `RemoveAt` only shifts elements that have already been
	/// checked. It also resets the objective tick timer, cast count and boss cursor, and sets the
	/// suppressed damage type back to `Auto`. `_bossMechanicTimer` is not reset here.
	/// </summary>
	private void ResetBossMechanicState()
	{
		for (var i = _enemies.Count - 1; i >= 0; i--)
		{
			if (_enemies[i].IsBossObjective)
			{
				_enemies.RemoveAt(i);
			}
		}
		_bossObjectives.Clear();
		_bossHazards.Clear();
		_bossObjectiveTickTimer = BossObjectiveTickSeconds;
		_bossMechanicCastCount = 0;
		_bossMechanicBossCursor = 0;
		_nameEaterSuppressedDamageType = FortDamageType.Auto;
	}

	/// <summary>
	/// Outside a boss fight, reset runs only when objectives, hazards or a suppressed damage type
	/// are left over, so idle frames do not clear empty state repeatedly. During a fight,
	/// objectives and hazards update every tick, but a mechanic is cast only when the timer runs
	/// out.
	/// </summary>
	private void UpdateBossMechanicSystem(double delta)
	{
		if (!_bossFightActive || _activeBosses.Count == 0)
		{
			if (_bossObjectives.Count > 0 || _bossHazards.Count > 0 || _nameEaterSuppressedDamageType != FortDamageType.Auto)
			{
				ResetBossMechanicState();
			}
			return;
		}

		UpdateBossObjectives(delta);
		UpdateBossHazards(delta);

		_bossMechanicTimer -= delta;
		if (_bossMechanicTimer > 0)
		{
			return;
		}

		var boss = NextBossForMechanic();
		if (boss is null)
		{
			return;
		}

		var chapter = BossChapterForWave(_wave);
		var phase = BossMechanicPhase(boss);
		// The cast interval shrinks with chapter and boss phase and is floored at 2.8 s. Chapter 3
		// in phase 2 gives 6.4 − 0.6 − 0.55 = 5.25 s. Chapter 15 in phase 3 gives 2.3 s, which is
		// raised to 2.8 s.
		_bossMechanicTimer = Math.Max(2.8, 6.4 - chapter * 0.2 - (phase - 1) * 0.55);
		_bossMechanicCastCount++;
		// The count is incremented first, so the 4th, 8th and later casts attempt a wall strike.
		// If no strike can be telegraphed, that same cast falls through to the signature mechanic
		// instead.
		if (_bossMechanicCastCount % 4 == 0 && TryTelegraphBossWallStrike(boss, chapter, phase))
		{
			return;
		}
		CastBossSignatureMechanic(boss, chapter, phase);
	}

	/// <summary>
	/// Picks bosses round-robin starting at the cursor, skipping bosses with HP at or below 0, and
	/// moves the cursor past the chosen one. For example, with 3 bosses, cursor 2 and boss 2 dead,
	/// boss 0 is returned and the cursor becomes 1. It returns null when all bosses are dead.
	/// </summary>
	private EnemyState? NextBossForMechanic()
	{
		if (_activeBosses.Count == 0)
		{
			return null;
		}
		for (var offset = 0; offset < _activeBosses.Count; offset++)
		{
			var index = (_bossMechanicBossCursor + offset) % _activeBosses.Count;
			var boss = _activeBosses[index];
			if (boss.Hp <= 0)
			{
				continue;
			}
			_bossMechanicBossCursor = (index + 1) % _activeBosses.Count;
			return boss;
		}
		return null;
	}

	/// <summary>
	/// Maps the HP fraction to a phase: at or below 35% is phase 3, at or below 70% is phase 2, and
	/// above that is phase 1. `Math.Max(1, …)` keeps the divisor non-zero. For example, 600 of 1000
	/// HP gives 0.6, which is phase 2.
	/// </summary>
	private static int BossMechanicPhase(EnemyState boss)
	{
		var ratio = boss.Hp / Math.Max(1, boss.MaxHp);
		if (ratio <= 0.35f)
		{
			return 3;
		}
		if (ratio <= 0.7f)
		{
			return 2;
		}
		return 1;
	}

	private void CastBossSignatureMechanic(EnemyState boss, int chapter, int phase)
	{
		// Boss ids not listed here cast nothing, although the timer and cast count have already
		// advanced for this cast.
		switch (boss.Id)
		{
			case "enemy.boss_bog_titan":
				CastBogTitanMechanic(boss, phase);
				break;
			case "enemy.boss_crowned_dullahan":
				CastDullahanMechanic(boss, chapter, phase);
				break;
			case "enemy.boss_banshee_matron":
				CastBansheeMechanic(boss, phase);
				break;
			case "enemy.boss_cursed_oak_king":
				CastCursedOakMechanic(boss, phase);
				break;
			case "enemy.boss_kelpie_lord":
				CastKelpieMechanic(boss, phase);
				break;
			case "enemy.boss_name_eater_wyrm":
				CastNameEaterMechanic(boss, phase);
				break;
		}
	}

	/// <summary>
	/// Spawns one root heart per phase, evenly spaced around the boss and clamped to the arena.
	/// Each cast rotates the start angle by 1.31 rad. Phase 2 places two hearts π apart at radius
	/// 274. A root-lane hazard runs from the boss to the player with width 72 + 12·phase, lasting
	/// 1.65 s to match the lane VFX. The VFX sits at the midpoint and is sized to at least 260 or
	/// 55% of the boss-to-player distance.
	/// </summary>
	private void CastBogTitanMechanic(EnemyState boss, int phase)
	{
		var hearts = phase;
		for (var i = 0; i < hearts; i++)
		{
			var angle = _bossMechanicCastCount * 1.31f + i * Mathf.Tau / hearts;
			var position = ClampToCurrentArena(boss.Position + Vector2.Right.Rotated(angle) * (230 + phase * 22), 170, 165, 145);
			TryCreateBossObjective(BossObjectiveKind.RootHeart, boss, position, phase);
		}
		TryAddBossHazard(new BossHazardState(BossHazardKind.RootLane, boss, boss.Position, _playerPosition, 72 + phase * 12, 1.65, phase));
		AddVfx("vfx.boss.bog_root_lane", (boss.Position + _playerPosition) * 0.5f, Math.Max(260f, boss.Position.DistanceTo(_playerPosition) * 0.55f), 1.65);
		PlaySfx("boss.bog_root_heart", 1f, 0.55);
		AppendDiagnosticLog("boss_mechanic:bog_root_hearts");
	}
}
