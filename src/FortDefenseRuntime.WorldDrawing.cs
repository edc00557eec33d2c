/*
 * Draws the fort-defense world layer with Godot canvas draw calls: seeded terrain scatter,
 * projectile trails, timed effect sprites, mist and ground-area fields, floating damage numbers,
 * and the fort with its walls, upgrades and strategic markers. Terrain and trail layouts come from
 * StableChoiceHash on text keys built from grid cells or trail data. The same inputs therefore
 * give the same layout every frame, with no stored layout state. Timed visuals take their fade
 * from Remaining against Duration, or from Age and Remaining, and are read from the runtime's
 * lists on each call. Because later draw calls paint over earlier ones, the order of calls inside
 * DrawFort sets the layering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Stone scatter uses 190-unit cells at parallax 0.40 with small dots. Since large is false,
    /// the radius is 4 to 11, and a darker offset shadow sits under each dot.
    /// </summary>
    private void DrawTerrainStones(Vector2 arenaMin, Vector2 arenaSize)
    {
        DrawTerrainDots(arenaMin, arenaSize, "stone", 190, 0.40f, new Color(0.28f, 0.31f, 0.26f, 0.46f), new Color(0.08f, 0.09f, 0.075f, 0.26f));
    }

    /// <summary>
    /// Scatters short hedge strokes on a 360-unit grid whose start moves with a 0.72 parallax
    /// factor. Only cells whose hash is divisible by 5 get a hedge.
    /// </summary>
    private void DrawTerrainHedges(Vector2 arenaMin, Vector2 arenaSize)
    {
        const int spacing = 360;
        var parallaxMin = TerrainParallaxMin(arenaMin, 0.72f);
        // Snapping the start to a multiple of spacing keeps each cell's index, and so its hash,
        // fixed while the view moves; only where the loop begins changes.
        var startX = MathF.Floor(parallaxMin.X / spacing) * spacing;
        // Both loops run one extra spacing past the arena's far edge, so cells whose jittered
        // origin falls inside the arena are still visited.
        for (var y = MathF.Floor(parallaxMin.Y / spacing) * spacing; y < arenaMin.Y + arenaSize.Y + spacing; y += spacing)
        {
            for (var x = startX; x < arenaMin.X + arenaSize.X + spacing; x += spacing)
            {
                // The key holds the cell index rather than the pixel position, so a given cell
                // hashes the same way every frame.
                var hash = Math.Abs(StableChoiceHash($"hedge:{(int)(x / spacing)}:{(int)(y / spacing)}"));
                if (hash % 5 != 0)
                {
                    continue;
                }

                // Jitters the origin inside the cell by hash % 170 on X and (hash / 11) % 150 on
                // Y. For hash 1235, which passes the divide-by-5 test, the offset is (45, 112).
                var origin = new Vector2(x + (hash % 170), y + ((hash / 11) % 150));
                // The loops overshoot the arena, so jittered points that land outside it are
                // dropped here.
                if (!IsInsideArena(origin, arenaMin, arenaSize))
                {
                    continue;
                }

                // Length is 52 to 109 and the angle is 0 to 6.27 radians, nearly a full turn. With
                // hash 1235 this gives length 52 + 17 = 69 and angle 607 / 100 = 6.07.
                var length = 52 + hash % 58;
                var angle = (hash % 628) / 100f;
                var dir = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                // Draws a wide dark-green stroke first, then a thin brown core at 90% of its
                // length on top, so the green edge shows around the core.
                DrawLine(origin - dir * length * 0.5f, origin + dir * length * 0.5f, new Color(0.03f, 0.12f, 0.075f, 0.46f), 7.0f);
                DrawLine(origin - dir * length * 0.45f, origin + dir * length * 0.45f, new Color(0.12f, 0.08f, 0.045f, 0.36f), 2.0f);
            }
        }
    }

    /// <summary>
    /// Mist uses the large variant: 420-unit cells at parallax 0.16, drawn as faint blobs of radius
    /// 55 to 139.
    /// </summary>
    private void DrawTerrainMist(Vector2 arenaMin, Vector2 arenaSize)
    {
        DrawTerrainDots(arenaMin, arenaSize, "mist", 420, 0.16f, new Color(0.52f, 0.72f, 0.70f, 0.08f), new Color(0.24f, 0.34f, 0.36f, 0.05f), true);
    }

    /// <summary>
    /// Shared scatter for dot-like terrain. It walks the grid cells covering the arena, hashes the
    /// key with the cell coordinates, and skips cells whose hash leaves remainder 1 (mod 4, or mod
    /// 3 when large). It then jitters a point within spacing - 20 of the cell corner and draws a
    /// shadow circle offset by (5, 6) under the main circle. Each caller's key gives its layer a
    /// different hash pattern from the others.
    /// </summary>
    private void DrawTerrainDots(Vector2 arenaMin, Vector2 arenaSize, string key, int spacing, float parallax, Color primary, Color secondary, bool large = false)
    {
        var parallaxMin = TerrainParallaxMin(arenaMin, parallax);
        var startX = MathF.Floor(parallaxMin.X / spacing) * spacing;
        for (var y = MathF.Floor(parallaxMin.Y / spacing) * spacing; y < arenaMin.Y + arenaSize.Y + spacing; y += spacing)
        {
            for (var x = startX; x < arenaMin.X + arenaSize.X + spacing; x += spacing)
            {
                // Floor gives consistent cell indices for negative coordinates too, so a cell's
                // hash stays fixed as the parallax origin moves across zero.
                var cellX = (int)MathF.Floor(x / spacing);
                var cellY = (int)MathF.Floor(y / spacing);
                var hash = Math.Abs(StableChoiceHash($"{key}:{cellX}:{cellY}"));
                if (hash % (large ? 3 : 4) == 1)
                {
                    continue;
                }

                // Math.Max(1, ...) keeps the modulus positive when spacing is 20 or less. With
                // spacing 190 the jitter range is 0 to 169 on each axis.
                var point = new Vector2(x + hash % Math.Max(1, spacing - 20), y + (hash / 17) % Math.Max(1, spacing - 20));
                if (!IsInsideArena(point, arenaMin, arenaSize))
                {
                    continue;
                }

                // Small dots have radius 4 to 11 and large blobs 55 to 139. A large blob's shadow
                // is shrunk to 78% of the blob.
                var radius = large ? 55 + hash % 85 : 4 + hash % 8;
                DrawCircle(point + new Vector2(5, 6), radius * (large ? 0.78f : 1.0f), secondary);
                DrawCircle(point, radius, primary);
            }
        }
    }

    /// <summary>
    /// Draws one to three puffs along a trail segment, fading as Remaining drops. A trail with
    /// squared length of 1 or less is skipped, which also keeps the later normalization from
    /// dividing by a near-zero length.
    /// </summary>
    private void DrawProjectileTrail(ProjectileTrailState trail)
    {
        var delta = trail.End - trail.Start;
        if (delta.LengthSquared() <= 1.0f)
        {
            return;
        }

        // Remaining / Duration is scaled by 1.55 and clamped, so the trail stays fully opaque for
        // roughly the first 35% of its life. With Duration 0.4 and Remaining 0.3, the ratio 0.75
        // becomes 1.16 and clamps to 1; at Remaining 0.1 it is 0.39. Duration is floored at 0.001
        // to avoid division by zero.
        var visibleProgress = Math.Clamp((float)(trail.Remaining / Math.Max(0.001, trail.Duration)) * 1.55f, 0.0f, 1.0f);
        // Puff width shrinks from 0.95x to 0.6x of trail.Width as the trail fades, and never goes
        // below 8.
        var width = Math.Max(8.0f, trail.Width * (0.6f + visibleProgress * 0.35f));
        var spriteKey = trail.Kind == ProjectileTrailKind.Fire
            ? "vfx.projectile_fire_trail"
            : "vfx.projectile_mist_trail";
        var coreColor = trail.Kind == ProjectileTrailKind.Fire
            ? new Color(1.0f, 0.34f, 0.06f, visibleProgress * 0.78f)
            : new Color(0.42f, 0.86f, 1.0f, visibleProgress * 0.7f);
        var coreHot = trail.Kind == ProjectileTrailKind.Fire
            ? new Color(1.0f, 0.82f, 0.22f, visibleProgress)
            : new Color(0.82f, 0.96f, 1.0f, visibleProgress * 0.9f);

        var distance = delta.Length();
        var direction = delta / distance;
        var normal = new Vector2(-direction.Y, direction.X);
        // Uses one puff per 150 units, clamped to 1 to 3. A 200-unit trail gives ceil(1.33) = 2
        // puffs, placed at t = 0.25 and 0.75.
        var puffCount = Math.Clamp((int)MathF.Ceiling(distance / 150.0f), 1, 3);
        var fire = Sprite(spriteKey);
        for (var i = 0; i < puffCount; i++)
        {
            var t = (i + 0.5f) / puffCount;
            // The key holds the rounded start position and the puff index, so each puff keeps the
            // same jitter on every frame of one trail.
            var hash = Math.Abs(StableChoiceHash($"trail:{trail.Kind}:{MathF.Round(trail.Start.X)}:{MathF.Round(trail.Start.Y)}:{i}"));
            // Pushes the puff sideways along the normal by -11 to 11 units.
            var offset = normal * ((hash % 23) - 11);
            var center = trail.Start.Lerp(trail.End, t) + offset;
            // Puff radius runs from 0.85x to 1.18x of width, stepping 0.055 with hash % 7.
            var puffRadius = width * (0.85f + (hash % 7) * 0.055f);
            DrawCircle(center + new Vector2(4, 6), puffRadius * 0.78f, new Color(0, 0, 0, visibleProgress * 0.18f));
            DrawCircle(center, puffRadius, coreColor);
            DrawCircle(center + direction * ((hash % 13) - 6), puffRadius * 0.48f, coreHot);
            if (trail.Kind == ProjectileTrailKind.Fire)
            {
                // Fire puffs get a partial flame arc whose start angle varies by hash, plus a red
                // ember set back against the direction of travel.
                DrawArc(center, puffRadius * 0.72f, -0.7f + (hash % 18) * 0.05f, 2.4f, 26, new Color(1f, 0.62f, 0.12f, visibleProgress * 0.8f), 3f);
                DrawCircle(center - direction * (puffRadius * 0.28f), puffRadius * 0.24f, new Color(1f, 0.22f, 0.05f, visibleProgress * 0.9f));
            }
            else
            {
                DrawArc(center, puffRadius * 0.86f, 0.2f, Mathf.Tau - 0.2f, 34, new Color(0.78f, 0.95f, 1f, visibleProgress * 0.45f), 3f);
                DrawCircle(center + normal * 8, puffRadius * 0.34f, new Color(0.62f, 0.82f, 1f, visibleProgress * 0.38f));
            }

            // The sprite is only an overlay, since the circles alone already draw the trail. Scale
            // fits puffRadius to the texture's longer side, is floored at 0.035, then is enlarged
            // 1.45x.
            if (fire != null)
            {
                DrawTextureCentered(fire, center, Math.Max(0.035f, puffRadius / Math.Max(fire.GetWidth(), fire.GetHeight())) * 1.45f, new Color(1, 1, 1, visibleProgress * 0.58f));
            }
        }
    }

    /// <summary>
    /// Draws a timed effect only as a sprite, so a missing texture draws nothing. Its fitted scale
    /// grows from 0.75x to 1.10x as progress runs from 0 to 1, while alpha follows the remaining
    /// share of Duration.
    /// </summary>
    private void DrawVfx(VfxState vfx)
    {
        var progress = 1.0f - (float)(vfx.Remaining / Math.Max(0.001, vfx.Duration));
        var fade = Math.Clamp((float)(vfx.Remaining / Math.Max(0.001, vfx.Duration)), 0.0f, 1.0f);
        var sprite = Sprite(vfx.SpriteKey);
        if (sprite != null)
        {
            DrawTextureCentered(sprite, vfx.Position, Math.Max(0.04f, vfx.Radius / Math.Max(sprite.GetWidth(), sprite.GetHeight())) * (0.75f + progress * 0.35f), new Color(1, 1, 1, fade));
        }
    }

    /// <summary>
    /// Each field fades in over its first 0.24 of Age and out over its last 0.42 of Remaining, and
    /// the smaller factor wins. At Age 0.12 with Remaining 0.38, fadeIn is 0.5 and fadeOut is 0.9,
    /// so the field draws at half strength.
    /// </summary>
    private void DrawMistFields()
    {
        if (_mistFields.Count == 0)
        {
            return;
        }

        // All mist fields share one texture, so it is looked up once before the loop.
        var sprite = Sprite("vfx.sidhe_mist_field");
        for (var i = 0; i < _mistFields.Count; i++)
        {
            var field = _mistFields[i];
            var fadeIn = Math.Clamp((float)(field.Age / 0.24), 0.0f, 1.0f);
            var fadeOut = Math.Clamp((float)(field.Remaining / 0.42), 0.0f, 1.0f);
            var fade = Math.Min(fadeIn, fadeOut);
            DrawCircle(field.Position, field.Radius * 0.9f, new Color(0.34f, 0.66f, 0.76f, 0.035f * fade));
            DrawArc(field.Position, field.Radius * 0.94f, 0.0f, Mathf.Tau, 40, new Color(0.62f, 0.88f, 0.94f, 0.10f * fade), 2.0f);
            if (sprite != null)
            {
                // Scales the sprite so its longer side spans the field's diameter, with a floor of
                // 0.04.
                DrawTextureCentered(sprite, field.Position, Math.Max(0.04f, field.Radius * 2f / Math.Max(sprite.GetWidth(), sprite.GetHeight())), new Color(0.88f, 0.96f, 1f, 0.16f * fade));
            }
        }
    }

    /// <summary>
    /// Uses the same fade rule as mist fields, but the field's Kind picks the sprite key, fill
    /// colour, ring colour and sprite alpha. The three tide kinds share one look, and any kind not
    /// listed falls through to the black-ice look.
    /// </summary>
    private void DrawGroundAreaFields()
    {
        for (var i = 0; i < _groundAreaFields.Count; i++)
        {
            var field = _groundAreaFields[i];
            var fadeIn = Math.Clamp((float)(field.Age / 0.24), 0.0f, 1.0f);
            var fadeOut = Math.Clamp((float)(field.Remaining / 0.42), 0.0f, 1.0f);
            var fade = Math.Min(fadeIn, fadeOut);
            string spriteKey;
            Color primary;
            Color secondary;
            float spriteAlpha;
            switch (field.Kind)
            {
                case GroundAreaFieldKind.BlackthornSnare:
                    (spriteKey, primary, secondary, spriteAlpha) = ("vfx.blackthorn_snare", new Color(0.25f, 0.05f, 0.07f, 0.035f), new Color(0.72f, 0.18f, 0.22f, 0.11f), 0.15f);
                    break;
                case GroundAreaFieldKind.Rootbind:
                    (spriteKey, primary, secondary, spriteAlpha) = ("vfx.rootbind", new Color(0.22f, 0.3f, 0.08f, 0.032f), new Color(0.62f, 0.72f, 0.22f, 0.10f), 0.13f);
                    break;
                case GroundAreaFieldKind.TideChannel:
                case GroundAreaFieldKind.TideMoat:
                case GroundAreaFieldKind.TideGate:
                    (spriteKey, primary, secondary, spriteAlpha) = ("vfx.tide_wave", new Color(0.05f, 0.3f, 0.48f, 0.032f), new Color(0.22f, 0.72f, 0.94f, 0.10f), 0.13f);
                    break;
                case GroundAreaFieldKind.FirePit:
                    (spriteKey, primary, secondary, spriteAlpha) = ("vfx.projectile_fire_trail", new Color(0.5f, 0.1f, 0.02f, 0.036f), new Color(1f, 0.36f, 0.06f, 0.12f), 0.13f);
                    break;
                case GroundAreaFieldKind.ForgeBrazier:
                    (spriteKey, primary, secondary, spriteAlpha) = ("vfx.projectile_fire_trail", new Color(0.54f, 0.16f, 0.02f, 0.038f), new Color(1f, 0.58f, 0.1f, 0.13f), 0.14f);
                    break;
                default:
                    (spriteKey, primary, secondary, spriteAlpha) = ("vfx.black_ice_patch", new Color(0.04f, 0.18f, 0.3f, 0.035f), new Color(0.42f, 0.76f, 0.98f, 0.12f), 0.14f);
                    break;
            }

            // The switch's alphas are full-strength values, and each draw multiplies them by fade.
            DrawCircle(field.Position, field.Radius * 0.9f, new Color(primary.R, primary.G, primary.B, primary.A * fade));
            DrawArc(field.Position, field.Radius * 0.94f, 0.0f, Mathf.Tau, 40, new Color(secondary.R, secondary.G, secondary.B, secondary.A * fade), 2.0f);
            var sprite = Sprite(spriteKey);
            if (sprite != null)
            {
                DrawTextureCentered(sprite, field.Position, Math.Max(0.04f, field.Radius * 2f / Math.Max(sprite.GetWidth(), sprite.GetHeight())), new Color(1, 1, 1, spriteAlpha * fade));
            }
        }
    }

    /// <summary>
    /// Draws floating numbers in screen space. Each world position is mapped through
    /// _drawWorldOffset and _drawWorldScale, so the text follows whatever transform those fields
    /// hold when this runs.
    /// </summary>
    private void DrawDamageNumbers()
    {
        if (_damageNumbers.Count == 0)
        {
            return;
        }

        // Fetches the theme font once and caches it. If none is found, nothing is drawn and the
        // lookup is tried again on the next call.
        var font = _damageNumberFont ??= GetThemeFont("font", "Label");
        if (font == null)
        {
            return;
        }

        foreach (var number in _damageNumbers)
        {
            var age = 1.0f - (float)(number.Remaining / Math.Max(0.001, number.Duration));
            var fade = Math.Clamp((float)(number.Remaining / Math.Max(0.001, number.Duration)), 0.0f, 1.0f);
            var worldPosition = _drawWorldOffset + number.Position * _drawWorldScale;
            // Critical hits use size 22; other numbers use 14 for Direct damage and 12 for any
            // other kind.
            var fontSize = number.IsCritical ? 22 : (number.Kind == DamageNumberKind.Direct ? 14 : 12);
            var width = number.IsCritical ? 132.0f : 74.0f;
            // Centres a text box of the given width on the point and lifts it with age. Over its
            // life a critical number rises 10 units and others rise 4.
            var position = worldPosition - new Vector2(width / 2.0f, age * (number.IsCritical ? 10.0f : 4.0f));
            var color = new Color(number.Color.R, number.Color.G, number.Color.B, fade);
            var outline = new Color(0.0f, 0.0f, 0.0f, fade);
            // The outline is drawn before the fill, so the coloured text sits on top of it;
            // critical numbers get a thicker outline.
            DrawStringOutline(font, position, number.Text, HorizontalAlignment.Center, width, fontSize, number.IsCritical ? 5 : 3, outline);
            DrawString(font, position, number.Text, HorizontalAlignment.Center, width, fontSize, color);
        }
    }

    /// <summary>
    /// Layers the fort from back to front: walls first, then the fort sprite and upgrade
    /// decorations, then allies, and the strategic markers last. The fort sprite tries the clan's
    /// key first, then the generic "fort", and falls back to a procedural keep.
    /// </summary>
    private void DrawFort()
    {
        DrawWallSegments();
        var fortSprite = Sprite(CurrentClanContent.FortSpriteKey) ?? Sprite("fort");
        if (fortSprite != null)
        {
            DrawTextureCentered(fortSprite, FortPosition, 0.26f);
        }
        else
        {
            DrawCircle(FortPosition, 94, new Color(0.12f, 0.095f, 0.06f));
            DrawCircle(FortPosition, 78, new Color(0.21f, 0.18f, 0.12f));
            DrawRect(new Rect2(FortPosition - new Vector2(62, 48), new Vector2(124, 96)), new Color(0.16f, 0.12f, 0.075f));
            DrawRect(new Rect2(FortPosition - new Vector2(46, 32), new Vector2(92, 64)), new Color(0.27f, 0.21f, 0.12f));
            DrawCircle(FortPosition + new Vector2(0, -6), 22, new Color(0.85f, 0.72f, 0.38f, 0.9f));
        }

        if (_upgradeLevels["ward"] > 0)
        {
            // The ward ring's radius grows by 7 per level, so level 2 gives 132.
            DrawArc(FortPosition, 118 + _upgradeLevels["ward"] * 7, 0, Mathf.Tau, 80, new Color(0.72f, 0.95f, 1.0f, 0.58f), 4.0f);
        }

        if (_upgradeLevels["watchtower"] > 0)
        {
            var watchtower = Sprite("upgrade.watchtower");
            if (watchtower != null)
            {
                DrawTextureCentered(watchtower, FortPosition + new Vector2(-132, -104), 0.075f);
                DrawTextureCentered(watchtower, FortPosition + new Vector2(132, -104), 0.075f);
            }
            else
            {
                DrawCircle(FortPosition + new Vector2(-118, -96), 22, new Color(0.24f, 0.16f, 0.08f));
                DrawCircle(FortPosition + new Vector2(118, -96), 22, new Color(0.24f, 0.16f, 0.08f));
            }
        }

        if (_upgradeLevels["archer_post"] > 0)
        {
            var archer = Sprite("upgrade.archer_post");
            if (archer != null)
            {
                // Draws one more archer than the level, at most four, spread evenly on a 170-unit
                // circle from -0.35 rad. Level 1 gives two posts on opposite sides; with no
                // sprite, no archers are drawn.
                var count = Math.Min(4, _upgradeLevels["archer_post"] + 1);
                for (var i = 0; i < count; i++)
                {
                    var angle = -0.35f + i * (Mathf.Tau / count);
                    var position = FortPosition + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * 170f;
                    // Each archer faces outward, along the direction from the fort to its post.
                    DrawTextureFacing(archer, position, 0.055f, position - FortPosition);
                }
            }
        }

        DrawFortAllies();
        if (_upgradeLevels["palisade"] > 0)
        {
            var palisade = Sprite("upgrade.palisade");
            if (palisade != null)
            {
                DrawTextureCentered(palisade, FortPosition + new Vector2(0, 136), 0.09f);
            }
        }

        if (_upgradeLevels["hearth"] > 0)
        {
            var hearth = Sprite("upgrade.hearth");
            if (hearth != null)
            {
                DrawTextureCentered(hearth, FortPosition + new Vector2(0, 12), 0.06f);
            }
        }

        DrawStrategicUpgradeMarkers();
    }

    private void DrawWallSegments()
    {
        // Only living segments are drawn, outer rings first, so inner rings paint over them.
        foreach (var segment in _wallSegments.Where(segment => segment.Hp > 0).OrderByDescending(segment => segment.Ring))
        {
            var wallSpriteKey = WallSegmentSpriteKey();
            DrawCircle(segment.Position + new Vector2(0, 10), segment.Radius + 4, new Color(0, 0, 0, 0.30f));
            var wallSprite = Sprite(wallSpriteKey);
            if (wallSprite != null)
            {
                // The wall sprite grows by 0.004 scale per stone_outworks level and faces away
                // from the fort.
                DrawTextureFacing(wallSprite, segment.Position, 0.06f + _upgradeLevels["stone_outworks"] * 0.004f, segment.Position - FortPosition);
            }
            else
            {
                // The fallback colour takes black-ice barricades over stone outworks over plain
                // timber.
                var color = _upgradeLevels["black_ice_barricades"] > 0
                    ? new Color(0.18f, 0.42f, 0.58f, 0.88f)
                    : _upgradeLevels["stone_outworks"] > 0
                        ? new Color(0.46f, 0.46f, 0.40f, 0.86f)
                        : new Color(0.32f, 0.22f, 0.11f, 0.88f);
                DrawCircle(segment.Position, segment.Radius, color);
            }

            if (_upgradeLevels["ogham_sealed_outworks"] > 0)
            {
                DrawArc(segment.Position, segment.Radius + 8, 0, Mathf.Tau, 26, new Color(0.58f, 1f, 0.82f, 0.5f), 2f);
            }

            // MaxHp is floored at 1 to avoid division by zero. Hp 30 of 120 on a radius-20 segment
            // fills 9 of the bar's 36 units.
            var hpFraction = Math.Clamp(segment.Hp / Math.Max(1f, segment.MaxHp), 0f, 1f);
            var barW = segment.Radius * 1.8f;
            var barPos = segment.Position + new Vector2(-barW / 2f, -segment.Radius - 12);
            DrawRect(new Rect2(barPos, new Vector2(barW, 4)), new Color(0.04f, 0.02f, 0.015f, 0.82f));
            DrawRect(new Rect2(barPos, new Vector2(barW * hpFraction, 4)), new Color(0.6f, 0.88f, 0.52f, 0.88f));
        }

        // Ring guides appear only while at least one segment stands. Their radius is 380 + 175 per
        // ring + 12 per fallback_rings level, so ring 1 at level 2 is 579.
        if (_wallSegments.Any(segment => segment.Hp > 0))
        {
            for (var ring = 0; ring < WallRingCount(); ring++)
            {
                DrawArc(FortPosition, 380 + ring * 175 + _upgradeLevels["fallback_rings"] * 12, 0, Mathf.Tau, 96, new Color(0.62f, 0.78f, 0.7f, 0.22f), 3);
            }
        }
    }

    /// <summary>
    /// Copies the markers into a reused scratch list first, because the layout needs their count
    /// before placing any. It spaces them evenly around the fort starting straight up, alternating
    /// radius 255 and 291, and then adds the two major-upgrade rings.
    /// </summary>
    private void DrawStrategicUpgradeMarkers()
    {
        _strategicUpgradeMarkerScratch.Clear();
        foreach (var item in StrategicUpgradeMarkers())
        {
            _strategicUpgradeMarkerScratch.Add(item);
        }

        if (_strategicUpgradeMarkerScratch.Count == 0)
        {
            return;
        }

        var count = _strategicUpgradeMarkerScratch.Count;
        for (var index = 0; index < count; index++)
        {
            var (textureKey, level, color) = _strategicUpgradeMarkerScratch[index];
            // With four markers the angles are -90°, 0°, 90° and 180°, and the radii alternate
            // 255, 291, 255, 291.
            var angle = -Mathf.Pi / 2 + index * Mathf.Tau / count;
            var ring = 255 + (index % 2) * 36;
            var position = FortPosition + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * ring;
            DrawCircle(position + new Vector2(0, 8), 25, new Color(0, 0, 0, 0.32f));
            // The marker's ring widens by 2 per level, and its colour comes from the marker entry.
            DrawArc(position, 31 + level * 2, 0, Mathf.Tau, 42, color, 3);
            var texture = Sprite(textureKey);
            if (texture != null)
            {
                DrawTextureFacing(texture, position, 0.052f, position - FortPosition);
            }
            else
            {
                DrawCircle(position, 18, color);
            }
        }

        if (_majorUpgradeLevels["living_bulwark"] > 0)
        {
            // The living_bulwark ring grows 16 per level from 292; the mustering_grounds ring
            // below grows 18 per level from 332.
            DrawArc(FortPosition, 292 + _majorUpgradeLevels["living_bulwark"] * 16, 0, Mathf.Tau, 96, new Color(0.45f, 0.95f, 0.78f, 0.42f), 5);
        }

        if (_majorUpgradeLevels["mustering_grounds"] > 0)
        {
            DrawArc(FortPosition, 332 + _majorUpgradeLevels["mustering_grounds"] * 18, 0, Mathf.Tau, 96, new Color(0.95f, 0.72f, 0.34f, 0.38f), 4);
        }
    }

    /// <summary>
    /// Yields one marker for each owned base upgrade, in a fixed order that sets each marker's slot
    /// around the fort. The level shown is the base level plus the level of its paired follow-up
    /// upgrade. Major upgrades follow: the five relic upgrades merge into one relic_echo marker,
    /// and each remaining major upgrade yields its own marker.
    /// </summary>
    private IEnumerable<(string textureKey, int level, Color color)> StrategicUpgradeMarkers()
    {
        if (_upgradeLevels["clan_storehouses"] > 0)
        {
            // A follow-up only raises the shown level when its base is owned. For example,
            // storehouses at 2 with granaries at 1 shows level 3, giving a ring radius of 37.
            yield return ("upgrade.storehouse", _upgradeLevels["clan_storehouses"] + _upgradeLevels["granaries"], new Color(0.92f, 0.72f, 0.36f, 0.68f));
        }

        if (_upgradeLevels["weather_rites"] > 0)
        {
            yield return ("upgrade.weather_rites", _upgradeLevels["weather_rites"] + _upgradeLevels["thunderstorm"], new Color(0.45f, 0.72f, 1f, 0.68f));
        }

        if (_upgradeLevels["ritual_circle"] > 0)
        {
            yield return ("upgrade.ritual_circle", _upgradeLevels["ritual_circle"] + _upgradeLevels["great_ceremony"], new Color(0.82f, 0.54f, 1f, 0.68f));
        }

        if (_upgradeLevels["raven_flock"] > 0)
        {
            yield return ("upgrade.raven_flock", _upgradeLevels["raven_flock"] + _upgradeLevels["murder_ravens"], new Color(0.35f, 0.42f, 0.72f, 0.68f));
        }

        if (_upgradeLevels["trapworks"] > 0)
        {
            yield return ("upgrade.trapworks", _upgradeLevels["trapworks"] + _upgradeLevels["camouflaged_pit"], new Color(0.7f, 0.42f, 0.2f, 0.7f));
        }

        if (_upgradeLevels["ancestor_shrine"] > 0)
        {
            yield return ("upgrade.ancestor_shrine", _upgradeLevels["ancestor_shrine"] + _upgradeLevels["spirit_army"], new Color(0.58f, 0.82f, 1f, 0.68f));
        }

        if (_upgradeLevels["bard_hall"] > 0)
        {
            yield return ("upgrade.bard_hall", _upgradeLevels["bard_hall"] + _upgradeLevels["epic_ballad"], new Color(0.95f, 0.58f, 1f, 0.68f));
        }

        if (_upgradeLevels["great_forge"] > 0)
        {
            yield return ("upgrade.great_forge", _upgradeLevels["great_forge"] + _upgradeLevels["master_smith"], new Color(1f, 0.36f, 0.16f, 0.72f));
        }

        if (_upgradeLevels["sacred_ogham"] > 0)
        {
            yield return ("upgrade.sacred_ogham", _upgradeLevels["sacred_ogham"] + _upgradeLevels["truth_ogham"], new Color(0.58f, 1f, 0.68f, 0.70f));
        }

        if (_upgradeLevels["clan_hall"] > 0)
        {
            yield return ("upgrade.clan_hall", _upgradeLevels["clan_hall"] + _upgradeLevels["clan_muster"], new Color(0.95f, 0.76f, 0.42f, 0.68f));
        }

        if (_upgradeLevels["morale_feast"] > 0)
        {
            yield return ("upgrade.morale_feast", _upgradeLevels["morale_feast"] + _upgradeLevels["inspiring_leader"], new Color(1f, 0.66f, 0.38f, 0.70f));
        }

        // Any one of the five relics shows the shared marker, and its level is the sum of all
        // five, so relics at levels 1 and 2 show level 3.
        if (_majorUpgradeLevels["sovereign_stone"] > 0 || _majorUpgradeLevels["abundance_cauldron"] > 0 || _majorUpgradeLevels["brigid_flame"] > 0 || _majorUpgradeLevels["silver_hand"] > 0 || _majorUpgradeLevels["many_speared_oath"] > 0)
        {
            yield return ("upgrade.relic_echo", _majorUpgradeLevels["sovereign_stone"] + _majorUpgradeLevels["abundance_cauldron"] + _majorUpgradeLevels["brigid_flame"] + _majorUpgradeLevels["silver_hand"] + _majorUpgradeLevels["many_speared_oath"], new Color(0.98f, 0.88f, 0.52f, 0.76f));
        }

        if (_majorUpgradeLevels["legendary_echoes"] > 0)
        {
            yield return ("upgrade.legendary_echoes", _majorUpgradeLevels["legendary_echoes"], new Color(0.72f, 0.88f, 1f, 0.72f));
        }

        if (_majorUpgradeLevels["endless_muster"] > 0)
        {
            yield return ("upgrade.mythic_endless_muster", _majorUpgradeLevels["endless_muster"], new Color(0.95f, 0.72f, 0.34f, 0.76f));
        }

        if (_majorUpgradeLevels["walking_spear_hedge"] > 0)
        {
            yield return ("upgrade.mythic_walking_spear_hedge", _majorUpgradeLevels["walking_spear_hedge"], new Color(0.72f, 0.82f, 0.74f, 0.76f));
        }

        if (_majorUpgradeLevels["thousand_stones"] > 0)
        {
            yield return ("upgrade.mythic_thousand_stones", _majorUpgradeLevels["thousand_stones"], new Color(0.62f, 0.82f, 1f, 0.76f));
        }

        if (_majorUpgradeLevels["ninth_pack"] > 0)
        {
            yield return ("upgrade.mythic_ninth_pack", _majorUpgradeLevels["ninth_pack"], new Color(0.62f, 0.78f, 1f, 0.76f));
        }

        if (_majorUpgradeLevels["deep_grove"] > 0)
        {
            yield return ("upgrade.mythic_deep_grove", _majorUpgradeLevels["deep_grove"], new Color(0.42f, 1f, 0.52f, 0.76f));
        }

        if (_majorUpgradeLevels["fifth_peace_choir"] > 0)
        {
            yield return ("upgrade.mythic_fifth_peace_choir", _majorUpgradeLevels["fifth_peace_choir"], new Color(0.95f, 0.58f, 1f, 0.76f));
        }

        if (_majorUpgradeLevels["wall_remembers"] > 0)
        {
            yield return ("upgrade.mythic_wall_remembers", _majorUpgradeLevels["wall_remembers"], new Color(0.80f, 0.88f, 1f, 0.76f));
        }

        if (_majorUpgradeLevels["endless_ogham"] > 0)
        {
            yield return ("upgrade.mythic_endless_ogham", _majorUpgradeLevels["endless_ogham"], new Color(0.58f, 1f, 0.78f, 0.76f));
        }

        if (_majorUpgradeLevels["named_storm"] > 0)
        {
            yield return ("upgrade.mythic_named_storm", _majorUpgradeLevels["named_storm"], new Color(0.5f, 0.82f, 1f, 0.76f));
        }

        if (_majorUpgradeLevels["dead_hold_gate"] > 0)
        {
            yield return ("upgrade.mythic_dead_hold_gate", _majorUpgradeLevels["dead_hold_gate"], new Color(0.70f, 0.86f, 1f, 0.76f));
        }

        if (_majorUpgradeLevels["unbroken_forge"] > 0)
        {
            yield return ("upgrade.mythic_unbroken_forge", _majorUpgradeLevels["unbroken_forge"], new Color(1f, 0.42f, 0.2f, 0.76f));
        }

        if (_majorUpgradeLevels["king_every_stone"] > 0)
        {
            yield return ("upgrade.mythic_king_every_stone", _majorUpgradeLevels["king_every_stone"], new Color(0.95f, 0.78f, 0.45f, 0.76f));
        }
    }
}
