/*
 * Handles two jobs for the fort runtime: keeping the installed launcher up to date with the copy
 * shipped next to the game, and applying a picked upgrade to the run's state. Launcher promotion
 * runs once per successful attempt, replacing the installed file through a temporary copy and
 * confirming the result by hash. The health marker and the smoke checks share the same two
 * environment variables. ApplyUpgrade spends embers, raises the chosen level in whichever level
 * table holds the id, applies that id's side effects, then decides whether to reseed the offer,
 * start the next wave, leave the screen or redraw the panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Starts at 12 and is set back to 0 when weather_rites is picked.
    /// </summary>
    private double _weatherTimer = 12;

    /// <summary>
    /// Returns a cached result after the first attempt that did not throw, so the copy and hash
    /// work happen at most once in that case.
    /// </summary>
    internal bool TryPromoteBundledLauncher(string launcherPath)
    {
        if (_launcherPromotionAttempted)
        {
            return _launcherPromotionSucceeded;
        }

        _launcherPromotionAttempted = true;
        // An empty or relative launcher path means there is nothing to promote, and the call
        // reports success.
        if (string.IsNullOrWhiteSpace(launcherPath) || !Path.IsPathFullyQualified(launcherPath))
        {
            return true;
        }

        // Promotion only goes ahead when the launcher's folder is the parent of the update state
        // folder. For example, a state folder "root/state" has parent "root", and a launcher at
        // "root/launcher.exe" matches. Paths are fully resolved and compared without regard to
        // case.
        var expectedStateDirectory = Godot.OS.GetEnvironment("LORBETRA_UPDATE_STATE_DIR").Trim();
        var installedDirectory = Path.GetDirectoryName(launcherPath);
        var parentDirectory = string.IsNullOrWhiteSpace(expectedStateDirectory)
            ? null
            : Directory.GetParent(expectedStateDirectory)?.FullName;
        if (string.IsNullOrWhiteSpace(installedDirectory) ||
            string.IsNullOrWhiteSpace(parentDirectory) ||
            !string.Equals(Path.GetFullPath(installedDirectory), Path.GetFullPath(parentDirectory), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The replacement launcher is looked for beside the running game executable, not beside
        // the installed launcher.
        var processDirectory = Path.GetDirectoryName(System.Environment.ProcessPath);
        if (string.IsNullOrWhiteSpace(processDirectory))
        {
            return true;
        }

        var bundledLauncher = Path.Combine(processDirectory, "LorbeTraFortLauncher.next.exe");
        if (!File.Exists(bundledLauncher))
        {
            return true;
        }

        try
        {
            var bundledVersion = LauncherFileVersion(bundledLauncher);
            var installedVersion = LauncherFileVersion(launcherPath);
            // Copies when either version cannot be read or the installed one is older. For
            // example, installed 1.2.0 against bundled 1.3.0 gives a negative CompareTo, so the
            // file is replaced. An equal or newer installed version counts as success without
            // copying.
            if (bundledVersion is null ||
                installedVersion is null ||
                installedVersion.CompareTo(bundledVersion) < 0)
            {
                PromoteLauncherFile(bundledLauncher, launcherPath);
                // Success is judged by comparing the two files' contents, not merely by the copy
                // finishing without an exception.
                _launcherPromotionSucceeded = FilesMatch(bundledLauncher, launcherPath);
            }
            else
            {
                _launcherPromotionSucceeded = true;
            }
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is NotSupportedException ||
            exception is CryptographicException)
        {
            // Use only the exception category, never its path-bearing message.
            GD.PushWarning(
                $"The bundled launcher could not be promoted ({exception.GetType().Name}).");
            _launcherPromotionSucceeded = false;
            // Clearing the attempted flag lets a later call try again after an I/O, access or
            // hashing failure.
            _launcherPromotionAttempted = false;
        }

        return _launcherPromotionSucceeded;
    }

    /// <summary>
    /// Gives null when the file is missing or its FileVersion text does not parse as a Version, and
    /// the caller treats null as a reason to promote.
    /// </summary>
    private static Version LauncherFileVersion(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var info = FileVersionInfo.GetVersionInfo(path);
        return Version.TryParse(info.FileVersion, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Different lengths settle the answer cheaply. Only same-length files are hashed with SHA-256,
    /// and the digests are compared with FixedTimeEquals.
    /// </summary>
    private static bool FilesMatch(string left, string right)
    {
        if (!File.Exists(left) || !File.Exists(right))
        {
            return false;
        }

        var leftInfo = new FileInfo(left);
        var rightInfo = new FileInfo(right);
        if (leftInfo.Length != rightInfo.Length)
        {
            return false;
        }

        using var leftStream = File.OpenRead(left);
        using var rightStream = File.OpenRead(right);
        return CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(leftStream),
            SHA256.HashData(rightStream));
    }

    /// <summary>
    /// Copies to a uniquely named sibling file and then moves it over the target with overwrite, so
    /// the target is replaced by a rename rather than written in place. The finally block removes
    /// the temporary file if the copy or the move failed partway.
    /// </summary>
    internal static void PromoteLauncherFile(string bundledLauncher, string launcherPath)
    {
        var temporaryPath = $"{launcherPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.Copy(bundledLauncher, temporaryPath, false);
            File.Move(temporaryPath, launcherPath, true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Forces a fresh gate check and shows the gate again unless that check started the updater
    /// handoff.
    /// </summary>
    private void RetryRequiredOnlineUpdate()
    {
        if (EnsureOnlineUpdateForOnlinePlay(forceRetry: true) !=
            OnlineUpdateGateResult.HandoffStarted)
        {
            ShowOnlineUpdateGate();
        }
    }

    /// <summary>
    /// Writes "&lt;token&gt;.ok" into a "health" subfolder of the state folder. It returns silently
    /// unless the token parses as a hyphenated GUID in "D" form and the state folder is fully
    /// qualified.
    /// </summary>
    internal static void MarkLauncherHealthIfRequested()
    {
        var tokenText = Godot.OS.GetEnvironment("LORBETRA_UPDATE_HEALTH_TOKEN").Trim();
        var expectedStateDirectory = Godot.OS.GetEnvironment("LORBETRA_UPDATE_STATE_DIR").Trim();
        if (!Guid.TryParseExact(tokenText, "D", out var token) ||
            string.IsNullOrWhiteSpace(expectedStateDirectory) ||
            !Path.IsPathFullyQualified(expectedStateDirectory))
        {
            return;
        }

        try
        {
            var healthDirectory = Path.Combine(expectedStateDirectory, "health");
            Directory.CreateDirectory(healthDirectory);
            var marker = Path.Combine(healthDirectory, token.ToString("D") + ".ok");
            var temporaryFile = marker + ".tmp";
            // The game version is written to a .tmp file first and then moved into place, so the
            // marker only appears with its full content.
            File.WriteAllText(temporaryFile, CommunityGameVersion() + System.Environment.NewLine);
            File.Move(temporaryFile, marker, true);
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is NotSupportedException)
        {
            GD.PushWarning(
                "The updater health marker could not be written (" +
                exception.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Checks five fixed input combinations against their expected gate results and returns true
    /// only if all five match.
    /// </summary>
    public static bool RunUpdaterHandoffGateSmoke()
    {
        var version = CommunityGameVersion();
        return EvaluateOnlineUpdateGate(false, true, true, string.Empty, string.Empty, version, false) ==
                OnlineUpdateGateResult.HandoffRequired &&
               EvaluateOnlineUpdateGate(false, true, true, "success", version, version, false) ==
                OnlineUpdateGateResult.Ready &&
               EvaluateOnlineUpdateGate(false, true, true, "failed", string.Empty, version, false) ==
                OnlineUpdateGateResult.Blocked &&
               EvaluateOnlineUpdateGate(false, true, false, string.Empty, string.Empty, version, false) ==
                OnlineUpdateGateResult.Blocked &&
               EvaluateOnlineUpdateGate(false, false, false, string.Empty, string.Empty, version, false) ==
                OnlineUpdateGateResult.Ready;
    }

    /// <summary>
    /// Works in a fresh temporary folder with two small text files and passes if the installed file
    /// ends up holding the bundled text. The folder is deleted whether or not the check passes.
    /// </summary>
    public static bool RunLauncherPromotionSmoke()
    {
        var temporaryRoot = Path.Combine(
            Path.GetTempPath(), $"lorbetra-launcher-promotion-{Guid.NewGuid():N}");
        var bundled = Path.Combine(temporaryRoot, "bundled.exe");
        var installed = Path.Combine(temporaryRoot, "installed.exe");
        try
        {
            Directory.CreateDirectory(temporaryRoot);
            File.WriteAllText(bundled, "new-launcher");
            File.WriteAllText(installed, "old-launcher");
            PromoteLauncherFile(bundled, installed);
            return File.ReadAllText(installed) == "new-launcher";
        }
        finally
        {
            if (Directory.Exists(temporaryRoot))
            {
                Directory.Delete(temporaryRoot, true);
            }
        }
    }

    /// <summary>
    /// Saves both environment variables, points them at a throwaway folder and a new token, and
    /// checks that the marker holds the game version. Trim removes the trailing newline. The
    /// finally block restores the previous values even when the check fails.
    /// </summary>
    public static bool RunLauncherHealthMarkerSmoke()
    {
        var previousToken = System.Environment.GetEnvironmentVariable(
            "LORBETRA_UPDATE_HEALTH_TOKEN");
        var previousState = System.Environment.GetEnvironmentVariable(
            "LORBETRA_UPDATE_STATE_DIR");
        var token = Guid.NewGuid();
        var temporaryRoot = Path.Combine(
            Path.GetTempPath(), $"lorbetra-health-smoke-{Guid.NewGuid():N}");
        try
        {
            System.Environment.SetEnvironmentVariable(
                "LORBETRA_UPDATE_HEALTH_TOKEN", token.ToString("D"));
            System.Environment.SetEnvironmentVariable(
                "LORBETRA_UPDATE_STATE_DIR", temporaryRoot);
            MarkLauncherHealthIfRequested();
            var marker = Path.Combine(temporaryRoot, "health", token.ToString("D") + ".ok");
            return File.Exists(marker) &&
                File.ReadAllText(marker).Trim() == CommunityGameVersion();
        }
        finally
        {
            System.Environment.SetEnvironmentVariable(
                "LORBETRA_UPDATE_HEALTH_TOKEN", previousToken);
            System.Environment.SetEnvironmentVariable(
                "LORBETRA_UPDATE_STATE_DIR", previousState);
            if (Directory.Exists(temporaryRoot))
            {
                Directory.Delete(temporaryRoot, true);
            }
        }
    }

    /// <summary>
    /// Rejects the pick outside the Upgrade phase, for a normal upgrade with no embers left, or
    /// when CanApplyNormalUpgrade refuses it. Realm-shift rewards cost no ember.
    /// </summary>
    private bool ApplyUpgrade(string id)
    {
        var isRealmShiftReward = FortDefenseRealmShiftRewards.IsReward(id);
        if (_phase != GamePhase.Upgrade || (!isRealmShiftReward && _embers <= 0) ||
            !CanApplyNormalUpgrade(id))
        {
            return false;
        }
        // With more than one ember before spending, the current choices are marked skipped and the
        // offer seed is advanced later. For example, 3 embers drop to 2 and the seed is rehashed.
        // With 1 ember this skip does not happen.
        var skipsRemainingOffer = !isRealmShiftReward && _embers > 1;
        if (skipsRemainingOffer)
        {
            MarkCurrentUpgradeChoicesSkipped();
        }

        if (!isRealmShiftReward)
        {
            _embers--;
            _embersSpentThisRun++;
        }
        _discoveredUpgradeIds.Add(id);
        PlaySfx(
            DamageAxisPassiveSelectionSfx(id),
            1f,
            0.08);
        // The three level tables are checked in order. An id found in none of them still costs an
        // ember, plays its sound and is recorded as discovered.
        if (_upgradeLevels.ContainsKey(id))
        {
            // The level rises before the effects below, so an effect that reads this id's own
            // level sees the new value. For example, wisp_lantern at new level 1 adds 1 + 1/2 = 1
            // reroll, and at level 2 it adds 2.
            _upgradeLevels[id]++;
            if (FortDefenseRealmShiftRewards.IsReward(id))
            {
                ApplyRealmEchoReward(id);
                _realmShiftRewardActive = false;
            }
            if (id == "palisade")
            {
                _fortMaxHp += 70;
                // Max health rises by 70 first, so the 80-point heal is capped against the raised
                // maximum.
                _fortHp = Math.Min(_fortMaxHp, _fortHp + 80);
            }
            else if (id == "hearth")
            {
                _fortHp = Math.Min(_fortMaxHp, _fortHp + 90 * _clan.RepairMultiplier);
            }
            else if (id == "name_ribbon")
            {
                RepairFort(50);
            }
            else if (id == "wisp_lantern")
            {
                AddRerolls(1 + _upgradeLevels["wisp_lantern"] / 2);
            }
            else if (id == "wisp_lantern_web")
            {
                AddRerolls(2 + _upgradeLevels["wisp_lantern_web"]);
            }
            else if (id == "clan_storehouses" || id == "granaries")
            {
                // Both ids read both levels. For example, granaries at 2 and storehouses at 0 give
                // +69 max health and an 80-point repair.
                _fortMaxHp += 45 + _upgradeLevels["granaries"] * 12;
                RepairFort(80 + _upgradeLevels["clan_storehouses"] * 20);
            }
            else if (id == "sacred_well")
            {
                // An ember is refunded only on even levels: level 2 gives +1, while levels 1 and 3
                // give nothing.
                _embers += _upgradeLevels["sacred_well"] % 2 == 0 ? 1 : 0;
                RepairFort(90);
            }
            else if (id == "trade_caravan")
            {
                AddRerolls(1);
            }
            else if (id == "royal_treasury")
            {
                _luck++;
                AddRerolls(1);
            }
            else if (id == "shield_banner" || id == "interlocking_shields" ||
                     id == "chainmail" || id == "reinforced_gates" ||
                     id == "clan_hall")
            {
                // For example, shield_banner at 1 and chainmail at 2 add 45 + 12 + 20 = 77 max
                // health.
                _fortMaxHp += 45 + _upgradeLevels["shield_banner"] * 12 +
                              _upgradeLevels["chainmail"] * 10;
                RepairFort(70);
            }
            else if (id == "ritual_circle" || id == "moon_ritual")
            {
                // The repair base is 90, plus 35 per moon ritual
                // level.
                RepairFort(90 + _upgradeLevels["moon_ritual"] * 35);
            }
            else if (id == "morale_feast" || id == "victory_feast")
            {
                RepairFort(55 + _upgradeLevels["victory_feast"] * 25);
                _moraleTimer = 0;
                // Only victory_feast adds a reroll; morale_feast passes 0.
                AddRerolls(id == "victory_feast" ? 1 : 0);
            }
            else if (id == "weather_rites")
            {
                _weatherTimer = 0;
                AddVfx("upgrade.weather_rites", FortPosition,
                    420.0f, 0.65);
            }
            else if (id == "terrain_works" || id == "stone_walls" || id == "hill_fort")
            {
                _fortMaxHp += 35 + _upgradeLevels["stone_walls"] * 14 +
                              _upgradeLevels["hill_fort"] * 10;
                RepairFort(55);
            }
            else if (IsOuterWallUpgrade(id))
            {
                // Ring upgrades throw away the current segments and rebuild them.
                if (id == "outer_palisade_ring" || id == "stone_outworks" || id == "fallback_rings")
                {
                    _wallSegments.Clear();
                    EnsureWallSegments();
                    PlaySfx("wall.build", 1f, 0.2);
                }
                else if (id == "emergency_wall_patch")
                {
                    EnsureWallSegments();
                    // Segments are ranked by health fraction, with MaxHp floored at 1 to avoid
                    // dividing by zero, and the weakest 3 + level are healed. At level 1, four
                    // segments each gain 57% of their max, with negative health treated as 0 and
                    // the result capped at max.
                    foreach (var segment in _wallSegments.OrderBy(segment =>
                        segment.Hp / Math.Max(1f, segment.MaxHp)).Take(
                            3 + _upgradeLevels["emergency_wall_patch"]))
                    {
                        segment.Hp = Math.Min(
                            segment.MaxHp,
                            Math.Max(segment.Hp, 0f) +
                            segment.MaxHp *
                            (0.45f + _upgradeLevels["emergency_wall_patch"] * 0.12f));
                        AddVfx(
                            "upgrade.emergency_wall_patch",
                            segment.Position, 120f, 0.45);
                    }
                    PlaySfx("wall.patch", 1f, 0.22);
                }
                else
                {
                    EnsureWallSegments();
                    PlaySfx(
                        id == "repair_crews" ? "wall.repair" : "wall.ogham_pulse",
                        1f, 0.22);
                }
                // Every segment then has its max raised, never lowered, to its ring's value and
                // heals 45% of max, capped.
                foreach (var segment in _wallSegments)
                {
                    segment.MaxHp = Math.Max(segment.MaxHp, WallSegmentMaxHp(segment.Ring));
                    segment.Hp = Math.Min(
                        segment.MaxHp, segment.Hp + segment.MaxHp * 0.45f);
                }
                // The two ring-building ids add 45 max health, and the other outer-wall ids add
                // 18.
                _fortMaxHp += id == "outer_palisade_ring" || id == "stone_outworks"
                    ? 45
                    : 18;
                RepairFort(45);
            }
            else if (id == "living_ogham")
            {
                RepairFort(95);
            }
            else if (id == "sacred_ogham")
            {
                _oghamPulseTimer = 0;
                RepairFort(45);
                AddVfx(
                    "upgrade.sacred_ogham", FortPosition, 320f,
                    0.65);
            }
            else if (id == "great_forge")
            {
                _forgePulseTimer = 0;
                RepairFort(45);
                AddVfx(
                    "vfx.forge_burst", FortPosition, 320f,
                    0.65);
            }
            else if (id == "master_smith")
            {
                _luck++;
            }
            else if (id == "drunken_warrior")
            {
                // The warrior starts 260 below the fort and 280 to its left.
                _drunkenWarriorPosition = FortPosition + new Vector2(-280, 260.0f);
                // Resetting the timer makes the warrior act from the new spot right away.
                _drunkenWarriorTimer = 0;
                AddVfx("vfx.drunken_whirl", _drunkenWarriorPosition, DrunkenWarriorRadius(), 0.65);
            }
            else if (id == "drunken_bard")
            {
                _bardSongTimer = 0;
                AddVfx("vfx.bard_song", FortPosition, 340, 0.85);
            }
        }
        else if (_championUpgradeLevels.ContainsKey(id))
        {
            _championUpgradeLevels[id]++;
            if (id == "oathbond")
            {
                // Max health rises by 32.
                _fortMaxHp += 32f;
                // The 46-point heal is capped against the already raised maximum.
                _fortHp = Math.Min(_fortMaxHp, _fortHp + 46);
            }
            else if (id == "mastery")
            {
                _abilityOneCooldown = Math.Max(0, _abilityOneCooldown - 2);
                _abilityTwoCooldown = Math.Max(0, _abilityTwoCooldown - 2);
            }
        }
        else if (_passiveUpgradeLevels.ContainsKey(id))
        {
            var rarity = CurrentPassiveRarity(id);
            // A passive grows by its rarity weight rather than by 1. For oath_recovery with weight
            // 2 and a new level of 2, the repair is (32 + 12) × 2 = 88.
            _passiveUpgradeLevels[id] += PassiveRarityWeight(rarity);
            if (id == "oath_recovery")
            {
                RepairFort((32 + _passiveUpgradeLevels[id] * 6) *
                           PassiveRarityWeight(rarity));
            }
        }

        // The seed is only advanced when embers remain for another pick, and the hash includes the
        // id, ember count and kill count.
        if (skipsRemainingOffer && _embers > 0)
        {
            AdvanceUpgradeOfferSeed(
                StableChoiceHash($"picked:{id}:{_embers}:{_kills}"));
        }
        // A realm-shift reward ends the upgrade step and starts the next wave at once.
        if (isRealmShiftReward)
        {
            BeginNextWave();
            return true;
        }
        // The screen is left only when embers are spent and no ogham stones are available;
        // otherwise the panel is redrawn for further picks.
        if (!isRealmShiftReward && _embers <= 0 &&
            OghamAvailableStoneCount() == 0)
        {
            ContinueUpgradeScreen();
            return true;
        }
        RenderUpgradePanel();
        return true;
    }

    /// <summary>
    /// Category passives get one sound, damage-type passives another, and every other id falls back
    /// to the general selection sound.
    /// </summary>
    private static string DamageAxisPassiveSelectionSfx(string id)
    {
        return id switch
        {
            "melee_pressure" or
            "status_weaving" or
            "projectile_focus" or
            "siege_focus" or
            "spellcraft" => "passive.category_attuned",
            "spirit_potency" or
            "physical_potency" or
            "fire_potency" or
            "frost_potency" or
            "bleed_potency" => "passive.type_attuned",
            _ => "upgrade.select"
        };
    }
}
