/*
 * Runs world-rule checks against a fresh clan run of the fort defense runtime, reading and editing
 * its private fields and calling its private methods by name through the Rules helpers. Each test
 * opens its own run with RiRun and disposes it through using, so no state carries between tests.
 * Most checks set state directly, then either call an update method with a chosen time step or
 * wait real frames, and compare the runtime's lists and counters. Boss puts a boss into both the
 * enemy and active-boss lists and marks the fight active before the boss mechanics are cast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Xunit;

namespace MelreDex.Runtime.Tests;

/// <summary>The world rules the runs rest on: troops, boss hazards and objectives, realm echo repairs.</summary>
public class WorldRulesTests
{
    /// <summary>
    /// Read once with a null target, so FortPosition is taken as a static member and shared by
    /// every test.
    /// </summary>
    private static readonly Vector2 Fort = Rules.Get<Vector2>(null, "FortPosition");

    [Fact]
    public void TroopStatsRiseWithTheirOwnKindsUpgrades()
    {
        using var game = RiRun(out var rt);
        // The returned dictionary is live: a level written here changes the next stat call at
        // once, with no wait.
        var upgrades = Rules.Levels(rt, "_upgradeLevels");
        // Converts each stat method's result to float, so results of different numeric types
        // compare the same way.
        float Stat(string method, TroopKind kind) => Convert.ToSingle(Rules.Call(rt, method, kind));
        (string Method, TroopKind Kind, string Id, TroopKind Other)[] cases =
        [
            ("TroopDamage", TroopKind.Warrior, "warrior_patrol", TroopKind.Slinger),
            ("TroopDamage", TroopKind.Slinger, "lead_bullets", TroopKind.Warrior),
            ("TroopDamage", TroopKind.Wolf, "wolf_hunters", TroopKind.Spearman),
            ("TroopDamage", TroopKind.Spirit, "hero_spirits", TroopKind.Wolf),
            ("TroopMaxHp", TroopKind.Spearman, "veteran_phalanx", TroopKind.Slinger),
            ("TroopMaxHp", TroopKind.Wolf, "wolf_alpha", TroopKind.Warrior),
            ("TroopRange", TroopKind.Slinger, "hill_slingers", TroopKind.Warrior),
            ("TroopRange", TroopKind.Spearman, "long_spears", TroopKind.Wolf),
            ("TroopSpawnInterval", TroopKind.Spirit, "eternal_watch", TroopKind.Warrior),
        ];
        // Each case raises one upgrade to level 2 and checks that only the listed kind moves,
        // while a kind the upgrade does not name keeps its value.
        foreach (var (method, kind, id, other) in cases)
        {
            var before = (Stat(method, kind), Stat(method, other));
            upgrades[id] = 2;
            // A shorter spawn interval is the better one, so for that stat the upgrade must lower
            // the value.
            bool falls = method == "TroopSpawnInterval";
            Assert.True(falls ? Stat(method, kind) < before.Item1 : Stat(method, kind) > before.Item1, $"{method}({kind}) with {id}");
            Assert.Equal(before.Item2, Stat(method, other));
            // Resetting to 0 stops one case's upgrade from shifting the baseline of the next case.
            upgrades[id] = 0;
        }
        float warriorHp = Stat("TroopMaxHp", TroopKind.Warrior);
        Rules.Levels(rt, "_majorUpgradeLevels")["living_bulwark"] = 1;
        // living_bulwark multiplies warrior HP by 1.35, checked to two decimals: a base of 100
        // must read 135.
        Assert.Equal(warriorHp * 1.35f, Stat("TroopMaxHp", TroopKind.Warrior), 2);
        // Cooldown and spawn interval keep their floors.
        upgrades["ashwood_shafts"] = 30;
        upgrades["clan_muster"] = 30;
        // With both upgrades at level 30, the calls must return exactly the floors of 0.3 seconds
        // for cooldown and 0.6 seconds for the interval.
        Assert.Equal((0.3, 0.6), (Rules.Call<double>(rt, "TroopAttackCooldown", TroopKind.Spearman), Rules.Call<double>(rt, "TroopSpawnInterval", TroopKind.Warrior)));
    }

    [Fact]
    public void ADefeatedTroopBreaksTheTroopLostVowsAlone()
    {
        using var game = RiRun(out var rt);
        rt.EnableScreenshotAssistForSmoke();
        var vows = Rules.Get<List<BossVowState>>(rt, "_bossVows");
        vows.Add(new BossVowState(FortDefenseBossVowCatalog.Get("spear_oath"), 1));
        vows.Add(new BossVowState(FortDefenseBossVowCatalog.Get("unbroken_wall"), 1));
        var troops = Rules.Get<List<TroopState>>(rt, "_troops");
        Rules.Levels(rt, "_upgradeLevels")["warrior_patrol"] = 1;
        // Waits until at least one troop has spawned, and fails if none appears within the limit.
        Assert.True(game.WaitFor(() => rt.TroopCountForSmoke > 0, 10));
        var troop = troops[0];
        // A troop's max HP is its kind's stat times its garrison's multiplier, or times 1 when it
        // has no garrison.
        Assert.Equal(Rules.Call<float>(rt, "TroopMaxHp", TroopKind.Warrior) * (troop.Garrison?.HpMultiplier ?? 1f), troop.MaxHp, 2);

        // A temporary troop that runs out of time leaves without breaking anything.
        Rules.Call(rt, "SummonTemporaryTroop", TroopKind.Spirit, Fort, 0.1, 1f);
        // The summoned troop is the one appended last; its 0.1 second lifetime is well inside the
        // 0.3 second wait below.
        var temporary = troops[^1];
        game.Wait(0.3);
        Assert.DoesNotContain(temporary, troops);
        Assert.Equal(0, rt.BrokenBossVowCountForSmoke);

        // Zero HP plus one frame lets the runtime remove the troop as defeated rather than
        // expired.
        troop.Hp = 0f;
        game.Wait(SceneTree.FrameDelta);
        Assert.DoesNotContain(troop, troops);
        // Both vows stay counted and only one breaks, the one whose breach condition is TroopLost.
        Assert.Equal((2, 1), (rt.BossVowCountForSmoke, rt.BrokenBossVowCountForSmoke));
        Assert.True(vows.Single(vow => vow.Broken).Definition.BreachCondition == BossVowBreachCondition.TroopLost);
    }

    [Fact]
    public void BossObjectivesAndHazardsKeepTheirCapsAndLifetimes()
    {
        using var game = RiRun(out var rt);
        var enemies = Rules.Get<IList>(rt, "_enemies");
        // Clearing the enemies means the counts below see only this test's boss and the objectives
        // its casts spawn.
        enemies.Clear();
        var objectives = Rules.Get<IList>(rt, "_bossObjectives");
        var hazards = Rules.Get<IList>(rt, "_bossHazards");
        int maxObjectives = Rules.Const<int>("MaxBossObjectives"), maxHazards = Rules.Const<int>("MaxBossHazards");
        var kelpie = Boss(rt, "enemy.boss_kelpie_lord", new Vector2(700f, 0f));
        // Casting two more times than the hazard cap pushes both lists past their limits, so the
        // assert shows the caps hold.
        for (int cast = 0; cast < maxHazards + 2; cast++)
            Rules.Call(rt, "CastKelpieMechanic", kelpie, 1);
        Assert.Equal((maxObjectives, maxHazards), (objectives.Count, hazards.Count));
        Assert.Equal(maxObjectives, enemies.Cast<EnemyState>().Count(enemy => enemy.IsBossObjective));

        // The undertow resolves when its telegraph ends, spends the fetters and floods the fort.
        float fortHp = rt.FortHp;
        // 3.0 seconds leaves every hazard still telegraphing; the extra 0.2 seconds ends them, so
        // resolution falls between the two.
        Rules.Call(rt, "UpdateBossHazards", 3.0);
        Assert.Equal(maxHazards, hazards.Count);
        Rules.Call(rt, "UpdateBossHazards", 0.2);
        // The one enemy left is the kelpie itself, since its objectives were spent along with the
        // hazards.
        Assert.Equal((0, 0, 1), (hazards.Count, objectives.Count, rt.EnemyCount));
        Assert.True(rt.FortHp < fortHp);

        // A fallen boss's hazards drop unresolved and its objectives leave without counting as kills.
        int kills = Rules.Get<int>(rt, "_kills");
        Rules.Call(rt, "CastKelpieMechanic", kelpie, 1);
        kelpie.Hp = 0f;
        fortHp = rt.FortHp;
        // With the kelpie at zero HP, even 5 seconds must not resolve its hazard, so fort HP and
        // the kill count stay the same.
        Rules.Call(rt, "UpdateBossHazards", 5.0);
        Rules.Call(rt, "UpdateBossObjectives", 0.1);
        Assert.Equal((0, 0, fortHp, kills), (hazards.Count, objectives.Count, rt.FortHp, Rules.Get<int>(rt, "_kills")));

        // A Name Fragment suppresses the run's leading damage type until it fades after its lifetime.
        var wyrm = Boss(rt, "enemy.boss_name_eater_wyrm", new Vector2(-700f, 0f));
        // 40 fire damage makes Fire the leading damage type before the Name Eater casts.
        Rules.Call(rt, "DealDamage", wyrm, 40f, "Test", false, FortDamageType.Fire);
        Rules.Call(rt, "CastNameEaterMechanic", wyrm, 1);
        // Only the leading type is cut to 0.35; Frost still takes full damage.
        Assert.Equal((0.35f, 1f), (Rules.Call<float>(rt, "BossNameSuppressionMultiplier", wyrm, FortDamageType.Fire), Rules.Call<float>(rt, "BossNameSuppressionMultiplier", wyrm, FortDamageType.Frost)));
        double lifetime = Rules.Const<double>("BossObjectiveLifetimeSeconds");
        // Stepping to 0.2 seconds short of the lifetime keeps the fragment alive; the next 0.3
        // seconds carries it past.
        Rules.Call(rt, "UpdateBossObjectives", lifetime - 0.2);
        Assert.Single(objectives);
        Rules.Call(rt, "UpdateBossObjectives", 0.3);
        Assert.Equal((0, kills), (objectives.Count, Rules.Get<int>(rt, "_kills")));
        Assert.DoesNotContain(enemies.Cast<EnemyState>(), enemy => enemy.IsBossObjective);
        Assert.Equal(1f, Rules.Call<float>(rt, "BossNameSuppressionMultiplier", wyrm, FortDamageType.Fire));

        // Destroying the Spectral Head cancels the Dullahan's charge and staggers him.
        var dullahan = Boss(rt, "enemy.boss_crowned_dullahan", new Vector2(0f, 600f));
        Rules.Call(rt, "CastDullahanMechanic", dullahan, 1, 1);
        // One Dullahan cast creates exactly one objective, the head, and one hazard, the charge.
        Assert.Equal((1, 1), (objectives.Count, hazards.Count));
        // Killing the head enemy, then running an objective update, clears both lists.
        enemies.Cast<EnemyState>().Single(enemy => enemy.IsBossObjective).Hp = 0f;
        Rules.Call(rt, "UpdateBossObjectives", 0.05);
        Assert.Equal((0, 0), (objectives.Count, hazards.Count));
        Assert.True(dullahan.FreezeSeconds > 0);
    }

    [Fact]
    public void ASummonedSparkTurretEvictsOnlyTimedTurretsUnderItsCap()
    {
        using var game = RiRun(out var rt);
        var turrets = Rules.Get<List<SparkTurretState>>(rt, "_sparkTurrets");
        Rules.Call(rt, "SummonThreeForgesWatching", Fort, Vector2.Up, 1);
        Rules.Call(rt, "SummonSparkTurret", Fort, Vector2.Up, 1);
        var first = turrets.Single(turret => !turret.IsPermanent);
        // A second timed turret removes the first, while the three permanent turrets stay.
        Rules.Call(rt, "SummonSparkTurret", Fort, Vector2.Right, 1);
        Assert.Equal((3, 1), (turrets.Count(turret => turret.IsPermanent), turrets.Count(turret => !turret.IsPermanent)));
        Assert.DoesNotContain(first, turrets);
    }

    [Fact]
    public void RealmEchoRepairHealsTheMostDamagedWallsWithinItsCap()
    {
        using var game = RiRun(out var rt);
        var upgrades = Rules.Levels(rt, "_upgradeLevels");
        upgrades["outer_palisade_ring"] = 1;
        // A short wait lets the new ring's segments appear, 14 in all.
        game.Wait(0.1);
        var walls = Rules.Get<List<WallSegmentState>>(rt, "_wallSegments");
        Assert.Equal(14, walls.Count);
        foreach (var wall in walls)
            wall.Hp = wall.MaxHp * 0.5f;
        walls[0].Hp = 0f;
        walls[1].Hp = walls[1].MaxHp * 0.95f;
        // The segment at zero HP no longer counts.
        Assert.Equal(13, rt.WallSegmentCountForSmoke);

        const string drownedRepair = "realm_echo_drowned_sea_road_drowned_repair";
        upgrades[drownedRepair] = 1; // repairs 13.5% on the ten most damaged segments, broken ones included
        Rules.Call(rt, "ApplyRealmEchoReward", drownedRepair);
        Assert.Equal(14, rt.WallSegmentCountForSmoke);
        // The broken segment comes back with 13.5% of its max HP and counts again.
        Assert.Equal(walls[0].MaxHp * 0.135f, walls[0].Hp, 1);
        // At 95% this segment is not among the ten most damaged, so it is skipped.
        Assert.Equal(walls[1].MaxHp * 0.95f, walls[1].Hp, 1);
        // Ten repair slots minus the broken one leave nine half-HP segments raised to 63.5%; the
        // rest stay at 50%.
        Assert.Equal(9, walls.Count(wall => wall.Hp > wall.MaxHp * 0.6f && wall.Hp < wall.MaxHp * 0.9f));

        // At level 20 the repair is far larger than any gap, so every segment stops at its max HP.
        upgrades[drownedRepair] = 20;
        Rules.Call(rt, "ApplyRealmEchoReward", drownedRepair);
        Assert.All(walls, wall => Assert.True(wall.Hp <= wall.MaxHp));
        Assert.Equal(walls[1].MaxHp, walls[1].Hp);
    }

    private static EnemyState Boss(FortDefenseRuntime runtime, string id, Vector2 offset)
    {
        var boss = new EnemyState(id, id, Fort + offset, 20000f, 40f, 60f, 90f, 80f, Colors.White, true);
        Rules.Get<IList>(runtime, "_enemies").Add(boss);
        Rules.Get<IList>(runtime, "_activeBosses").Add(boss);
        // Sets the flag alongside the two lists, so the runtime treats the boss as an active
        // fight.
        Rules.Set(runtime, "_bossFightActive", true);
        return boss;
    }

    private static Game RiRun(out FortDefenseRuntime runtime)
    {
        var game = new Game();
        runtime = game.Runtime;
        // Fails the test at once if the clan run cannot start.
        Assert.True(runtime.StartClanForSmoke("clan.ri"));
        return game;
    }
}
