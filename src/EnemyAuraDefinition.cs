/*
 * Immutable record holding one enemy aura's texts, effect key, reward id, color and radius.
 */
using Godot;

namespace MelreDex.Runtime;

/// <summary>
/// Radius defaults to 380 when a caller omits it.
/// </summary>
internal sealed record EnemyAuraDefinition(EnemyAuraKind Kind, string DisplayName, string ShortText, string VfxKey, string PassiveRewardId, Color Color, float Radius = 380f);
