/*
 * Drives the front-end screens through their named buttons and checks both what they show and what
 * the records file holds afterwards. WithRecords writes records text into a new user folder before
 * the game starts, so the game loads it at launch. Relaunch carries a folder's files into a fresh
 * game to check what survives a restart, and the Options tests use it as well. Saved values are
 * read back with ConfigFile straight from the file on disk, not only through the runtime's own
 * accessors.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;
using Xunit;

namespace MelreDex.Runtime.Tests;

/// <summary>The play-mode choice, the main menu, clan select, the talent tree and the codex, driven through their buttons.</summary>
public class MenuJobsTests
{
    /// <summary>
    /// Name of the records file inside the user folder. Tests write it before launch to seed the
    /// game, and parse it after a press to see what was saved.
    /// </summary>
    private const string Records = "fort-defense-records.cfg";

    /// <summary>A game whose user folder holds the given records file before the game starts.</summary>
    internal static Game WithRecords(string records)
    {
        // The folder is made here, not by Game, because the records file has to exist before the
        // Game constructor starts the runtime.
        string directory = Path.Combine(Path.GetTempPath(), "fort-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, Records), records);
        return new Game(directory);
    }

    /// <summary>Closes the game and starts a new one on a copy of its user folder, as a relaunch does.</summary>
    internal static Game Relaunch(Game game)
    {
        string directory = Path.Combine(Path.GetTempPath(), "fort-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // Only the folder's top-level files are copied, since GetFiles does not recurse. The copy
        // has to finish before game.Dispose below, which deletes the old folder.
        foreach (string file in Directory.GetFiles(game.UserDirectory))
            File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
        game.Dispose();
        return new Game(directory);
    }

    /// <summary>Pages the clan carousel forward to the clan's card.</summary>
    private static void ShowClan(Game game, string clanId)
    {
        // Eight presses reach every card of the eight-clan carousel, which wraps. The loop stops
        // as soon as the card is visible.
        for (int step = 0; step < 8 && !game.Shows("ClanButton_" + clanId.Replace('.', '_')); step++)
            game.Press("ClanCarouselNextButton");
        // Fails with the clan id as its message when no page showed the card.
        Assert.True(game.Shows("ClanButton_" + clanId.Replace('.', '_')), clanId);
    }

    /// <summary>
    /// Returns every node under the given node, visible or not, depth-first, with each child listed
    /// before its own descendants. It is used to gather all of a codex section's buttons.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Node> Under(Node node) =>
        node.GetChildren().SelectMany(child => Under(child).Prepend(child));

    [Fact]
    public void LaunchAsksForThePlayModeAndOfflinePlayOpensTheMenuWithoutCommunityRecords()
    {
        using var game = new Game();
        // A new launch has no play mode chosen, so only the play-mode screen's buttons are
        // visible.
        Assert.Equal("Unchosen", game.Runtime.PlayModeForSmoke);
        Assert.True(game.Shows("PlayModeOnlineButton"));
        Assert.False(game.Shows("MainMenuStartButton"));

        game.Press("PlayModeOfflineButton");
        Assert.Equal("Offline", game.Runtime.PlayModeForSmoke);
        Assert.True(game.Shows("MainMenuStartButton"));
        Assert.False(game.Shows("MainMenuCommunityRecordsButton"));

        // The menu's play-mode button goes back to the chooser and clears the choice.
        game.Press("MainMenuPlayModeButton");
        Assert.Equal("Unchosen", game.Runtime.PlayModeForSmoke);
        Assert.True(game.Shows("PlayModeOfflineButton"));
        // The runtime's own smoke helpers for the same two steps must also succeed from this
        // state.
        Assert.True(game.Runtime.ShowPlayModeSelectionForSmoke());
        Assert.True(game.Runtime.SelectOfflinePlayForSmoke());
    }

    [Fact]
    public void QuitToDesktopQuitsTheTree()
    {
        using var game = new Game();
        game.Press("PlayModeQuitButton");
        // The quit request is read from the tree's QuitRequested flag.
        Assert.True(game.Tree.QuitRequested);
    }

    [Fact]
    public void StartDefenseOpensClanSelectAndBackReturnsToTheMenu()
    {
        using var game = new Game();
        game.Press("PlayModeOfflineButton");
        game.Press("MainMenuStartButton");
        Assert.True(game.Shows("ClanCarouselRoot"));
        Assert.Equal("ClanSelect", game.Runtime.PhaseName);
        game.Press("ClanSelectBackButton");
        Assert.True(game.Shows("MainMenuStartButton"));
        Assert.False(game.Shows("ClanCarouselRoot"));
    }

    [Fact]
    public void ClanCarouselWrapsAroundTheEightClans()
    {
        using var game = new Game();
        game.Press("PlayModeOfflineButton");
        game.Press("MainMenuStartButton");
        Assert.True(game.Shows("ClanButton_clan_ri"));
        // Previous from the first card wraps to the last, Siocain, labelled "Clan 8 of 8".
        game.Press("ClanCarouselPreviousButton");
        Assert.StartsWith("Clan 8 of 8", game.Text("ClanCarouselIndicatorLabel"));
        Assert.True(game.Shows("ClanButton_clan_siocain"));
        game.Press("ClanCarouselNextButton");
        Assert.True(game.Shows("ClanButton_clan_ri"));
        // Eight Next presses starting from Rí go all the way round and land on Rí again.
        for (int step = 0; step < 8; step++)
            game.Press("ClanCarouselNextButton");
        Assert.StartsWith("Clan 1 of 8", game.Text("ClanCarouselIndicatorLabel"));
        Assert.True(game.Shows("ClanButton_clan_ri"));
    }

    [Fact]
    public void AStartingVowIsMarkedAndTheClanStartsARunUnderIt()
    {
        using var game = new Game();
        game.Press("PlayModeOfflineButton");
        game.Press("MainMenuStartButton");
        // The default vow is none, marked by a trailing check mark in its button text.
        Assert.EndsWith("✓", game.Text("StartingVow_noneButton"));
        // An id no vow has falls back to no vow.
        game.Press("StartingVow_swarmButton");
        // SelectStartingVow is private, so it is called through reflection with an id that no vow
        // has. The argument array holds that single string.
        typeof(FortDefenseRuntime).GetMethod("SelectStartingVow", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(game.Runtime, ["oath.unknown"]);
        Assert.EndsWith("✓", game.Text("StartingVow_noneButton"));
        Assert.DoesNotContain("✓", game.Text("StartingVow_swarmButton"));
        game.Press("StartingVow_scarcityButton");
        Assert.EndsWith("✓", game.Text("StartingVow_scarcityButton"));
        // The chosen vow's button is also held pressed, not only marked in its text.
        Assert.True(game.Find<Button>("StartingVow_scarcityButton").ButtonPressed);
        Assert.DoesNotContain("✓", game.Text("StartingVow_noneButton"));

        game.Press("ClanButton_clan_ri");
        Assert.Equal("clan.ri", game.Runtime.SelectedClanId);
        Assert.Equal("Upgrade", game.Runtime.PhaseName);
        // Scarcity: +4 Luck and two rerolls fewer than the four a run starts with.
        Assert.Equal(4, game.Runtime.Luck);
        Assert.Contains("(2)", game.Text("RerollUpgradeButton"));
    }

    [Fact]
    public void AReadyUnlockIsClaimedFromClanSelectAndSaved()
    {
        // Dorcha's progress of 1000 is enough to claim its unlock, while Luatha's 7 is not. The
        // text uses ConfigFile's section and key=value form.
        using var game = WithRecords("[clan_unlock_progress]\n\nclan.dorcha=1000\nclan.luatha=7\n");
        game.Press("PlayModeOfflineButton");
        game.Press("MainMenuStartButton");
        // One Next press from Rí brings up Dorcha's card.
        game.Press("ClanCarouselNextButton");
        Assert.Equal("Claim Unlock", game.Text("ClanButton_clan_dorcha"));
        game.Press("ClanButton_clan_dorcha");
        Assert.Equal("Start Defense", game.Text("ClanButton_clan_dorcha"));
        var saved = new ConfigFile();
        // Claiming writes the records file at once: the unlock flag is set and the progress stays
        // at 1000.
        Assert.Equal(Error.Ok, saved.Load(game.UserFile(Records)));
        Assert.True((bool)saved.GetValue("clan_unlocks", "clan.dorcha", false));
        Assert.Equal(1000, (int)saved.GetValue("clan_unlock_progress", "clan.dorcha", 0));

        // Luatha's objective (8 swift waves) is one short: its button stays locked.
        ShowClan(game, "clan.luatha");
        Assert.Equal("Locked", game.Text("ClanButton_clan_luatha"));
        // A locked card's button is disabled, so Press would fail on it. The test only reads its
        // state.
        Assert.True(game.Find<Button>("ClanButton_clan_luatha").Disabled);
    }

    [Fact]
    public void TheTalentTreeSpendsAPointAndRespecsTheTreeAndSavesBoth()
    {
        // Clan level 3 (871 XP) earns the first Global Oath point.
        using var game = WithRecords("[clan_xp]\n\nclan.ri=1000\n");
        game.Press("PlayModeOfflineButton");
        game.Press("MainMenuTalentTreeButton");
        Assert.True(game.Shows("TalentTreeTitleLabel"));
        // Spending uses the only point this XP gives, so the spend button is disabled afterwards.
        game.Press("TalentSpendButton");
        Assert.Equal(1, game.Runtime.TalentRankForSmoke("fifth_peace_foundation"));
        Assert.True(game.Find<Button>("TalentSpendButton").Disabled);
        var saved = new ConfigFile();
        saved.Load(game.UserFile(Records));
        Assert.Equal(1, (int)saved.GetValue("talents", "fifth_peace_foundation", 0));

        game.Press("TalentRespecButton");
        Assert.Equal(0, game.Runtime.TalentRankForSmoke("fifth_peace_foundation"));
        saved.Load(game.UserFile(Records));
        // The default of -1 makes this fail if the key is missing, so respec must write an
        // explicit 0.
        Assert.Equal(0, (int)saved.GetValue("talents", "fifth_peace_foundation", -1));
        game.Press("TalentTreeBackButton");
        Assert.True(game.Shows("MainMenuStartButton"));
    }

    [Fact]
    public void TalentsCannotBeSpentOrResetWhileASavedDefenseWaits()
    {
        // Rí has 5000 XP and one rank already spent, giving the tree something to refuse. The game
        // is not under using here, because Relaunch disposes it.
        var game = WithRecords("[clan_xp]\n\nclan.ri=5000\n\n[talents]\n\nfifth_peace_foundation=1\n");
        game.Press("PlayModeOfflineButton");
        game.Press("MainMenuStartButton");
        game.Press("ClanButton_clan_ri");
        // Continuing into wave 1 writes the checkpoint that the next launch finds.
        game.Press("ContinueWaveButton");
        Assert.True(File.Exists(game.UserFile("fort-defense-checkpoint-v1.json")));
        game = Relaunch(game);
        using var _ = game;
        game.Press("PlayModeOfflineButton");
        Assert.True(game.Shows("MainMenuResumeButton"));
        game.Press("MainMenuTalentTreeButton");
        var spend = game.Find<Button>("TalentSpendButton");
        var respec = game.Find<Button>("TalentRespecButton");
        Assert.True(spend.Disabled);
        Assert.True(respec.Disabled);
        // Press would stop at its disabled assertion, so the signals are emitted straight on the
        // buttons. This checks that the handlers refuse as well, and the short wait lets any
        // effect run before the rank is read.
        spend.EmitSignal(BaseButton.SignalName.Pressed);
        respec.EmitSignal(BaseButton.SignalName.Pressed);
        game.Wait(0.05);
        Assert.Equal(1, game.Runtime.TalentRankForSmoke("fifth_peace_foundation"));
    }

    [Fact]
    public void TheCodexListsItsSectionsWithUndiscoveredEntriesDisabled()
    {
        // Only the Redcap appears in the codex's discovered enemies.
        using var game = WithRecords("[codex]\n\nenemies=\"enemy.redcap\"\n");
        game.Press("PlayModeOfflineButton");
        game.Press("MainMenuCodexButton");
        foreach (string label in new[] { "Enemies", "Upgrades", "Damage Categories", "Damage Types", "Status Effects" })
            Assert.True(game.Shows("Codex" + label + "Label"), label);
        // Buttons are gathered under the section node whether visible or not, so undiscovered
        // entries are counted too.
        var enemies = Under(game.Find<Control>("CodexEnemiesSection")).OfType<Button>().ToList();
        // Exactly one enemy button may be enabled, the discovered one. Single fails if there are
        // none or several.
        var known = Assert.Single(enemies, button => !button.Disabled);
        Assert.StartsWith("✓", known.Text);
        Assert.All(enemies.Where(button => button != known), button => Assert.StartsWith("?", button.Text));
        game.Press("CodexBackButton");
        Assert.True(game.Shows("MainMenuCodexButton"));
    }

    [Fact]
    public void RecordsLoadKeepsDefaultsForMissingValuesAndClampsTheRest()
    {
        // Every value given is out of range: negative XP, a rank of 99, progress of 5000, a UI
        // scale of 2.0, speed 7, and volumes below 0 or above 1. The interface volume and
        // damage-number keys are left out entirely.
        using var game = WithRecords(
            "[clan_xp]\n\nclan.dorcha=-50\n\n[talents]\n\nfifth_peace_foundation=99\n\n[clan_unlock_progress]\n\nclan.solais=5000\n\n"
            + "[options]\n\nui_scale=2.0\ngame_speed=7\nmusic_volume=-1.0\nambient_volume=3.0\n");
        // Clamping already happens at load, before any press: XP is raised to 0 and the rank
        // lowered to 3.
        Assert.Equal(0, game.Runtime.ClanXpForSmoke("clan.dorcha"));
        Assert.Equal(3, game.Runtime.TalentRankForSmoke("fifth_peace_foundation"));
        game.Press("PlayModeOfflineButton");
        game.Press("MainMenuControlsButton");
        // 2.0 is clamped to the slider's top of 115 %. The optional space before % lets either
        // label form match.
        Assert.Matches("UI Scale 115 ?%", game.Text("UiScaleLabel"));
        // 7 lies between 6x and 8x: the nearer earlier option wins.
        Assert.Equal("Game Speed: 6x", game.Text("GameSpeedOptionButton"));
        // -1.0 becomes 0 % and 3.0 becomes 100 %. The interface volume, absent from the file,
        // shows its default of 90 %, and damage numbers show their default of On.
        Assert.Matches("Music 0 ?%", game.Text("MusicVolumeSliderLabel"));
        Assert.Matches("Ambient 100 ?%", game.Text("AmbientVolumeSliderLabel"));
        Assert.Matches("Interface 90 ?%", game.Text("UiVolumeSliderLabel"));
        Assert.Equal("Damage Numbers: On", game.Text("DamageNumbersToggleButton"));

        // Toggling an option makes the game write the records file, so the clamped values can be
        // read back from disk.
        game.Press("DamageNumbersToggleButton");
        var saved = new ConfigFile();
        saved.Load(game.UserFile(Records));
        // The progress of 5000 is stored back as 1000, and speed 7 as 6.
        Assert.Equal(1000, (int)saved.GetValue("clan_unlock_progress", "clan.solais", 0));
        Assert.Equal(6, (int)saved.GetValue("options", "game_speed", 0));
        // Because the default is true, this passes only if the file holds an explicit false for
        // Dorcha.
        Assert.False((bool)saved.GetValue("clan_unlocks", "clan.dorcha", true));
    }
}
