/*
 * Plays runs the way a player does and checks phases, counters, HUD text and the files a run
 * writes. Tests that need a mid-run state don't play up to it. GameWithCheckpoint starts Rí's
 * first wave once, keeps that real checkpoint's JSON in a static field, and writes an edited deep
 * copy into a new user folder for each test; ResumeCheckpoint then raises the fort's health and
 * presses Resume. The champion's position and aim are read from the last frame's draw commands,
 * and offers are compared as the joined text of their buttons.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using Xunit;

namespace MelreDex.Runtime.Tests;

/// <summary>
/// A run as the player plays it: the in-run controls, the waves, the screens between them, the result
/// screen and the checkpoint that carries a run over to a later session.
/// </summary>
public class RunJobsTests
{
    private const string CheckpointFile = "fort-defense-checkpoint-v1.json";
    private const string RecordsFile = "fort-defense-records.cfg";

    /// <summary>
    /// Holds the JSON of the first checkpoint GameWithCheckpoint produced and reuses it for later
    /// calls. Callers always get a deep copy, so one test's edits never reach another test.
    /// </summary>
    private static JsonObject _savedCheckpoint;

    // ---- In-run controls and waves ----

    [Fact]
    public void MovementKeysMoveTheChampionAndSetItsAim()
    {
        using var game = new Game();
        StartFirstWave(game);
        var start = ChampionShadow(game);
        // D stays held through the wait, and 0.3 s of game time has to move the champion more than
        // 20 px east.
        game.Key(Key.D);
        game.Wait(0.3);
        var right = ChampionShadow(game);
        Assert.True(right.X - start.X > 20f, $"D moved the champion from {start} to {right}");
        // The aim line is 30 px long and points along the last movement direction.
        Assert.Equal(new Vector2(30f, 0f), ChampionAim(game));
        // D is released before W is pressed, so the second aim points straight north, which is
        // negative Y.
        game.Key(Key.D, false);
        game.Key(Key.W);
        game.Wait(0.3);
        Assert.True(ChampionShadow(game).Y - right.Y < -20f, "W moved the champion north");
        Assert.Equal(new Vector2(0f, -30f), ChampionAim(game));
    }

    [Fact]
    public void AControllerMovesAttacksPausesWithStartResumesWithBAndChangesSpeedWithBack()
    {
        using var game = new Game();
        StartFirstWave(game, "clan_farraige");
        var start = ChampionShadow(game);
        // Full upward stick deflection moves north like W. The stick is then centred so the
        // champion stops.
        game.Axis(JoyAxis.LeftY, -1f);
        game.Wait(0.3);
        Assert.True(ChampionShadow(game).Y - start.Y < -20f, "the left stick did not move the champion north");
        game.Axis(JoyAxis.LeftY, 0f);
        Assert.Equal(0, game.Runtime.ProjectileCount);
        // The shot exists within the frame the trigger is pulled. Farraige fires along its aim, so
        // no enemy needs to be in reach.
        game.Axis(JoyAxis.TriggerRight, 1f);
        Assert.True(game.Runtime.ProjectileCount > 0, "the right trigger fired no shot");
        game.Axis(JoyAxis.TriggerRight, 0f);

        game.Pad(JoyButton.Start);
        Assert.True(game.Shows("RunMenuStatsText"), "Start did not open the run menu");
        game.Pad(JoyButton.B);
        Assert.False(game.Shows("RunMenuStatsText"), "B did not close the run menu");
        // Up from the menu's first button wraps to its last, Resume Battle; letting go of A presses it, so A is not read as ability 1.
        game.Pad(JoyButton.Start);
        game.Pad(JoyButton.DpadUp);
        // The ?. keeps a missing focus owner from throwing, so the assertion reports it as a
        // failure instead.
        Assert.Equal("CloseRunMenuButton", game.Tree.Root.GuiGetFocusOwner()?.Name);
        game.Pad(JoyButton.A);
        Assert.False(game.Shows("RunMenuStatsText"), "A on Resume Battle did not close the run menu");
        Assert.Equal("[A/Cross] Tide Channel", game.Text("AbilityOneButton"));
        Assert.Equal("1x", game.Text("GameSpeedButton"));
        // Back steps the run speed once, from 1x to 2x.
        game.Pad(JoyButton.Back);
        Assert.Equal("2x", game.Text("GameSpeedButton"));
    }

    [Fact]
    public void TheDPadMovesTheFocusAndAPressesTheFocusedButton()
    {
        using var game = new Game();
        // A single Down on the play-mode screen focuses Offline Play. Pad presses in one frame and
        // releases in the next.
        game.Pad(JoyButton.DpadDown);
        Assert.Equal("PlayModeOfflineButton", game.Tree.Root.GuiGetFocusOwner()?.Name);
        game.Pad(JoyButton.A);
        Assert.Equal("Start Defense", game.Text("MainMenuStartButton"));
    }

    [Fact]
    public void SpaceMakesAManualAttackAlongTheAim()
    {
        using var game = new Game();
        // A ranged champion fires along its aim even with no enemy in reach.
        StartFirstWave(game, "clan_farraige");
        // No shot exists before Space, and the count is read in the frame after the key goes down.
        Assert.Equal(0, game.Runtime.ProjectileCount);
        game.Key(Key.Space);
        Assert.True(game.Runtime.ProjectileCount > 0, "Space fired no shot");
    }

    [Fact]
    public void AbilityAndTechniqueKeysAndHudButtonsCastAndStartCooldowns()
    {
        // The edits give Rí the third skill and the Shield Throw technique, so every ability and
        // technique button exists after resume.
        using var game = ResumeCheckpoint(checkpoint =>
        {
            checkpoint["MajorUpgradeLevels"]!["third_skill"] = 1;
            checkpoint["ChampionUpgradeLevels"]!["ri_shield_throw"] = 1;
        });
        // Right after resume the wave is under way, but no enemy has spawned yet.
        Assert.Equal(("Playing", 0), (game.Runtime.PhaseName, game.Runtime.EnemyCount));
        Assert.False(game.Find<Button>("AbilityOneButton").Disabled);
        game.Key(Key.Q);
        // A cast starts the cooldown, which shows as the button becoming disabled.
        Assert.True(game.Find<Button>("AbilityOneButton").Disabled, "Q did not cast ability 1");
        game.Press("AbilityTwoButton");
        Assert.True(game.Find<Button>("AbilityTwoButton").Disabled, "the HUD button did not cast ability 2");
        game.Key(Key.R);
        Assert.True(game.Find<Button>("AbilityThreeButton").Disabled, "R did not cast the third skill");
        // R already cast ability 3, so the smoke call returns false while it cools down.
        Assert.False(game.Runtime.ActivateAbilityForSmoke(3));

        // A technique needs an enemy on the field; the run then also casts it by itself in the same frame.
        Assert.False(game.Shows("TechniqueTwoButton"));
        // Allows up to 5 s of game time for the first enemy; without one, no technique can be
        // used.
        Assert.True(game.WaitFor(() => game.Runtime.EnemyCount > 0, 5));
        game.Key(Key.Key1);
        Assert.True(game.Find<Button>("TechniqueOneButton").Disabled, "the unlocked technique was not used");

        // The pointer on a HUD button opens its card; the wheel scrolls a card too long for it, and not a short one.
        game.Hover("TechniqueOneButton");
        Assert.StartsWith("Shield Throw\n", game.Text("HoverInfoText"));
        var scroll = game.Find<RichTextLabel>("HoverInfoText").GetVScrollBar();
        game.Mouse(MouseButton.WheelDown);
        // Shield Throw's card is long enough to scroll, and WheelUp brings the bar back to the
        // top.
        Assert.True(scroll.Value > 0, "the wheel did not scroll the long card");
        game.Mouse(MouseButton.WheelUp);
        Assert.Equal(0, scroll.Value);
        game.Hover("AbilityOneButton");
        game.Mouse(MouseButton.WheelDown);
        // Ability 1's card fits as it is, so the wheel leaves the bar at 0.
        Assert.Equal(0, scroll.Value);
    }

    [Fact]
    public void AbilityThreeStaysLockedWithoutTheThirdSkill()
    {
        using var game = new Game();
        StartFirstWave(game);
        Assert.False(game.Shows("AbilityThreeButton"));
        Assert.False(game.Runtime.ActivateAbilityForSmoke(3));
        // The first cast of ability 1 succeeds; a second during its cooldown fails.
        Assert.True(game.Runtime.ActivateAbilityForSmoke(1));
        Assert.False(game.Runtime.ActivateAbilityForSmoke(1));
    }

    [Fact]
    public void WavesAreFoughtAndContinueStartsTheNextGrantingStartingEmbersOnlyOnce()
    {
        using var game = new Game();
        // The opening screen's ember is replaced by the clan's starting embers (none for Rí).
        StartFirstWave(game);
        // The tuple checks phase, wave and embers in one assertion, so a failure shows all three
        // values.
        Assert.Equal(("Playing", 1, 0), (game.Runtime.PhaseName, game.Runtime.Wave, game.Runtime.Embers));
        int kills = 0;
        SetGameSpeed(game, "8x");
        // The kill label can hide once the wave ends, so the last count seen while it was visible
        // is kept. The count is the label's second space-separated word. The wave gets 120 s of
        // game time at 8x.
        Assert.True(game.WaitFor(() =>
        {
            if (game.Text("KillCounterLabel") is { } text) kills = int.Parse(text.Split(' ')[1]);
            return game.Runtime.PhaseName != "Playing";
        }, 120), "wave 1 never ended");
        // Finishing wave 1 earns one ember and records wave 1 as Rí's best wave.
        Assert.Equal(("Upgrade", 1, 1), (game.Runtime.PhaseName, game.Runtime.Wave, game.Runtime.Embers));
        Assert.True(kills > 0, "no kill was counted");
        Assert.Equal(1, game.Runtime.BestWaveForClanForSmoke("clan.ri"));

        // Skipping a later screen keeps the earned ember for the next wave.
        game.Press("ContinueWaveButton");
        Assert.Equal(("Playing", 2, 1), (game.Runtime.PhaseName, game.Runtime.Wave, game.Runtime.Embers));
        Assert.True(game.WaitFor(() => game.Runtime.EnemyCount > 0, 5));
    }

    [Fact]
    public void RunMenuPausesTheWorldUntilClosed()
    {
        using var game = new Game();
        StartFirstWave(game);
        // One second of play lets enemies spawn, so a frozen count can be told apart from an empty
        // field.
        game.Wait(1);
        game.Press("RunMenuButton");
        Assert.True(game.Shows("RunMenuStatsText") && game.Shows("RunMenuBackdrop"));
        Assert.Contains("Wave 1", game.Text("RunMenuStatsText"));
        var enemies = game.Runtime.EnemyCount;
        var shadow = ChampionShadow(game);
        // Four seconds with the menu open must change neither the enemy count nor the champion's
        // position.
        game.Wait(4);
        Assert.Equal(enemies, game.Runtime.EnemyCount);
        Assert.Equal(shadow, ChampionShadow(game));
        game.Press("CloseRunMenuButton");
        Assert.False(game.Shows("RunMenuStatsText"));
        // Once the menu is closed, the enemy count has to change within 6 s.
        Assert.True(game.WaitFor(() => game.Runtime.EnemyCount != enemies, 6), "the world stayed frozen");
    }

    [Fact]
    public void EndRunNeedsTwoPressesThenBanksXpDeedsAndUnlockProgress()
    {
        using var game = ResumeCheckpoint(checkpoint =>
        {
            // Resuming after wave 8, with 300 kills, gives the ended run XP, deeds and unlock
            // progress to bank.
            checkpoint["CompletedWave"] = 8;
            checkpoint["NextWave"] = 9;
            checkpoint["Kills"] = 300;
        });
        game.Press("RunMenuButton");
        // The first press only arms the button and changes its label.
        game.Press("EndRunButton");
        Assert.Equal("Confirm End Run", game.Text("EndRunButton"));
        // Closing the menu disarms it: a reopened menu asks for both presses again.
        game.Press("CloseRunMenuButton");
        game.Press("RunMenuButton");
        Assert.Equal("End Run", game.Text("EndRunButton"));
        // After reopening, one press only arms again and leaves the run in Playing; the second
        // press ends it.
        game.Press("EndRunButton");
        Assert.Equal("Playing", game.Runtime.PhaseName);
        game.Press("EndRunButton");
        Assert.Equal("Defeat", game.Runtime.PhaseName);
        // Wave 9 in the title comes from the checkpoint's NextWave.
        Assert.Equal("Run Ended by Oath at Wave 9", game.Text("ResultTitleLabel"));
        var xp = game.Runtime.ClanXpForSmoke("clan.ri");
        Assert.True(xp > 0);
        Assert.False(File.Exists(game.UserFile(CheckpointFile)), "the ended run can still be resumed");

        var records = new ConfigFile();
        Assert.Equal(Error.Ok, records.Load(game.UserFile(RecordsFile)));
        Assert.Equal(xp, (int)records.GetValue("clan_xp", "clan.ri"));
        Assert.True((int)records.GetValue("clan_deed_progress", "deed.ri.structure_guard") > 0);
        Assert.True((int)records.GetValue("clan_unlock_progress", "clan.dorcha") > 0);
        Assert.NotEqual(string.Empty, (string)records.GetValue("run_rewards", "completed_run_ids"));
        // A later session loads the banked XP back.
        using var later = new Game(game.UserDirectory);
        Assert.Equal(xp, later.Runtime.ClanXpForSmoke("clan.ri"));
    }

    [Fact]
    public void ResultScreenSkipsTheCeremonyRetriesTheClanAndReturnsToClanSelect()
    {
        using var game = new Game();
        // Darach enters wave 1, and the run is ended at once with two End Run presses.
        StartFirstWave(game, "clan_darach");
        game.Press("RunMenuButton");
        game.Press("EndRunButton");
        game.Press("EndRunButton");
        var xp = game.Runtime.ClanXpForSmoke("clan.darach");
        Assert.True(xp > 0);
        // XP is banked at once, but the panel counts up from +0 during the ceremony. Skipping
        // jumps it to the full amount and brings up the build card button.
        Assert.Equal("+0 Run XP", game.Text("ResultXpPanelValue"));
        game.Press("ResultSkipCeremonyButton");
        Assert.Equal($"+{xp} Run XP", game.Text("ResultXpPanelValue"));
        Assert.False(game.Shows("ResultSkipCeremonyButton"));
        Assert.True(game.Shows("ResultBuildCardButton"));

        game.Press("RetryRunButton");
        // Retry starts a new run for the same clan, back on the opening upgrade screen at wave 0.
        Assert.Equal(("clan.darach", "Upgrade", 0), (game.Runtime.SelectedClanId, game.Runtime.PhaseName, game.Runtime.Wave));

        // ForceDefeatForSmoke ends the retried run directly. The 0.1 s wait lets the ceremony
        // begin before Enter is pressed.
        Assert.True(game.Runtime.ForceDefeatForSmoke());
        game.Wait(0.1);
        // Any key finishes the ceremony as well.
        game.Key(Key.Enter);
        game.Key(Key.Enter, false);
        Assert.False(game.Shows("ResultSkipCeremonyButton"));
        game.Press("ClanSelectReturnButton");
        Assert.True(game.Shows("ClanCarouselNextButton") && !game.Shows("ResultTitleLabel"));
    }

    // ---- Between waves ----

    [Fact]
    public void TakingAnUpgradeSpendsAnEmberAndRaisesItsLevel()
    {
        using var game = new Game();
        // Wave 1 ends with exactly one ember, so a single purchase uses it up.
        PlayFirstWave(game);
        Assert.Equal(1, game.Runtime.Embers);
        game.Press("FortUpgradeChoice0Button");
        // UpgradeLevel, passed as a method group, maps each fort upgrade id to its level. The sum
        // is 1 whichever upgrade the first slot offered.
        Assert.Equal(1, FortDefenseUpgradeCatalog.FortUpgradeIds.Sum(game.Runtime.UpgradeLevel));
        Assert.Equal(0, game.Runtime.Embers);
        // With no ember left the screen closes and the next wave starts.
        Assert.Equal(("Playing", 2), (game.Runtime.PhaseName, game.Runtime.Wave));
    }

    [Fact]
    public void RerollUsesOneRerollAndChangesTheOffers()
    {
        using var game = new Game();
        PlayFirstWave(game);
        // All offers are joined into one string of button texts, so a change in any slot counts as
        // a change.
        var before = OfferTexts(game);
        Assert.Equal("Reroll Options (4)", game.Text("RerollUpgradeButton"));
        game.Press("RerollUpgradeButton");
        Assert.Equal("Reroll Options (3)", game.Text("RerollUpgradeButton"));
        Assert.NotEqual(before, OfferTexts(game));
        // A reroll spends no ember: the ember is still 1 and the screen stays open.
        Assert.Equal(("Upgrade", 1), (game.Runtime.PhaseName, game.Runtime.Embers));
    }

    [Fact]
    public void OghamGridPlacesGatheredStonesAndReturnsToTheUpgrades()
    {
        using var game = new Game();
        PlayFirstWave(game);
        // Before any stone is granted, the grid's open button is disabled.
        Assert.True(game.Find<Button>("OghamGridOpenButton").Disabled, "the grid opens with no stone gathered");
        game.Runtime.GrantOghamStoneCacheForSmoke("Ward", 1);
        game.Runtime.GrantOghamStoneCacheForSmoke("Spear", 1);
        game.Press("OghamGridOpenButton");
        Assert.False(game.Shows("FortUpgradeChoice0Button"));
        game.Press("OghamKindWardButton");
        game.Press("OghamSocket0Button");
        // Placing the Ward in socket 0 takes it out of the inventory.
        Assert.Equal(0, game.Runtime.OghamStoneInventoryForSmoke("Ward"));
        // Replacing a stone gives the old one back.
        game.Press("OghamKindSpearButton");
        game.Press("OghamSocket0Button");
        // The Ward is back in hand and the Spear is used, while the placed count stays at 1/8.
        Assert.Equal((1, 0), (game.Runtime.OghamStoneInventoryForSmoke("Ward"), game.Runtime.OghamStoneInventoryForSmoke("Spear")));
        Assert.Contains("Placed: 1/8", game.Text("OghamInscriptionStatus"));
        // The smoke helper puts the returned Ward in socket 1. That makes 2/8 placed with nothing
        // left in hand, as the open button then reports.
        Assert.True(game.Runtime.PlaceOghamStoneForSmoke(1, "Ward"));
        Assert.Contains("Placed: 2/8", game.Text("OghamInscriptionStatus"));
        game.Press("OghamInscriptionReturnButton");
        Assert.True(game.Shows("FortUpgradeChoice0Button"));
        Assert.Equal("Ogham Grid - 2/8 placed, 0 gathered", game.Text("OghamGridOpenButton"));
    }

    [Fact]
    public void DefeatingABossOffersAMajorOathThenABossVow()
    {
        using var game = ResumeCheckpoint(checkpoint =>
        {
            checkpoint["CompletedWave"] = 7;
            checkpoint["NextWave"] = 8;
            // Resuming into wave 8 starts a boss fight, and weapon level 40 lets the champion win
            // it within 60 s.
            checkpoint["ChampionUpgradeLevels"]!["weapon"] = 40;
        });
        Assert.True(game.Runtime.IsBossFightActive);
        Assert.True(game.WaitFor(() => game.Runtime.PhaseName != "Playing", 60), "the boss was not beaten");
        Assert.Equal(("MajorUpgrade", 1), (game.Runtime.PhaseName, game.Runtime.BossesDefeated));
        Assert.True(game.Find<Button>("ContinueWaveButton").Disabled, "a major oath can be skipped");
        game.Press("FortUpgradeChoice0Button");
        // Taking the first major oath leads straight to the boss-vow choice, which offers no
        // reroll.
        Assert.Equal(1, FortDefenseUpgradeCatalog.MajorFortUpgradeIds.Sum(game.Runtime.MajorUpgradeLevel));

        Assert.Equal("BossVow", game.Runtime.PhaseName);
        Assert.True(game.Find<Button>("ContinueWaveButton").Disabled, "a boss vow can be skipped");
        Assert.False(game.Shows("RerollUpgradeButton"));
        game.Press("FortUpgradeChoice1Button");
        Assert.Equal(1, game.Runtime.BossVowCountForSmoke);
        // Picking a vow starts wave 9.
        Assert.Equal(("Playing", 9), (game.Runtime.PhaseName, game.Runtime.Wave));
    }

    [Fact]
    public void MajorOathsCanBeRerolledWithNoEmberLeft()
    {
        using var game = new Game();
        // The smoke helper opens a major-oath screen in a fresh game with no embers, which shows a
        // reroll there needs none.
        Assert.True(game.Runtime.EnterMajorUpgradeForSmoke());
        Assert.Equal(0, game.Runtime.Embers);
        var before = OfferTexts(game);
        game.Press("RerollUpgradeButton");
        Assert.NotEqual(before, OfferTexts(game));
        Assert.Equal("MajorUpgrade", game.Runtime.PhaseName);
    }

    [Fact]
    public void NamedEnemyFateSlaysForAPassiveOrSparesAnAlly()
    {
        using var game = new Game();
        Assert.True(game.Runtime.PrepareNamedEnemyFateScreenshotForSmoke());
        Assert.True(game.Shows("NamedEnemyFatePreview"));
        // The ?? treats a missing Continue button the same as a disabled one, since either way the
        // fate can't be skipped.
        Assert.True(game.Find<Button>("ContinueWaveButton")?.Disabled ?? true);
        // The first fort choice slays the enemy: melee_pressure rises to 1, and the normal upgrade
        // screen follows.
        game.Press("FortUpgradeChoice0Button");
        Assert.Equal(1, game.Runtime.PassiveUpgradeLevel("melee_pressure"));
        Assert.Equal("Upgrade", game.Runtime.PhaseName);

        Assert.True(game.Runtime.PrepareNamedEnemyFateScreenshotForSmoke());
        var troops = game.Runtime.TroopCountForSmoke;
        // The first passive choice spares the enemy and adds one troop. The level check of 0
        // relies on the second preparation not keeping the first slay's level.
        game.Press("PassiveUpgradeChoice0Button");
        Assert.Equal(troops + 1, game.Runtime.TroopCountForSmoke);
        Assert.Equal(0, game.Runtime.PassiveUpgradeLevel("melee_pressure"));
        Assert.Equal(0, game.Runtime.PendingNamedEnemyFateCountForSmoke);
    }

    [Fact]
    public void ScoutingPreparationStartsTheScoutedWave()
    {
        Game game = null;
        // Each Scout Watch level gives the watch-stone a 10% chance (50% at level 5): resume until it speaks.
        for (int seed = 1; seed <= 16 && game == null; seed++)
        {
            var candidate = ResumeCheckpoint(checkpoint =>
            {
                checkpoint["UpgradeLevels"]!["scout_watch"] = 5;
                checkpoint["ContinuationSeed"] = seed;
            });
            if (candidate.Runtime.PhaseName == "PreWaveScouting") game = candidate;
            else candidate.Dispose();
        }
        Assert.NotNull(game);
        using (game)
        {
            // Scouting comes before wave 1, so the wave is still 0 and Continue is hidden.
            Assert.Equal(0, game.Runtime.Wave);
            Assert.False(game.Shows("ContinueWaveButton"));
            Assert.True(game.Shows("ScoutingReportText") && game.Shows("ScoutingChoice2Button"));
            // The preparation's name is the first line of its button text, and it must appear in
            // the lore label once the wave starts.
            var preparation = game.Text("ScoutingChoice0Button").Split('\n')[0];
            game.Press("ScoutingChoice0Button");
            Assert.Equal(("Playing", 1), (game.Runtime.PhaseName, game.Runtime.Wave));
            Assert.Contains(preparation, game.Text("LoreLabel"));
        }
    }

    // ---- Checkpoint ----

    [Fact]
    public void NextWaveSavesACheckpointThatANewSessionResumes()
    {
        using var game = new Game();
        game.StartOfflineRun("clan_darach");
        Assert.False(File.Exists(game.UserFile(CheckpointFile)));
        // The opening upgrade screen writes no checkpoint. Taking its first upgrade starts wave 1,
        // and that writes the checkpoint.
        game.Press("FortUpgradeChoice0Button");
        Assert.Equal(("Playing", 1), (game.Runtime.PhaseName, game.Runtime.Wave));
        Assert.True(File.Exists(game.UserFile(CheckpointFile)), "no checkpoint when the wave began");

        // A second game on the same folder acts as the next session. With a checkpoint present,
        // the menu offers Resume in place of Start.
        using var later = new Game(game.UserDirectory);
        later.Press("PlayModeOfflineButton");
        Assert.False(later.Shows("MainMenuStartButton"));
        Assert.Equal("Resume Defense - Clann Darach, Wave 1", later.Text("MainMenuResumeButton"));
        later.Press("MainMenuResumeButton");
        Assert.Equal(("clan.darach", "Playing", 1), (later.Runtime.SelectedClanId, later.Runtime.PhaseName, later.Runtime.Wave));
        // The resumed run keeps the one upgrade taken before the checkpoint was saved.
        Assert.Equal(1, FortDefenseUpgradeCatalog.FortUpgradeIds.Sum(later.Runtime.UpgradeLevel));
        Assert.True(File.Exists(later.UserFile(CheckpointFile)));
    }

    [Fact]
    public void NewDefenseAsksBeforeDiscardingTheCheckpoint()
    {
        using var game = GameWithCheckpoint(_ => { });
        game.Press("MainMenuNewDefenseButton");
        game.Press("CheckpointKeepButton");
        Assert.True(File.Exists(game.UserFile(CheckpointFile)));
        Assert.True(game.Shows("MainMenuResumeButton"));

        // While the confirmation is open the Resume entry is hidden. Confirming deletes the
        // checkpoint and opens clan select.
        game.Press("MainMenuNewDefenseButton");
        Assert.False(game.Shows("MainMenuResumeButton"));
        game.Press("CheckpointConfirmNewButton");
        Assert.False(File.Exists(game.UserFile(CheckpointFile)));
        Assert.True(game.Shows("ClanCarouselNextButton"));
    }

    // ---- Rules ----

    public static TheoryData<string, bool> UnresumableCheckpoints => new()
    {
        { "talents", true },
        { "vow", false },
        { "clan", false },
    };

    /// <summary>A changed talent build keeps the file for later; an unknown vow or clan can never resume and is deleted.</summary>
    [Theory]
    [MemberData(nameof(UnresumableCheckpoints))]
    public void ResumeRefusesACheckpointItCannotRebuild(string mismatch, bool kept)
    {
        using var game = GameWithCheckpoint(checkpoint =>
        {
            // Each case changes one field of an otherwise valid checkpoint: a talent rank that
            // differs from the saved build, or a vow id or clan id that does not exist.
            switch (mismatch)
            {
                case "talents": checkpoint["TalentRanks"]!["ember_memory"] = 1; break;
                case "vow": checkpoint["SelectedVowId"] = "vow.unknown"; break;
                case "clan": checkpoint["ClanId"] = "clan.unknown"; break;
            }
        });
        // Resume is refused, so the game stays on the main menu at wave 0. Only the talent case
        // keeps the file and its Resume entry.
        game.Press("MainMenuResumeButton");
        Assert.Equal("MainMenu", game.Runtime.PhaseName);
        Assert.Equal(kept, File.Exists(game.UserFile(CheckpointFile)));
        Assert.Equal(kept, game.Shows("MainMenuResumeButton"));
        Assert.Equal(0, game.Runtime.Wave);
    }

    [Theory]
    [InlineData(9, 5)]
    [InlineData(-2, 0)]
    public void RerollsStayBetweenZeroAndFive(int saved, int expected)
    {
        // A saved 9 is clamped to 5 and -2 to 0; the run menu's stats show the clamped count.
        using var game = ResumeCheckpoint(checkpoint => checkpoint["Rerolls"] = saved);
        game.Press("RunMenuButton");
        Assert.Contains($"Rerolls {expected}", game.Text("RunMenuStatsText"));
    }

    public static TheoryData<string> RefusedCheckpointFiles => new() { "broken", "version", "schema", "empty" };

    [Theory]
    [MemberData(nameof(RefusedCheckpointFiles))]
    public void CheckpointStoreSetsAsideAFileItCannotUse(string fault)
    {
        var directory = NewUserDirectory();
        try
        {
            var path = Path.Combine(directory, CheckpointFile);
            // The store is used on its own, without a running game, on a path in a fresh folder.
            var store = new FortDefenseCheckpointStore(path);
            // A missing file reads as no checkpoint, and a written one reads back with its clan.
            Assert.Null(store.Read("1.0").Checkpoint);
            Assert.True(store.Write(new FortRunCheckpoint { GameVersion = "1.0", ClanId = "clan.solais" }, out _));
            Assert.Equal("clan.solais", store.Read("1.0").Checkpoint.ClanId);
            var gameVersion = "1.0";
            // Each fault spoils the same file in one way: truncated JSON, reading with another
            // game version than was written, the schema number raised from 1 to 2, or a bare JSON
            // null.
            switch (fault)
            {
                case "broken": File.WriteAllText(path, "{\"ClanId\": "); break;
                case "version": gameVersion = "1.1"; break;
                // The replacement relies on the store writing SchemaVersion 1 with exactly this
                // spacing.
                case "schema": File.WriteAllText(path, File.ReadAllText(path).Replace("\"SchemaVersion\": 1", "\"SchemaVersion\": 2")); break;
                case "empty": File.WriteAllText(path, "null"); break;
            }
            // A refused file is moved aside: it is gone from its path, present at RejectedPath,
            // and the result carries an error text.
            var result = store.Read(gameVersion);
            Assert.Null(result.Checkpoint);
            Assert.NotEqual(string.Empty, result.Error);
            Assert.False(File.Exists(path));
            Assert.True(File.Exists(result.RejectedPath));
        }
        finally
        {
            // The folder and whatever is left in it are deleted even when an assertion fails.
            Directory.Delete(directory, true);
        }
    }

    // ---- The public self-checks of these parts ----

    [Fact]
    public void RunSelfChecksHold()
    {
        using var game = new Game();
        // Each self-check has its own message, so a failure names the check that broke.
        Assert.True(game.Runtime.RunLateWavePerformanceBudgetSmoke(), "late-wave performance budget");
        Assert.True(game.Runtime.RunBossMechanicAssetSmoke(), "boss mechanic assets");
        Assert.True(game.Runtime.RunChapterRosterSmoke(), "chapter roster");
        Assert.True(game.Runtime.RunBossVowTrackerSmoke(), "boss vow tracker");
        Assert.True(game.Runtime.RunEnemyAuraNamedEnemySmoke(), "enemy aura and named enemies");
    }

    // ---- Helpers ----

    /// <summary>From the play-mode screen into wave 1 of the clan's run, skipping the opening upgrade.</summary>
    private static void StartFirstWave(Game game, string clanButton = "clan_ri")
    {
        // StartOfflineRun ends on the opening upgrade screen, and Continue skips it into wave 1.
        game.StartOfflineRun(clanButton);
        game.Press("ContinueWaveButton");
    }

    /// <summary>Plays Rí's wave 1 at the top speed until its upgrade screen shows.</summary>
    private static void PlayFirstWave(Game game)
    {
        StartFirstWave(game);
        SetGameSpeed(game, "8x");
        Assert.True(game.WaitFor(() => game.Runtime.PhaseName == "Upgrade", 120), "wave 1 never ended");
    }

    private static void SetGameSpeed(Game game, string speed)
    {
        // Presses at most five times, once per speed, and stops when the label matches. With an
        // unknown label, the speed is left wherever the fifth press put it.
        for (int i = 0; i < 5 && game.Text("GameSpeedButton") != speed; i++)
            game.Press("GameSpeedButton");
    }

    /// <summary>
    /// Reads five slots per track for fort, champion and passive. Hidden slots give null, which
    /// string.Join writes as an empty string.
    /// </summary>
    private static string OfferTexts(Game game) => string.Join("|", new[] { "Fort", "Champion", "Passive" }
        .SelectMany(track => Enumerable.Range(0, 5).Select(i => game.Text($"{track}UpgradeChoice{i}Button"))));

    /// <summary>The champion's shadow circle in the last frame's drawing: its world position.</summary>
    private static Vector2 ChampionShadow(Game game) => (Vector2)game.Tree.LastFrameDrawCommands
        .Single(command => command.Kind == "DrawCircle" && (float)command.Args[1] == 18f && ((Color)command.Args[2]).A == 0.38f)
        .Args[0] - new Vector2(0f, 12f);

    /// <summary>The champion's 30 px aim line in the last frame's drawing.</summary>
    private static Vector2 ChampionAim(Game game)
    {
        // Single picks the one line of width 4 whose colour has red 0.92, and throws if there is
        // none or more than one. The difference is rounded so float error cannot break the exact
        // comparisons.
        var line = game.Tree.LastFrameDrawCommands.Single(command => command.Kind == "DrawLine" && (float)command.Args[3] == 4f && ((Color)command.Args[2]).R == 0.92f);
        var aim = (Vector2)line.Args[1] - (Vector2)line.Args[0];
        return new Vector2(MathF.Round(aim.X), MathF.Round(aim.Y));
    }

    private static string NewUserDirectory()
    {
        // Uses the same temporary-folder naming as Game, so the folder can be handed to it.
        var directory = Path.Combine(Path.GetTempPath(), "fort-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// A checkpoint the game itself saved as Rí's first wave began, edited by the test, in a fresh user folder;
    /// the game is on its main menu.
    /// </summary>
    private static Game GameWithCheckpoint(Action<JsonObject> edit)
    {
        // The first call plays into Rí's wave 1 once to get a checkpoint the game wrote itself.
        // That source game is disposed when this block ends.
        if (_savedCheckpoint == null)
        {
            using var source = new Game();
            StartFirstWave(source);
            _savedCheckpoint = JsonNode.Parse(File.ReadAllText(source.UserFile(CheckpointFile)))!.AsObject();
        }
        // Deep-cloned so the edit never changes the cached JSON.
        var checkpoint = (JsonObject)_savedCheckpoint.DeepClone();
        edit(checkpoint);
        var directory = NewUserDirectory();
        File.WriteAllText(Path.Combine(directory, CheckpointFile), checkpoint.ToJsonString());
        var game = new Game(directory);
        // The offline press leaves the game on the main menu, where Resume or New Defense can be
        // pressed.
        game.Press("PlayModeOfflineButton");
        return game;
    }

    /// <summary>As <see cref="GameWithCheckpoint"/>, resumed; the fort is made strong enough not to fall.</summary>
    private static Game ResumeCheckpoint(Action<JsonObject> edit)
    {
        var game = GameWithCheckpoint(checkpoint =>
        {
            // Health is raised before the test's own edit runs, so a test can still override these
            // values.
            checkpoint["FortHp"] = 100000f;
            checkpoint["FortMaxHp"] = 100000f;
            edit(checkpoint);
        });
        game.Press("MainMenuResumeButton");
        return game;
    }
}
