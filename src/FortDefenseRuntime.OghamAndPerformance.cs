/*
 * Manages the Ogham stone grid and scales rendering and simulation work to enemy crowding. Stones
 * sit in a ring of sockets held as nullable kinds, where null means an empty socket. Each
 * neighboring filled pair, including the pair that wraps from the last socket to the first, counts
 * as a word. Word and stone counts feed the fort damage multiplier, the summary text and the grid
 * drawing, and each kind's stock is capped at 99. The live enemy count divided by the wave's
 * concurrent cap gives a pressure ratio, which picks step budgets, effect caps and which enemies
 * get detailed drawing. The smoke methods set runtime state directly and report pass or fail as a
 * bool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Walks enemies in list order, skipping dead ones, and stops once targetCap enemies have been
    /// chilled, so earlier list entries win when more are in range; a targetCap of 0 or less
    /// affects nobody.
    /// </summary>
    private void ApplyOghamControlAlongWord(Vector2 start, Vector2 end, float width, double duration, int targetCap)
    {
        var affected = 0;
        for (var index = 0; index < _enemies.Count && affected < targetCap; index++)
        {
            var enemy = _enemies[index];
            if (enemy.Hp <= 0f)
            {
                continue;
            }

            // An enemy counts as hit when its body overlaps a band `width` wide on either side of
            // the segment, so the distance is compared against radius plus width.
            if (DistanceToSegment(enemy.Position, start, end) > enemy.Radius + width)
            {
                continue;
            }

            ApplyChill(enemy, duration);
            ApplySlowIndicator(enemy, duration);
            affected += 1;
        }
    }

    private float OghamFortDamageMultiplier()
    {
        // Example: 3 Ward stones, 2 Ward–Ward neighbors and 1 Ward–Hearth neighbor give 0.024 +
        // 0.036 + 0.008 = 0.068, so the multiplier is 0.932.
        var reduction = OghamStoneCount(OghamInscriptionKind.Ward) * 0.008f +
            OghamWordCount(OghamInscriptionKind.Ward, OghamInscriptionKind.Ward) * 0.018f +
            OghamWordCount(OghamInscriptionKind.Ward, OghamInscriptionKind.Hearth) * 0.008f;
        // The floor of 0.82 caps the total reduction at 18% however many Ward stones are placed.
        return Math.Max(0.82f, 1f - reduction);
    }

    /// <summary>
    /// Counts filled sockets; null entries are empty sockets.
    /// </summary>
    private int OghamStoneCount()
    {
        var count = 0;
        foreach (var stone in _oghamInscriptions)
        {
            if (stone is not null)
            {
                count += 1;
            }
        }

        return count;
    }

    /// <summary>
    /// Comparing a nullable entry with a kind is false for null, so empty sockets are never
    /// counted.
    /// </summary>
    private int OghamStoneCount(OghamInscriptionKind kind)
    {
        var count = 0;
        foreach (var stone in _oghamInscriptions)
        {
            if (stone == kind)
            {
                count += 1;
            }
        }

        return count;
    }

    /// <summary>
    /// Counts unordered neighboring pairs around the ring, so a ring of N sockets has N candidate
    /// pairs. Example: Ward in sockets 0, 1 and 2, with the rest empty, gives 2 Ward–Ward words. An
    /// empty array skips the loop and returns 0.
    /// </summary>
    private int OghamWordCount(OghamInscriptionKind first, OghamInscriptionKind second)
    {
        var count = 0;
        for (var socket = 0; socket < _oghamInscriptions.Length; socket++)
        {
            // The modulo links the last socket back to socket 0, closing the ring.
            var nextSocket = (socket + 1) % _oghamInscriptions.Length;
            if (_oghamInscriptions[socket] is not { } left || _oghamInscriptions[nextSocket] is not { } right)
            {
                continue;
            }

            // A two-stone word is adjacency between two neighboring sockets.
            if (IsOghamPair(left, right, first, second))
            {
                count += 1;
            }
        }

        return count;
    }

    /// <summary>
    /// Matches in either order; when first equals second this reduces to both stones being that
    /// kind.
    /// </summary>
    private static bool IsOghamPair(OghamInscriptionKind left, OghamInscriptionKind right, OghamInscriptionKind first, OghamInscriptionKind second)
    {
        return (left == first && right == second) || (left == second && right == first);
    }

    /// <summary>
    /// True for any same-kind pair, plus Spear–Mist and Ward–Hearth, which are the same six
    /// pairings counted in the word summary.
    /// </summary>
    private static bool IsActiveOghamWordPair(OghamInscriptionKind left, OghamInscriptionKind right)
    {
        return left == right ||
            IsOghamPair(left, right, OghamInscriptionKind.Spear, OghamInscriptionKind.Mist) ||
            IsOghamPair(left, right, OghamInscriptionKind.Ward, OghamInscriptionKind.Hearth);
    }

    private string OghamWordSummary()
    {
        var guarded = OghamWordCount(OghamInscriptionKind.Ward, OghamInscriptionKind.Ward);
        var spearRoad = OghamWordCount(OghamInscriptionKind.Spear, OghamInscriptionKind.Spear);
        var mending = OghamWordCount(OghamInscriptionKind.Hearth, OghamInscriptionKind.Hearth);
        var stillWater = OghamWordCount(OghamInscriptionKind.Mist, OghamInscriptionKind.Mist);
        var hoarfrost = OghamWordCount(OghamInscriptionKind.Spear, OghamInscriptionKind.Mist);
        var mercyPath = OghamWordCount(OghamInscriptionKind.Ward, OghamInscriptionKind.Hearth);
        // The hint text is shown only when all six word counts are zero.
        return guarded + spearRoad + mending + stillWater + hoarfrost + mercyPath == 0
            ? "Place stones in neighboring sockets to form Ogham words."
            : $"Words: Guarded {guarded} | Spear Road {spearRoad} | Mending {mending} | Still Water {stillWater} | Hoarfrost {hoarfrost} | Mercy Path {mercyPath}";
    }

    private string OghamRunSummary()
    {
        // The word summary is appended on a second line only when at least one stone is inscribed.
        return OghamStoneCount() == 0
            ? "Ogham Grid: no stones inscribed"
            : $"Ogham Grid: {OghamStoneCount()}/{OghamSocketCount} stones\n{OghamWordSummary()}";
    }

    /// <summary>
    /// Draws in two passes, links first and sockets second, so the socket discs paint over the ends
    /// of the link lines. The expanded look applies while the grid layer is visible.
    /// </summary>
    private void DrawOghamInscriptionGrid()
    {
        var expanded = _oghamGridLayer is { Visible: true };
        for (var socket = 0; socket < _oghamInscriptions.Length; socket++)
        {
            var nextSocket = (socket + 1) % _oghamInscriptions.Length;
            if (_oghamInscriptions[socket] is not { } left || _oghamInscriptions[nextSocket] is not { } right)
            {
                continue;
            }

            var color = OghamWordColor(left, right);
            // Kind colors are fully opaque, so the alpha is replaced here to make links fainter in
            // the collapsed view.
            color.A = expanded ? 0.82f : 0.42f;
            DrawLine(OghamSocketPosition(socket), OghamSocketPosition(nextSocket), color, expanded ? 10f : 6f);
        }

        for (var socket = 0; socket < _oghamInscriptions.Length; socket++)
        {
            var center = OghamSocketPosition(socket);
            if (_oghamInscriptions[socket] is not { } kind)
            {
                // Empty sockets are drawn only in the expanded view; in the collapsed view only
                // inscribed stones show.
                if (!expanded)
                {
                    continue;
                }

                DrawCircle(center, OghamSocketRadius, new Color(0.08f, 0.12f, 0.11f, 0.82f));
                DrawArc(center, OghamSocketRadius, 0f, Mathf.Pi * 2f, 40, new Color(0.62f, 0.54f, 0.34f, 0.72f), 3f);
                continue;
            }

            var color = OghamKindColor(kind);
            // A drop shadow shifted 8 px down, sized between the 42 px disc and the 47 px outline
            // ring.
            DrawCircle(center + new Vector2(0f, 8f), 46f, new Color(0f, 0f, 0f, 0.18f));
            DrawCircle(center, 42f, new Color(color.R, color.G, color.B, expanded ? 0.38f : 0.24f));
            DrawArc(center, 47f, 0f, Mathf.Pi * 2f, 42, new Color(color.R, color.G, color.B, 0.84f), 4f);
            // The icon is skipped if the sprite lookup finds nothing for the key.
            if (Sprite(OghamKindIconKey(kind)) is { } icon)
            {
                DrawTextureCentered(icon, center, 0.055f);
            }
        }
    }

    private static string OghamKindName(OghamInscriptionKind kind)
    {
        // The default arm covers any value outside the four named kinds.
        return kind switch
        {
            OghamInscriptionKind.Ward => "Ward Stone",
            OghamInscriptionKind.Spear => "Spear Stone",
            OghamInscriptionKind.Hearth => "Hearth Stone",
            OghamInscriptionKind.Mist => "Mist Stone",
            _ => "Ogham Stone",
        };
    }

    private static string OghamKindDescription(OghamInscriptionKind kind)
    {
        return kind switch
        {
            OghamInscriptionKind.Ward => "Reduces damage to the fort. Neighboring Ward stones form a stronger Guarded Word.",
            OghamInscriptionKind.Spear => "Damages nearby enemies. Neighboring Spear stones form a Spear Road kill lane.",
            OghamInscriptionKind.Hearth => "Repairs the fort over time. Neighboring Hearth stones form a Mending Word.",
            OghamInscriptionKind.Mist => "Chills nearby enemies. A Mist stone beside a Spear stone forms a Hoarfrost Word.",
            _ => "An Ogham stone remembered by the fort.",
        };
    }

    private static string OghamKindIconKey(OghamInscriptionKind kind)
    {
        // These keys are sprite lookups used by the grid drawing for each stone's icon.
        return kind switch
        {
            OghamInscriptionKind.Ward => "upgrade.ward",
            OghamInscriptionKind.Spear => "upgrade.spear_company",
            OghamInscriptionKind.Hearth => "upgrade.hearth",
            OghamInscriptionKind.Mist => "upgrade.sidhe_mist",
            _ => "upgrade.sacred_ogham",
        };
    }

    private static Color OghamKindColor(OghamInscriptionKind kind)
    {
        return kind switch
        {
            OghamInscriptionKind.Ward => new Color(0.48f, 0.88f, 1f, 1f),
            OghamInscriptionKind.Spear => new Color(1f, 0.62f, 0.28f, 1f),
            OghamInscriptionKind.Hearth => new Color(0.56f, 1f, 0.62f, 1f),
            OghamInscriptionKind.Mist => new Color(0.62f, 0.76f, 1f, 1f),
            _ => new Color(0.86f, 0.76f, 0.48f, 1f),
        };
    }

    private int OghamStoneInventory(OghamInscriptionKind kind)
    {
        // Kinds that were never granted read as 0.
        return _oghamStoneInventory.GetValueOrDefault(kind);
    }

    private int OghamAvailableStoneCount()
    {
        // Totals the stock across all kinds.
        return _oghamStoneInventory.Values.Sum();
    }

    private string OghamInventorySummary()
    {
        // Lists every enum value in declaration order and strips the " Stone" suffix, giving for
        // example "Ward 2, Spear 3, …".
        return string.Join(", ", Enum.GetValues<OghamInscriptionKind>().Select(kind => $"{OghamKindName(kind).Replace(" Stone", string.Empty, StringComparison.Ordinal)} {OghamStoneInventory(kind)}"));
    }

    private void GrantOghamStoneCache(OghamInscriptionKind kind, int amount)
    {
        // A zero or negative amount is ignored, so this method never lowers stock.
        if (amount <= 0)
        {
            return;
        }

        // Stock is clamped to 99; for example, 95 plus 10 stores 99. The inscription UI and the
        // grid button are refreshed afterward.
        _oghamStoneInventory[kind] = Math.Min(99, OghamStoneInventory(kind) + amount);
        UpdateOghamInscriptionUi();
        UpdateOghamGridButton();
    }

    public int OghamStoneInventoryForSmoke(string kind)
    {
        // Parses the kind name without regard to case and returns -1 for an unknown name, which
        // keeps it apart from a real count of 0.
        return Enum.TryParse(kind, true, out OghamInscriptionKind parsed) ? OghamStoneInventory(parsed) : -1;
    }

    public void GrantOghamStoneCacheForSmoke(string kind, int amount)
    {
        // An unknown kind name is ignored without any error.
        if (Enum.TryParse(kind, true, out OghamInscriptionKind parsed))
        {
            GrantOghamStoneCache(parsed, amount);
        }
    }

    private static Color OghamWordColor(OghamInscriptionKind first, OghamInscriptionKind second)
    {
        var firstColor = OghamKindColor(first);
        var secondColor = OghamKindColor(second);
        // A half-way blend, so the link color is the same whichever stone comes first.
        return firstColor.Lerp(secondColor, 0.5f);
    }

    public bool OpenOghamGridForSmoke()
    {
        // The grid is opened only if the open check allows it, and success is then judged by the
        // layer's visibility.
        return CanOpenOghamInscriptionGrid() && OpenOghamGridAndConfirm();
    }

    private bool OpenOghamGridAndConfirm()
    {
        OpenOghamInscriptionGrid();
        return _oghamGridLayer is { Visible: true };
    }

    public bool PlaceOghamStoneForSmoke(int index, string kind)
    {
        if (!Enum.TryParse(kind, true, out OghamInscriptionKind parsed))
        {
            return false;
        }

        SelectOghamKind(parsed);
        // The previous value is read only for an in-range index, so an out-of-range index never
        // reads outside the array.
        var before = index >= 0 && index < _oghamInscriptions.Length ? _oghamInscriptions[index] : null;
        InscribeOghamSocket(index);
        // Returns true only when the socket now holds the parsed kind and that is a change.
        // Placing the same kind again, or using an out-of-range index, returns false.
        return index >= 0 && index < _oghamInscriptions.Length &&
            _oghamInscriptions[index] == parsed &&
            before != _oghamInscriptions[index];
    }

    public bool PrepareOghamGridScreenshotForSmoke()
    {
        // Puts the runtime into a plain upgrade screen with the reward and summary overlays
        // cleared, before filling the grid.
        StartClanForSmoke("clan.ri");
        _phase = GamePhase.Upgrade;
        _preWaveUpgradeActive = false;
        _fortDefenseRewardActive = false;
        _realmShiftRewardActive = false;
        _upgradeSummaryActive = false;
        // The grants total 2 Ward, 2 Hearth, 3 Spear and 1 Mist, exactly the stones the
        // arrangement below uses.
        GrantOghamStoneCache(OghamInscriptionKind.Ward, 2);
        GrantOghamStoneCache(OghamInscriptionKind.Hearth, 2);
        GrantOghamStoneCache(OghamInscriptionKind.Spear, 3);
        GrantOghamStoneCache(OghamInscriptionKind.Mist, 1);
        _upgradeLayer!.Visible = true;
        OpenOghamInscriptionGrid();
        // Around the ring this gives Guarded 1 (0–1), Mercy Path 1 (1–2), Mending 1 (2–3),
        // Hoarfrost 2 (4–5 and 5–6) and Spear Road 1 (6–7). The wrap pair 7–0, Spear–Ward, is not
        // a word.
        var arrangement = new[]
        {
            OghamInscriptionKind.Ward,
            OghamInscriptionKind.Ward,
            OghamInscriptionKind.Hearth,
            OghamInscriptionKind.Hearth,
            OghamInscriptionKind.Spear,
            OghamInscriptionKind.Mist,
            OghamInscriptionKind.Spear,
            OghamInscriptionKind.Spear,
        };
        for (var socket = 0; socket < arrangement.Length; socket++)
        {
            SelectOghamKind(arrangement[socket]);
            InscribeOghamSocket(socket);
        }

        // After placement the selection returns to Ward, then layout, UI text and redraw are
        // refreshed so the final state reflects all eight stones.
        SelectOghamKind(OghamInscriptionKind.Ward);
        LayoutOghamSocketButtons();
        UpdateOghamInscriptionUi();
        QueueRedraw();
        // Passes only when the grid is open, all 8 stones are placed and the words text reports
        // the two Hoarfrost pairs traced above.
        return _oghamGridLayer is { Visible: true } &&
            OghamStoneCount() == 8 &&
            GetUiText("OghamInscriptionWords").Contains("Hoarfrost 2", StringComparison.Ordinal);
    }

    private int CurrentConcurrentEnemyCap()
    {
        // A wave of 0 or less is treated as wave 1 when looking up the cap.
        return FortDefenseWaveRules.MaxConcurrentEnemiesForWave(Math.Max(1, _wave));
    }

    private float CurrentEnemyPressureRatio()
    {
        // The cap is kept at least 1 to avoid division by zero, and the ratio is clamped to 0–2.
        // Example: 90 enemies with a cap of 100 give 0.9.
        return Math.Clamp(_enemies.Count / (float)Math.Max(1, CurrentConcurrentEnemyCap()), 0f, 2f);
    }

    private bool EnemySpawnBudgetAvailable()
    {
        // Strictly below the cap, so spawning stops once the live count reaches it.
        return _enemies.Count < CurrentConcurrentEnemyCap();
    }

    private int PerformanceSimulationStepBudget()
    {
        var pressure = CurrentEnemyPressureRatio();

        // Arms are tested in order. Example: 75 of 100 enemies gives 0.75, which matches the
        // second arm and yields 4 steps.
        return pressure switch
        {
            >= 0.90f => 2,
            >= 0.72f => 4,
            _ => 12,
        };
    }

    private int PerformanceVfxCap()
    {
        var pressure = CurrentEnemyPressureRatio();
        var cap = pressure switch
        {
            >= 0.90f => 260,
            >= 0.72f => 440,
            _ => MaxActiveVfx,
        };
        // Combat clarity mode caps effects at 220 even at low pressure.
        return _combatClarityMode ? Math.Min(cap, 220) : cap;
    }

    private int PerformanceDamageNumberCap()
    {
        var pressure = CurrentEnemyPressureRatio();
        var cap = pressure switch
        {
            >= 0.90f => 180,
            >= 0.72f => 320,
            _ => MaxActiveDamageNumbers,
        };
        // Combat clarity mode caps damage numbers at 160 in every pressure tier.
        return _combatClarityMode ? Math.Min(cap, 160) : cap;
    }

    private int PerformanceProjectileTrailCap()
    {
        var pressure = CurrentEnemyPressureRatio();
        var cap = pressure switch
        {
            >= 0.90f => 120,
            >= 0.72f => 220,
            _ => MaxProjectileTrails,
        };
        // Combat clarity mode caps trails at 100 in every pressure tier.
        return _combatClarityMode ? Math.Min(cap, 100) : cap;
    }

    private bool ShouldDrawDetailedEnemy(EnemyState enemy)
    {
        // Special enemies always keep full detail, and so does every enemy while pressure is below
        // 0.72.
        if (enemy.IsBoss || enemy.IsBossObjective || enemy.IsRivalChampion || enemy.IsLarge || enemy.IsNamedEnemy || CurrentEnemyPressureRatio() < 0.72f)
        {
            return true;
        }

        // Keep silhouettes, labels, health, and elite states trustworthy while reducing small-body contour cost in crowds.
        var stride = CurrentEnemyPressureRatio() >= 0.9f ? 4 : 2;
        // The identity hash stays the same for the object's lifetime, so the same enemies stay
        // detailed from frame to frame. Masking the sign bit keeps the modulo non-negative; about
        // half pass at stride 2 and about a quarter at stride 4.
        return (RuntimeHelpers.GetHashCode(enemy) & int.MaxValue) % stride == 0;
    }

    private double ThreatCompressedSpawnDuration(int wave)
    {
        var fraction = FortDefenseWaveRules.ThreatCompressionFraction(wave);
        // Example: a fraction of 0.4 shortens the spawn duration by 0.4 × 0.15 = 6%, giving a
        // factor of 0.94.
        return FortDefenseWaveRules.TargetSpawnDurationSeconds(wave) * (1d - fraction * 0.15d);
    }

    private static void ApplyLateWaveThreatCompression(EnemyState enemy, int wave)
    {
        var fraction = FortDefenseWaveRules.ThreatCompressionFraction(wave);
        // Waves with no compression leave the enemy unchanged.
        if (fraction <= 0f)
        {
            return;
        }

        enemy.MaxHp *= FortDefenseWaveRules.ThreatCompressionHealthMultiplier(wave);
        // Hp is reset to the new maximum, so calling this on an already damaged enemy would also
        // restore it to full.
        enemy.Hp = enemy.MaxHp;
        enemy.DamagePerSecond *= FortDefenseWaveRules.ThreatCompressionDamageMultiplier(wave);
        enemy.Speed *= FortDefenseWaveRules.ThreatCompressionSpeedMultiplier(wave);
        // Example: a resistance of 0.3 with a fraction of 0.5 becomes 0.36; the result never
        // exceeds 0.82.
        enemy.KnockbackResistance = Math.Min(0.82f, enemy.KnockbackResistance + fraction * 0.12f);
    }

    public bool RunLateWavePerformanceBudgetSmoke()
    {
        var planned = FortDefenseWaveRules.PlannedEnemiesForWave(70);
        var plannedDeadline = FortDefenseWaveRules.PlannedEnemiesForWave(78);
        var bodiesAtWave70 = FortDefenseWaveRules.EnemiesForWave(70);
        var bodiesAtWave78 = FortDefenseWaveRules.EnemiesForWave(78);
        // The wave tables are checked first: planned counts must exceed actual bodies, bodies must
        // fit the total cap, and wave 78 must field more bodies than wave 70.
        if (planned <= bodiesAtWave70 ||
            plannedDeadline <= bodiesAtWave78 ||
            bodiesAtWave70 > FortDefenseWaveRules.MaxTotalBodiesForWave(70) ||
            bodiesAtWave78 > FortDefenseWaveRules.MaxTotalBodiesForWave(78) ||
            bodiesAtWave78 <= bodiesAtWave70)
        {
            return false;
        }

        // Forces a plain wave-78 fight with no boss, rival, event or assist modes and a fixed
        // chapter order, so the results repeat from run to run.
        _wave = 78;
        _phase = GamePhase.Playing;
        _bossFightActive = false;
        _rivalFightActive = false;
        _eventFightActive = false;
        _realmShiftFightActive = false;
        _smokeAssist = false;
        _simulationFastForward = false;
        _recruitedClanIds.Clear();
        InitializeChapterOrderForRun(1776);
        _spawnedThisWave = 0;
        _spawnTimer = -100d;
        _enemies.Clear();

        var started = Stopwatch.GetTimestamp();
        // Spawning stops at the concurrent cap, or after 100 attempts if the cap is never reached.
        for (var index = 0; index < 100 && EnemySpawnBudgetAvailable(); index++)
        {
            SpawnWave(0.1d);
        }

        // Runs twelve 60 Hz frames of enemy and projectile updates.
        for (var iteration = 0; iteration < 12; iteration++)
        {
            UpdateEnemies(1d / 60d);
            UpdateProjectiles(1d / 60d);
        }

        _groundAreaFields.Clear();
        _groundFieldInteractionCooldowns.Clear();
        _groundFieldInteractionCheckSeconds = 0d;
        _mistFields.Clear();
        for (var field = 0; field < 36; field++)
        {
            // Lays fields on a 9 × 4 grid, 160 px apart, from -640 to +640 in x and -240 to +240
            // in y around the fort. That makes 72 add calls, more than the field limit the final
            // check expects the list to stop at.
            var position = FortPosition + new Vector2((field % 9) * 160f - 640f, (field / 9) * 160f - 240f);
            AddOrRefreshGroundAreaField(GroundAreaFieldKind.FirePit, position, 46f, 3d, 20f, 0f, 0f, 0f, 2.8d, 0.9d);
            AddOrRefreshGroundAreaField(GroundAreaFieldKind.TideChannel, position, 46f, 3d, 0.55f, 0f, 0f, 0f, 0.72, 0.9d);
        }

        // A single 0.31 s step is expected to resolve exactly the per-update interaction limit.
        UpdateGroundAreaFields(0.31d);

        // The elapsed time covers spawning, the simulated frames and the ground-field work.
        var elapsed = Stopwatch.GetElapsedTime(started);
        var lateCap = FortDefenseWaveRules.MaxConcurrentEnemiesForWave(78);
        return _enemies.Count > 0 &&
            _enemies.Count <= lateCap &&
            PerformanceSimulationStepBudget() <= 4 &&
            PerformanceVfxCap() < MaxActiveVfx &&
            PerformanceDamageNumberCap() < MaxActiveDamageNumbers &&
            PerformanceProjectileTrailCap() < MaxProjectileTrails &&
            _groundAreaFields.Count == MaxGroundAreaFields &&
            _groundFieldInteractionsResolvedLastUpdate == MaxGroundFieldInteractionsPerUpdate &&
            _mistFields.Count <= 12 &&
            elapsed < TimeSpan.FromSeconds(5);
    }
}
