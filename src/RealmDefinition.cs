/*
 * Bundles one realm's text, its Godot tint colour, and string keys naming its sprites and sounds
 * into one immutable value.
 */
using Godot;

namespace MelreDex.Runtime;

/// <summary>
/// As a record, two definitions are equal only when every field matches.
/// </summary>
internal sealed record RealmDefinition(
    string Id,
    string DisplayName,
    string Lore,
    string CombatRule,
    string HazardText,
    string RewardIdentity,
    Color Tint,
    string OverlaySpriteKey,
    string RiftSpriteKey,
    string HazardSpriteKey,
    string BossCastSpriteKey,
    string RewardIconKey,
    string EntrySfxKey,
    string LoopAudioKey,
    string HazardSfxKey,
    string RewardSfxKey,
    string BossCastSfxKey);
