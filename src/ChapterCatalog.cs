using System.Collections.Generic;
using Godot;

namespace MelreDex.Runtime;

internal sealed record ChapterEnemyDefinition(
    string EnemyId,
    string UnitId,
    string DisplayName,
    string SpriteKey,
    ChapterEnemyRole Role,
    FortDamageType DamageType)
{
    public FortDamageProfile DamageProfile
    {
        get
        {
            var legacy = FortDamageProfile.FromLegacy(DamageType);
            // Every other category from the legacy mapping is returned unchanged.
            if (legacy.Category != FortDamageCategory.Spell && legacy.Category != FortDamageCategory.Status)
            {
                return legacy;
            }

            // Spell and status damage becomes an attack by role: Ranged fires projectiles, Support
            // casts spells, and the other roles hit in melee. The damage type itself is kept.
            var category = Role switch
            {
                ChapterEnemyRole.Ranged => FortDamageCategory.Projectile,
                ChapterEnemyRole.Support => FortDamageCategory.Spell,
                _ => FortDamageCategory.Melee
            };
            return new FortDamageProfile(category, legacy.Type);
        }
    }
}

internal sealed record FortDefenseChapterDefinition(
    string Id,
    string ClanId,
    string DisplayName,
    string Context,
    Color Color,
    IReadOnlyList<ChapterEnemyDefinition> Enemies);
