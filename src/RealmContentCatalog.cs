/*
 * Immutable records describing realm content: enemy stats, per-realm spawn scaling and reward
 * entries. Enemies also compute a damage profile from their damage type and role.
 */
using System;
using Godot;

namespace MelreDex.Runtime;

internal sealed record RealmEnemyDefinition(
	string Id,
	string DisplayName,
	string RealmId,
	RealmEnemyRole Role,
	float HealthScale,
	float Speed,
	float DamagePerSecond,
	float AttackRange,
	float Radius,
	Color Color,
	FortDamageType DamageType,
	string SpriteKey)
{
	public FortDamageProfile DamageProfile
	{
		get
		{
			FortDamageProfile legacyProfile = FortDamageProfile.FromLegacy(DamageType);
			// Legacy damage types return the FromLegacy profile unchanged. Any other type keeps
			// its converted Type but takes its category from Role.
			if (FortDamageProfile.IsLegacyCategory(DamageType))
			{
				return legacyProfile;
			}

			// A WallBreaker maps to Siege, a Boss to Spell, and any unlisted role to Melee.
			FortDamageCategory category = Role switch
			{
				RealmEnemyRole.WallBreaker or RealmEnemyRole.RangedSiege => FortDamageCategory.Siege,
				RealmEnemyRole.Support or RealmEnemyRole.Controller or RealmEnemyRole.Boss => FortDamageCategory.Spell,
				_ => FortDamageCategory.Melee
			};

			return new FortDamageProfile(category, legacyProfile.Type);
		}
	}
}

internal sealed record RealmSpawnProfile(
	string RealmId,
	float CountScale,
	float EliteEvery,
	float BossWaveThreshold,
	double TargetDurationMultiplier);

internal sealed record RealmRewardDefinition(
	string Id,
	string RealmId,
	string DisplayName,
	string ShortText,
	string LongText,
	string EffectDetails,
	string[] Tags,
	int MaxLevel,
	string IconKey);
