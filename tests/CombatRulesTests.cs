/*
 * Exercises the runtime's private combat rules through reflection: status effects on enemies, caps
 * on visual effects and damage numbers, upgrade-driven multipliers, damage profiles and
 * conversions, enemy scaling and wave targets, the defeat cull and pre-wave scouting. Most tests
 * start a run of the ri clan through RiRun. They place enemies with Rules.Enemy, which builds one
 * with CreateEnemy and adds it to the runtime's enemy list. They then call private methods or set
 * private fields with the other Rules helpers. The using declaration disposes each test's Game
 * when the test ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Godot;
using Xunit;

namespace MelreDex.Runtime.Tests;

/// <summary>The combat rules the runs rest on: statuses, feedback caps, multipliers, damage profiles, enemies and waves.</summary>
public class CombatRulesTests
{
    /// <summary>
    /// Static read of the runtime's FortPosition member; the tests add their offsets to it, so
    /// every placement is relative to the fort.
    /// </summary>
    private static readonly Vector2 Fort = Rules.Get<Vector2>(null, "FortPosition");

    [Fact]
    public void StatusesWriteTheEnemyFieldsAndKeepTheirStackingRules()
    {
        using var game = RiRun(out var rt);
        var enemy = Rules.Enemy(rt, new Vector2(400f, 0f));
        int vfx = rt.ActiveVfxCount;
        // A shorter chill on an enemy that is already chilled leaves the longer time in place, and
        // only the first of the two calls adds an effect.
        Rules.Call(rt, "ApplyChill", enemy, 1.0);
        Rules.Call(rt, "ApplyChill", enemy, 0.4);
        Assert.Equal(1.0, enemy.ChillSeconds, 3);
        Assert.Equal(vfx + 1, rt.ActiveVfxCount); // the frost mark only on a fresh chill

        var frozen = Rules.Enemy(rt, new Vector2(-400f, 0f));
        Rules.Call(rt, "ApplyFreeze", frozen, 1.0);
        Assert.Equal(1.0, frozen.FreezeSeconds, 3);
        Assert.Equal(2.0, frozen.ChillSeconds, 3); // the chill outlasts the freeze by a second
        // Health below MaxHp shows that a freeze also deals damage when it lands.
        Assert.True(frozen.Hp < frozen.MaxHp);

        // Burn keeps the higher rate and the longer duration separately: 10/s for 2 s, then 4/s
        // for 3 s, gives 10/s and 3 s; 20/s for 1 s then gives 20/s and still 3 s.
        Rules.Call(rt, "ApplyBurn", enemy, 10f, 2.0);
        Rules.Call(rt, "ApplyBurn", enemy, 4f, 3.0);
        Assert.Equal((10f, 3.0), (enemy.BurnDps, enemy.BurnSeconds));
        Rules.Call(rt, "ApplyBurn", enemy, 20f, 1.0);
        Assert.Equal((20f, 3.0), (enemy.BurnDps, enemy.BurnSeconds));
        // With the burn run out, the next burn replaces the rate even though 5 is lower than 20.
        enemy.BurnSeconds = 0;
        Rules.Call(rt, "ApplyBurn", enemy, 5f, 1.0);
        Assert.Equal(5f, enemy.BurnDps);

        // Bleed adds its damage (10 + 6 = 16) but keeps the longer duration; once it has expired,
        // the next bleed starts fresh at 4.
        Rules.Call(rt, "ApplyBleed", enemy, 10f, 2.0);
        Rules.Call(rt, "ApplyBleed", enemy, 6f, 1.0);
        Assert.Equal((16f, 2.0), (enemy.BleedDamageRemaining, enemy.BleedSeconds));
        enemy.BleedSeconds = 0;
        Rules.Call(rt, "ApplyBleed", enemy, 4f, 1.0);
        Assert.Equal(4f, enemy.BleedDamageRemaining);

        // Exposed and fracture each keep the longer of their two durations: 2 s and 1.5 s.
        Rules.Call(rt, "ApplyExposed", enemy, 2.0);
        Rules.Call(rt, "ApplyExposed", enemy, 1.0);
        Rules.Call(rt, "ApplyFracture", enemy, 1.5);
        Rules.Call(rt, "ApplyFracture", enemy, 0.5);
        Assert.Equal((2.0, 1.5), (enemy.ExposedSeconds, enemy.FractureSeconds));

        // Melee oaths ride only a living target; Expose reaches the nearest living enemies up to its cap.
        Rules.Levels(rt, "_majorUpgradeLevels")["red_branch_rite"] = 1;
        // This and the line above give the two major upgrades that ApplyMeleeStatusOaths reads;
        // the enemy at zero health is the dead target.
        Rules.Levels(rt, "_majorUpgradeLevels")["stonebreaker_geis"] = 1;
        var dead = Rules.Enemy(rt, new Vector2(0f, 300f));
        dead.Hp = 0f;
        Rules.Call(rt, "ApplyMeleeStatusOaths", dead, 50f, 1f);
        Assert.Equal((0f, 0.0), (dead.BleedDamageRemaining, dead.FractureSeconds));
        // The frozen enemy still has health left, so both bleed and fracture land on it.
        Rules.Call(rt, "ApplyMeleeStatusOaths", frozen, 50f, 1f);
        Assert.True(frozen.BleedDamageRemaining > 0f && frozen.FractureSeconds > 0);

        // The point 300 above the fort sits on the dead enemy, with near, next and third 20, 40
        // and 60 away, all inside radius 200. With a cap of 2, the dead enemy is skipped and only
        // near and next become exposed.
        var near = Rules.Enemy(rt, new Vector2(0f, 320f));
        var next = Rules.Enemy(rt, new Vector2(0f, 340f));
        var third = Rules.Enemy(rt, new Vector2(0f, 360f));
        Rules.Call(rt, "ApplyExposedNear", Fort + new Vector2(0f, 300f), 200f, 2.0, 2);
        Assert.Equal([0.0, 2.0, 2.0, 0.0], new[] { dead, near, next, third }.Select(e => e.ExposedSeconds));
        var (deadAt, nearAt) = (dead.Position, near.Position);
        // Knockback pushes the living enemy away from the point, so its Y grows from 320, while
        // the dead enemy stays where it was.
        Rules.Call(rt, "KnockEnemiesBack", Fort + new Vector2(0f, 300f), 200f, 40f);
        Assert.Equal(deadAt, dead.Position);
        Assert.True(near.Position.Y > nearAt.Y && near.KnockbackIndicatorSeconds > 0);
        Rules.Call(rt, "ApplySlowIndicator", near, 1.0);
        Assert.Equal(1.0, near.SlowIndicatorSeconds, 3);

        // Combat clarity leaves out the chill mark.
        Rules.Set(rt, "_combatClarityMode", true);
        // Counted again after clarity is on, so only the next chill's effect is compared; the
        // chill itself still lands.
        vfx = rt.ActiveVfxCount;
        Rules.Call(rt, "ApplyChill", third, 1.0);
        Assert.Equal(vfx, rt.ActiveVfxCount);
        Assert.True(third.ChillSeconds > 0);
    }

    [Fact]
    public void DamageOverTimeShowsANumberAtMostOncePerCooldown()
    {
        using var game = RiRun(out var rt);
        var enemy = Rules.Enemy(rt, new Vector2(300f, 0f));
        // A burn of 40/s for 1 s; ten updates of 0.05 s cover half of it.
        enemy.BurnDps = 40f;
        enemy.BurnSeconds = 1.0;
        enemy.BurnSource = "Burn";
        // The baseline means only numbers raised by the burn ticks are counted.
        int before = rt.DamageNumberCountForSmoke;
        for (int i = 0; i < 10; i++)
            Rules.Call(rt, "UpdateEnemyStatuses", enemy, 0.05);
        Assert.True(enemy.Hp < enemy.MaxHp);
        Assert.InRange(rt.DamageNumberCountForSmoke - before, 2, 3); // 0.5 s at a 0.2 s cooldown
    }

    [Fact]
    public void FeedbackKeepsItsCapsAndCombatClarityTrimsIt()
    {
        using var game = RiRun(out var rt);
        // Cleared first so no earlier enemy is in the field; Enemy then adds one that the next
        // line removes again.
        Rules.Get<IList>(rt, "_enemies").Clear();
        var enemy = Rules.Enemy(rt, new Vector2(300f, 0f));
        Rules.Get<IList>(rt, "_enemies").Clear(); // no enemy pressure: the full caps apply
        // A thousand requests far exceed the effect cap, and the count must stop exactly at
        // MaxActiveVfx.
        for (int i = 0; i < 1000; i++)
            Rules.Call(rt, "AddVfx", "vfx.oath_echo", Fort, 20f, 5.0);
        Assert.Equal(Rules.Const<int>("MaxActiveVfx"), rt.ActiveVfxCount);

        // Fills the damage numbers to their cap with critical hits, then offers twenty burn
        // numbers while the enemy burns; the total must still equal the cap.
        int maxNumbers = Rules.Const<int>("MaxActiveDamageNumbers");
        for (int i = 0; i < maxNumbers; i++)
            Rules.Call(rt, "AddDamageNumber", enemy, 12f, "Test", FortDamageType.Physical, true);
        enemy.BurnSeconds = 2.0;
        enemy.BurnSource = "Burn";
        for (int i = 0; i < 20; i++)
            Rules.Call(rt, "AddDamageNumber", enemy, 3f, "Burn", FortDamageType.Fire, false);
        Assert.Equal(maxNumbers, rt.DamageNumberCountForSmoke);

        // Turning clarity on is expected to trim the active effects to 300.
        Rules.Call(rt, "ToggleCombatClarityMode");
        Assert.Equal(300, rt.ActiveVfxCount);
        Assert.Equal(maxNumbers - 20, rt.DamageNumberCountForSmoke); // the status numbers go at once
        // Adding one effect under clarity leaves 220, fewer than the 300 left by the toggle.
        Rules.Call(rt, "AddVfx", "vfx.oath_echo", Fort, 20f, 5.0);
        Assert.Equal(220, rt.ActiveVfxCount);
        // Two identical non-critical numbers on one enemy; afterwards the list is expected to hold
        // 160 entries.
        Rules.Call(rt, "AddDamageNumber", enemy, 12f, "Test", FortDamageType.Physical, false);
        Rules.Call(rt, "AddDamageNumber", enemy, 12f, "Test", FortDamageType.Physical, false);
        var numbers = Rules.Get<List<DamageNumberState>>(rt, "_damageNumbers");
        Assert.Equal(160, numbers.Count);
        Assert.Single(numbers, number => !number.IsCritical); // the same number on the same spot is dropped

        // Advancing past the 5 s effect lifetime and 1.1 s of number time must empty both lists.
        Rules.Call(rt, "UpdateVfx", 5.1);
        Rules.Call(rt, "UpdateDamageNumbers", 1.1);
        Assert.Equal((0, 0), (rt.ActiveVfxCount, rt.DamageNumberCountForSmoke));
    }

    [Fact]
    public void MultipliersAreOneWithNothingOwnedAndRiseWithTheLevelsTheyName()
    {
        using var game = RiRun(out var rt);
        (string Method, object[] Args, (string Table, string Id, int Level)[] Owned, bool Falls)[] cases =
        [
            ("PassiveDamageMultiplier", [], [("_passiveUpgradeLevels", "oath_damage", 2)], false),
            ("PassiveMeleeDamageMultiplier", [], [("_upgradeLevels", "master_smith", 2)], false),
            ("PassiveMeleeDamageMultiplier", [], [("_majorUpgradeLevels", "hundred_blows_oath", 1), ("_upgradeLevels", "warrior_patrol", 2)], false),
            ("PassiveSpellPotencyMultiplier", [], [("_passiveUpgradeLevels", "spellcraft", 2)], false),
            ("PassiveSiegePotencyMultiplier", [], [("_upgradeLevels", "realm_echo_fomorian_shore_giant_answering", 1)], false),
            ("SpiritMythicPotencyMultiplier", [], [("_majorUpgradeLevels", "fifth_breath_remembers", 1), ("_upgradeLevels", "ancestor_shrine", 2)], false),
            ("PassiveBleedPotencyMultiplier", [], [("_majorUpgradeLevels", "wound_keeps_count", 1), ("_upgradeLevels", "blood_axe", 2)], false),
            ("PassiveStatusApplicationPotencyMultiplier", [], [("_passiveUpgradeLevels", "status_weaving", 2)], false),
            ("PassiveCadenceMultiplier", [], [("_passiveUpgradeLevels", "champion_cadence", 2)], true),
            ("PassiveDamageCategoryMultiplier", [FortDamageCategory.Projectile], [("_passiveUpgradeLevels", "projectile_focus", 2)], false),
            ("PassiveDamageTypeMultiplier", [FortDamageType.Bleed], [("_upgradeLevels", "realm_echo_blackthorn_grove_thorn_debt", 1)], false),
            ("PassiveProjectileSpeedMultiplier", [], [("_passiveUpgradeLevels", "projectile_force", 2)], false),
            ("PassiveRepairMultiplier", [], [("_passiveUpgradeLevels", "oath_recovery", 2)], false),
            ("ProjectileDamageMultiplier", [ProjectileKind.Spear], [("_upgradeLevels", "tempered_spears", 2)], false),
            ("MistDurationMultiplier", [], [("_upgradeLevels", "realm_echo_drowned_sea_road_ninth_tide", 1)], false),
        ];
        // Each case must give exactly 1 with nothing owned and move in the stated direction once
        // its levels are set. The levels are then zeroed, so the next case starts from nothing.
        // Only the cadence case is marked to fall below 1.
        foreach (var (method, args, owned, falls) in cases)
        {
            Assert.Equal(1.0, Convert.ToDouble(Rules.Call(rt, method, args)), 5);
            foreach (var (table, id, level) in owned)
            {
                // The id must already be a key in that table, so a misspelled id fails here
                // instead of quietly adding a new key.
                Assert.True(Rules.Levels(rt, table).ContainsKey(id), $"{id} is no {table} id");
                Rules.Levels(rt, table)[id] = level;
            }
            double value = Convert.ToDouble(Rules.Call(rt, method, args));
            Assert.True(falls ? value < 1.0 : value > 1.0, $"{method} with {string.Join(", ", owned.Select(o => o.Id))}: {value}");
            foreach (var (table, id, _) in owned)
                Rules.Levels(rt, table)[id] = 0;
        }
        // A spear upgrade leaves other projectiles alone; a sworn vow's boon counts while it holds.
        Rules.Levels(rt, "_upgradeLevels")["tempered_spears"] = 2;
        // With tempered_spears owned, the champion arrow's multiplier stays exactly 1.
        Assert.Equal(1f, Rules.Call<float>(rt, "ProjectileDamageMultiplier", ProjectileKind.ChampionArrow));
        var vows = Rules.Get<List<BossVowState>>(rt, "_bossVows");
        // A held vow raises the melee multiplier, and marking it Broken brings the multiplier back
        // to exactly 1.
        vows.Add(new BossVowState(FortDefenseBossVowCatalog.Get("spear_oath"), 1));
        Assert.True(Rules.Call<float>(rt, "PassiveMeleeDamageMultiplier") > 1f);
        vows[0].Broken = true;
        Assert.Equal(1f, Rules.Call<float>(rt, "PassiveMeleeDamageMultiplier"));
    }

    [Fact]
    public void DamageProfilesResolveAndATakenConversionOathChangesTheConvertedType()
    {
        // With no registered source, the side that is given decides and Auto falls back: Frost
        // with an Auto category resolves as Spell, and Melee with an Auto type resolves as
        // Physical.
        Assert.Equal(new FortDamageProfile(FortDamageCategory.Spell, FortDamageType.Frost),
            Rules.Call<FortDamageProfile>(null, "ResolveBaseFortDamageProfile", "no such source", FortDamageType.Frost, FortDamageCategory.Auto, FortDamageCategory.Auto));
        Assert.Equal(new FortDamageProfile(FortDamageCategory.Melee, FortDamageType.Physical),
            Rules.Call<FortDamageProfile>(null, "ResolveBaseFortDamageProfile", "no such source", FortDamageType.Auto, FortDamageCategory.Melee, FortDamageCategory.Auto));
        Assert.Equal(new FortDamageProfile(FortDamageCategory.Projectile, FortDamageType.Physical), // the registered source decides
            Rules.Call<FortDamageProfile>(null, "ResolveBaseFortDamageProfile", FortDefenseDamageSources.Slingers.DisplayName, FortDamageType.Auto, FortDamageCategory.Auto, FortDamageCategory.Auto));
        // Elemental sides of a conversion are named by type, delivery sides by category.
        Assert.Equal(("Fire", "Frost"), (Rules.Call<string>(null, "DamageConversionSourceName", "damage_conversion_cold_forge"), Rules.Call<string>(null, "DamageConversionTargetName", "damage_conversion_cold_forge")));
        // The expected names are built with the public FortDamageCategoryName, so they follow that
        // method's wording.
        Assert.Equal((FortDefenseCombatSystem.FortDamageCategoryName(FortDamageCategory.Siege), FortDefenseCombatSystem.FortDamageCategoryName(FortDamageCategory.Melee)),
            (Rules.Call<string>(null, "DamageConversionSourceName", "damage_conversion_stonefist_covenant"), Rules.Call<string>(null, "DamageConversionTargetName", "damage_conversion_stonefist_covenant")));

        // This test needs the ceardai clan at a major-upgrade step, so it builds its own Game
        // instead of using RiRun.
        using var game = new Game();
        var rt = game.Runtime;
        Assert.True(rt.EnterMajorUpgradeForSmoke("clan.ceardai"));
        // Before any damage, the run's top damage type reads as Physical.
        Assert.Equal(FortDamageType.Physical, Rules.Call<FortDamageType>(rt, "TopDamageTypeThisRun"));
        Assert.Equal(FortDamageType.Fire, Rules.Call<FortDamageProfile>(rt, "ResolveFortDamageProfile", "Test", FortDamageType.Fire, FortDamageCategory.Spell).Type);
        // The reward flag lets ApplyMajorUpgrade accept the conversion oath. After that, fire
        // spell damage resolves as frost while physical melee stays physical.
        Rules.Set(rt, "_damageConversionOathRewardActive", true);
        Assert.True(Rules.Call<bool>(rt, "ApplyMajorUpgrade", "damage_conversion_cold_forge"));
        Assert.Equal(new FortDamageProfile(FortDamageCategory.Spell, FortDamageType.Frost), Rules.Call<FortDamageProfile>(rt, "ResolveFortDamageProfile", "Test", FortDamageType.Fire, FortDamageCategory.Spell));
        Assert.Equal(FortDamageType.Physical, Rules.Call<FortDamageProfile>(rt, "ResolveFortDamageProfile", "Test", FortDamageType.Physical, FortDamageCategory.Melee).Type);
        var enemy = Rules.Enemy(rt, new Vector2(300f, 0f));
        // Fire damage dealt through DealDamage is recorded as frost in the run's top type.
        Rules.Call(rt, "DealDamage", enemy, 30f, "Test", false, FortDamageType.Fire);
        Assert.Equal(FortDamageType.Frost, Rules.Call<FortDamageType>(rt, "TopDamageTypeThisRun"));
        Assert.Equal(0.0, enemy.BurnSeconds); // Ceardai's fire rider follows the converted type
        // Calling the rider directly with Fire still burns, so the missing burn above came from
        // the conversion applied in DealDamage.
        Rules.Call(rt, "ApplyClanDamageTypeRider", enemy, FortDamageType.Fire, 10f);
        Assert.True(enemy.BurnSeconds > 0);
    }

    [Fact]
    public void EnemiesGrowWithTheWaveAndTheWaveTargetKeepsTheVowAndTheBodyCap()
    {
        using var game = RiRun(out var rt);
        // Builds the same enemy kind at one spot for waves 1, 10, 49 and 50, so only the wave
        // differs between them.
        EnemyState At(int wave) => Rules.Call<EnemyState>(rt, "CreateEnemy", "enemy.bog_blight_walker", Fort + new Vector2(600f, 0f), wave, false);
        var (first, tenth, late, post50) = (At(1), At(10), At(49), At(50));
        // Health and damage grow from wave 1 to wave 10 while speed stays the same, and a new
        // enemy starts at full health.
        Assert.True(tenth.MaxHp > first.MaxHp && tenth.DamagePerSecond > first.DamagePerSecond);
        Assert.Equal(first.Speed, tenth.Speed);
        Assert.Equal(first.MaxHp, first.Hp);
        Assert.True(post50.MaxHp > late.MaxHp * 1.15f, "the post-50 health rule");
        // At the same wave, a bog blight walker has more health than a raven swarm.
        Assert.True(At(10).MaxHp > Rules.Call<EnemyState>(rt, "CreateEnemy", "enemy.raven_swarm", Fort, 10, false).MaxHp);

        // The first wave from 10 to 17 with a positive regular count, so the target is not the
        // zero of a boss or rival wave.
        int normal = Enumerable.Range(10, 8).First(wave => FortDefenseWaveRules.EnemiesForWave(wave) > 0);
        Rules.Set(rt, "_wave", normal);
        Assert.Equal(FortDefenseWaveRules.EnemiesForWave(normal), Rules.Call<int>(rt, "CurrentWaveEnemyTarget"));
        // The swarm vow scales the target by 1.25 and rounds it.
        Rules.Set(rt, "_selectedVowId", "swarm");
        Assert.Equal((int)MathF.Round(FortDefenseWaveRules.EnemiesForWave(normal) * 1.25f), Rules.Call<int>(rt, "CurrentWaveEnemyTarget"));
        // Searches waves 50 to 89 for one where the swarm target would exceed the body cap; the
        // target must then equal the cap.
        int capped = Enumerable.Range(50, 40).First(wave => FortDefenseWaveRules.EnemiesForWave(wave) * 1.25f > FortDefenseWaveRules.MaxTotalBodiesForWave(wave));
        Rules.Set(rt, "_wave", capped);
        Assert.Equal(FortDefenseWaveRules.MaxTotalBodiesForWave(capped), Rules.Call<int>(rt, "CurrentWaveEnemyTarget"));

        // Past wave 122 the fast-forward floor of 18 + wave would pass the sample cap; the event and realm shift samples stop at the cap.
        int sampleCap = Rules.Const<int>("BalanceSimulationMaxWaveEnemies");
        // Fast-forward at wave 130 with a realm shift id set, so both the event and the
        // realm-shift targets are sized on the same wave.
        Rules.Set(rt, "_simulationFastForward", true);
        Rules.Set(rt, "_wave", 130);
        Rules.Set(rt, "_currentRealmShiftId", "sidhe_mound");
        Assert.Equal((sampleCap, sampleCap), (Rules.Call<int>(rt, "CurrentEventEnemyTarget"), Rules.Call<int>(rt, "CurrentRealmShiftEnemyTarget")));
    }

    [Fact]
    public void TheCullRemovesTheDefeatedAndCountsEachKillOnce()
    {
        using var game = RiRun(out var rt);
        // Cleared so the victim and the survivor are the only enemies in the field.
        var enemies = Rules.Get<IList>(rt, "_enemies");
        enemies.Clear();
        var victim = Rules.Enemy(rt, new Vector2(500f, 0f));
        var survivor = Rules.Enemy(rt, new Vector2(-500f, 0f));
        int kills = Rules.Get<int>(rt, "_kills");
        // Two lethal hits on one enemy before any cull, so the list still holds it when the second
        // hit lands.
        Rules.Call(rt, "DealDamage", victim, victim.MaxHp * 3f, "Test");
        Rules.Call(rt, "DealDamage", victim, victim.MaxHp * 3f, "Test");
        Assert.Equal(2, rt.EnemyCount); // culling waits for the queued pass
        // Culling twice must still count the kill once, and the survivor must be the only enemy
        // left.
        Rules.Call(rt, "CullDefeatedEnemies");
        Rules.Call(rt, "CullDefeatedEnemies");
        Assert.Equal(kills + 1, Rules.Get<int>(rt, "_kills"));
        Assert.Same(survivor, Assert.Single(enemies.Cast<EnemyState>()));
    }

    [Fact]
    public void PreWaveScoutingModifiersApplyOnlyOnTheScoutedWave()
    {
        using var game = RiRun(out var rt);
        var enemy = Rules.Enemy(rt, new Vector2(500f, 0f));
        float maxHp = enemy.MaxHp;
        // Sets the three scouting fields directly. The threat kind is a private nested enum, so
        // its value is parsed from its name through reflection.
        void Prepare(string choice, int wave, string threat)
        {
            Rules.Set(rt, "_activeScoutingChoiceId", choice);
            Rules.Set(rt, "_activeScoutingWave", wave);
            Rules.Set(rt, "_activeScoutingThreat", Enum.Parse(typeof(FortDefenseRuntime).GetNestedType("PreWaveScoutingThreatKind", BindingFlags.NonPublic)!, threat));
        }
        float Speed() => Rules.Call<float>(rt, "PreWaveScoutingEnemySpeedMultiplier", enemy);
        float FortTaken(FortDamageCategory category) => Rules.Call<float>(rt, "PreWaveScoutingFortDamageMultiplier", new FortDamageProfile(category, FortDamageType.Physical));

        // Scouting set for wave 2 leaves health and speed untouched; set for wave 1 it is expected
        // to cut health to 0.9 of its value and give speed 1.12.
        Prepare("open_gate", 2, "Horde");
        Rules.Call(rt, "ApplyPreWaveScoutingEnemyModifiers", enemy);
        Assert.Equal((maxHp, 1f), (enemy.MaxHp, Speed()));
        Prepare("open_gate", 1, "Horde");
        Rules.Call(rt, "ApplyPreWaveScoutingEnemyModifiers", enemy);
        Assert.Equal((maxHp * 0.9f, 1.12f), (enemy.MaxHp, Speed()));

        // Hunter marks are expected to give 3 s of exposed and a 1.18 damage-taken multiplier only
        // when set for wave 1.
        Prepare("hunter_marks", 2, "Horde");
        Rules.Call(rt, "ApplyPreWaveScoutingEnemyModifiers", enemy);
        Assert.Equal((0.0, 1f), (enemy.ExposedSeconds, Rules.Call<float>(rt, "PreWaveScoutingDamageTakenMultiplier", enemy)));
        Prepare("hunter_marks", 1, "Horde");
        Rules.Call(rt, "ApplyPreWaveScoutingEnemyModifiers", enemy);
        Assert.Equal((3.0, 1.18f), (enemy.ExposedSeconds, Rules.Call<float>(rt, "PreWaveScoutingDamageTakenMultiplier", enemy)));

        // Wall watch is expected to cut fort damage from siege to 0.8 and from melee to 0.92 only
        // when set for wave 1.
        Prepare("wall_watch", 2, "Siege");
        Assert.Equal(1f, FortTaken(FortDamageCategory.Siege));
        Prepare("wall_watch", 1, "Siege");
        Assert.Equal((0.8f, 0.92f), (FortTaken(FortDamageCategory.Siege), FortTaken(FortDamageCategory.Melee)));

        // Clearing the scouted wave through the open gate pays an ember and ends the preparation.
        Prepare("open_gate", 1, "Horde");
        // Both are checked together: one more ember, and a speed multiplier back at 1.
        int embers = rt.Embers;
        Rules.Call(rt, "GrantPreWaveScoutingClearReward");
        Assert.Equal((embers + 1, 1f), (rt.Embers, Speed()));
    }

    /// <summary>
    /// Creates a Game, passes out its runtime and starts the ri clan, failing the test if the start
    /// is refused; the caller disposes the returned Game.
    /// </summary>
    private static Game RiRun(out FortDefenseRuntime runtime)
    {
        var game = new Game();
        runtime = game.Runtime;
        Assert.True(runtime.StartClanForSmoke("clan.ri"));
        return game;
    }
}

/// <summary>Reflection on the runtime's private members, for rules with no public path.</summary>
internal static class Rules
{
    /// <summary>
    /// Covers instance and static, public and private members, so one lookup reaches any member of
    /// the runtime.
    /// </summary>
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static T Call<T>(object target, string name, params object[] args) => (T)Call(target, name, args);

    /// <summary>Calls the overload whose parameters take the arguments, the optional rest left at their defaults.</summary>
    public static object Call(object target, string name, params object[] args)
    {
        // Tries the methods of that name in the order GetMethods returns them and invokes the
        // first that fits. To fit, it needs at least as many parameters as arguments, optional
        // parameters after the given arguments, and each argument an instance of its parameter
        // type or null for a reference type.
        foreach (var method in typeof(FortDefenseRuntime).GetMethods(All).Where(m => m.Name == name))
        {
            var parameters = method.GetParameters();
            if (parameters.Length < args.Length || parameters.Skip(args.Length).Any(p => !p.IsOptional) ||
                !args.Select((arg, i) => arg == null ? !parameters[i].ParameterType.IsValueType : parameters[i].ParameterType.IsInstanceOfType(arg)).All(fits => fits))
                continue;
            try
            {
                // Type.Missing fills each remaining optional parameter so Invoke uses its default;
                // a static method gets null in place of the target.
                return method.Invoke(method.IsStatic ? null : target, args.Concat(parameters.Skip(args.Length).Select(_ => Type.Missing)).ToArray());
            }
            catch (TargetInvocationException error)
            {
                // Rethrows the inner exception with its original stack, so tests see the runtime's
                // own exception type; Throw never returns, so the bare throw after it is not
                // reached.
                ExceptionDispatchInfo.Capture(error.InnerException!).Throw();
                throw;
            }
        }
        // Reached only when no overload of that name fits the arguments.
        throw new MissingMethodException(nameof(FortDefenseRuntime), name);
    }

    /// <summary>
    /// Looks for a field of that name first and falls back to a property; a null target reads a
    /// static member.
    /// </summary>
    public static T Get<T>(object target, string name) =>
        (T)(typeof(FortDefenseRuntime).GetField(name, All)?.GetValue(target) ?? typeof(FortDefenseRuntime).GetProperty(name, All)!.GetValue(target));

    /// <summary>
    /// Sets a field by name; a null target sets a static field.
    /// </summary>
    public static void Set(object target, string name, object value) => typeof(FortDefenseRuntime).GetField(name, All)!.SetValue(target, value);

    /// <summary>
    /// Reads a const field's literal value from metadata, without needing an instance.
    /// </summary>
    public static T Const<T>(string name) => (T)typeof(FortDefenseRuntime).GetField(name, All)!.GetRawConstantValue();

    /// <summary>
    /// Returns the runtime's own dictionary, so writing to it changes the run's levels directly.
    /// </summary>
    public static Dictionary<string, int> Levels(FortDefenseRuntime runtime, string table) => Get<Dictionary<string, int>>(runtime, table);

    /// <summary>A wave enemy built by CreateEnemy at an offset from the fort, added to the field.</summary>
    public static EnemyState Enemy(FortDefenseRuntime runtime, Vector2 offset)
    {
        // The bog blight walker kind at the runtime's wave, raised to wave 1 when the runtime's
        // wave is below 1.
        var enemy = Call<EnemyState>(runtime, "CreateEnemy", "enemy.bog_blight_walker", Get<Vector2>(null, "FortPosition") + offset, Math.Max(1, runtime.Wave), false);
        // Added to the runtime's enemy list so rules that scan the field find it.
        Get<IList>(runtime, "_enemies").Add(enemy);
        return enemy;
    }
}
