/*
 * Opens the Options screen and checks key rebinding, the toggles, the speed cycle and the sliders.
 * The second test then relaunches on a copy of the user folder to see every value come back from
 * the records file. Each test reaches the screen through OpenOptions, which presses Offline Play
 * and then the controls button.
 */
using Godot;
using Xunit;

namespace MelreDex.Runtime.Tests;

/// <summary>The Options screen: key rebinding, the display and pacing options, UI scale and volumes, kept in the records file.</summary>
public class OptionsJobsTests
{
    /// <summary>
    /// Returns the same game, so a test can create and open it in one expression.
    /// </summary>
    private static Game OpenOptions(Game game)
    {
        game.Press("PlayModeOfflineButton");
        game.Press("MainMenuControlsButton");
        return game;
    }

    [Fact]
    public void ARebindSwapsWithTheActionHoldingTheKeyEscCancelsAndResetRestoresTheDefaults()
    {
        using var game = OpenOptions(new Game());
        Assert.Equal("Move Up: W", game.Text("ControlBinding_move_upButton"));
        // Pressing a binding puts it into listening mode, shown in its own text, until a key
        // arrives.
        game.Press("ControlBinding_move_upButton");
        Assert.Contains("press a key", game.Text("ControlBinding_move_upButton"));
        // Each press and release takes one frame. The release also drops the key from the
        // harness's held set, so Dispose sends no second release.
        game.Key(Key.Escape);
        game.Key(Key.Escape, false);
        Assert.Contains("cancelled", game.Text("OptionsStatusLabel"));
        Assert.Equal("Move Up: W", game.Text("ControlBinding_move_upButton"));

        game.Press("ControlBinding_move_upButton");
        // S already belongs to Move Down, so binding Move Up to it swaps the two keys instead of
        // leaving two actions on one key.
        game.Key(Key.S);
        game.Key(Key.S, false);
        Assert.Equal("Move Up: S", game.Text("ControlBinding_move_upButton"));
        Assert.Equal("Move Down: W", game.Text("ControlBinding_move_downButton"));

        game.Press("ResetControlsButton");
        Assert.Equal("Move Up: W", game.Text("ControlBinding_move_upButton"));
        Assert.Equal("Move Down: S", game.Text("ControlBinding_move_downButton"));
        game.Press("OptionsBackButton");
        Assert.True(game.Shows("MainMenuStartButton"));
    }

    [Fact]
    public void TogglesSpeedUiScaleAndVolumesAreSavedAndComeBackOnTheNextLaunch()
    {
        // Not under using, because Relaunch disposes this game and returns a new one.
        var game = OpenOptions(new Game());
        foreach (string toggle in new[] { "DamageNumbersToggleButton", "CombatClarityToggleButton", "ColorblindStatusButton", "SkipRewardAnimationsButton" })
        {
            string before = game.Text(toggle);
            game.Press(toggle);
            Assert.NotEqual(before, game.Text(toggle));
        }
        // Speed steps through 1x, 2x, 4x, 6x and 8x and wraps back to 1x.
        foreach (string speed in new[] { "2x", "4x", "6x", "8x", "1x", "2x" })
        {
            // Starting from 1x, six presses go 2x, 4x, 6x, 8x, back to 1x and on to 2x. 2x is the
            // value the relaunch must restore.
            game.Press("GameSpeedOptionButton");
            Assert.Equal("Game Speed: " + speed, game.Text("GameSpeedOptionButton"));
        }
        // The UI-scale slider runs 85-115 % in steps of 5.
        var scale = game.Find<HSlider>("UiScaleSlider");
        // Setting Value outside the range clamps it: 200 becomes 115, and 10 becomes 85.
        scale.Value = 200;
        Assert.Equal(115, scale.Value);
        Assert.Matches("UI Scale 115 ?%", game.Text("UiScaleLabel"));
        scale.Value = 10;
        Assert.Matches("UI Scale 85 ?%", game.Text("UiScaleLabel"));
        // 97 snaps to the nearest step counted from 85: (97 - 85) / 5 = 2.4 rounds to 2, which
        // gives 95.
        scale.Value = 97;
        Assert.Matches("UI Scale 95 ?%", game.Text("UiScaleLabel"));
        string[] sliders = ["MusicVolumeSlider", "UiVolumeSlider", "CombatVolumeSlider", "AmbientVolumeSlider"];
        for (int i = 0; i < sliders.Length; i++)
            game.Find<HSlider>(sliders[i]).Value = 10 + 20 * i;

        game = MenuJobsTests.Relaunch(game);
        using var _ = game;
        OpenOptions(game);
        Assert.Equal("Damage Numbers: Off", game.Text("DamageNumbersToggleButton"));
        Assert.Equal("Combat Clarity: On", game.Text("CombatClarityToggleButton"));
        Assert.Equal("Status Shape Markers: On", game.Text("ColorblindStatusButton"));
        Assert.Equal("Skip Reward Animations: On", game.Text("SkipRewardAnimationsButton"));
        Assert.Equal("Game Speed: 2x", game.Text("GameSpeedOptionButton"));
        Assert.Equal(95, game.Find<HSlider>("UiScaleSlider").Value);
        for (int i = 0; i < sliders.Length; i++)
            Assert.Equal(10 + 20 * i, game.Find<HSlider>(sliders[i]).Value);
    }
}
