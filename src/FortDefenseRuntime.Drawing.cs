/*
 * Draws the fort-defense battlefield's units onto the canvas: upgrade-driven ally groups around
 * the fort, the player champion, allied champions, spark turrets, troops and enemies, with compact
 * status icons under enemies. Each method reads runtime fields and upgrade-level dictionaries and
 * issues draw calls; the only field written is the cached font in _damageNumberFont. Sprites are
 * looked up by key through Sprite, and where a lookup returns null most units fall back to plain
 * colored circles. Textured units go through DrawTextureFacing, which sets a per-sprite canvas
 * transform built from _drawWorldScale and _drawWorldOffset and then restores the unrotated world
 * transform that the following plain draw calls rely on.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreDex.Runtime
{
    public partial class FortDefenseRuntime
    {
        /// <summary>
        /// Draws decorative ally groups whose count, spacing and ring sizes come from upgrade
        /// levels; each group is drawn only when its sprite exists and its base upgrade level is
        /// above zero.
        /// </summary>
        private void DrawFortAllies()
        {
            var warrior = Sprite("ally.warrior");
            if (warrior != null && _upgradeLevels["warrior_patrol"] > 0)
            {
                // When warrior troops already exist as TroopState entries, this placeholder
                // formation is skipped so warriors are not shown twice.
                var hasCollectiblePatrols = _troops.Any(troop => troop.Kind == TroopKind.Warrior);
                if (!hasCollectiblePatrols)
                {
                    var count = WarriorCount();
                    if (_upgradeLevels["warrior_roving_patrol"] > 0)
                    {
                        // The grid is at least 3 columns wide and otherwise roughly square, e.g.
                        // count 10 gives ceil(sqrt 10) = 4 columns, while count 4 gives ceil(2) =
                        // 2, raised to 3.
                        var columns = Math.Max(3, (int)MathF.Ceiling(MathF.Sqrt(count)));
                        var spacing = _upgradeLevels["warrior_oath_banner"] > 0 ? 24f : 32f;
                        for (var i = 0; i < count; i++)
                        {
                            var column = i % columns;
                            var row = i / columns;
                            // X is centered on the middle column, e.g. 4 columns give multipliers
                            // -1.5, -0.5, 0.5, 1.5; Y subtracts half of count/columns and is
                            // squashed by 0.82, so count 10 with 4 columns puts rows 0 to 2 at
                            // -1.25, -0.25 and 0.75 times the row step.
                            var offset = new Vector2((column - (columns - 1) / 2f) * spacing, (row - (float)count / columns / 2f) * spacing * 0.82f);
                            var position = _warriorFormationPosition + offset;
                            // Every warrior faces along the fort-to-formation direction, i.e. away
                            // from the fort.
                            DrawTextureFacing(warrior, position, 0.05f, _warriorFormationPosition - FortPosition, false);
                        }
                        // The formation ring grows 18 units per oath-banner level from a base of
                        // 92 before AreaRadius is applied.
                        DrawArc(_warriorFormationPosition, AreaRadius(92 + (_upgradeLevels["warrior_oath_banner"] * 18)), 0f, Mathf.Tau, 48, new Color(0.95f, 0.74f, 0.32f, 0.36f), 3f);
                    }
                    else
                    {
                        for (var i = 0; i < count; i++)
                        {
                            // Warriors are spread evenly round the circle and the whole ring turns
                            // one radian every 1800 ms, a full turn roughly every 11.3 seconds; a
                            // count of zero never enters the loop, so the division is not reached.
                            var angle = (i * Mathf.Tau / count) + (Time.GetTicksMsec() / 1800f);
                            // The orbit radius cycles through 310, 322 and 334 by index so
                            // neighbouring warriors don't sit on one line.
                            var position = FortPosition + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * (310 + (i % 3) * 12);
                            DrawTextureFacing(warrior, position, 0.052f, FortPosition - position, false);
                        }
                    }
                }
            }

            var druid = Sprite("ally.druid");
            if (druid != null && _upgradeLevels["druid_circle"] > 0)
            {
                // Druid count is 1 plus the circle level plus half the menders and stormcall
                // levels (integer division), capped at 9; e.g. circle 2, menders 3, stormcall 1
                // gives 1 + 2 + 1 + 0 = 4.
                var count = Math.Min(9, 1 + _upgradeLevels["druid_circle"] + (_upgradeLevels["druid_menders"] / 2) + (_upgradeLevels["druid_stormcall"] / 2));
                for (var i = 0; i < count; i++)
                {
                    // No time term here, so druids stay in fixed spots, rotated back by 0.4
                    // radians; the ring widens 8 units per thicket level.
                    var angle = (i * Mathf.Tau / count) - 0.4f;
                    var position = FortPosition + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * (235 + (_upgradeLevels["druid_thicket"] * 8));
                    DrawTextureFacing(druid, position, 0.052f, position - FortPosition, false);
                    // Each druid's range ring is 34 with the focus upgrade or 58 without, plus 8
                    // per stormcall level.
                    DrawArc(position, AreaRadius((_upgradeLevels["druid_focus"] > 0 ? 34 : 58) + (_upgradeLevels["druid_stormcall"] * 8)), 0f, Mathf.Tau, 32, new Color(0.42f, 0.95f, 0.62f, 0.34f), 2f);
                }
            }

            var wolf = Sprite("ally.wolf");
            if (wolf != null && _upgradeLevels["wolf_pack"] > 0)
            {
                var hasCollectibleWolves = _troops.Any(troop => troop.Kind == TroopKind.Wolf);
                if (!hasCollectibleWolves)
                {
                    var count = WolfCount();
                    var packCenter = WolfPackCenter();
                    for (var i = 0; i < count; i++)
                    {
                        // Wolves circle their pack center faster than the warriors, one radian per
                        // 1100 ms, at radii cycling 48, 60, 72 and 84.
                        var angle = (i * Mathf.Tau / count) + (Time.GetTicksMsec() / 1100f);
                        var radius = 48 + ((i % 4) * 12);
                        var position = packCenter + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
                        // With the alpha upgrade the first wolf is drawn larger; the added (1, 0)
                        // tilts the facing toward the right of the pack center.
                        DrawTextureFacing(wolf, position, _upgradeLevels["wolf_alpha"] > 0 && i == 0 ? 0.078f : 0.054f, packCenter - position + new Vector2(1f, 0f), false);
                    }
                    if (_upgradeLevels["wolf_moon_howl"] > 0)
                    {
                        DrawArc(packCenter, AreaRadius(170 + (_upgradeLevels["wolf_moon_howl"] * 28)), 0f, Mathf.Tau, 54, new Color(0.62f, 0.82f, 1f, 0.34f), 3f);
                    }
                }
            }

            var drunkard = Sprite("ally.drunken_warrior");
            if (drunkard != null && _upgradeLevels["drunken_warrior"] > 0)
            {
                // The drunken warrior's facing is rebuilt from its stored angle in radians.
                var facing = new Vector2(MathF.Cos(_drunkenWarriorAngle), MathF.Sin(_drunkenWarriorAngle));
                DrawCircle(_drunkenWarriorPosition + new Vector2(0f, 12f), 24f, new Color(0f, 0f, 0f, 0.34f));
                DrawArc(_drunkenWarriorPosition, AreaRadius(DrunkenWarriorRadius()), 0f, Mathf.Tau, 60, new Color(1f, 0.72f, 0.28f, 0.34f), 3f);
                DrawTextureFacing(drunkard, _drunkenWarriorPosition, 0.07f, facing, false);
            }

            var bard = Sprite("ally.drunken_bard");
            if (bard != null && _upgradeLevels["drunken_bard"] > 0)
            {
                var bardPosition = DrunkenBardPosition();
                DrawCircle(bardPosition + new Vector2(0f, 12f), 20f, new Color(0f, 0f, 0f, 0.32f));
                DrawTextureFacing(bard, bardPosition, 0.064f, bardPosition - FortPosition, false);
                // The song ring around the fort appears only while a bard song effect is active
                // and grows 30 per resonant-refrain level from 260.
                if (HasEffect("bard_song_damage") || HasEffect("bard_song_defense"))
                {
                    DrawArc(FortPosition, AreaRadius(260 + (_upgradeLevels["bard_resonant_refrain"] * 30)), 0f, Mathf.Tau, 64, new Color(0.88f, 0.58f, 1f, 0.34f), 3f);
                }
            }
        }

        /// <summary>
        /// The movement effect is drawn first so it sits beneath the shadow and champion; sprite
        /// lookup falls back from the clan champion's key to "defender" and then to two circles.
        /// </summary>
        private void DrawPlayer()
        {
            DrawClanMovementEffect();

            DrawCircle(_playerPosition + new Vector2(0f, 12f), 18f, new Color(0f, 0f, 0f, 0.38f));
            var championSprite = Sprite(_clan.Champion.SpriteKey) ?? Sprite("defender");
            if (championSprite != null)
            {
                // The sprite is raised 12 units while the shadow is lowered 12, so the figure
                // appears to stand on its shadow.
                DrawTextureFacing(championSprite, _playerPosition + new Vector2(0f, -12f), 0.095f, _aimDirection, false);
            }
            else
            {
                DrawCircle(_playerPosition, 20f, new Color(0.55f, 0.18f, 0.12f, 1f));
                DrawCircle(_playerPosition + new Vector2(0f, -7f), 13f, new Color(0.78f, 0.52f, 0.34f, 1f));
            }
            DrawLine(_playerPosition, _playerPosition + (_aimDirection.Normalized() * 30f), new Color(0.92f, 0.86f, 0.58f, 1f), 4f);
            // One shared ring marks any of these four defensive effects; the effects are not told
            // apart visually.
            if (HasEffect("shield_wall") || HasEffect("oak_ward") || HasEffect("truth_beacon") || HasEffect("forge_overdrive"))
            {
                DrawArc(_playerPosition, 36f, 0f, Mathf.Tau, 48, new Color(0.72f, 0.95f, 1f, 0.55f), 3f);
            }
        }

        private void DrawAlliedChampions()
        {
            // Ring colors cycle through AllyRingColors by index, so with four colors the fifth
            // ally reuses the first; the ring's alpha is forced to 0.62.
            for (var i = 0; i < _alliedChampions.Count; i++)
            {
                var ally = _alliedChampions[i];
                var ring = AllyRingColors[i % AllyRingColors.Length];
                DrawCircle(ally.Position + new Vector2(0f, 12f), 16f, new Color(0f, 0f, 0f, 0.32f));
                DrawArc(ally.Position, 34f, 0f, Mathf.Tau, 40, new Color(ring.R, ring.G, ring.B, 0.62f), 3f);
                var allySprite = Sprite(ally.Clan.Champion.SpriteKey);
                if (allySprite != null)
                {
                    DrawTextureFacing(allySprite, ally.Position + new Vector2(0f, -10f), 0.078f, ally.AimDirection, false);
                }
                else
                {
                    DrawCircle(ally.Position, 17f, ring);
                }
                // The flail aura ring is wider for melee-cleave champions (52) than for other
                // attack styles (40).
                if (_majorUpgradeLevels["flail_aura"] > 0)
                {
                    DrawArc(ally.Position, ally.Clan.Champion.AttackStyle == AttackStyle.MeleeCleave ? 52f : 40f, 0f, Mathf.Tau, 42, new Color(1f, 0.68f, 0.28f, 0.38f), 2f);
                }
            }
        }

        private void DrawSparkTurrets()
        {
            // Only turrets with time left are drawn, so a permanent turret also needs
            // SecondsRemaining above zero to appear.
            foreach (var turret in _sparkTurrets.Where(turret => turret.SecondsRemaining > 0))
            {
                var radius = turret.IsLarge ? 26 : 18;
                DrawCircle(turret.Position + new Vector2(0f, 10f), radius, new Color(0f, 0f, 0f, 0.30f));
                DrawCircle(turret.Position, radius + 5, new Color(1f, 0.58f, 0.18f, turret.IsLarge ? 0.24f : 0.18f));
                DrawCircle(turret.Position, radius * 0.62f, new Color(1f, 0.8f, 0.30f, turret.IsLarge ? 0.28f : 0.22f));
                var turretSprite = Sprite("ally.spark_turret");
                if (turretSprite != null)
                {
                    DrawTextureFacing(turretSprite, turret.Position, turret.IsLarge ? 0.11f : 0.082f, turret.AimDirection, false);
                }
                else
                {
                    DrawCircle(turret.Position, radius, new Color(0.95f, 0.58f, 0.22f, 0.88f));
                    DrawCircle(turret.Position, radius * 0.45f, new Color(1f, 0.85f, 0.35f, 0.92f));
                }

                // Permanent turrets show a full timer; otherwise remaining time over duration
                // (floored at 0.001 to avoid dividing by zero) is multiplied by 1 plus 0.2 per
                // tool-belt level (0 when the key is absent) and clamped, e.g. 6 of 12 seconds at
                // level 1 gives 0.5 × 1.2 = 0.6.
                var ratio = turret.IsPermanent ? 1f : Math.Clamp((float)(turret.SecondsRemaining / Math.Max(0.001, SparkTurretDurationSeconds(turret.Level)) * (1 + (_majorUpgradeLevels.GetValueOrDefault("tool_belt_master") * 0.2f))), 0f, 1f);
                // The timer arc starts at the top (-π/2) and sweeps ratio of a full turn.
                DrawArc(turret.Position, turret.IsLarge ? 42f : 30f, -Mathf.Pi / 2f, -Mathf.Pi / 2f + (Mathf.Tau * ratio), 32, new Color(1f, 0.72f, 0.28f, 0.68f), 3f);
            }
        }

        private void DrawTroop(TroopState troop)
        {
            // Dead troops are not drawn at all, including shadow and health bar.
            if (troop.Hp <= 0f)
            {
                return;
            }
            DrawCircle(troop.Position + new Vector2(0f, 10f), TroopBodyRadius(troop.Kind), new Color(0f, 0f, 0f, 0.30f));
            if (troop.IsNamedAlly)
            {
                DrawNamedAllyAura(troop);
            }
            // An explicit SpriteKey wins; otherwise the key comes from the kind, with Warrior and
            // any other unlisted kind using "ally.warrior".
            var spriteKey = string.IsNullOrEmpty(troop.SpriteKey)
                ? troop.Kind switch
                {
                    TroopKind.Spearman => "ally.spearman",
                    TroopKind.Slinger => "ally.slinger",
                    TroopKind.Wolf => "ally.wolf",
                    TroopKind.Spirit => "vfx.memory_spirit",
                    _ => "ally.warrior",
                }
                : troop.SpriteKey;
            var sprite = Sprite(spriteKey);
            if (sprite != null)
            {
                // Named allies use one larger scale regardless of kind.
                var scale = troop.IsNamedAlly
                    ? 0.118f
                    : troop.Kind switch
                    {
                        TroopKind.Wolf => 0.052f,
                        TroopKind.Spirit => 0.055f,
                        TroopKind.Slinger => 0.052f,
                        TroopKind.Spearman => 0.055f,
                        _ => 0.052f,
                    };
                DrawTextureFacing(sprite, troop.Position, scale, troop.AimDirection, false);
            }
            else
            {
                DrawCircle(troop.Position, TroopBodyRadius(troop.Kind), new Color(0.55f, 0.75f, 0.88f, 1f));
            }

            // MaxHp is floored at 1 for the division, and the ratio is clamped, e.g. 30 of 40 HP
            // fills 0.75 of a bar 1.9 times the body radius wide.
            var ratio = Math.Clamp(troop.Hp / Math.Max(1f, troop.MaxHp), 0f, 1f);
            var barWidth = TroopBodyRadius(troop.Kind) * 1.9f;
            // The bar sits 10 units above the top of the body circle.
            var barPosition = troop.Position + new Vector2(-barWidth / 2f, -TroopBodyRadius(troop.Kind) - 10f);
            DrawRect(new Rect2(barPosition, new Vector2(barWidth, 4f)), new Color(0.04f, 0.02f, 0.015f, 0.88f));
            DrawRect(new Rect2(barPosition, new Vector2(barWidth * ratio, 4f)), new Color(0.36f, 0.9f, 0.54f, 0.9f));
            if (troop.IsNamedAlly)
            {
                // Named-ally extras come after the health bar so they are drawn over it.
                DrawNamedAllyExtras(troop);
            }
        }

        private void DrawEnemy(EnemyState enemy)
        {
            // The detail flag gates aura, status icons, HP bar and name label; shadow, rank ring
            // and body are always drawn.
            var drawDetail = ShouldDrawDetailedEnemy(enemy);
            DrawCircle(enemy.Position + new Vector2(0f, 8f), enemy.Radius, new Color(0f, 0f, 0f, 0.34f));
            if (drawDetail)
            {
                DrawEnemyAuraVisuals(enemy);
            }
            // Only one rank ring is drawn, chosen in priority order: boss objective, then boss or
            // rival champion, then large.
            if (enemy.IsBossObjective)
            {
                DrawArc(enemy.Position, enemy.Radius + 13, 0f, Mathf.Tau, 48, new Color(0.52f, 0.96f, 1f, 0.86f), 4f);
            }
            else if (enemy.IsBoss || enemy.IsRivalChampion)
            {
                DrawArc(enemy.Position, enemy.Radius + 14, 0f, Mathf.Tau, 56, enemy.IsBoss ? new Color(1f, 0.48f, 0.14f, 0.76f) : new Color(1f, 0.78f, 0.28f, 0.72f), 4f);
            }
            else if (enemy.IsLarge)
            {
                DrawArc(enemy.Position, enemy.Radius + 10, 0f, Mathf.Tau, 42, new Color(0.88f, 0.66f, 1f, 0.58f), 3f);
            }
            if (drawDetail)
            {
                DrawEnemyStatusIndicators(enemy);
            }
            var enemySpriteKey = EnemySpriteKey(enemy);
            var sprite = Sprite(enemySpriteKey);
            var battleDullahanScale = enemy.Id == "enemy.battle_dullahan" ? 0.12f : 0.075f;
            if (sprite != null)
            {
                // Scale is chosen in priority order boss, boss objective, rival, realm enemy, then
                // the default; large enemies are then enlarged, e.g. a large realm enemy becomes
                // 0.095 × 1.55 ≈ 0.147.
                var scale = enemy.IsBoss
                    ? 0.2f : enemy.IsBossObjective
                        ? 0.11f
                        : enemy.IsRivalChampion
                            ? 0.13f
                            : FortDefenseRealmShiftEnemies.IsRealmEnemy(enemy.Id)
                                ? 0.095f
                                : battleDullahanScale;
                if (enemy.IsLarge) scale *= 1.55f;
                DrawTextureFacing(sprite, enemy.Position, scale, FortPosition - enemy.Position, false);
            }
            else
            {
                DrawCircle(enemy.Position, enemy.Radius, enemy.Color);
                DrawCircle(enemy.Position, enemy.Radius * 0.56f, new Color(0.02f, 0.025f, 0.025f, 0.65f));
            }
            // Without detail the enemy stops here, skipping the HP bar and name label.
            if (!drawDetail)
            {
                return;
            }
            var ratio = Math.Clamp(enemy.Hp / enemy.MaxHp, 0f, 1f);
            // Bosses, rivals and objectives get a bar 9 high, 2.8 radii wide and 24 above the
            // body; others get 5 high, 2 radii wide and 12 above, e.g. radius 20 gives a 40-wide
            // bar.
            var requiresThickHpBar = enemy.IsBoss || enemy.IsRivalChampion || enemy.IsBossObjective;
            var barHeight = requiresThickHpBar ? 9f : 5f;
            var barWidth = enemy.Radius * (requiresThickHpBar ? 2.8f : 2f);
            var barPosition = enemy.Position + new Vector2(-barWidth / 2f, -enemy.Radius - (requiresThickHpBar ? 24 : 12));
            DrawRect(new Rect2(barPosition, new Vector2(barWidth, barHeight)), new Color(0.08f, 0.02f, 0.02f, 1f));
            // Bar color follows boss, rival, objective, then plain red, so an enemy that is both
            // boss and rival shows the boss color.
            var hpColor = enemy.IsBoss
                ? new Color(0.96f, 0.44f, 0.14f, 1f)
                : enemy.IsRivalChampion
                    ? new Color(1f, 0.76f, 0.28f, 1f)
                    : enemy.IsBossObjective
                        ? new Color(0.42f, 0.88f, 0.96f, 1f)
                        : new Color(0.85f, 0.16f, 0.12f, 1f);
            DrawRect(new Rect2(barPosition, new Vector2(barWidth * ratio, barHeight)), hpColor);
            if (enemy.IsNamedEnemy)
            {
                // The label receives the bar's position and width so it can line up with the bar.
                DrawNamedEnemyLabel(enemy, barPosition, barWidth);
            }
        }

        /// <summary>
        /// Lays status icons in one row under the enemy, up to 3 in combat-clarity mode and 5
        /// otherwise; further active statuses are only counted and shown as a "+N" badge.
        /// </summary>
        private void DrawEnemyStatusIndicators(EnemyState enemy)
        {
            // The row starts 0.55 radii left of center and each shown icon steps 18 units right.
            var offset = -enemy.Radius * 0.55f;
            var shown = 0;
            var hidden = 0;
            var maxShown = _combatClarityMode ? 3 : 5;

            // The local function shares shown and hidden across calls, so the call order below
            // sets priority: earlier statuses take the slots first.
            void DrawCompacted(bool visible, string spriteKey, Color fallback, string marker)
            {
                if (!visible)
                {
                    return;
                }

                if (shown >= maxShown)
                {
                    hidden++;
                    return;
                }

                DrawStatusIndicator(true, spriteKey, enemy.Position + new Vector2(offset + (shown * 18f), enemy.Radius + 12f), 0.035f, fallback, marker);
                shown++;
            }

            DrawCompacted(enemy.BurnSeconds > 0, "vfx.status_burn", new Color(1f, 0.32f, 0.08f, 0.75f), "F");
            DrawCompacted(enemy.BleedSeconds > 0 && enemy.BleedDamageRemaining > 0f, "vfx.status_bleed", new Color(0.8f, 0.02f, 0.05f, 0.75f), "B");
            DrawCompacted(enemy.ExposedSeconds > 0, "vfx.status_exposed", new Color(0.95f, 0.78f, 1f, 0.8f), "E");
            // Slow also shows without its timer when the enemy's speed multiplier is below 0.97.
            DrawCompacted(enemy.SlowIndicatorSeconds > 0 || EnemySpeedMultiplier(enemy) < 0.97f, "vfx.status_slow", new Color(0.35f, 0.75f, 1f, 0.75f), "S");
            DrawCompacted(enemy.ChillSeconds > 0, "vfx.status_chill", new Color(0.72f, 0.92f, 1f, 0.8f), "C");
            DrawCompacted(enemy.FreezeSeconds > 0, "vfx.status_freeze", new Color(0.45f, 0.78f, 1f, 0.86f), "I");
            DrawCompacted(enemy.MistSeconds > 0, "vfx.status_mist", new Color(0.62f, 0.78f, 0.9f, 0.75f), "M");
            DrawCompacted(enemy.FractureSeconds > 0, "vfx.status_fracture", new Color(0.95f, 0.72f, 0.34f, 0.8f), "R");
            // Knockback resistance above 0.08 shows the icon even with no knockback timer.
            DrawCompacted(enemy.KnockbackIndicatorSeconds > 0 || enemy.KnockbackResistance > 0.08f, "vfx.status_knockback_resist", new Color(0.9f, 0.68f, 0.32f, 0.75f), "K");

            if (hidden > 0)
            {
                // The badge goes into the next free slot; e.g. seven active statuses in clarity
                // mode show three icons and a "+4" badge.
                var badgePosition = enemy.Position + new Vector2(offset + (shown * 18f) + 7f, enemy.Radius + 19f);
                DrawCircle(badgePosition, 8f, new Color(0.05f, 0.07f, 0.08f, 0.86f));
                // The theme font is fetched once and cached in _damageNumberFont; without a font
                // only the badge circle is drawn.
                var font = _damageNumberFont ?? (_damageNumberFont = GetThemeFont("font", "Label"));
                if (font != null)
                {
                    DrawString(font, badgePosition + new Vector2(-6f, 4f), $"+{hidden}", HorizontalAlignment.Left, -1, 11, new Color(0.86f, 0.94f, 1f, 1f));
                }
            }
        }

        /// <summary>
        /// Draws a sprite icon or a 7-unit circle; colorblind mode adds a white ring, a dark
        /// diagonal slash and the letter marker so statuses differ by shape and letter, not only by
        /// color.
        /// </summary>
        private void DrawStatusIndicator(bool visible, string spriteKey, Vector2 position, float scale, Color fallback, string marker = "")
        {
            if (!visible)
            {
                return;
            }
            var texture = Sprite(spriteKey);
            if (texture != null)
            {
                DrawTextureCentered(texture, position, scale);
            }
            else
            {
                DrawCircle(position, 7f, fallback);
            }
            if (_colorblindStatusMode)
            {
                DrawArc(position, 9f, 0f, Mathf.Tau, 18, new Color(1f, 1f, 1f, 0.86f), 2f);
                DrawLine(position + new Vector2(-7f, 7f), position + new Vector2(7f, -7f), new Color(0.02f, 0.02f, 0.02f, 0.75f), 2f);
                if (!string.IsNullOrEmpty(marker))
                {
                    var font = _damageNumberFont ?? (_damageNumberFont = GetThemeFont("font", "Label"));
                    if (font != null)
                    {
                        // The outline is drawn before the fill so the letter sits on top of its
                        // outline.
                        DrawStringOutline(font, position + new Vector2(-5.5f, 4f), marker, HorizontalAlignment.Left, 14f, 9, 2, new Color(0f, 0f, 0f, 0.88f));
                        DrawString(font, position + new Vector2(-5.5f, 4f), marker, HorizontalAlignment.Left, 14f, 9, Colors.White);
                    }
                }
            }
        }

        /// <summary>
        /// Centers a scaled texture on a point, drawing in whatever canvas transform is current.
        /// </summary>
        private void DrawTextureCentered(Texture2D texture, Vector2 center, float scale)
        {
            var size = texture.GetSize() * scale;
            DrawTextureRect(texture, new Rect2(center - (size / 2f), size), false);
        }

        private void DrawTextureCentered(Texture2D texture, Vector2 center, float scale, Color modulate)
        {
            var size = texture.GetSize() * scale;
            DrawTextureRect(texture, new Rect2(center - (size / 2f), size), false, modulate);
        }

        /// <summary>
        /// A zero direction becomes Up; with rotate false the sprite is only mirrored horizontally
        /// when the direction points left by more than 0.05, which keeps near-vertical directions
        /// from flipping back and forth.
        /// </summary>
        private void DrawTextureFacing(Texture2D texture, Vector2 center, float scale, Vector2 direction, bool rotate = false)
        {
            if (direction.LengthSquared() <= 0f)
            {
                direction = Vector2.Up;
            }
            var rotation = rotate ? direction.Angle() + (Mathf.Pi / 2f) : 0f;
            var flipX = !rotate && direction.X < -0.05f ? -scale : scale;
            var worldScale = _drawWorldScale;
            var worldOffset = _drawWorldOffset;
            // The transform maps the world position through the world scale and offset, and a
            // negative X scale does the mirroring.
            DrawSetTransform(
                worldOffset + (center * worldScale),
                rotation,
                new Vector2(flipX * worldScale, scale * worldScale));
            // Drawing at minus half the size centers the texture on the transform origin.
            DrawTexture(texture, -texture.GetSize() / 2f);
            // Restores the plain world transform so later circles, arcs and bars land in world
            // coordinates.
            DrawSetTransform(worldOffset, 0f, new Vector2(worldScale, worldScale));
        }
    }
}
