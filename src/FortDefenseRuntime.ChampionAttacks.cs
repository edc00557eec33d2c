/*
 * Computes the champion's damage and carries out its basic attacks and abilities. The
 * path-investment helpers add up upgrade levels, and the bonus methods turn those totals into
 * capped multipliers that grow with the wave. PerformChampionAttack picks a target and updates the
 * aim, then deals melee, beam or projectile damage according to the attack style. Projectiles pass
 * through FireProjectile, which either adds them to _projectiles or, when fast-forwarding,
 * resolves the hit at once. The ability methods check the phase and cooldown, then apply the
 * twin-geasa scale, queue oath echoes and record which slot was used last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GodotControl = Godot.Control;
using GodotInput = Godot.Input;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : GodotControl
{
	/// <summary>
	/// Adds six regular and three major upgrade levels into one siege-path total, which
	/// WallAnswersBackBonus reads.
	/// </summary>
	private int SiegePathInvestment()
	{
		return _upgradeLevels["outer_palisade_ring"] + _upgradeLevels["stone_outworks"] + _upgradeLevels["trapworks"] + _upgradeLevels["terrain_works"] + _upgradeLevels["murder_holes"] + _upgradeLevels["kill_gate"] + _majorUpgradeLevels["spear_projectiles"] + _majorUpgradeLevels["blackthorn_maze"] + _majorUpgradeLevels["living_ramparts"];
	}

	private int SpiritPathInvestment()
	{
		return _upgradeLevels["ancestor_shrine"] + _upgradeLevels["hero_spirits"] + _upgradeLevels["champion_spirits"] + _upgradeLevels["sacred_ogham"] + _upgradeLevels["death_ogham"] + _upgradeLevels["eternal_watch"] + _majorUpgradeLevels["memory_fallen"] + _majorUpgradeLevels["endless_ogham"];
	}

	private float HundredBlowsMeleeBonus()
	{
		// Zero without the major upgrade; otherwise investment times 0.025, capped at 0.75, then
		// raised by 30% for every 40 waves past 40, with an outer cap of 1.25. Example: investment
		// 20 gives 0.5, and at wave 80 that becomes 0.5 × 1.3 = 0.65.
		return _majorUpgradeLevels["hundred_blows_oath"] <= 0 ? 0f : Math.Min(1.25f, Math.Min(0.75f, MeleePathInvestment() * 0.025f) * (1f + Math.Max(0, _wave - 40) / 40f * 0.30f));
	}

	private float WoundKeepsCountBonus()
	{
		// Same shape as the melee bonus, but with 0.03 per bleed level, a 0.90 base cap, 35%
		// growth per 40 waves and an outer cap of 1.40.
		return _majorUpgradeLevels["wound_keeps_count"] <= 0 ? 0f : Math.Min(1.40f, Math.Min(0.90f, BleedPathInvestment() * 0.03f) * (1f + Math.Max(0, _wave - 40) / 40f * 0.35f));
	}

	private float WallAnswersBackBonus()
	{
		// Siege-path version: 0.025 per level, capped at 0.80, 35% wave growth, outer cap 1.25.
		return _majorUpgradeLevels["wall_answers_back"] <= 0 ? 0f : Math.Min(1.25f, Math.Min(0.80f, SiegePathInvestment() * 0.025f) * (1f + Math.Max(0, _wave - 40) / 40f * 0.35f));
	}

	private float FifthBreathRemembersBonus()
	{
		// Spirit-path version: 0.025 per level, capped at 0.80, 32% wave growth, outer cap 1.25.
		return _majorUpgradeLevels["fifth_breath_remembers"] <= 0 ? 0f : Math.Min(1.25f, Math.Min(0.80f, SpiritPathInvestment() * 0.025f) * (1f + Math.Max(0, _wave - 40) / 40f * 0.32f));
	}

	private int ChampionBuildInvestment()
	{
		// Total of the eight champion upgrade tracks; ChampionDamage and PerformChampionAttack use
		// it for flat, multiplier and splash bonuses.
		return _championUpgradeLevels["weapon"] + _championUpgradeLevels["focus"] + _championUpgradeLevels["oathbond"] + _championUpgradeLevels["mastery"] + _championUpgradeLevels["ability_power"] + _championUpgradeLevels["battle_trance"] + _championUpgradeLevels["crit_oath"] + _championUpgradeLevels["name_bound_weapon"];
	}

	/// <summary>
	/// Builds a flat base from upgrade levels, then multiplies it by clan, effect, upgrade and
	/// passive factors; scale lets echoes and abilities ask for a fraction or multiple of the
	/// result.
	/// </summary>
	private float ChampionDamage(ClanDefinition clan, float scale = 1f)
	{
		var investment = ChampionBuildInvestment();
		var baseDamage = 58 + _upgradeLevels["ward"] * 10 + _championUpgradeLevels["weapon"] * 18 + _championUpgradeLevels["focus"] * 7 + _championUpgradeLevels["mastery"] * 6 + _championUpgradeLevels["battle_trance"] * 7 + _championUpgradeLevels["oathbond"] * 7 + investment * 2;
		// When _smokeAssist is set, the whole product is multiplied by 18.
		var smoke = _smokeAssist ? 18f : 1f;
		var beacon = HasEffect("truth_beacon") ? 1.25f : 1f;
		var forge = HasEffect("forge_overdrive") ? 1.35f : 1f;
		var nameEater = HasEffect("name_eater_dread") ? 0.82f : 1f;
		// Grows as the fort loses health; the max of 1 prevents division by zero and the clamp
		// keeps the missing fraction between 0 and 1. Example: fort at 25% health with level 2
		// gives 1 + 0.75 × 2 × 0.42 = 1.63.
		var geis = _championUpgradeLevels["geis_last_stand"] <= 0 ? 1f : 1f + (1f - Math.Clamp(_fortHp / Math.Max(1f, _fortMaxHp), 0f, 1f)) * _championUpgradeLevels["geis_last_stand"] * 0.42f;
		// The wave is clamped to 1..18, so only the first 18 waves add to this. Example: level 1,
		// two bosses defeated, wave 30 gives 1 + 0.05 + 0.108 = 1.158.
		var nameBound = 1f + _championUpgradeLevels["name_bound_weapon"] * (_bossesDefeated * 0.025f + Math.Min(18, Math.Max(1, _wave)) * 0.006f);
		var spoils = 1f + _upgradeLevels["redcap_spoils"] * 0.05f;
		var abilityPower = 1f + _championUpgradeLevels["ability_power"] * 0.18f + _championUpgradeLevels["light_training"] * 0.10f + investment * 0.008f;
		var critOath = 1f + _championUpgradeLevels["crit_oath"] * 0.16f;
		var fifth = 1f + _majorUpgradeLevels["fifth_peace"] * (0.025f + _alliedChampions.Count * 0.012f);
		// Counts the wolf pack as a single guard and adds the allied champions; at most five
		// guards count toward the bonus below.
		var guardCount = (_upgradeLevels["wolf_pack"] > 0 ? 1 : 0) + _alliedChampions.Count;
		var wildHunt = _majorUpgradeLevels["wild_hunt_accord"] > 0 && guardCount > 0 ? 1f + _majorUpgradeLevels["wild_hunt_accord"] * (0.035f + Math.Min(5, guardCount) * 0.010f) : 1f;
		var overflow = 1f + _majorUpgradeLevels["oath_overflow"] * 0.045f + _majorUpgradeLevels["critical_destiny"] * 0.035f;
		var xmas = 1f + _upgradeLevels["heroic_ballad"] * 0.04f + _upgradeLevels["shield_banner"] * 0.012f + _upgradeLevels["champion_guard"] * 0.025f + _majorUpgradeLevels["silver_hand"] * 0.055f + _majorUpgradeLevels["many_speared_oath"] * 0.035f + _majorUpgradeLevels["legendary_echoes"] * 0.035f;
		var morale = HasEffect("morale_feast") ? 1f + _upgradeLevels["high_morale"] * 0.025f + _upgradeLevels["inspiring_leader"] * 0.025f : 1f;
		return baseDamage * clan.Champion.DamageMultiplier * clan.DamageMultiplier * smoke * beacon * forge * nameEater * geis * nameBound * spoils * abilityPower * critOath * PassiveDamageMultiplier() * fifth * wildHunt * overflow * xmas * morale * scale;
	}

	private void PerformBasicAttack(bool manual, EnemyState target = null, bool preferAim = false)
	{
		// Writes the returned direction back into _aimDirection, so the aim turns toward whatever
		// the attack hit.
		_aimDirection = PerformChampionAttack(_clan, _playerPosition, _aimDirection, manual, target, 1f, preferAim);
	}

	private static FortDamageType ChampionBasicDamageType(ClanDefinition clan)
	{
		// Three clans are matched by id first; every other clan falls back on its attack style.
		return clan.Id switch
		{
			"clan.darach" => FortDamageType.Spirit,
			"clan.solais" => FortDamageType.Spirit,
			"clan.siocain" => FortDamageType.Frost,
			_ => clan.Champion.AttackStyle switch
			{
				AttackStyle.MeleeCleave => FortDamageType.Melee,
				AttackStyle.Beam => FortDamageType.Spirit,
				_ => FortDamageType.Projectile
			}
		};
	}

	private static FortDamageProfile ChampionBasicDamageProfile(ClanDefinition clan)
	{
		// The type goes through FromLegacy. The category depends only on style: the enum's default
		// value maps to Projectile, MeleeCleave to Melee, and every other style to Spell.
		var type = FortDamageProfile.FromLegacy(ChampionBasicDamageType(clan)).Type;
		var category = clan.Champion.AttackStyle switch
		{
			default(AttackStyle) => FortDamageCategory.Projectile,
			AttackStyle.MeleeCleave => FortDamageCategory.Melee,
			_ => FortDamageCategory.Spell
		};
		return new FortDamageProfile(category, type);
	}

	private static FortDamageType ChampionAbilityDamageType(ClanDefinition clan, int slot)
	{
		// Arms are tried in order, so each clan's slot-specific arm must stay above its catch-all
		// arm; unlisted clans use the basic-attack type.
		return clan.Id switch
		{
			"clan.dorcha" when slot == 1 => FortDamageType.Bleed,
			"clan.dorcha" => FortDamageType.Projectile,
			"clan.farraige" when slot == 1 => FortDamageType.Frost,
			"clan.farraige" => FortDamageType.Projectile,
			"clan.luatha" when slot == 2 => FortDamageType.Melee,
			"clan.luatha" => FortDamageType.Melee,
			"clan.ri" => FortDamageType.Melee,
			"clan.ceardai" when slot == 1 => FortDamageType.Fire,
			"clan.ceardai" => FortDamageType.Siege,
			"clan.darach" => FortDamageType.Spirit,
			"clan.solais" => FortDamageType.Spirit,
			"clan.siocain" => FortDamageType.Frost,
			_ => ChampionBasicDamageType(clan)
		};
	}

	private static FortDamageType ClanAbilityDamageType(string abilityId)
	{
		// Maps known ability ids to a damage type; any other id gets Auto.
		return abilityId switch
		{
			"ri_shield_throw" or "ri_oath_taunt" or "ri_stone_guard" => FortDamageType.Melee,
			"dorcha_shadow_mark" or "dorcha_thorn_trap" => FortDamageType.Bleed,
			"dorcha_raven_knives" => FortDamageType.Projectile,
			"darach_frostroot" => FortDamageType.Frost,
			"darach_grove_bloom" or "darach_thorn_ward" => FortDamageType.Spirit,
			"farraige_harpoon_tide" => FortDamageType.Projectile,
			"farraige_undertow_net" or "farraige_frozen_volley" => FortDamageType.Frost,
			"luatha_dash_strike" or "luatha_afterimage" => FortDamageType.Melee,
			"luatha_ember_feint" => FortDamageType.Fire,
			"solais_truth_prism" or "solais_oath_reveal" or "solais_lantern_lance" => FortDamageType.Spirit,
			"ceardai_anvil_mine" => FortDamageType.Siege,
			"ceardai_spark_turret" => FortDamageType.Fire,
			"ceardai_rivet_storm" => FortDamageType.Siege,
			"siocain_mist_needle" or "siocain_frost_mirror" or "siocain_lake_shatter_word" => FortDamageType.Frost,
			_ => FortDamageType.Auto
		};
	}

	private Vector2 PerformChampionAttack(ClanDefinition clan, Vector2 origin, Vector2 aimDirection, bool manual, EnemyState target = null, float damageScale = 1f, bool preferAim = false)
	{
		// Melee champions search 26 units beyond their attack range for targets.
		var acquisitionRange = clan.Champion.AttackStyle == AttackStyle.MeleeCleave ? ChampionAttackRange(clan.Champion) + 26f : ChampionAttackRange(clan.Champion);
		if (target == null && preferAim && aimDirection.LengthSquared() > 0f)
		{
			var normalizedAim = aimDirection.Normalized();
			// Keeps enemies in range whose direction has a dot product of at least 0.15 with the
			// aim. Candidates are ordered by how closely they line up with the aim, with ties
			// going to the nearer enemy.
			target = _enemies.Where(enemy => enemy.Position.DistanceTo(origin) <= acquisitionRange).Select(enemy => new { Enemy = enemy, Direction = (enemy.Position - origin).Normalized().Dot(normalizedAim), DistanceSquared = enemy.Position.DistanceSquaredTo(origin) }).Where(candidate => candidate.Direction >= 0.15f).OrderByDescending(candidate => candidate.Direction).ThenBy(candidate => candidate.DistanceSquared).Select(candidate => candidate.Enemy).FirstOrDefault();
		}
		// If no target was given and the aim search found none, the nearest enemy in range is
		// used.
		target ??= NearestEnemyInRange(origin, acquisitionRange);
		if (target == null)
		{
			// With no target, melee only shows a cleave effect on manual swings, while other
			// styles still fire along the current aim; in both cases the aim is returned
			// unchanged.
			if (clan.Champion.AttackStyle == AttackStyle.MeleeCleave)
			{
				if (manual)
				{
					AddVfx("vfx.warrior_cleave", origin + aimDirection.Normalized() * 42f, 86f, 0.18);
				}
				return aimDirection;
			}
			FireProjectile(origin, aimDirection, ChampionDamage(clan, damageScale) * (manual ? 1.25f : 1f), ProjectileKind.ChampionArrow, 1d, 620f, "Champion Projectiles", "", ChampionBasicDamageType(clan));
			return aimDirection;
		}
		aimDirection = (target.Position - origin).Normalized();
		// Manual attacks deal 1.25 times the damage.
		var damage = ChampionDamage(clan, damageScale) * (manual ? 1.25f : 1f);
		var investment = ChampionBuildInvestment();
		switch (clan.Champion.AttackStyle)
		{
			case AttackStyle.MeleeCleave:
				// Every enemy inside the area-adjusted melee radius takes 72% of the damage,
				// multiplied by the melee passive.
				foreach (var enemy in _enemies.Where(enemy => enemy.Position.DistanceTo(origin) <= AreaRadius(ChampionAttackRange(clan.Champion) + 26f)))
				{
					DamageEnemyWithMelee(enemy, damage * PassiveMeleeDamageMultiplier() * 0.72f, clan.Champion.Name, 1f, false, ChampionBasicDamageType(clan));
				}
				if (_majorUpgradeLevels["spear_projectiles"] > 0)
				{
					FireSpearBurst(origin, aimDirection, damage * PassiveMeleeDamageMultiplier() * 0.52f);
				}
				break;
			case AttackStyle.Beam:
				foreach (var enemy in _enemies.Where(enemy => IsInBeam(enemy.Position, origin, aimDirection, ChampionAttackRange(clan.Champion))))
				{
					DealDamage(enemy, damage * 0.82f, "Champion Beam", false, ChampionBasicDamageType(clan), true, true, FortDamageCategory.Auto, true);
				}
				FireProjectile(origin, aimDirection, damage * 0.2f, ProjectileKind.Visual, 1d, 620f, clan.Champion.Name, "", ChampionBasicDamageType(clan));
				// Resolve splash around the target: radius 86 + 5 per investment level, damage
				// fraction 0.10 + 0.008 per level. Example: investment 10 gives radius 136 and 18%
				// damage.
				if (investment > 0)
				{
					DamageEnemiesNear(target.Position, 86 + investment * 5, damage * (0.10f + investment * 0.008f), clan.Champion.Name + " Resolve", ChampionBasicDamageType(clan));
				}
				break;
			default:
				// Projectile styles fire a full-damage arrow. Their splash is smaller than the
				// beam's: 74 + 4 per level for the radius and 0.08 + 0.006 per level for the
				// damage.
				FireProjectile(origin, aimDirection, damage, ProjectileKind.ChampionArrow, 1d, 620f, clan.Champion.Name, "", ChampionBasicDamageType(clan));
				if (investment > 0)
				{
					DamageEnemiesNear(target.Position, 74 + investment * 4, damage * (0.08f + investment * 0.006f), clan.Champion.Name + " Resolve", ChampionBasicDamageType(clan));
				}
				break;
		}
		return aimDirection;
	}

	private void FireAtDirection(Vector2 direction, float damage, ProjectileKind kind = ProjectileKind.ChampionArrow, double life = 1.0, float speed = 620f, string source = "Champion Projectiles", string spriteKey = "", FortDamageType damageType = FortDamageType.Auto)
	{
		FireProjectile(_playerPosition, direction, damage, kind, life, speed, source, spriteKey, damageType);
	}

	private void FireProjectile(Vector2 origin, Vector2 direction, float damage, ProjectileKind kind, double life, float speed, FortDamageSourceDefinition source, string spriteKey = "")
	{
		// Unpacks a source definition into its display name, damage type and category, then calls
		// the main overload.
		FireProjectile(origin, direction, damage, kind, life, speed, source.DisplayName, spriteKey, source.DamageType, source.Category);
	}

	private void FireProjectile(Vector2 origin, Vector2 direction, float damage, ProjectileKind kind = ProjectileKind.ChampionArrow, double life = 1.0, float speed = 620f, string source = "Champion Projectiles", string spriteKey = "", FortDamageType damageType = FortDamageType.Auto, FortDamageCategory damageCategory = FortDamageCategory.Auto)
	{
		// A zero direction would normalize to nothing, so the shot goes up instead.
		if (direction.LengthSquared() <= 0f)
		{
			direction = Vector2.Up;
		}
		// Projectile is the fallback category passed to ResolveBaseFortDamageProfile.
		var profile = ResolveBaseFortDamageProfile(source, damageType, damageCategory, FortDamageCategory.Projectile);
		// The speed multiplier scales both velocity and life, so travel distance grows with its
		// square.
		var projectile = new ProjectileState(origin, direction.Normalized() * speed * PassiveProjectileSpeedMultiplier(), damage * ProjectileDamageMultiplier(kind), life * PassiveProjectileSpeedMultiplier(), kind, 0, null, source, spriteKey, profile.Category, profile.Type);
		// While fast-forwarding, the shot is resolved at once and is neither kept in _projectiles
		// nor heard.
		if (_simulationFastForward)
		{
			SimulateProjectileHit(projectile);
			return;
		}
		_projectiles.Add(projectile);
		if (kind == ProjectileKind.ChampionArrow || kind == ProjectileKind.Spear)
		{
			// Pitch varies between 0.96 and 1.04.
			PlaySfx("arrow.shot", 0.96f + _random.NextSingle() * 0.08f, 0.08);
		}
	}

	private void SimulateProjectileHit(ProjectileState projectile)
	{
		// Shots with no damage, such as visual ones, and shots fired when there are no enemies end
		// here.
		if (projectile.Damage <= 0f || _enemies.Count == 0)
		{
			return;
		}
		var direction = projectile.Velocity.LengthSquared() <= 0f ? Vector2.Up : projectile.Velocity.Normalized();
		// The segment is at least 160 long. With speed 620 and life 1.0 it reaches 620 ahead; life
		// is floored at 0.12 so short-lived shots still sweep a little.
		var end = projectile.Position + direction * Math.Max(160f, projectile.Velocity.Length() * (float)Math.Max(0.12, projectile.Life));
		// Takes the living enemy nearest the shot's start that lies within its radius plus 24 (34
		// for spears) of the swept segment. If none qualifies, it takes the nearest living enemy
		// anywhere, so a shot lands whenever any valid enemy exists.
		var hit = _enemies.Where(enemy => enemy != projectile.IgnoredTarget && enemy.Hp > 0f && DistanceToSegment(enemy.Position, projectile.Position, end) <= enemy.Radius + (projectile.Kind == ProjectileKind.Spear ? 34 : 24)).OrderBy(enemy => enemy.Position.DistanceSquaredTo(projectile.Position)).FirstOrDefault() ?? _enemies.Where(enemy => enemy != projectile.IgnoredTarget && enemy.Hp > 0f).OrderBy(enemy => enemy.Position.DistanceSquaredTo(projectile.Position)).FirstOrDefault();
		if (hit == null)
		{
			return;
		}
		AddProjectileTrail(projectile.Position, hit.Position, projectile.Damage, projectile.Kind);
		// The shot's position is moved to the hit enemy before ApplyProjectileHit runs.
		projectile.Position = hit.Position;
		ApplyProjectileHit(projectile, hit);
		CullDefeatedEnemies();
	}

	/// <summary>
	/// Fires a zero-damage projectile whose life is sized to reach the target.
	/// </summary>
	private void FireVisualProjectileAt(Vector2 origin, Vector2 target, string spriteKey, string source, float speed = 760f)
	{
		var direction = target - origin;
		// Near-coincident points fall back to pointing right.
		if (direction.LengthSquared() <= 0.01f)
		{
			direction = Vector2.Right;
		}
		// Example: 380 units at speed 760 gives 0.5 + 0.18 = 0.68 seconds; the result is clamped
		// to 0.25..1.1.
		var life = Math.Clamp(origin.DistanceTo(target) / speed + 0.18, 0.25, 1.1);
		FireProjectile(origin, direction.Normalized(), 0f, ProjectileKind.Visual, life, speed, source, spriteKey);
	}

	private void FireSpearBurst(Vector2 origin, Vector2 direction, float damage)
	{
		direction = direction.LengthSquared() <= 0f ? Vector2.Up : direction.Normalized();
		// The level is floored at 1; the count is 2 + level, capped at 7.
		var spears = Math.Max(1, _majorUpgradeLevels["spear_projectiles"]);
		var count = Math.Min(7, 2 + spears);
		// Spears fan out symmetrically, 0.16 radians apart. Example: level 3 fires five spears at
		// offsets of −0.32 to +0.32 radians, each at 1.0 times the damage, speed 674 and life
		// 0.50.
		var center = (count - 1) / 2f;
		for (var i = 0; i < count; i++)
		{
			FireProjectile(origin, direction.Rotated((i - center) * 0.16f), damage * (0.82f + spears * 0.06f), ProjectileKind.Spear, 0.38 + spears * 0.04, 590 + spears * 28, FortDefenseDamageSources.OathSpears, "", FortDamageType.Siege);
		}
	}

	/// <summary>
	/// Public entry point for triggering a slot by number; it returns false outside Playing or for
	/// slots other than 1 to 3.
	/// </summary>
	public bool ActivateAbilityForSmoke(int slot)
	{
		if (_phase != GamePhase.Playing)
		{
			return false;
		}
		return slot switch
		{
			1 => UseAbilityOne(),
			2 => UseAbilityTwo(),
			3 => UseAbilityThree(),
			_ => false
		};
	}

	/// <summary>
	/// Returns false while on cooldown; otherwise casts with the echo enabled, starts a 9-second
	/// base cooldown and refreshes the HUD.
	/// </summary>
	private bool UseAbilityOne()
	{
		if (_phase != GamePhase.Playing || _abilityOneCooldown > 0d)
		{
			return false;
		}
		ActivateChampionAbilityWithUpgrades(_clan, 1, _playerPosition, _aimDirection, 1f, _lastAbilitySlot, next => _lastAbilitySlot = next, true);
		_abilityOneCooldown = AbilityCooldown(9d);
		UpdateHud(true);
		return true;
	}

	/// <summary>
	/// Same flow as slot one, with a 13-second base cooldown.
	/// </summary>
	private bool UseAbilityTwo()
	{
		if (_phase != GamePhase.Playing || _abilityTwoCooldown > 0d)
		{
			return false;
		}
		ActivateChampionAbilityWithUpgrades(_clan, 2, _playerPosition, _aimDirection, 1f, _lastAbilitySlot, next => _lastAbilitySlot = next, true);
		_abilityTwoCooldown = AbilityCooldown(13d);
		UpdateHud(true);
		return true;
	}

	/// <summary>
	/// Rewards switching slots: no bonus on the first cast (lastSlot 0) or on a repeated slot.
	/// Example: level 2 gives 1.36.
	/// </summary>
	private float TwinGeasaScale(int slot, int lastSlot)
	{
		if (_championUpgradeLevels["twin_geasa"] <= 0 || lastSlot == 0 || lastSlot == slot)
		{
			return 1f;
		}
		return 1f + _championUpgradeLevels["twin_geasa"] * 0.18f;
	}

	private void ActivateChampionAbilityWithUpgrades(ClanDefinition clan, int slot, Vector2 origin, Vector2 aimDirection, float baseScale, int lastSlot, Action<int> setLastSlot, bool scheduleEcho)
	{
		// The scale is read from the previous slot before setLastSlot records this one, so the
		// order of these steps decides the twin-geasa bonus.
		var scale = baseScale * TwinGeasaScale(slot, lastSlot);
		ActivateChampionAbility(clan, slot, origin, aimDirection, scale);
		if (scheduleEcho)
		{
			ScheduleOathEcho(clan, slot, origin, aimDirection, scale);
		}
		setLastSlot(slot);
	}

	private void ScheduleOathEcho(ClanDefinition clan, int slot, Vector2 origin, Vector2 direction, float scale)
	{
		if (_championUpgradeLevels["oath_echo"] <= 0)
		{
			return;
		}
		// The echo's scale is a fraction of the cast's scale, 0.28 + 0.08 per level. Example:
		// level 2 gives 0.44 times the scale.
		_oathEchoes.Add(new OathEchoState(clan, slot, origin, direction, 0.85, scale * (0.28f + _championUpgradeLevels["oath_echo"] * 0.08f)));
	}

	private bool UseAbilityThree()
	{
		// Slot three is unavailable until the third_skill major upgrade has at least one level.
		if (_phase != GamePhase.Playing || _abilityThreeCooldown > 0d || _majorUpgradeLevels["third_skill"] <= 0)
		{
			return false;
		}
		var level = _majorUpgradeLevels["third_skill"];
		RepairFort(140 + level * 55);
		// truth_beacon is added before the damage call below, and ChampionDamage reads that
		// effect.
		AddEffect("truth_beacon", AbilityDuration(4.5 + level * 0.8));
		AddTideChannelField(FortPosition, 540 + level * 65, AbilityDuration(3.6 + level * 0.65));
		DamageEnemiesNear(FortPosition, 480 + level * 70, ChampionDamage(_clan) * (0.65f + level * 0.18f), "Fifth Peace", FortDamageType.Spirit);
		KnockEnemiesBack(FortPosition, 540 + level * 70, 68 + level * 16);
		AddVfx("vfx.truth_beam", FortPosition, 480 + level * 60, 0.95d);
		// The cooldown drops by 1.15 seconds per level, by at most 6. Example: level 5 gives 13.25
		// seconds, and level 6 or higher gives 13.
		_abilityThreeCooldown = AbilityCooldown(19d - Math.Min(6d, level * 1.15d));
		UpdateHud(true);
		return true;
	}
}
