/*
 * Implements enemy aura effects, the named-enemy self-check, clan fort signatures and the garrison
 * troop attack pipeline as part of the FortDefenseRuntime partial class. Aura queries all go
 * through IsProtectedByAura, which scans the live _enemies list, so every multiplier reflects
 * current enemy positions and wave-scaled radii. Clan data is cached in _activeClanContent and
 * must be refreshed by ResetClanContentForRun before signature timers and garrison sequences are
 * reset. Garrison troops are built by CreateClanTroop, which rotates through clan unit definitions
 * per troop kind. They then attack through PerformGarrisonAttack and
 * ApplyGarrisonTroopUpgradeRiders, which share the reusable _garrisonTargetScratch list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
	private float EnemyAuraBurnPotencyMultiplier(EnemyState enemy)
	{
		return IsProtectedByAura(enemy, EnemyAuraKind.AshenWard) ? 0.62f : 1f;
	}

	private float EnemyAuraBleedPotencyMultiplier(EnemyState enemy)
	{
		return IsProtectedByAura(enemy, EnemyAuraKind.AshenWard) ? 0.62f : 1f;
	}

	private double EnemyAuraChillDurationMultiplier(EnemyState enemy)
	{
		return IsProtectedByAura(enemy, EnemyAuraKind.HoarfrostMantle) ? 0.55 : 1d;
	}

	private double EnemyAuraFreezeDurationMultiplier(EnemyState enemy)
	{
		return IsProtectedByAura(enemy, EnemyAuraKind.HoarfrostMantle) ? 0.50 : 1d;
	}

	private bool EnemyCriticalSuppressedByAura(EnemyState enemy)
	{
		return IsProtectedByAura(enemy, EnemyAuraKind.BellOfSilence);
	}

	/// <summary>
	/// Both factors stack multiplicatively; a named enemy inside an Oathbreaker Standard while no
	/// boss vow is broken deals 1.16 × 1.10 ≈ 1.276 times damage.
	/// </summary>
	private float EnemyAuraOutgoingDamageMultiplier(EnemyState enemy)
	{
		var multiplier = 1f;
		if (IsProtectedByAura(enemy, EnemyAuraKind.OathbreakerStandard))
		{
			multiplier *= BrokenBossVowCountForSmoke > 0 ? 1.28f : 1.16f;
		}

		if (enemy.IsNamedEnemy)
		{
			multiplier *= 1.10f;
		}

		return multiplier;
	}

	private float EnemyAuraMovementMultiplier(EnemyState enemy)
	{
		var multiplier = 1f;
		if (IsProtectedByAura(enemy, EnemyAuraKind.OathbreakerStandard))
		{
			multiplier *= 1.05f;
		}

		if (enemy.IsNamedEnemy)
		{
			multiplier *= 1.04f;
		}

		return multiplier;
	}

	/// <summary>
	/// Returns on the first living source with the requested aura. The enemy itself counts as a
	/// source regardless of radius, so an aura carrier always protects itself while its Hp is above
	/// zero. Other sources count only if the distance to them is within their own radius, so a
	/// larger source radius shields more enemies.
	/// </summary>
	private bool IsProtectedByAura(EnemyState enemy, EnemyAuraKind aura)
	{
		foreach (var source in _enemies)
		{
			if (source.Hp <= 0f || source.AuraKind != aura)
			{
				continue;
			}

			if (!ReferenceEquals(source, enemy) && source.Position.DistanceTo(enemy.Position) > EnemyAuraRadius(source))
			{
				continue;
			}

			return true;
		}

		return false;
	}

	/// <summary>
	/// Named enemies take precedence over large ones: a named large enemy gets 1.18, not 1.18 ×
	/// 1.08. The wave scale comes from the current _wave, so the same enemy's radius changes as
	/// waves advance.
	/// </summary>
	private float EnemyAuraRadius(EnemyState source)
	{
		var baseRadius = FortDefenseEnemyAuraCatalog.Get(source.AuraKind).Radius;
		var namedBoost = source.IsNamedEnemy ? 1.18f : source.IsLarge ? 1.08f : 1f;
		return baseRadius * namedBoost * EnemyAuraWaveScale(_wave);
	}

	/// <summary>
	/// Wave 1 and below give a scale of exactly 1. Each later wave adds
	/// EnemyAuraRadiusGrowthPerWave until the result is clamped at EnemyAuraMaximumWaveScale.
	/// </summary>
	private static float EnemyAuraWaveScale(int wave)
	{
		return Math.Min(EnemyAuraMaximumWaveScale, 1f + Math.Max(0, wave - 1) * EnemyAuraRadiusGrowthPerWave);
	}

	/// <summary>
	/// The name check stops an echo from spawning further echoes, and the per-wave counter caps the
	/// total. The aura check goes through IsProtectedByAura, which skips sources with Hp &lt;= 0,
	/// so an echo needs a living Grave Choir carrier within radius if the defeated enemy's Hp has
	/// already dropped.
	/// </summary>
	private void TrySpawnGraveChoirEcho(EnemyState defeated)
	{
		if (_graveChoirEchoesThisWave >= MaxGraveChoirEchoesPerWave || defeated.IsBoss || defeated.IsRivalChampion || defeated.DisplayName.Contains("Grave Echo", StringComparison.OrdinalIgnoreCase) || !IsProtectedByAura(defeated, EnemyAuraKind.GraveChoir))
		{
			return;
		}

		// The echo is a weakened copy: 32% of the spawned spirit's health, 45% of its damage and
		// 18% more speed. Hp is reset after MaxHp is scaled so it starts at full health.
		var echo = CreateEnemy("enemy.sluagh_spirit", defeated.Position, Math.Max(1, _wave), true);
		echo.DisplayName = "Grave Echo";
		echo.MaxHp *= 0.32f;
		echo.Hp = echo.MaxHp;
		echo.DamagePerSecond *= 0.45f;
		echo.Speed *= 1.18f;
		_enemies.Add(echo);
		_graveChoirEchoesThisWave++;
		AddVfx("vfx.enemy_aura.grave_choir", defeated.Position, 150f, 0.55);
	}

	/// <summary>
	/// Lookup order is realm-shift definitions first, then the chapter catalog, and finally the raw
	/// enemy id as the sprite key.
	/// </summary>
	private static string EnemySpriteKey(EnemyState enemy)
	{
		return FortDefenseRealmShiftEnemies.IsRealmEnemy(enemy.Id)
			? FortDefenseRealmShiftEnemies.DefinitionFor(enemy.Id).SpriteKey
			: FortDefenseChapterCatalog.TryGetEnemy(enemy.Id, out var chapterEnemy)
				? chapterEnemy.SpriteKey
				: enemy.Id;
	}

	/// <summary>
	/// Runs a scripted sequence of checks against live runtime state and returns false at the first
	/// expectation that fails. It mutates _wave, _phase, _enemies, _troops and the named-enemy
	/// counters as it goes.
	/// </summary>
	public bool RunEnemyAuraNamedEnemySmoke()
	{
		StartClanForSmoke("clan.ri");
		_phase = GamePhase.Playing;

		// Large walkers on waves 1 through 8 must never be given an aura; the wave-9 walker below
		// must get one.
		for (var attempt = 1; attempt < 9; attempt++)
		{
			var ordinary = CreateEnemy("enemy.bog_blight_walker", FortPosition + new Vector2(60 + attempt, 0f), attempt, true);
			ordinary.IsLarge = true;
			ApplyEnemyAuraAndName(ordinary, attempt, 1, false);
			if (ordinary.AuraKind != EnemyAuraKind.None)
			{
				return false;
			}
		}

		var guaranteedAura = CreateEnemy("enemy.bog_blight_walker", FortPosition + new Vector2(75f, 0f), 9, true);
		guaranteedAura.IsLarge = true;
		ApplyEnemyAuraAndName(guaranteedAura, 9, 1, false);
		if (guaranteedAura.AuraKind == EnemyAuraKind.None)
		{
			return false;
		}

		_wave = NamedEnemyGuaranteeWave;
		_enemies.Clear();
		_troops.Clear();
		var aura = CreateEnemy("enemy.dead_eye", FortPosition + new Vector2(90f, 0f), _wave, true);
		ApplyEnemyAuraAndName(aura, _wave, 0, true);
		if (!aura.IsNamedEnemy || NamedEnemiesSeenForSmoke != 1)
		{
			return false;
		}

		// The named-enemy cap must be exactly 1 for waves 1–39. Within waves 40–79 it must stay at
		// 1 or 2 and reach 2 on between one and eight waves. At least one wave in 80–239 must
		// allow three or more.
		if (Enumerable.Range(1, 39).Any(wave => NamedEnemyCapForWave(wave) != 1))
		{
			return false;
		}

		var doublePackWaves = Enumerable.Range(40, 40).Where(wave => NamedEnemyCapForWave(wave) == 2).ToArray();
		if (doublePackWaves.Length is < 1 or > 8 || Enumerable.Range(40, 40).Any(wave => NamedEnemyCapForWave(wave) is < 1 or > 2) || !Enumerable.Range(80, 160).Any(wave => NamedEnemyCapForWave(wave) >= 3))
		{
			return false;
		}

		// The counter is set to the wave's cap, so promotion must be refused even when it is
		// requested.
		_namedEnemiesThisWave = NamedEnemyCapForWave(18);
		var lowLevelPack = CreateEnemy("enemy.dead_eye", FortPosition + new Vector2(100f, 0f), 18, true);
		ApplyEnemyAuraAndName(lowLevelPack, 18, 0, true);
		if (lowLevelPack.IsNamedEnemy || NamedEnemyCapForWave(18) != 1)
		{
			return false;
		}

		_namedEnemiesThisWave = NamedEnemyCapForWave(30);
		var firstDoublePackWave = CreateEnemy("enemy.dead_eye", FortPosition + new Vector2(110f, 0f), 30, true);
		ApplyEnemyAuraAndName(firstDoublePackWave, 30, 0, true);
		if (firstDoublePackWave.IsNamedEnemy || NamedEnemyCapForWave(30) != 1)
		{
			return false;
		}

		_namedEnemiesThisWave = 0;
		var foundDoublePackagePromotion = false;
		var promotionWave = doublePackWaves[0];
		// Tries attempt values as the third argument until one is found for which promotion is
		// allowed with no named enemy yet this wave but refused once one exists; failing after
		// 50000 tries fails the check.
		for (var attempt = 0; attempt < 50000 && !foundDoublePackagePromotion; attempt++)
		{
			var ordinary = CreateEnemy("enemy.dead_eye", FortPosition + new Vector2(120f, 0f), promotionWave, true);
			_namedEnemiesThisWave = 0;
			var firstOrdinaryWaveCanPromote = ShouldPromoteNamedEnemy(ordinary, promotionWave, attempt);
			_namedEnemiesThisWave = 1;
			var secondOrdinaryWaveCanPromote = ShouldPromoteNamedEnemy(ordinary, promotionWave, attempt);
			foundDoublePackagePromotion = firstOrdinaryWaveCanPromote && !secondOrdinaryWaveCanPromote;
		}

		_namedEnemiesThisWave = 0;
		if (!foundDoublePackagePromotion)
		{
			return false;
		}

		_wave = 20;
		var hoarfrostAura = CreateEnemy("enemy.dead_eye", FortPosition + new Vector2(120f, 0f), _wave, true);
		PromoteAuraEnemy(hoarfrostAura, EnemyAuraKind.HoarfrostMantle);
		var level20AuraRadius = EnemyAuraRadius(hoarfrostAura);
		_wave = 80;
		var level80AuraRadius = EnemyAuraRadius(hoarfrostAura);
		_wave = 20;
		// The radius at wave 80 must exceed the wave-20 radius by more than 20%, and a very late
		// wave must sit on the scale cap.
		if (hoarfrostAura.IsNamedEnemy || level80AuraRadius <= level20AuraRadius * 1.2f || Math.Abs(EnemyAuraWaveScale(400) - EnemyAuraMaximumWaveScale) > 0.001f)
		{
			return false;
		}

		// The Hoarfrost carrier sits 40 units from the near target and 780 from the far one. Equal
		// frost hits must leave the near target with more Hp than the far one.
		var slowedTarget = CreateEnemy("enemy.bog_blight_walker", FortPosition + new Vector2(160f, 0f), _wave, true);
		var unslowedTarget = CreateEnemy("enemy.bog_blight_walker", FortPosition + new Vector2(900f, 0f), _wave, true);
		slowedTarget.MaxHp = slowedTarget.Hp = 10000f;
		unslowedTarget.MaxHp = unslowedTarget.Hp = 10000f;
		_enemies.Add(hoarfrostAura);
		_enemies.Add(slowedTarget);
		_enemies.Add(unslowedTarget);
		DealDamage(slowedTarget, 100f, "Aura Smoke", false, FortDamageType.Frost, false, true, FortDamageCategory.Auto);
		DealDamage(unslowedTarget, 100f, "Aura Smoke", false, FortDamageType.Frost, false, true, FortDamageCategory.Auto);
		if (slowedTarget.Hp <= unslowedTarget.Hp || slowedTarget.AuraKind != EnemyAuraKind.None)
		{
			return false;
		}

		// Kills a named enemy and culls it so a fate choice is queued. Then it checks that the
		// fate phase shows one Slay and one Spare option, hides the owned-upgrade grid and reroll
		// button, and fills the preview with attack, aura and health lines.
		var chestBugbear = CreateEnemy("enemy.dead_eye", FortPosition + new Vector2(180f, 0f), _wave, true);
		PromoteNamedEnemy(chestBugbear, _wave, 5);
		_enemies.Clear();
		_enemies.Add(chestBugbear);
		chestBugbear.Hp = 0f;
		QueueDefeatedEnemyCull();
		CullDefeatedEnemies();
		if (!TryStartNamedEnemyFateChoice() || _phase != GamePhase.NamedEnemyFate || _currentNamedEnemyFate == null || VisibleFortUpgradeChoiceCount != 1 || VisiblePassiveUpgradeChoiceCount != 1 || !GetUiText("FortUpgradeChoice0Button").Contains("Slay", StringComparison.OrdinalIgnoreCase) || !GetUiText("PassiveUpgradeChoice0Button").Contains("Spare", StringComparison.OrdinalIgnoreCase) || FindChild("OwnedFortUpgradeGridScroll", true, false) is not Godot.CanvasItem { Visible: false } || _rerollButton is Godot.CanvasItem { Visible: true } || !GetUiText("ContinueWaveButton").Contains("Choose Their Fate", StringComparison.OrdinalIgnoreCase) || _namedEnemyFatePreviewLayer is not Godot.CanvasItem { Visible: true } || _namedEnemyFateSpriteButton is not { Icon: not null } || !GetUiText("NamedEnemyFatePreviewText").Contains("Attack:", StringComparison.OrdinalIgnoreCase) || !GetUiText("NamedEnemyFatePreviewText").Contains("Aura:", StringComparison.OrdinalIgnoreCase) || !GetUiText("NamedEnemyFatePreviewText").Contains("Health:", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		var selectedPassiveId = _currentNamedEnemyFate.PassiveRewardId;
		var previousRank = _passiveUpgradeLevels.GetValueOrDefault(selectedPassiveId);
		// Choice 0 must raise the reward passive by exactly one rank.
		if (!ApplyNamedEnemyFateChoice(0) || _passiveUpgradeLevels.GetValueOrDefault(selectedPassiveId) != previousRank + 1)
		{
			return false;
		}

		_phase = GamePhase.Playing;
		var slay = CreateEnemy("enemy.dead_eye", FortPosition + new Vector2(220f, 0f), _wave, true);
		PromoteNamedEnemy(slay, _wave, 9);
		var slainProfile = EnemyAttackDamageProfile(slay);
		// A fate is queued directly with boosted damage and range; choice 1 must then add a named
		// ally troop.
		_pendingNamedEnemyFates.Add(new NamedEnemyFateState(slay.TrueName, slay.Id, slay.DisplayName, EnemySpriteKey(slay), slay.AuraKind, slay.PassiveRewardId, slay.MaxHp, slay.DamagePerSecond * 2.8f, slay.AttackRange * 5f, slainProfile.Category, slainProfile.Type, _wave));
		if (!TryStartNamedEnemyFateChoice() || !ApplyNamedEnemyFateChoice(1) || !_troops.Any(troop => troop.IsNamedAlly))
		{
			return false;
		}

		var namedTroop = _troops.First(troop => troop.IsNamedAlly);
		_phase = GamePhase.Upgrade;
		_wave = 2;
		var waveBeforeNamedEnemyTransition = _wave;
		// Advancing from the upgrade phase must move one wave forward and keep the named ally as a
		// permanent troop.
		BeginNextWave();
		if (_wave != waveBeforeNamedEnemyTransition + 1 || _phase != GamePhase.Playing || !_troops.Contains(namedTroop) || !namedTroop.IsNamedAlly || namedTroop.IsTemporary)
		{
			return false;
		}

		// The target starts beyond both the troop's range and the ground-field radius, so the
		// troop must move closer during the 0.8 s update.
		var dot = CreateEnemy("enemy.bog_blight_walker", namedTroop.Position + new Vector2(Math.Max(MaximumGroundAreaFieldRadius, namedTroop.Range * 1.8f), 0f), _wave, true);
		dot.MaxHp = dot.Hp = 10000f;
		_enemies.Clear();
		_enemies.Add(dot);
		var damageBeforeDot = dot.Hp;
		var distanceBeforeMovement = namedTroop.Position.DistanceTo(dot.Position);
		UpdateTroopDefenders(0.8);
		if (namedTroop.Position.DistanceTo(dot.Position) >= distanceBeforeMovement)
		{
			return false;
		}

		// With the target in reach and the cooldown cleared, the troop must damage it. A nearby
		// enemy must then pick the named ally as its target and hurt it.
		dot.Position = namedTroop.Position + new Vector2(Math.Max(48f, namedTroop.Range * 0.45f), 0f);
		namedTroop.AttackCooldown = 0d;
		UpdateTroopDefenders(0.2);
		var troopHp = namedTroop.Hp;
		var tauntedEnemy = CreateEnemy("enemy.bog_blight_walker", namedTroop.Position + new Vector2(38f, 0f), _wave, true);
		_enemies.Clear();
		_enemies.Add(tauntedEnemy);
		UpdateEnemies(0.6);
		return dot.Hp < damageBeforeDot && ReferenceEquals(tauntedEnemy.CachedTroopTarget, namedTroop) && namedTroop.Hp < troopHp && Sprite("vfx.enemy_aura.hoarfrost_mantle") != null && Audio("enemy.named_arrive") != null;
	}

	private void ResetFortSignaturesForRun()
	{
		var signature = CurrentClanContent.FortSignature;
		// Timers start at 45% and 60% of their intervals instead of a full interval.
		_fortSignatureRepairTimer = signature.RepairIntervalSeconds * 0.45;
		_fortSignatureVolleyTimer = signature.VolleyIntervalSeconds * 0.60;
		_fortSignatureRepairs = 0;
		_fortSignatureVolleys = 0;
	}

	/// <summary>
	/// For example, wave 10 with watchtower 2 and archer_post 1 gives 16 + 13.5 + 8 + 3 = 40.5
	/// before the volley scale and passive multiplier. Waves below 1 are treated as wave 1.
	/// </summary>
	private float FortSignatureDamage(FortSignatureDefinition signature)
	{
		return (16f + Math.Max(1, _wave) * 1.35f + _upgradeLevels["watchtower"] * 4 + _upgradeLevels["archer_post"] * 3)
			* signature.VolleyDamageScale
			* PassiveDamageMultiplier();
	}

	/// <summary>
	/// Picks the living wall with the lowest Hp ratio. Because the search starts at a ratio of 1,
	/// full walls are never chosen, and strict comparison keeps the earliest wall on ties. With
	/// walls at 50/100 and 30/100, the second is healed, capped at its MaxHp. Returns false when no
	/// living wall is damaged.
	/// </summary>
	private bool RepairWeakestWallFromSignature(float amount)
	{
		WallSegmentState? weakest = null;
		var lowestRatio = 1f;
		for (var index = 0; index < _wallSegments.Count; index++)
		{
			var wall = _wallSegments[index];
			if (wall.Hp <= 0f || wall.MaxHp <= 0f)
			{
				continue;
			}

			var ratio = wall.Hp / wall.MaxHp;
			if (ratio >= lowestRatio)
			{
				continue;
			}

			weakest = wall;
			lowestRatio = ratio;
		}

		if (weakest is null)
		{
			return false;
		}

		weakest.Hp = Math.Min(weakest.MaxHp, weakest.Hp + amount);
		AddVfx("trials_vfx_ward", weakest.Position, 82f, 0.26);
		return true;
	}

	/// <summary>
	/// Signature projectiles are recognised only by an exact ordinal match of their source string
	/// with the signature's damage-source display name. A null troop is passed since no unit fired
	/// them.
	/// </summary>
	private void TryApplyFortSignatureProjectileImpact(ProjectileState projectile, EnemyState target)
	{
		var signature = CurrentClanContent.FortSignature;
		if (!string.Equals(projectile.Source, signature.DamageSource.DisplayName, StringComparison.Ordinal))
		{
			return;
		}

		ApplyGarrisonTraitToEnemy(null, signature.VolleyTrait, target, projectile.Damage, 1f, signature.DamageSource);
		AddVfx("trials_vfx_fort_impact", target.Position, 112f, 0.36);
	}

	private string FortSignatureHudText()
	{
		var signature = CurrentClanContent.FortSignature;
		return signature.RepairAbility.Name + " / " + signature.VolleyAbility.Name;
	}

	/// <summary>
	/// Loads lazily on first use and then keeps the cached definition until ResetClanContentForRun
	/// replaces it.
	/// </summary>
	private ClanContentDefinition CurrentClanContent
	{
		get
		{
			_activeClanContent ??= FortDefenseClanCatalog.Get(_clan.Id);
			return _activeClanContent;
		}
	}

	private void ResetClanContentForRun()
	{
		// The cache is overwritten before ResetFortSignaturesForRun runs, because that method
		// reads CurrentClanContent and would otherwise use the previous clan's signature.
		_activeClanContent = FortDefenseClanCatalog.Get(_clan.Id);
		Array.Clear(_garrisonSpawnSequences);
		_garrisonTargetScratch.Clear();
		ResetFortSignaturesForRun();
		ResetClanPresentationForRun();
		ResetOghamInscriptionGridForRun();
	}

	/// <summary>
	/// Each call advances the garrison rotation for the kind, even if the troop is discarded. With
	/// no garrison unit, base stats are used and the name and sprite key are empty. The position is
	/// clamped to the arena.
	/// </summary>
	private TroopState CreateClanTroop(TroopKind kind, Vector2 position, float strengthScale, double attackCooldown)
	{
		var garrison = NextGarrisonUnit(kind);
		var maxHp = TroopMaxHp(kind) * strengthScale * (garrison?.HpMultiplier ?? 1f);
		var damage = TroopDamage(kind) * strengthScale * (garrison?.DamageMultiplier ?? 1f);
		var range = garrison is null ? TroopRange(kind) : GarrisonRange(garrison);
		return new TroopState(kind, ClampToCurrentArena(position, 135f, 140f, 125f), maxHp, damage, range, attackCooldown)
		{
			Garrison = garrison,
			DisplayName = garrison?.Name ?? string.Empty,
			SpriteKey = garrison?.SpriteKey ?? string.Empty
		};
	}

	/// <summary>
	/// Round-robin per troop kind: with three units and a stored sequence of 4, unit index 1 is
	/// returned and the sequence becomes 5. An empty unit list returns null without advancing the
	/// sequence.
	/// </summary>
	private GarrisonUnitDefinition? NextGarrisonUnit(TroopKind kind)
	{
		var units = CurrentClanContent.GarrisonUnitsFor(kind);
		if (units.Count == 0)
		{
			return null;
		}

		var sequence = _garrisonSpawnSequences[(int)kind];
		var unit = units[sequence % units.Count];
		_garrisonSpawnSequences[(int)kind]++;
		return unit;
	}

	private float GarrisonRange(GarrisonUnitDefinition unit)
	{
		// Guarded arms must stay ahead of the plain arm for the same mode. A projectile warrior
		// gets 430 and a projectile spearman 520 before RangeMultiplier; other projectile kinds
		// use slinger range.
		var baseRange = unit.AttackMode switch
		{
			GarrisonAttackMode.Melee when unit.TroopKind == TroopKind.Spearman => TroopRange(TroopKind.Spearman),
			GarrisonAttackMode.Melee => 92f,
			GarrisonAttackMode.Projectile when unit.TroopKind == TroopKind.Warrior => 430f,
			GarrisonAttackMode.Projectile when unit.TroopKind == TroopKind.Spearman => 520f,
			GarrisonAttackMode.Projectile => TroopRange(TroopKind.Slinger),
			GarrisonAttackMode.Spirit => 440f,
			_ => TroopRange(unit.TroopKind)
		};
		return baseRange * unit.RangeMultiplier;
	}

	private double GarrisonAttackCooldown(TroopState troop)
	{
		return TroopAttackCooldown(troop.Kind) * (troop.Garrison?.CadenceMultiplier ?? 1f);
	}

	private float GarrisonMoveMultiplier(TroopState troop)
	{
		return troop.Garrison?.MoveMultiplier ?? 1f;
	}

	/// <summary>
	/// Troops without a garrison definition cause an exception, so callers must only route garrison
	/// troops here.
	/// </summary>
	private void PerformGarrisonAttack(TroopState troop, EnemyState target, float damage)
	{
		var garrison = troop.Garrison ?? throw new InvalidOperationException("Garrison attack requires a garrison unit definition.");
		damage *= GarrisonPreAttackDamageMultiplier(garrison, target);
		var direction = target.Position - troop.Position;
		// A target almost on top of the troop would give a near-zero vector, so a fixed upward
		// direction is used before normalising.
		if (direction.LengthSquared() <= 0.01f)
		{
			direction = Vector2.Up;
		}

		direction = direction.Normalized();
		switch (garrison.AttackMode)
		{
			case GarrisonAttackMode.Projectile:
			{
				// For example, hill_slingers level 2 gives a slinger speed of 830. A target 600
				// units from a base-speed shot gives a lifetime of 600 / 760 + 0.12 ≈ 0.91 s.
				var projectileSpeed = 760 + (garrison.TroopKind == TroopKind.Slinger ? _upgradeLevels["hill_slingers"] * 35 : 0);
				// The lifetime is travel time plus 0.12 s, but never below 0.35 s.
				var lifetime = Math.Max(0.35, troop.Position.DistanceTo(target.Position) / projectileSpeed + 0.12);
				FireProjectile(troop.Position, direction, damage, ProjectileKind.Visual, lifetime, projectileSpeed, source: garrison.DamageSource);
				// Only these three traits are applied at fire time. Other traits of projectile
				// garrisons are applied by ApplyCatalogProjectileImpact when given a projectile
				// whose source matches the garrison.
				if (garrison.Trait is GarrisonTrait.Bulwark or GarrisonTrait.Evade or GarrisonTrait.Guard)
				{
					ApplyGarrisonTraitToEnemy(troop, garrison.Trait, target, damage, garrison.TraitStrength, garrison.DamageSource);
				}

				break;
			}
			case GarrisonAttackMode.Spirit:
				DealDamage(target, damage, garrison.DamageSource, troop.IsTemporary);
				AddVfx(DamageProfileVfxKey(garrison.DamageSource), target.Position, 82f, 0.28);
				ApplyGarrisonTraitToEnemy(troop, garrison.Trait, target, damage, garrison.TraitStrength, garrison.DamageSource);
				break;
			default:
				DamageEnemyWithMelee(target, damage, garrison.DamageSource, 0.68f, troop.IsTemporary);
				ApplyGarrisonTraitToEnemy(troop, garrison.Trait, target, damage, garrison.TraitStrength, garrison.DamageSource);
				break;
		}
	}

	/// <summary>
	/// Execute is checked first: at 35% Hp or less, a strength of 1 gives 1.42. An Execute unit
	/// against a healthier target still falls through to the siege bonus against large or boss
	/// enemies.
	/// </summary>
	private static float GarrisonPreAttackDamageMultiplier(GarrisonUnitDefinition unit, EnemyState target)
	{
		if (unit.Trait == GarrisonTrait.Execute && target.MaxHp > 0f && target.Hp / target.MaxHp <= 0.35f)
		{
			return 1f + unit.TraitStrength * 0.42f;
		}

		return unit.DamageSource.Category == FortDamageCategory.Siege && (target.IsLarge || target.IsBoss)
			? 1f + unit.TraitStrength * 0.16f
			: 1f;
	}

	/// <summary>
	/// Chained or added effects scale with the level of each upgrade. Smooth stones at level 2
	/// chain 24% of the damage. Master slingers at level 3 fracture with a 20 in 100 chance, since
	/// Next(100) yields 0–99. Every troop kind, including kinds without a case, ends with the
	/// cold-iron hit.
	/// </summary>
	private void ApplyGarrisonTroopUpgradeRiders(TroopState troop, EnemyState target, float damage)
	{
		switch (troop.Kind)
		{
			case TroopKind.Slinger:
				if (_upgradeLevels["smooth_stones"] > 0)
				{
					ChainArrowDamage(target, damage * (0.16f + _upgradeLevels["smooth_stones"] * 0.04f), ProjectileKind.Visual);
				}

				if (_majorUpgradeLevels["thousand_stones"] > 0)
				{
					ApplyGarrisonThousandStones(target, damage);
				}

				if (_upgradeLevels["master_slingers"] > 0 && _random.Next(100) < 8 + _upgradeLevels["master_slingers"] * 4)
				{
					ApplyFracture(target, 0.55 + _upgradeLevels["master_slingers"] * 0.12);
				}

				if (_majorUpgradeLevels["unbroken_forge"] > 0)
				{
					ApplyFracture(target, 0.65 + _majorUpgradeLevels["unbroken_forge"] * 0.15);
				}

				break;
			case TroopKind.Spearman:
				if (_upgradeLevels["veteran_phalanx"] > 0)
				{
					ApplySlowIndicator(target, 0.8 + _upgradeLevels["veteran_phalanx"] * 0.18);
				}

				if (_majorUpgradeLevels["walking_spear_hedge"] > 0)
				{
					ApplySlowIndicator(target, 1.0 + _majorUpgradeLevels["walking_spear_hedge"] * 0.2);
					if (target.IsLarge || target.IsBoss)
					{
						ApplyFracture(target, 1.0 + _majorUpgradeLevels["walking_spear_hedge"] * .22);
					}
				}

				if (_upgradeLevels["rime_spear_shafts"] > 0)
				{
					ApplyChill(target, 0.75 + _upgradeLevels["rime_spear_shafts"] * 0.18);
				}

				// The spear-wall thrust runs on every spearman hit, independent of upgrades.
				ApplySpearWallThrust(troop.Position, target, damage);
				break;
			case TroopKind.Warrior:
				if (_majorUpgradeLevels["unbroken_forge"] > 0)
				{
					DamageEnemiesNearWithMelee(troop.Position, 82f + _majorUpgradeLevels["unbroken_forge"] * 12f, damage * 0.22f, FortDefenseDamageSources.ForgeUnbrokenDawn, 4);
				}

				break;
		}

		ApplyColdIronForgeHit(target, damage, troop.Garrison?.DamageSource.DisplayName ?? TroopDamageSource(troop.Kind));
	}

	/// <summary>
	/// The shared scratch list is cleared first so entries from earlier calls are not reused.
	/// Living enemies other than the primary target are sorted nearest first by squared distance.
	/// At level 1 up to three of them take 27% damage, each with a 15% fracture chance.
	/// </summary>
	private void ApplyGarrisonThousandStones(EnemyState primaryTarget, float damage)
	{
		_garrisonTargetScratch.Clear();
		for (var index = 0; index < _enemies.Count; index++)
		{
			var enemy = _enemies[index];
			if (!ReferenceEquals(enemy, primaryTarget) && enemy.Hp > 0f)
			{
				_garrisonTargetScratch.Add(enemy);
			}
		}

		_garrisonTargetScratch.Sort((left, right) =>
		{
			return left.Position.DistanceSquaredTo(primaryTarget.Position).CompareTo(right.Position.DistanceSquaredTo(primaryTarget.Position));
		});
		var bounces = Math.Min(_garrisonTargetScratch.Count, 2 + _majorUpgradeLevels["thousand_stones"]);
		for (var index = 0; index < bounces; index++)
		{
			var enemy = _garrisonTargetScratch[index];
			DealDamage(enemy, damage * (0.22f + _majorUpgradeLevels["thousand_stones"] * 0.05f), FortDefenseDamageSources.ThousandStones);
			if (_random.Next(100) < 10 + _majorUpgradeLevels["thousand_stones"] * 5)
			{
				ApplyFracture(enemy, 0.70 + _majorUpgradeLevels["thousand_stones"] * 0.12);
			}

			AddVfx("vfx.chain_arrow", enemy.Position, 90f, 0.32);
		}
	}

	/// <summary>
	/// Both the garrison trait lookup and the fort-signature check run for every projectile, each
	/// keyed on the projectile's source string.
	/// </summary>
	private void ApplyCatalogProjectileImpact(ProjectileState projectile, EnemyState target)
	{
		if (FortDefenseClanCatalog.TryGetGarrisonByDamageSource(projectile.Source, out var garrison))
		{
			ApplyGarrisonTraitToEnemy(null, garrison.Trait, target, projectile.Damage, garrison.TraitStrength, garrison.DamageSource);
		}

		TryApplyFortSignatureProjectileImpact(projectile, target);
	}

}
