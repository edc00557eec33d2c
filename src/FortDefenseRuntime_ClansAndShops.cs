/*
 * Resolves one cast of a clan technique: it derives a safe aim direction and a level-scaled damage
 * value, picks a sound, then runs the branch for the technique id. Each branch damages, slows or
 * buffs enemies around the cast point or the fort, and may add an upgraded effect when its
 * matching `_majorUpgradeLevels` entry is above zero. Branches share the `_enemies` list, the fort
 * position and `_random`. They also change shared state directly: they move enemies, set fracture
 * timers, heal troops and extend turret timers. Every cast ends with the branch echo hook,
 * whatever the id.
 */
using Godot;
using System;
using System.Linq;
using System.Text.Json;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Runs one technique for `id` at `origin`, aimed along `direction`, with `level` scaling
    /// radii, durations, target caps and damage; ids that match no case still play their sound and
    /// reach the echo call at the end.
    /// </summary>
    private void ApplyClanAbilityUpgrade(string id, Vector2 origin, Vector2 direction, int level)
    {
        // A zero-length direction cannot be normalized, so it falls back to `Vector2.Up`; every
        // later offset, line and ray uses `safeDirection`, which is therefore always a unit
        // vector.
        var safeDirection = direction.LengthSquared() <= 0.0f ? Vector2.Up : direction.Normalized();
        // Base damage for every branch: at level 0 the multiplier is 0.34, and at level 3 it is
        // 0.34 + 0.24 = 0.58, so a `PlayerDamage()` of 100 gives a `tunedDamage` of 58.
        var tunedDamage = PlayerDamage() * (0.34f + level * 0.08f);
        // The sound is skipped when `TechniqueSfxKey` returns null or an empty string.
        var sfxKey = TechniqueSfxKey(id);
        if (!string.IsNullOrEmpty(sfxKey))
        {
            // A 0.16 s sound cooldown as the third argument keeps rapid casts from
            // stacking the same sound.
            PlaySfx(sfxKey, 1f, 0.16);
        }

        // There is no default case, so an unknown id deals no damage here; only the sound above
        // and the echo below run.
        switch (id)
        {
            case "ri_shield_throw":
            {
                // Picks the 2 + level living enemies nearest `origin`, in nearest-first order, and
                // copies them into a list before any projectile is fired.
                var targets = _enemies
                    .Where(enemy => enemy.Hp > 0)
                    .OrderBy(enemy => enemy.Position.DistanceSquaredTo(origin))
                    .Take(2 + level)
                    .ToList();
                foreach (var target in targets)
                {
                    var toTarget = target.Position - origin;
                    // When an enemy sits within 0.1 units of `origin` (squared distance 0.01),
                    // normalizing the offset would be unstable, so the throw uses the cast
                    // direction instead.
                    var throwDirection = toTarget.LengthSquared() <= 0.01f ? safeDirection : toTarget.Normalized();
                    const int shieldThrowRange = 820;
                    // The lifetime grows with distance: an enemy 410 units away gives 410 / 820 +
                    // 0.55 = 1.05 s, and one 820 units away gives 1.55, which is clamped to 1.2 s.
                    var throwLifetime = Math.Clamp(origin.DistanceTo(target.Position) / shieldThrowRange + 0.55f, 0.45f, 1.2f);
                    FireProjectile(
                        origin,
                        throwDirection,
                        tunedDamage * 1.25f,
                        ProjectileKind.Visual,
                        throwLifetime,
                        shieldThrowRange,
                        "Shield Throw",
                        "projectile.shield_throw",
                        ClanAbilityDamageType(id),
                        FortDamageCategory.Projectile);
                }
                PlayMythicTechniqueSfx("tech_oath_returning_shield");
                // The trail is placed 90 units ahead along the aim, with a size of 170 at level 0
                // that grows by 18 per level.
                AddVfx("vfx.shield_throw_trail", origin + safeDirection * 90f, 170 + level * 18, 0.45f);
                break;
            }
            case "ri_oath_taunt":
                // Both values grow with level: at level 2 the shield wall lasts 1.7 s and the
                // knockback call gets 320 and 132.
                AddEffect("shield_wall", 1.2f + level * 0.25f);
                KnockEnemiesBack(FortPosition, 250 + level * 35, 120 + level * 6);
                // The upgraded taunt adds exposure, area damage and fracture within about 540
                // units of the fort.
                if (_majorUpgradeLevels["tech_unbroken_challenge"] > 0)
                {
                    ApplyExposedNear(FortPosition, 540f, 2.2f, 30);
                    DamageClanTechniqueArea(FortPosition, 520f, tunedDamage * 1.15f, "Geis of the Unbroken Challenge", id, 30, 0.55f);
                    // `Take(30)` keeps the first 30 matching enemies in `_enemies` order, not the
                    // nearest 30.
                    foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(FortPosition) <= 540f).Take(30))
                    {
                        ApplyFracture(enemy, 1.8f);
                    }
                    PlayMythicTechniqueSfx("tech_unbroken_challenge");
                }
                AddVfx("vfx.oath_taunt_challenge", FortPosition, 260 + level * 35, 0.5f);
                break;
            case "ri_stone_guard":
                // The base repair is 40 + 18 × level, so level 2 repairs 76; the upgrade adds a
                // flat 120 on top.
                RepairFort(40 + level * 18);
                AddEffect("oak_ward", 1.4f + level * 0.35f);
                if (_majorUpgradeLevels["tech_living_rampart"] > 0)
                {
                    AddEffect("shield_wall", 2.4f);
                    RepairFort(120f);
                    DamageClanTechniqueArea(FortPosition, 430f, tunedDamage * 1.05f, "The Living Rampart", id, 28, 0.55f);
                    AddVfx("upgrade.mythic_tech_living_rampart", FortPosition, 210f + level * 18f, 0.8f);
                    PlayMythicTechniqueSfx("tech_living_rampart");
                }
                AddVfx("vfx.stone_guard_rampart", FortPosition, 190 + level * 26, 0.55f);
                break;
            case "dorcha_shadow_mark":
                // At level 2 the exposure call gets radius 276, duration 2.2 s and cap 24, and the
                // damage radius is 240.
                ApplyExposedNear(origin, 220 + level * 28, 1.4f + level * 0.4f, 18 + level * 3);
                DamageClanTechniqueArea(origin, 180 + level * 30, tunedDamage * 0.9f, "Shadow Mark", id, 24, 0.55f);
                if (_majorUpgradeLevels["tech_black_thorn_moon"] > 0)
                {
                    AddEffect("black_thorn_moon", 7.0);
                    DamageClanTechniqueArea(origin, 330f, tunedDamage * 1.2f, "Mark of the Black Thorn Moon", id, 26, 0.55f);
                    PlayMythicTechniqueSfx("tech_black_thorn_moon");
                }
                AddVfx("vfx.blackthorn_snare", origin, 190 + level * 30, 0.45f);
                break;
            case "dorcha_thorn_trap":
                // At level 2 the damage radius is 270, but the bleed loop below uses a fixed 260,
                // so enemies at the rim can take damage without bleeding.
                DamageClanTechniqueArea(origin, 220 + level * 25, tunedDamage * 0.45f, "Thorn Trap", id, 10, 0.55f);
                foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(origin) <= 260f).Take(10))
                {
                    // Base bleed scales with level and with `PassiveSpellPotencyMultiplier()`. The
                    // upgraded bleed of 34 further down is passed without that multiplier.
                    ApplyBleed(enemy, (18 + level * 12) * PassiveSpellPotencyMultiplier(), 3.2f, "Bleed");
                    ApplySlowIndicator(enemy, 1.2f);
                }
                if (_majorUpgradeLevels["tech_final_thorn_maze"] > 0)
                {
                    // The upgrade reaches up to 36 living enemies within 470 units, in list order,
                    // and gives each direct damage, a stronger bleed and a longer slow.
                    foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(origin) <= 470f).Take(36))
                    {
                        DealClanTechniqueDamage(enemy, origin, tunedDamage * 0.9f, "Maze of the Final Thorn", id, 0.55f);
                        ApplyBleed(enemy, 34f, 4.5f, "Bleed");
                        ApplySlowIndicator(enemy, 2.2f);
                    }
                    PlayMythicTechniqueSfx("tech_final_thorn_maze");
                }
                AddVfx("vfx.blackthorn_snare", origin, 230 + level * 25, 0.55f);
                break;
            case "dorcha_raven_knives":
            {
                // The enumerable is not copied to a list, so it is ordered and filtered while the
                // loop runs; it yields the 3 + level nearest living enemies.
                var ravenTargets = _enemies.Where(enemy => enemy.Hp > 0)
                    .OrderBy(enemy => enemy.Position.DistanceSquaredTo(origin))
                    .Take(3 + level);
                foreach (var enemy in ravenTargets)
                {
                    FireVisualProjectileAt(origin, enemy.Position, "projectile.raven_knife", "Raven Knives", 760f);
                    DealClanTechniqueDamage(enemy, origin, tunedDamage * 1.05f, "Raven Knives", id, 0.55f);
                }
                if (_majorUpgradeLevels["tech_hidden_king_murder"] > 0)
                {
                    // The upgraded strike picks the 10 + level enemies nearest the fort, not the
                    // cast point, but it still reports `origin` as the damage source position.
                    foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0)
                        .OrderBy(enemy => FortPosition.DistanceSquaredTo(enemy.Position))
                        .Take(10 + level))
                    {
                        DealClanTechniqueDamage(enemy, origin, tunedDamage * 1.25f, "Murder of the Hidden King", id, 0.55f);
                        AddVfx("vfx.raven_strike", enemy.Position, 120f, 0.35f);
                    }
                    PlayMythicTechniqueSfx("tech_hidden_king_murder");
                }
                // Passes 1 and 6 + 2 × level to the luck grant, so level 2 passes 10 as the second
                // argument.
                TryGrantRavenTemporaryLuck(1, 6 + level * 2);
                AddVfx("vfx.chain_arrow", origin, 420 + level * 45, 0.45f);
                break;
            }
            case "darach_frostroot":
                // Only chill and slow are applied here, to up to 12 living enemies within 290
                // units in list order; the base frostroot deals no damage.
                foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(origin) <= 290f).Take(12))
                {
                    ApplyChill(enemy, 1.8f + level * 0.35f);
                    ApplySlowIndicator(enemy, 1f);
                }
                if (_majorUpgradeLevels["tech_first_winter_root"] > 0)
                {
                    foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(origin) <= 420f).Take(24))
                    {
                        DealClanTechniqueDamage(enemy, origin, tunedDamage * 0.7f, "Root of the First Winter", id, 0.55f);
                        ApplyChill(enemy, 2.2f);
                        // Each non-boss enemy hit by the upgrade has a 16-in-1000 (1.6%) chance to
                        // be frozen, drawn once per enemy.
                        if (!enemy.IsBoss && _random.Next(1000) < 16)
                        {
                            ApplyFreeze(enemy, 0.55f);
                        }
                    }
                    PlayMythicTechniqueSfx("tech_first_winter_root");
                }
                AddVfx("vfx.frost_nova", origin, 240 + level * 28, 0.55f);
                break;
            case "darach_grove_bloom":
                // Repairs 55 + 22 × level before damaging around the fort; the upgrade adds a flat
                // 180 and a wider blast at full `tunedDamage`.
                RepairFort(55 + level * 22);
                DamageClanTechniqueArea(FortPosition, 230 + level * 30, tunedDamage * 0.65f, "Grove Bloom", id, 24, 0.55f);
                if (_majorUpgradeLevels["tech_undying_grove"] > 0)
                {
                    RepairFort(180f);
                    DamageClanTechniqueArea(FortPosition, 520f, tunedDamage, "The Grove That Would Not Die", id, 34, 0.55f);
                    AddEffect("oak_ward", 3.0);
                    PlayMythicTechniqueSfx("tech_undying_grove");
                }
                AddVfx("vfx.druid_splash", FortPosition, 250 + level * 30, 0.6f);
                break;
            case "darach_thorn_ward":
                AddEffect("oak_ward", 1.5f + level * 0.4f);
                // Bleeds up to 12 living enemies within 360 units of the fort, in list order, with
                // potency-scaled strength (26 × multiplier at level 2).
                foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(FortPosition) <= 360f).Take(12))
                {
                    ApplyBleed(enemy, (10 + level * 8) * PassiveSpellPotencyMultiplier(), 2.6f, "Bleed");
                }
                if (_majorUpgradeLevels["tech_warding_thorns"] > 0)
                {
                    // The area call's cap of 32 matches the 32-enemy cap of the bleed loop that
                    // follows, though the bleed radius (500) is wider than the damage radius
                    // (480).
                    DamageClanTechniqueArea(FortPosition, 480f, tunedDamage * 0.9f, "Crown of Warding Thorns", id, 32, 0.55f);
                    foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(FortPosition) <= 500f).Take(32))
                    {
                        ApplyBleed(enemy, 28f, 4f, "Bleed");
                    }
                    PlayMythicTechniqueSfx("tech_warding_thorns");
                }
                AddVfx("vfx.rootbind", FortPosition, 300 + level * 32, 0.55f);
                break;
            case "farraige_harpoon_tide":
            {
                // Only the single nearest living enemy within 500 units is chosen; when there is
                // none, the branch skips all damage, including the upgrade, and only plays the
                // tide visual.
                var target = _enemies
                    .Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(origin) <= 500f)
                    .OrderBy(enemy => enemy.Position.DistanceSquaredTo(origin))
                    .FirstOrDefault();
                if (target is not null)
                {
                    FireVisualProjectileAt(origin, target.Position, "projectile.harpoon_tide", "Harpoon Tide", 700f);
                    DealClanTechniqueDamage(target, origin, tunedDamage * 1.55f, "Harpoon Tide", id, 0.55f);
                    ApplyChill(target, 1.2f + level * 0.25f);
                    if (_majorUpgradeLevels["tech_ninth_wave_spear"] > 0)
                    {
                        // The upgrade affects up to 28 living enemies that are both within 620 of
                        // the cast point and within 290 of the harpoon target; the target itself
                        // also qualifies.
                        foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0
                            && enemy.Position.DistanceTo(origin) <= 620f
                            && enemy.Position.DistanceTo(target.Position) <= 290f).Take(28))
                        {
                            // Pulls each enemy 45% of the way toward the target, so one 200 units
                            // away ends up 110 away; the damage that follows uses the target's
                            // position as its source.
                            enemy.Position = enemy.Position.Lerp(target.Position, 0.45f);
                            DealClanTechniqueDamage(enemy, target.Position, tunedDamage * 1.05f, "Spear of the Ninth Wave", id, 0.55f);
                            ApplyChill(enemy, 2f);
                            // The freeze is decided after the chill above, using the enemy's chill
                            // timer as it stands then, and bosses are excluded.
                            if (enemy.ChillSeconds > 0.0 && !enemy.IsBoss)
                            {
                                ApplyFreeze(enemy, 0.55f);
                            }
                        }
                        PlayMythicTechniqueSfx("tech_ninth_wave_spear");
                    }
                }
                AddVfx("vfx.tide_wave", origin, 170 + level * 18, 0.45f);
                break;
            }
            case "farraige_undertow_net":
                // Mists and slows up to 14 living enemies within 320 units, in list order, with no
                // base damage.
                foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(origin) <= 320f).Take(14))
                {
                    ApplyMist(enemy, 1.8f + level * 0.35f);
                    ApplySlowIndicator(enemy, 1.2f);
                }
                if (_majorUpgradeLevels["tech_world_net"] > 0)
                {
                    foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(origin) <= 440f).Take(42))
                    {
                        // The upgrade drags each of up to 42 enemies within 440 units 32% of the
                        // way toward the cast point before applying its mist, chill, slow and
                        // damage.
                        enemy.Position = enemy.Position.Lerp(origin, 0.32f);
                        ApplyMist(enemy, 3.0);
                        ApplyChill(enemy, 1.5);
                        ApplySlowIndicator(enemy, 2.4);
                        DealClanTechniqueDamage(enemy, origin, tunedDamage * 0.65f, "Net Beneath the World", id, 0.55f);
                    }
                    PlayMythicTechniqueSfx("tech_world_net");
                }
                AddVfx("vfx.sidhe_mist_field", origin, 270 + level * 30, 0.55f);
                break;
            case "farraige_frozen_volley":
            {
                // As with the raven knives, the nearest 3 + level living enemies are taken lazily
                // rather than copied to a list.
                var volleyTargets = _enemies.Where(enemy => enemy.Hp > 0)
                    .OrderBy(enemy => enemy.Position.DistanceSquaredTo(origin))
                    .Take(3 + level);
                foreach (var enemy in volleyTargets)
                {
                    FireVisualProjectileAt(origin, enemy.Position, "projectile.frozen_volley", "Frozen Volley", 820f);
                    DealClanTechniqueDamage(enemy, origin, tunedDamage, "Frozen Volley", id, 0.55f);
                    ApplyChill(enemy, 1.5f + level * 0.28f);
                    // The extra hail hit runs once per volley target; a target that is frozen at
                    // that point also causes a frost shatter sized at 3.5% of its `MaxHp`.
                    if (_majorUpgradeLevels["tech_drowned_stars_hail"] > 0)
                    {
                        DealClanTechniqueDamage(enemy, origin, tunedDamage * 0.75f, FortDefenseDamageSources.HailDrownedStars, id, 0.55f);
                        if (HasFreezeStatus(enemy))
                        {
                            ApplyFrostShatter(enemy.Position, 145f, enemy.MaxHp * 0.035f, FortDefenseDamageSources.HailDrownedStars, 1f);
                        }
                    }
                }
                // The mythic sound is checked outside the loop so it plays once per cast, not once
                // per target.
                if (_majorUpgradeLevels["tech_drowned_stars_hail"] > 0)
                {
                    PlayMythicTechniqueSfx("tech_drowned_stars_hail");
                }
                AddVfx("vfx.frost_nova", origin, 220 + level * 25, 0.5f);
                break;
            }
            case "luatha_dash_strike":
            {
                DamageClanTechniqueArea(origin, 170 + level * 24, tunedDamage * 1.25f, "Dash Strike", id, 24, 0.55f);
                if (_majorUpgradeLevels["tech_between_heartbeats"] > 0)
                {
                    // The four echo strikes land at 96, 192, 288 and 384 units along the aim, each
                    // at 82% of `tunedDamage`.
                    for (var dashStep = 1; dashStep <= 4; dashStep++)
                    {
                        DamageClanTechniqueArea(origin + safeDirection * (dashStep * 96f), 150 + level * 18, tunedDamage * 0.82f, "The Step Between Heartbeats", id, 24, 0.55f);
                        AddVfx("vfx.oath_echo", origin + safeDirection * (dashStep * 96f), 150f, 0.32f);
                    }
                    PlayMythicTechniqueSfx("tech_between_heartbeats");
                }
                // The rush lasts 0.8 + 0.35 × level seconds, so level 2 gives 1.5 s.
                AddEffect("swift_rush", 0.8 + level * 0.35);
                AddVfx("vfx.chain_arrow", origin, 180 + level * 24, 0.42f);
                break;
            }
            case "luatha_afterimage":
                // The base hit lands 90 units ahead of `origin` along the aim, not at the cast
                // point.
                DamageClanTechniqueArea(origin + safeDirection * 90f, 150 + level * 22, tunedDamage, "Afterimage", id, 24, 0.55f);
                if (_majorUpgradeLevels["tech_thousandth_self"] > 0)
                {
                    var answerDirection = new Vector2(140f, 0f);
                    for (var image = 0; image < 6; image++)
                    {
                        // Rotating the 140-unit vector by multiples of Tau / 6 places six strikes
                        // in a ring at 60° steps around `origin`.
                        var offset = answerDirection.Rotated(image * Mathf.Tau / 6f);
                        DamageClanTechniqueArea(origin + offset, 130 + level * 16, tunedDamage * 0.68f, "The Thousandth Self", id, 24, 0.55f);
                        AddVfx("vfx.oath_echo", origin + offset, 130f, 0.36f);
                    }
                    PlayMythicTechniqueSfx("tech_thousandth_self");
                }
                AddVfx("vfx.oath_echo", origin, 180 + level * 28, 0.48f);
                break;
            case "luatha_ember_feint":
                DamageClanTechniqueArea(origin, 190 + level * 25, tunedDamage * 0.9f, "Ember Feint", id, 24, 0.55f);
                RepairFort(12 + level * 7);
                if (_majorUpgradeLevels["tech_lying_ashes"] > 0)
                {
                    for (var ash = 0; ash < 5; ash++)
                    {
                        // The five ash bursts spiral outward: their radii are 120, 138, 156, 174
                        // and 192, at angles of 0, 1.25, 2.5, 3.75 and 5 radians.
                        var ashOffset = new Vector2(120f + ash * 18f, 0f).Rotated(ash * 1.25f);
                        DamageClanTechniqueArea(origin + ashOffset, 145 + level * 12, tunedDamage * 0.8f, "Ashes That Learned to Lie", id, 24, 0.55f);
                        AddVfx("vfx.forge_burst", origin + ashOffset, 150f, 0.35f);
                    }
                    // With the upgrade, the fort is repaired twice this cast: 12 + 7 × level
                    // above, then 55 + 18 × level here.
                    RepairFort(55 + level * 18);
                    PlayMythicTechniqueSfx("tech_lying_ashes");
                }
                AddVfx("vfx.forge_burst", origin, 190 + level * 25, 0.45f);
                break;
            case "solais_lantern_lance":
                // There is no range filter or cap here: every living enemy gets a lance and a hit
                // at 1.2 × `tunedDamage`.
                foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0))
                {
                    FireVisualProjectileAt(origin, enemy.Position, "projectile.lantern_lance", "Lantern Lance", 900f);
                    DealClanTechniqueDamage(enemy, origin, tunedDamage * 1.2f, "Lantern Lance", id, 0.55f);
                }
                if (_majorUpgradeLevels["tech_unhidden_sun_lance"] > 0)
                {
                    // The beam's end point lies `AreaRadius(780 + 55 × level)` along the aim, so
                    // level 2 passes 890 to `AreaRadius`.
                    var sunEnd = origin + safeDirection * AreaRadius(780 + level * 55);
                    DamageEnemiesInLine(origin, sunEnd, 78 + level * 10, tunedDamage * 1.35f, "Lance of the Unhidden Sun", null, 80, ClanAbilityDamageType(id));
                    ApplyExposedNear(origin, 640f, 2.8f, 60);
                    PlayMythicTechniqueSfx("tech_unhidden_sun_lance");
                }
                AddVfx("vfx.truth_beam", origin + safeDirection * 180f, 760 + level * 55, 0.45f);
                break;
            case "solais_truth_prism":
                AddEffect("truth_beacon", 1.0 + level * 0.25);
                DamageClanTechniqueArea(origin, 220 + level * 28, tunedDamage, "Truth Prism", id, 24, 0.55f);
                if (_majorUpgradeLevels["tech_seven_judgments_prism"] > 0)
                {
                    for (var ray = 0; ray < 7; ray++)
                    {
                        // The seven rays fan out symmetrically around the aim, at offsets from
                        // −0.84 to +0.84 radians in 0.28 steps.
                        var rayDirection = safeDirection.Rotated((ray - 3) * 0.28f);
                        DamageEnemiesInLine(origin, origin + rayDirection * AreaRadius(620f), 36, tunedDamage * 0.72f, "Prism of Seven Judgments", null, 18, ClanAbilityDamageType(id));
                    }
                    PlayMythicTechniqueSfx("tech_seven_judgments_prism");
                }
                AddVfx("vfx.truth_beam", origin, 230 + level * 28, 0.5f);
                break;
            case "solais_oath_reveal":
                // Hits the 5 + level living enemies nearest the fort, and reports the fort as the
                // damage source position for each.
                foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0).OrderBy(enemy => enemy.Position.DistanceSquaredTo(FortPosition)).Take(5 + level))
                {
                    ApplyExposed(enemy, 1.8f + level * 0.45f);
                    DealClanTechniqueDamage(enemy, FortPosition, tunedDamage * 0.75f, "Oath Reveal", id, 0.55f);
                    if (_majorUpgradeLevels["tech_lie_cannot_stand"] > 0)
                    {
                        DealClanTechniqueDamage(enemy, FortPosition, tunedDamage * 1.2f, "The Lie Cannot Stand", id, 0.55f);
                        // `Math.Max` keeps a longer existing fracture and only raises shorter ones
                        // to 2 seconds.
                        enemy.FractureSeconds = Math.Max(enemy.FractureSeconds, 2.0);
                    }
                }
                if (_majorUpgradeLevels["tech_lie_cannot_stand"] > 0)
                {
                    // The fort-wide follow-up passes 120 as its count argument, far above the
                    // per-target loops elsewhere in this method.
                    DamageClanTechniqueArea(FortPosition, 520f, tunedDamage, "The Lie Cannot Stand", id, 120, 0.55f);
                    PlayMythicTechniqueSfx("tech_lie_cannot_stand");
                }
                AddVfx("vfx.truth_beam", FortPosition, 330 + level * 36, 0.55f);
                break;
            case "ceardai_anvil_mine":
                DamageClanTechniqueArea(origin, 220 + level * 28, tunedDamage * 0.7f, "Anvil Mine", id, 12, 0.55f);
                foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(origin) <= 260f).Take(12))
                {
                    // Burns up to 12 living enemies within 260 units; the strength is (8 + 5 ×
                    // level) × potency, so level 2 gives 18 × potency.
                    ApplyBurn(enemy, (8 + level * 5) * PassiveSpellPotencyMultiplier(), 2.4f, "Burn");
                }
                if (_majorUpgradeLevels["tech_red_anvil_field"] > 0)
                {
                    // Up to four of the nearest living enemies within 470 units become secondary
                    // blast centers. An enemy near several centers can be damaged and burned
                    // several times.
                    foreach (var mineTarget in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(origin) <= 470f)
                        .OrderBy(enemy => enemy.Position.DistanceSquaredTo(origin))
                        .Take(4))
                    {
                        DamageClanTechniqueArea(mineTarget.Position, 210 + level * 28, tunedDamage * 0.95f, "The Red Anvil Beneath the Field", id, 14, 0.55f);
                        foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(mineTarget.Position) <= 230f).Take(14))
                        {
                            ApplyBurn(enemy, (16 + level * 8) * PassiveSpellPotencyMultiplier(), 3.5f, "Burn");
                        }
                        AddVfx("vfx.forge_burst", mineTarget.Position, 230f, 0.42f);
                    }
                    PlayMythicTechniqueSfx("tech_red_anvil_field");
                }
                AddVfx("vfx.forge_burst", origin, 230 + level * 28, 0.55f);
                break;
            case "ceardai_spark_turret":
                // The upgrade replaces the normal turret summon rather than adding to it.
                if (_majorUpgradeLevels["tech_three_forges_watching"] > 0)
                {
                    SummonThreeForgesWatching(origin, safeDirection, level);
                }
                else
                {
                    SummonSparkTurret(origin, safeDirection, level);
                }
                break;
            case "ceardai_rivet_storm":
                RepairFort(35 + level * 18);
                DamageClanTechniqueArea(FortPosition, 260 + level * 32, tunedDamage * 0.85f, "Rivet Storm", id, 24, 0.55f);
                if (_majorUpgradeLevels["tech_silver_handed_repair"] > 0)
                {
                    RepairFort(180 + level * 45);
                    DamageClanTechniqueArea(FortPosition, 620f, tunedDamage * 1.1f, "The Silver-Handed Repair", id, 60, 0.55f);
                    // Troop healing is capped at each troop's `MaxHp`; at level 2 each troop gains
                    // up to 130.
                    foreach (var troop in _troops)
                    {
                        troop.Hp = Math.Min(troop.MaxHp, troop.Hp + 90f + level * 20f);
                    }
                    // Only turrets that still have time left get the extra 3 seconds; expired
                    // turrets are not revived.
                    foreach (var turret in _sparkTurrets.Where(turret => turret.SecondsRemaining > 0))
                    {
                        turret.SecondsRemaining += 3.0;
                    }
                    PlayMythicTechniqueSfx("tech_silver_handed_repair");
                }
                AddVfx("vfx.forge_burst", FortPosition, 280 + level * 32, 0.55f);
                break;
            case "siocain_mist_needle":
            {
                // The range is `AreaRadius(640 + 55 × level)`, or `AreaRadius(940 + 82 × level)`
                // with the upgrade, so level 2 passes 750 or 1104.
                var needleRange = AreaRadius((_majorUpgradeLevels["tech_white_world_needle"] > 0) ? 940 + level * 82 : 640 + level * 55);
                var needleDamage = (_majorUpgradeLevels["tech_white_world_needle"] > 0) ? 88 + level * 14 : 42 + level * 9;
                var needleTargets = _enemies
                    .Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(origin) <= needleRange)
                    .OrderBy(enemy => enemy.Position.DistanceSquaredTo(origin))
                    .Take((_majorUpgradeLevels["tech_white_world_needle"] > 0) ? 28 : 4 + level)
                    .ToList();
                // When nothing is in range, the needle falls back to the 1 + level nearest living
                // enemies at any distance; the list stays empty only when no enemy is alive.
                if (needleTargets.Count == 0)
                {
                    needleTargets = _enemies
                        .Where(enemy => enemy.Hp > 0)
                        .OrderBy(enemy => enemy.Position.DistanceSquaredTo(origin))
                        .Take(1 + level)
                        .ToList();
                }
                foreach (var enemy in needleTargets)
                {
                    // The visual projectile's range is capped at 880, even when the upgrade makes
                    // `needleRange` longer.
                    FireVisualProjectileAt(origin, enemy.Position, "projectile.mist_needle", "Mist Needle", Math.Min(880f, needleRange));
                    DealClanTechniqueDamage(enemy, origin, tunedDamage * ((_majorUpgradeLevels["tech_white_world_needle"] > 0) ? 1.18f : 1.08f), "Mist Needle", id, 0.55f);
                    ApplyMist(enemy, 2.2f + level * 0.32f);
                    ApplyChill(enemy, 1.45f + level * 0.26f);
                    // The upgraded needle can freeze misted non-bosses with a chance of (18 + 4 ×
                    // level) in 1000, so level 3 gives 3%.
                    if (_majorUpgradeLevels["tech_white_world_needle"] > 0 && enemy.MistSeconds > 0.0 && !enemy.IsBoss && _random.Next(1000) < 18 + level * 4)
                    {
                        ApplyFreeze(enemy, 0.5f + level * 0.06f);
                    }
                }
                if (_majorUpgradeLevels["tech_white_world_needle"] > 0)
                {
                    var needleEnd = origin + safeDirection * needleRange;
                    // The line damage is also scaled by the multiplier for visual projectiles;
                    // `needleDamage` is used only as the third argument of this call.
                    DamageEnemiesInLine(origin, needleEnd, needleDamage, tunedDamage * 0.88f * ProjectileDamageMultiplier(ProjectileKind.Visual), "Needle Through the White World", null, 60, ClanAbilityDamageType(id));
                    PlayMythicTechniqueSfx("tech_white_world_needle");
                }
                // The mist visual sits partway along the aim, at 45% of the range but never more
                // than 360 units out.
                AddVfx("vfx.sidhe_mist_field", origin + safeDirection * Math.Min(needleRange * 0.45f, 360f), 170 + level * 24, 0.45f);
                break;
            }
            case "siocain_frost_mirror":
                AddEffect("oak_ward", 1.8f + level * 0.45f);
                foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(FortPosition) <= 420f).Take(18))
                {
                    DealClanTechniqueDamage(enemy, FortPosition, tunedDamage * 0.72f, "Frost Mirror", id, 0.55f);
                    ApplyChill(enemy, 1.8f + level * 0.28f);
                    // The freeze only lands on enemies that already carry mist. The upgraded mist
                    // applied further down comes after this loop, so it cannot enable a freeze on
                    // the same cast.
                    if (enemy.MistSeconds > 0.0 && !enemy.IsBoss)
                    {
                        ApplyFreeze(enemy, 0.46f + level * 0.06f);
                    }
                }
                if (_majorUpgradeLevels["tech_drowned_moon_mirror"] > 0)
                {
                    AddEffect("shield_wall", 1.8);
                    // The echo receives the cast point and aim, while the damage and mist around
                    // it stay centred on the fort.
                    ApplySiocainMirrorEcho(origin, safeDirection, tunedDamage, level);
                    DamageClanTechniqueArea(FortPosition, 440f, tunedDamage * 0.72f, FortDefenseDamageSources.MirrorDrownedMoon, id, 34, 0.55f);
                    foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(FortPosition) <= 510f).Take(34))
                    {
                        ApplyMist(enemy, 1.8f);
                        ApplyChill(enemy, 1.5f);
                    }
                    PlayMythicTechniqueSfx("tech_drowned_moon_mirror");
                }
                AddVfx("vfx.frost_nova", FortPosition, 260 + level * 32, 0.55f);
                break;
            case "siocain_lake_shatter_word":
            {
                // Targets are filtered by distance to the cast point but ordered by distance to
                // the fort. Up to 12 + 5 × level are taken, so level 2 takes 22.
                var shatterTargets = _enemies
                    .Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(origin) <= 780f)
                    .OrderBy(enemy => enemy.Position.DistanceSquaredTo(FortPosition))
                    .Take(12 + level * 5)
                    .ToList();
                // The fallback below runs only when no living enemy is within 780 units of the
                // cast point.
                if (shatterTargets.Count > 0)
                {
                    foreach (var enemy in shatterTargets)
                    {
                        DealClanTechniqueDamage(enemy, origin, tunedDamage * 0.82f, FortDefenseDamageSources.LakeShatterWord, id, 0.55f);
                        // Shatter damage scales with each target's own `MaxHp`: at level 2 the
                        // factor is 0.054, so a 1000-HP enemy triggers a 54-damage shatter with a
                        // 211 radius.
                        ApplyFrostShatter(enemy.Position, 175 + level * 18f, enemy.MaxHp * (0.038f + level * 0.008f), FortDefenseDamageSources.LakeShatterWord, 1f);
                    }
                }
                else
                {
                    foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(FortPosition) <= 560f).Take(34))
                    {
                        ApplyMist(enemy, 2.2f + level * 0.24f);
                        ApplyChill(enemy, 2.2f + level * 0.24f);
                        DealClanTechniqueDamage(enemy, origin, tunedDamage * 0.48f, FortDefenseDamageSources.LakeShatterWord, id, 0.55f);
                    }
                }
                if (_majorUpgradeLevels["tech_lake_breaks_silence"] > 0)
                {
                    // Up to 70 enemies nearest the fort are chilled first. Those already frozen
                    // then shatter, while unfrozen non-bosses roll a (14 + 3 × level) in 1000
                    // freeze chance.
                    foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0).OrderBy(enemy => enemy.Position.DistanceSquaredTo(FortPosition)).Take(70))
                    {
                        ApplyChill(enemy, 2.2f);
                        if (enemy.FreezeSeconds > 0.0)
                        {
                            ApplyFrostShatter(enemy.Position, 210f, enemy.MaxHp * 0.045f, FortDefenseDamageSources.LakeBreaksSilence, 1f);
                        }
                        else if (!enemy.IsBoss && _random.Next(1000) < 14 + level * 3)
                        {
                            ApplyFreeze(enemy, 0.55f);
                        }
                    }
                    DamageClanTechniqueArea(FortPosition, 720f, tunedDamage * 0.9f, FortDefenseDamageSources.LakeBreaksSilence, id, 70, 0.55f);
                    AddVfx("vfx.black_ice_patch", FortPosition, 720f, 0.95f);
                    PlayMythicTechniqueSfx("tech_lake_breaks_silence");
                }
                AddVfx("vfx.black_ice_patch", origin, 340 + level * 35, 0.62f);
                break;
            }
        }

        // Runs after every branch, including unmatched ids and a harpoon cast that found no
        // target, always with the normalized direction and the tuned damage.
        ApplyClanTechniqueBranchEcho(id, origin, safeDirection, tunedDamage, level);
    }
}
