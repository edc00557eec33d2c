using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Living enemies nearest the fort first, at most targetCap of them, for the realm echo pulses.
    /// </summary>
    private IEnumerable<EnemyState> RealmEchoPulseTargets(int targetCap)
    {
        return _enemies
            .Where(enemy => enemy.Hp > 0f)
            .OrderBy(enemy => enemy.Position.DistanceSquaredTo(FortPosition))
            .Take(targetCap);
    }

    private void ApplyRealmEchoExposedPulse(int targetCap, double exposedSeconds)
    {
        foreach (var enemy in RealmEchoPulseTargets(targetCap))
        {
            ApplyExposed(enemy, exposedSeconds);
        }

        AddVfx("vfx.expose_burst", FortPosition, 420f, 0.5);
    }

    /// <summary>
    /// A zero duration skips that status, so one pulse can carry any mix of Mist, Chill and
    /// Fracture.
    /// </summary>
    private void ApplyRealmEchoControlPulse(int targetCap, double mistSeconds, double chillSeconds, double fractureSeconds)
    {
        foreach (var enemy in RealmEchoPulseTargets(targetCap))
        {
            if (mistSeconds > 0)
            {
                ApplyMist(enemy, mistSeconds);
            }
            if (chillSeconds > 0)
            {
                ApplyChill(enemy, chillSeconds);
            }
            if (fractureSeconds > 0)
            {
                ApplyFracture(enemy, fractureSeconds);
            }
        }
    }

    /// <summary>
    /// Repairs the most damaged wall segments, at most segmentCap of them, by a fraction of their
    /// maximum health. Broken segments are raised again only with includeBroken.
    /// </summary>
    private void RepairRealmEchoWalls(float fraction, int segmentCap, bool includeBroken)
    {
        var repaired = 0;
        foreach (var wall in _wallSegments
            .Where(wall => (includeBroken || wall.Hp > 0f) && wall.Hp < wall.MaxHp)
            .OrderBy(wall => wall.Hp / Math.Max(1f, wall.MaxHp))
            .Take(segmentCap)
            .ToList())
        {
            wall.Hp = Math.Min(wall.MaxHp, Math.Max(0f, wall.Hp) + wall.MaxHp * fraction);
            AddVfx("upgrade.emergency_wall_patch", wall.Position, 110f, 0.45);
            repaired++;
        }

        if (repaired > 0)
        {
            PlaySfx("wall.repair", 1f, 0.25);
        }
    }

    /// <summary>
    /// The realm's own sprites, its enemies' sprites and, when withRewards, the reward icons.
    /// </summary>
    private static IEnumerable<string> RealmShiftSpriteKeys(RealmDefinition realm, bool withRewards)
    {
        var keys = new List<string> { realm.OverlaySpriteKey, realm.RiftSpriteKey, realm.HazardSpriteKey, realm.BossCastSpriteKey };
        keys.AddRange(FortDefenseRealmShiftEnemies.EnemiesForRealm(realm.Id).Select(enemy => enemy.SpriteKey));
        if (withRewards)
        {
            keys.Add(realm.RewardIconKey);
            keys.AddRange(FortDefenseRealmShiftRewards.RewardsForRealm(realm.Id).Select(reward => reward.IconKey));
        }

        return keys.Distinct(StringComparer.Ordinal);
    }

    /// <summary>
    /// Loads every sprite the realm shift draws into the sprite cache before its first frame.
    /// </summary>
    private void PreloadRealmShiftSprites(RealmDefinition realm)
    {
        foreach (var key in RealmShiftSpriteKeys(realm, true))
        {
            Sprite(key);
        }
    }

    /// <summary>
    /// Drops the realm's sprites from the cache once the shift is over. keepRewardIcons keeps the
    /// reward icons while the Realm Echo choice is still to be shown.
    /// </summary>
    private void EvictRealmShiftSprites(RealmDefinition realm, bool keepRewardIcons)
    {
        foreach (var key in RealmShiftSpriteKeys(realm, !keepRewardIcons))
        {
            _spriteCache.Remove(key);
        }
    }

    /// <summary>
    /// World space: the realm's pulsing overlay across the arena while the shift is fought, then
    /// each live hazard, fading out over its last half second.
    /// </summary>
    private void DrawRealmShiftHazards()
    {
        if (_realmShiftFightActive && FortDefenseRealmShiftCatalog.TryGetRealm(_currentRealmShiftId, out var current))
        {
            var overlayColor = FortDefenseRealmShiftRendering.OverlayColor(current, _realmShiftElapsedSeconds);
            var arena = new Rect2(CurrentArenaMin(), CurrentArenaSize());
            var overlay = Sprite(current.OverlaySpriteKey);
            if (overlay != null)
            {
                DrawTextureRect(overlay, arena, false, overlayColor);
            }
            else
            {
                DrawRect(arena, new Color(overlayColor.R, overlayColor.G, overlayColor.B, overlayColor.A * 0.35f));
            }
        }

        foreach (var hazard in _realmHazards)
        {
            if (!FortDefenseRealmShiftCatalog.TryGetRealm(hazard.RealmId, out var realm))
            {
                continue;
            }

            var fade = Math.Clamp((float)(hazard.Remaining / 0.5), 0f, 1f);
            var tint = realm.Tint;
            DrawCircle(hazard.Position, hazard.Radius, new Color(tint.R, tint.G, tint.B, 0.14f * fade));
            DrawArc(hazard.Position, hazard.Radius, 0f, Mathf.Tau, 48, new Color(tint.R, tint.G, tint.B, 0.6f * fade), 3f);
            var sprite = Sprite(realm.HazardSpriteKey);
            if (sprite != null)
            {
                DrawTextureCentered(sprite, hazard.Position, Math.Max(0.04f, hazard.Radius * 2f / Math.Max(sprite.GetWidth(), sprite.GetHeight())), new Color(1f, 1f, 1f, 0.55f * fade));
            }
        }
    }

    /// <summary>
    /// Screen space: the realm's name and combat rule across the top while the entry banner
    /// lasts, fading out over its last 0.6 seconds.
    /// </summary>
    private void DrawRealmShiftBanner()
    {
        if (_realmShiftBannerSeconds <= 0 || !FortDefenseRealmShiftCatalog.TryGetRealm(_currentRealmShiftId, out var realm))
        {
            return;
        }

        var fade = Math.Clamp((float)(_realmShiftBannerSeconds / 0.6), 0f, 1f);
        var viewport = Size == Vector2.Zero ? ViewportSize : Size;
        var width = Math.Min(760f, viewport.X - 80f);
        var position = new Vector2((viewport.X - width) / 2f, viewport.Y * 0.14f);
        var box = new Rect2(position, new Vector2(width, 86f));
        var tint = realm.Tint;
        DrawRect(box, new Color(0.02f, 0.03f, 0.04f, 0.8f * fade));
        DrawRect(box, new Color(tint.R, tint.G, tint.B, 0.9f * fade), false, 3f);
        var font = _damageNumberFont ??= GetThemeFont("font", "Label");
        if (font == null)
        {
            return;
        }

        var title = position + new Vector2(0f, 38f);
        DrawStringOutline(font, title, realm.DisplayName, HorizontalAlignment.Center, width, 26, 4, new Color(0f, 0f, 0f, fade));
        DrawString(font, title, realm.DisplayName, HorizontalAlignment.Center, width, 26, new Color(tint.R, tint.G, tint.B, fade).Lerp(new Color(1f, 1f, 1f, fade), 0.45f));
        DrawString(font, position + new Vector2(20f, 68f), realm.CombatRule, HorizontalAlignment.Center, width - 40f, 13, new Color(0.9f, 0.92f, 0.88f, fade));
    }
}
