/*
 * Checks the data rules behind the game's catalogs and records: the clan catalog's contents and
 * its refusal of malformed files, the defaults a checkpoint takes for fields a JSON document
 * leaves out, the wave schedule's boss, rival and body-cap points, and damage-source lookup by
 * display name. The refusal theory rewrites the clan JSON file, calls the catalog's private Load
 * by reflection and then restores the file. Because that file is shared, the assembly attribute
 * turns off parallel test runs for every test class in the assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelreDex.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelreDex.Runtime.Tests;

/// <summary>The rules of the catalogs and records the game's data rests on.</summary>
public class CatalogRulesTests
{
    /// <summary>
    /// The clan file under the test run's base directory; the refusal theory overwrites it and must
    /// put the original text back.
    /// </summary>
    private static readonly string CatalogFile = Path.Combine(AppContext.BaseDirectory, "Assets", "Data", "lorbetra-clans.json");

    [Fact]
    public void ClanCatalogLoadsTheEightRuntimeClansFromRes()
    {
        string[] expected = ["clan.ri", "clan.dorcha", "clan.darach", "clan.farraige", "clan.luatha", "clan.solais", "clan.ceardai", "clan.siocain"];
        // Both sides are sorted, so the check compares the set of ids whatever order the catalog
        // uses; a missing, extra or repeated id makes the sequences differ.
        Assert.Equal(expected.OrderBy(id => id), FortDefenseClanCatalog.Clans.Select(clan => clan.FortDefenseId).OrderBy(id => id));
        foreach (var id in expected)
        {
            var clan = FortDefenseClanCatalog.Get(id);
            // Each clan must have exactly six garrison units, and the name of its first unit must
            // also resolve as a damage source.
            Assert.Equal(6, clan.GarrisonUnits.Count);
            Assert.True(FortDefenseClanCatalog.TryGetGarrisonByDamageSource(clan.GarrisonUnits[0].Name, out _));
        }
        // An unknown id throws KeyNotFoundException rather than giving null.
        Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => FortDefenseClanCatalog.Get("clan.unknown"));
    }

    /// <summary>
    /// Each entry names one rule the catalog must enforce; the switch below makes one matching
    /// change to the parsed file.
    /// </summary>
    public static TheoryData<string> Refusals => new()
    {
        "schema",
        "clanCount",
        "duplicateClanId",
        "unitCount",
        "troopMix",
        "championAbilities",
        "signatureAbility",
        "nonPositiveMultiplier",
        "unknownTrait",
        "blankAssetKey",
        "assetKeyTwoPaths",
        "missingDisplayName",
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void ClanCatalogRefusesAFileThatBreaksARule(string rule)
    {
        // Reads Clans before the file is rewritten, so any loading this triggers reads the
        // unmodified file.
        _ = FortDefenseClanCatalog.Clans;
        string original = File.ReadAllText(CatalogFile);
        var root = JsonNode.Parse(original)!.AsObject();
        var clans = root["clans"]!.AsArray();
        var first = clans[0]!.AsObject();
        var units = first["units"]!.AsArray();
        switch (rule)
        {
            case "schema": root["schemaVersion"] = 2; break;
            // Removing index 7 leaves seven clans, one short of the eight the first test expects.
            case "clanCount": clans.RemoveAt(7); break;
            case "duplicateClanId": clans[1]!["id"] = first["id"]!.GetValue<string>(); break;
            case "unitCount": units.RemoveAt(5); break;
            case "troopMix":
                foreach (var unit in units)
                    unit!["fortDefense"]!["troopKind"] = "Warrior";
                break;
            case "championAbilities": first["champion"]!["abilities"]!.AsArray().RemoveAt(2); break;
            case "signatureAbility": first["fort"]!["signature"]!["volleyAbilityId"] = "no_such_ability"; break;
            case "nonPositiveMultiplier": units[0]!["fortDefense"]!["hpMultiplier"] = 0; break;
            case "unknownTrait": units[0]!["fortDefense"]!["trait"] = "Sparkle"; break;
            case "blankAssetKey": first["fort"]!["sprite"]!["key"] = " "; break;
            // Gives the fort sprite a different source file but reuses the champion sprite's key,
            // so one key points at two paths.
            case "assetKeyTwoPaths": first["fort"]!["sprite"]!["sourcePng"] = "another_fort.png"; first["fort"]!["sprite"]!["key"] = first["champion"]!["sprite"]!["key"]!.GetValue<string>(); break;
            case "missingDisplayName": first.Remove("displayName"); break;
        }

        try
        {
            File.WriteAllText(CatalogFile, root.ToJsonString());
            var load = typeof(FortDefenseClanCatalog).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)!;
            // MethodInfo.Invoke wraps whatever Load throws in TargetInvocationException, so the
            // catalog's own exception is the inner one.
            var error = Assert.Throws<TargetInvocationException>(() => load.Invoke(null, null));
            Assert.IsType<InvalidOperationException>(error.InnerException);
        }
        finally
        {
            // Runs even when an assertion fails, so later tests read the original catalog.
            File.WriteAllText(CatalogFile, original);
        }
    }

    [Fact]
    public void CheckpointFieldsAFileLeavesOutTakeAFreshRunsValues()
    {
        // An empty JSON object leaves every property at the value a new instance starts with, and
        // the asserts expect those values to match a fresh run.
        var checkpoint = JsonSerializer.Deserialize<FortRunCheckpoint>("{}")!;
        Assert.Equal(0, checkpoint.SchemaVersion);
        Assert.Equal(1, checkpoint.NextWave);
        Assert.Equal("clan.ri", checkpoint.ClanId);
        Assert.Equal("none", checkpoint.SelectedVowId);
        Assert.Equal("Ward", checkpoint.SelectedOghamKind);
        Assert.Equal(string.Empty, checkpoint.LargestHitSource);
        Assert.Empty(checkpoint.Walls);
        Assert.Empty(checkpoint.OghamInventory);
    }

    [Fact]
    public void WaveRulesPlaceBossesRivalsAndBodyCaps()
    {
        Assert.True(FortDefenseWaveRules.IsBossWave(8));
        Assert.False(FortDefenseWaveRules.IsBossWave(7));
        Assert.True(FortDefenseWaveRules.IsRivalWave(7));
        Assert.False(FortDefenseWaveRules.IsRivalWave(23));
        Assert.True(FortDefenseWaveRules.IsRivalWave(79));
        Assert.False(FortDefenseWaveRules.IsRivalWave(87));
        // Boss and rival waves plan no regular enemies, while wave 1 plans fourteen.
        Assert.Equal(0, FortDefenseWaveRules.PlannedEnemiesForWave(8));
        Assert.Equal(0, FortDefenseWaveRules.PlannedEnemiesForWave(7));
        Assert.Equal(14, FortDefenseWaveRules.PlannedEnemiesForWave(1));
        Assert.Equal(1, FortDefenseWaveRules.BossCountForWave(48));
        Assert.Equal(2, FortDefenseWaveRules.BossCountForWave(56));
        // Wave 69's enemy count must fit its body cap, while wave 49 has no cap and reports
        // int.MaxValue.
        Assert.True(FortDefenseWaveRules.EnemiesForWave(69) <= FortDefenseWaveRules.MaxTotalBodiesForWave(69));
        Assert.Equal(int.MaxValue, FortDefenseWaveRules.MaxTotalBodiesForWave(49));
    }

    [Fact]
    public void DamageSourcesAreFoundByDisplayNameWithTheirProfile()
    {
        Assert.True(FortDefenseDamageSources.TryGet("Watchtower", out var watchtower));
        Assert.Equal(FortDamageCategory.Projectile, watchtower.Category);
        Assert.Equal(FortDamageType.Physical, watchtower.DamageType);
        Assert.True(FortDefenseDamageSources.TryGet("Black-Ice Engine", out var engine));
        Assert.Equal((FortDamageCategory.Siege, FortDamageType.Frost), (engine.Category, engine.DamageType));
        Assert.False(FortDefenseDamageSources.TryGet("Sidhe Mist", out _));
        // If no two display names share an id, the number of distinct ids equals the dictionary's
        // size.
        Assert.Equal(FortDefenseDamageSources.ByDisplayName.Count,
            FortDefenseDamageSources.ByDisplayName.Values.Select(source => source.Id).Distinct().Count());
    }
}
