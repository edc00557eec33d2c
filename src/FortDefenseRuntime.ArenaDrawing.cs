/*
 * Draws the world-space layers behind the action: a darkened backdrop, tiled field, clan ground,
 * scattered details, clan accents, upgrade patches, fog and the arena edge, then the boss hazard
 * telegraphs and the champion's movement trail. Scattered decoration takes its positions and
 * sprites from StableChoiceHash of fixed strings, so it lands on the same spots every frame
 * instead of flickering. When a sprite is absent, each layer draws a circle, a plain rectangle or
 * a procedural pass instead. DrawClanMovementEffect stores the last drawn player position each
 * time it runs, so calling it more than once per frame makes the later calls see no movement.
 */
using System;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// The order matters: a detail's sprite is picked by hash modulo this length, so adding,
    /// removing or reordering keys changes which sprite shows at every detail point.
    /// </summary>
    private static readonly string[] TerrainDetailSpriteKeys =
    {
        "terrain.small_stones_decor",
        "terrain.blackthorn_hedge_decor",
        "terrain.worn_path_line_decor",
        "terrain.grove_patch_decor",
        "terrain.sea_patch_decor",
        "terrain.death_omen_patch_decor"
    };

    /// <summary>
    /// World space, drawn in every phase: the field tiles over the visible world, the clan's
    /// ground, fog and terrain accents over the arena, the terrain upgrades, the arena edge and,
    /// during a run, the Ogham grid. Missing sprites fall back to plain colour and the procedural
    /// terrain passes.
    /// </summary>
    private void DrawArena()
    {
        var battlefield = CurrentClanContent.Battlefield;
        var arenaMin = CurrentArenaMin();
        var arenaSize = CurrentArenaSize();
        var arena = new Rect2(arenaMin, arenaSize);
        var visibleMin = VisibleWorldMin();
        var visibleSize = VisibleWorldSize();
        var ground = battlefield.GroundColor;
        // Fills the whole visible world at 35% of the ground colour, so anything outside the arena
        // reads as darker than the arena itself.
        DrawRect(new Rect2(visibleMin, visibleSize), new Color(ground.R * 0.35f, ground.G * 0.35f, ground.B * 0.35f, 1f));

        var field = Sprite("background.field");
        if (field != null)
        {
            // The same grid TerrainTileDrawCount counts, anchored to whole tiles so the tiles keep
            // their place in the world.
            var tile = field.GetSize();
            // The extra tile covers the shift from flooring the start to a tile boundary. Example:
            // visible X from -300, width 1000, tile 256 gives ceil(3.9)+1 = 5 columns starting at
            // -512, covering -512 to 768.
            var xCount = Math.Max(1, (int)MathF.Ceiling(visibleSize.X / tile.X) + 1);
            var yCount = Math.Max(1, (int)MathF.Ceiling(visibleSize.Y / tile.Y) + 1);
            var start = new Vector2(MathF.Floor(visibleMin.X / tile.X) * tile.X, MathF.Floor(visibleMin.Y / tile.Y) * tile.Y);
            for (var y = 0; y < yCount; y++)
            {
                for (var x = 0; x < xCount; x++)
                {
                    DrawTextureRect(field, new Rect2(start + new Vector2(x * tile.X, y * tile.Y), tile), false);
                }
            }
        }

        var clanGround = Sprite(battlefield.GroundSpriteKey);
        if (clanGround != null)
        {
            // Over the field the clan ground is 55% opaque so the field shows through; without a
            // field it is drawn fully opaque.
            DrawTextureRect(clanGround, arena, false, new Color(1f, 1f, 1f, field != null ? 0.55f : 1f));
        }
        else
        {
            DrawRect(arena, new Color(ground.R, ground.G, ground.B, field != null ? 0.45f : 1f));
        }

        // The procedural stones and hedges are drawn only when neither the field nor the clan
        // ground sprite exists.
        if (field == null && clanGround == null)
        {
            DrawTerrainStones(arenaMin, arenaSize);
            DrawTerrainHedges(arenaMin, arenaSize);
        }

        // Details, accents and upgrade patches come before the fog or mist so that it tints them;
        // the edge outline comes last of all.
        DrawTerrainDetails(battlefield, arenaMin, arenaSize, visibleMin, visibleSize);
        DrawClanTerrainAccents(battlefield, arenaMin, arenaSize);
        DrawTerrainUpgradeVisuals();
        var fog = Sprite(battlefield.FogSpriteKey);
        if (fog != null)
        {
            DrawTextureRect(fog, arena, false, new Color(1f, 1f, 1f, 0.18f));
        }
        else
        {
            DrawTerrainMist(arenaMin, arenaSize);
        }

        // An unfilled 8-unit dark outline marks the arena edge.
        DrawRect(arena, new Color(0f, 0f, 0f, 0.55f), false, 8f);
        // The Ogham grid is skipped on the main menu, clan select and options screens.
        if (_phase is not (GamePhase.MainMenu or GamePhase.ClanSelect or GamePhase.Options))
        {
            DrawOghamInscriptionGrid();
        }
    }

    /// <summary>
    /// TerrainDetailCount scattered details at stable hashed points; the ones that land outside
    /// the arena are skipped.
    /// </summary>
    private void DrawTerrainDetails(ClanBattlefieldPresentation battlefield, Vector2 arenaMin, Vector2 arenaSize, Vector2 visibleMin, Vector2 visibleSize)
    {
        var alt = battlefield.GroundAltColor;
        var width = Math.Max(1, (int)visibleSize.X);
        var height = Math.Max(1, (int)visibleSize.Y);
        var count = TerrainDetailCount();
        for (var i = 0; i < count; i++)
        {
            // Masking the sign bit keeps every modulo below non-negative, so array indices,
            // offsets and radii stay in range.
            var hash = StableChoiceHash($"{battlefield.Id}:detail:{i}") & int.MaxValue;
            // Points are offsets inside the visible rectangle; dividing by 7 before the Y modulo
            // keeps Y from simply following X.
            var point = visibleMin + new Vector2(hash % width, (hash / 7) % height);
            if (!IsInsideArena(point, arenaMin, arenaSize))
            {
                continue;
            }

            // Falls back to the clan's alternate ground sprite, then to a circle of radius 6 to
            // 15. Sprite scale ranges from 0.045 to 0.069 in five steps.
            var sprite = Sprite(TerrainDetailSpriteKeys[hash % TerrainDetailSpriteKeys.Length]) ?? Sprite(battlefield.GroundAltSpriteKey);
            if (sprite != null)
            {
                DrawTextureCentered(sprite, point, 0.045f + (hash % 5) * 0.006f, new Color(1f, 1f, 1f, 0.7f));
            }
            else
            {
                DrawCircle(point, 6 + hash % 10, new Color(alt.R, alt.G, alt.B, 0.35f));
            }
        }
    }

    /// <summary>
    /// Two accents of each clan terrain kind the battlefield names, on a ring 520 to 880 units
    /// from the fort.
    /// </summary>
    private void DrawClanTerrainAccents(ClanBattlefieldPresentation battlefield, Vector2 arenaMin, Vector2 arenaSize)
    {
        var alt = battlefield.GroundAltColor;
        foreach (var kind in ClanTerrainAccentKinds)
        {
            if (!battlefield.TerrainSpriteKeys.TryGetValue(kind, out var key))
            {
                continue;
            }

            var sprite = Sprite(key);
            for (var n = 0; n < 2; n++)
            {
                var hash = StableChoiceHash($"{battlefield.Id}:{kind}:{n}") & int.MaxValue;
                // The angle runs from 0 to 6.27 radians and the distance from 520 to 879 units.
                // Example: hash 1000 gives angle 3.72 and distance 800.
                var angle = (hash % 628) / 100f;
                var point = FortPosition + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * (520f + hash % 360);
                if (!IsInsideArena(point, arenaMin, arenaSize))
                {
                    continue;
                }

                if (sprite != null)
                {
                    DrawTextureCentered(sprite, point, 0.08f, new Color(1f, 1f, 1f, 0.85f));
                }
                else
                {
                    DrawCircle(point, 38f, new Color(alt.R, alt.G, alt.B, 0.5f));
                }
            }
        }
    }

    /// <summary>
    /// One patch per terrain upgrade and up to three for stone walls, the visuals
    /// TerrainUpgradeVisualCount counts.
    /// </summary>
    private void DrawTerrainUpgradeVisuals()
    {
        if (_upgradeLevels["hill_fort"] > 0)
        {
            DrawTerrainPatch("terrain.hill_fort", FortPosition + new Vector2(0f, 20f), 0.3f, new Color(0.36f, 0.40f, 0.24f, 0.5f), 200f);
        }
        if (_upgradeLevels["terrain_works"] > 0)
        {
            DrawTerrainPatch("terrain.worked_path", FortPosition + new Vector2(0f, 330f), 0.14f, new Color(0.42f, 0.34f, 0.22f, 0.5f), 70f);
        }
        // At most three wall patches, at -2.4, -1.85 and -1.3 radians, 470 units from the fort.
        for (var i = 0; i < Math.Min(3, _upgradeLevels["stone_walls"]); i++)
        {
            var angle = -2.4f + i * 0.55f;
            DrawTerrainPatch("terrain.stone_wall", FortPosition + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * 470f, 0.1f, new Color(0.46f, 0.46f, 0.40f, 0.6f), 44f);
        }
        if (_upgradeLevels["sacred_grove"] > 0)
        {
            DrawTerrainPatch("terrain.sacred_grove", FortPosition + new Vector2(-520f, -260f), 0.16f, new Color(0.24f, 0.52f, 0.26f, 0.5f), 90f);
        }
        if (_upgradeLevels["marshland"] > 0)
        {
            DrawTerrainPatch("terrain.marshland", FortPosition + new Vector2(560f, 300f), 0.16f, new Color(0.20f, 0.34f, 0.30f, 0.5f), 100f);
        }
        if (_upgradeLevels["rocky_outcrop"] > 0)
        {
            DrawTerrainPatch("terrain.rocky_outcrop", FortPosition + new Vector2(540f, -320f), 0.14f, new Color(0.40f, 0.38f, 0.34f, 0.6f), 70f);
        }
    }

    /// <summary>
    /// Draws the sprite at 90% opacity, or a circle of the fallback colour and radius when the
    /// sprite is absent.
    /// </summary>
    private void DrawTerrainPatch(string key, Vector2 position, float scale, Color fallback, float fallbackRadius)
    {
        var sprite = Sprite(key);
        if (sprite != null)
        {
            DrawTextureCentered(sprite, position, scale, new Color(1f, 1f, 1f, 0.9f));
        }
        else
        {
            DrawCircle(position, fallbackRadius, fallback);
        }
    }

    /// <summary>
    /// Telegraphs every boss hazard: a lane that fills from the boss toward its end, or a circle
    /// with a ring closing in as it resolves, under the mechanic's sprite. Living objectives are
    /// linked to the boss, or to the wall a root drains.
    /// </summary>
    private void DrawBossMechanicHazards()
    {
        foreach (var hazard in _bossHazards)
        {
            // Progress goes from 0 to 1 as the hazard counts down; the 0.001 floor avoids dividing
            // by a zero duration. Example: duration 2 with 0.5 remaining gives 0.75.
            var progress = Math.Clamp(1f - (float)(hazard.Remaining / Math.Max(0.001, hazard.Duration)), 0f, 1f);
            var (spriteKey, color) = hazard.Kind switch
            {
                BossHazardKind.RootLane => ("vfx.boss.bog_root_lane", new Color(0.45f, 0.80f, 0.30f, 1f)),
                BossHazardKind.HeadlessCharge => ("vfx.boss.dullahan_charge_lane", new Color(0.95f, 0.25f, 0.20f, 1f)),
                BossHazardKind.Lament => ("vfx.boss.banshee_quiet_circle", new Color(0.70f, 0.90f, 1f, 1f)),
                BossHazardKind.Undertow => ("vfx.boss.kelpie_undertow", new Color(0.20f, 0.65f, 0.80f, 1f)),
                _ => ("vfx.boss_siege_marker", new Color(1f, 0.55f, 0.20f, 1f)),
            };
            var sprite = Sprite(spriteKey);
            if (hazard.IsCircle)
            {
                // The fill brightens from 0.1 to 0.2 alpha. The outer ring stays at Width while
                // the inner ring shrinks toward it, never below 4 units.
                DrawCircle(hazard.End, hazard.Width, new Color(color.R, color.G, color.B, 0.1f + progress * 0.1f));
                DrawArc(hazard.End, hazard.Width, 0f, Mathf.Tau, 48, new Color(color.R, color.G, color.B, 0.75f), 3f);
                DrawArc(hazard.End, Math.Max(4f, hazard.Width * (1f - progress)), 0f, Mathf.Tau, 40, new Color(color.R, color.G, color.B, 0.5f), 2f);
                if (sprite != null)
                {
                    // Scales the sprite so its larger side spans the circle's diameter.
                    DrawTextureCentered(sprite, hazard.End, Math.Max(0.04f, hazard.Width * 2f / Math.Max(sprite.GetWidth(), sprite.GetHeight())), new Color(1f, 1f, 1f, 0.55f));
                }
                continue;
            }

            // A faint line shows the full lane width; a narrower, brighter line at 40% width grows
            // from Start toward End as progress rises.
            DrawLine(hazard.Start, hazard.End, new Color(color.R, color.G, color.B, 0.16f), hazard.Width);
            DrawLine(hazard.Start, hazard.Start.Lerp(hazard.End, progress), new Color(color.R, color.G, color.B, 0.34f), hazard.Width * 0.4f);
            var lane = hazard.End - hazard.Start;
            // Lanes shorter than one unit get no sprite. The sprite is stretched so its height
            // matches the lane's length, and the floor of 1 guards against a zero height.
            if (sprite != null && lane.LengthSquared() > 1f)
            {
                DrawTextureFacing(sprite, (hazard.Start + hazard.End) * 0.5f, Math.Max(0.04f, lane.Length() / Math.Max(1, sprite.GetHeight())), lane, true);
            }
        }

        foreach (var state in _bossObjectives)
        {
            // Objectives already brought to zero health are not linked.
            if (state.Objective.Hp <= 0f)
            {
                continue;
            }

            // A root that drains a wall links to that wall, and any other objective links to its
            // boss.
            var anchor = state.Wall?.Position ?? state.Boss.Position;
            DrawLine(state.Objective.Position, anchor, new Color(state.Objective.Color.R, state.Objective.Color.G, state.Objective.Color.B, 0.3f), 3f);
        }
    }

    /// <summary>
    /// While the champion moves, the clan's movement sprite trails behind them, or a small trail of
    /// fog-coloured puffs without it. The last drawn position is kept between frames; a jump of
    /// more than 200 units (a new run or a pull) draws nothing.
    /// </summary>
    private void DrawClanMovementEffect()
    {
        // The first call after the flag is cleared measures no movement. The stored position is
        // updated before any early return, so the next frame measures from here.
        var moved = _hasRenderedPlayerPosition ? _playerPosition - _lastRenderedPlayerPosition : Vector2.Zero;
        _lastRenderedPlayerPosition = _playerPosition;
        _hasRenderedPlayerPosition = true;
        // Movement of half a unit or less draws nothing, and so does a jump of over 200 units.
        if (moved.LengthSquared() <= 0.25f || moved.LengthSquared() > 200f * 200f)
        {
            return;
        }

        var battlefield = CurrentClanContent.Battlefield;
        var direction = moved.Normalized();
        // The trail sits 26 units behind the champion, opposite the direction of travel.
        var trail = _playerPosition - direction * 26f;
        var sprite = Sprite(battlefield.MovementSpriteKey);
        if (sprite != null)
        {
            DrawTextureFacing(sprite, trail, 0.06f, direction, true);
            return;
        }

        var fog = battlefield.FogColor;
        DrawCircle(trail, 12f, new Color(fog.R, fog.G, fog.B, 0.3f));
        // A smaller, fainter puff 18 units further back completes the fallback trail.
        DrawCircle(trail - direction * 18f, 8f, new Color(fog.R, fog.G, fog.B, 0.18f));
    }
}
