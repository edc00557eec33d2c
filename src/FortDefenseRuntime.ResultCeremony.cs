using System;
using System.Linq;
using System.Text.Json;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
	private void BuildResultCeremonyControls(VBoxContainer resultRoot)
	{
		// The ceremony recreates the native result body as bounded visuals and disclosure cards.
		// Keep the recap text for dynamic details, but give the visible presentation a fixed scene.
		if (_resultBody != null)
		{
			// The recap body stays in the tree so its text is kept, but it is hidden and its
			// minimum size is cut to 1x1 so it takes no layout space away from the ceremony.
			_resultBody.Visible = false;
			_resultBody.CustomMinimumSize = new Vector2(1, 1);
		}

		_resultCeremonyRoot = new VBoxContainer { Name = "ResultCeremonyRoot", CustomMinimumSize = new Vector2(682, 382), SizeFlagsVertical = SizeFlags.ExpandFill };
		_resultCeremonyRoot.AddThemeConstantOverride("separation", 6);
		resultRoot.AddChild(_resultCeremonyRoot);
		// Index 2 puts the ceremony right after the first two children of resultRoot. If those
		// children change, this index must change too.
		resultRoot.MoveChild(_resultCeremonyRoot, 2);

		var metricsRow = new HBoxContainer { Name = "ResultProgressionSummaryRow", CustomMinimumSize = new Vector2(682, 108) };
		metricsRow.AddThemeConstantOverride("separation", 8);
		_resultCeremonyRoot.AddChild(metricsRow);

		var xpPanel = CreateResultMetricPanel("ResultXpPanel", "ui.result.xp_ember", "Run XP", out _resultXpValueLabel, out _resultXpBreakdownLabel, out _resultXpIcon);
		var levelPanel = CreateResultMetricPanel("ResultLevelPanel", "ui.result.level_ring", "Clan Level", out _resultLevelValueLabel, out _resultLevelBreakdownLabel, out _resultLevelIcon);
		_resultLevelProgressBar = new ProgressBar { Name = "ResultLevelProgressBar", CustomMinimumSize = new Vector2(132, 16), MinValue = 0, MaxValue = 100, ShowPercentage = false };
		_resultLevelProgressBar.AddThemeFontSizeOverride("font_size", 8);
		_resultLevelProgressBar.AddThemeStyleboxOverride("background", ResultProgressStyle(new Color(0.035f, 0.038f, 0.035f, 0.95f), new Color(0.15f, 0.18f, 0.16f, 0.9f)));
		_resultLevelProgressBar.AddThemeStyleboxOverride("fill", ResultProgressStyle(new Color(0.78f, 0.65f, 0.34f, 0.95f), new Color(1f, 0.84f, 0.42f, 0.95f)));
		levelPanel.GetNode<VBoxContainer>("MetricRow/MetricContent").AddChild(_resultLevelProgressBar);
		var talentPanel = CreateResultMetricPanel("ResultTalentPanel", "ui.result.talent_point", "Talent Points", out _resultTalentValueLabel, out _resultTalentBreakdownLabel, out _resultTalentIcon);
		metricsRow.AddChild(xpPanel);
		metricsRow.AddChild(levelPanel);
		metricsRow.AddChild(talentPanel);

		_resultTalentRevealBanner = new PanelContainer { Name = "ResultTalentRevealBanner", Visible = false, CustomMinimumSize = new Vector2(682, 38) };
		ApplyMenuInsetPanelStyle(_resultTalentRevealBanner, 0.74f, true);
		_resultCeremonyRoot.AddChild(_resultTalentRevealBanner);
		_resultTalentRevealText = new RichTextLabel { Name = "ResultTalentRevealText", CustomMinimumSize = new Vector2(650, 34), BbcodeEnabled = true, FitContent = false, ScrollActive = false, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		_resultTalentRevealText.AddThemeFontSizeOverride("normal_font_size", 13);
		_resultTalentRevealBanner.AddChild(_resultTalentRevealText);

		var scroll = new ScrollContainer { Name = "ResultCardScroll", FollowFocus = true, CustomMinimumSize = new Vector2(682, 204), SizeFlagsVertical = SizeFlags.ExpandFill };
		_resultCeremonyRoot.AddChild(scroll);
		var cards = new VBoxContainer { Name = "ResultCardsRoot", CustomMinimumSize = new Vector2(650, 1) };
		cards.AddThemeConstantOverride("separation", 5);
		scroll.AddChild(cards);
		_resultDefeatCardButton = AddResultCard(cards, "ResultDefeatCard", "What Went Wrong", "ui.result.defeat_insight", out _resultDefeatCardText);
		_resultBuildCardButton = AddResultCard(cards, "ResultBuildCard", "Build", "ui.result.build_card", out _resultBuildCardText);
		_resultDamageCardButton = AddResultCard(cards, "ResultDamageCard", "Damage", "ui.result.damage_card", out _resultDamageCardText);
		_resultOathsCardButton = AddResultCard(cards, "ResultOathsCard", "Oaths & Allies", "ui.result.oaths_card", out _resultOathsCardText);

		_resultSkipHintLabel = new Label { Name = "ResultSkipHintLabel", Text = "Click or press any key to finish the reward ceremony.", HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		_resultSkipHintLabel.AddThemeFontSizeOverride("font_size", 12);
		_resultSkipHintLabel.AddThemeColorOverride("font_color", new Color(0.78f, 0.86f, 0.86f, 1f));
		_resultCeremonyRoot.AddChild(_resultSkipHintLabel);

		var buttons = resultRoot.FindChild("ResultButtons", false, false) as HBoxContainer;
		if (buttons != null)
		{
			_resultSkipButton = new Button { Name = "ResultSkipCeremonyButton", Text = "Finish Animation", CustomMinimumSize = new Vector2(156, 36), AutowrapMode = TextServer.AutowrapMode.WordSmart };
			StyleButton(_resultSkipButton);
			ApplyButtonVisual(_resultSkipButton, "ui.result.xp_ember", "Finish the reward ceremony and reveal every recap card.", true);
			_resultSkipButton.AddThemeConstantOverride("icon_max_width", 26);
			_resultSkipButton.Pressed += FinishResultCeremonyAnimation;
			buttons.AddChild(_resultSkipButton);
			buttons.MoveChild(_resultSkipButton, 0);
		}
	}

	private PanelContainer CreateResultMetricPanel(string name, string iconKey, string title, out Label valueLabel, out Label detailLabel, out TextureRect iconRect)
	{
		var panel = new PanelContainer { Name = name, CustomMinimumSize = new Vector2(222, 106), SizeFlagsHorizontal = SizeFlags.ExpandFill };
		ApplyMenuInsetPanelStyle(panel, 0.66f, true);
		var row = new HBoxContainer { Name = "MetricRow" };
		row.AddThemeConstantOverride("separation", 8);
		panel.AddChild(row);
		iconRect = new TextureRect { Name = name + "Icon", Texture = Sprite(iconKey), CustomMinimumSize = new Vector2(46, 46), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, SizeFlagsVertical = SizeFlags.ShrinkCenter, ClipContents = true };
		row.AddChild(iconRect);
		var content = new VBoxContainer { Name = "MetricContent", SizeFlagsHorizontal = SizeFlags.ExpandFill };
		content.AddThemeConstantOverride("separation", 2);
		row.AddChild(content);
		var titleLabel = new Label { Name = name + "Title", Text = title, HorizontalAlignment = HorizontalAlignment.Left, AutowrapMode = TextServer.AutowrapMode.Off };
		titleLabel.AddThemeFontSizeOverride("font_size", 12);
		titleLabel.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f, 1f));
		content.AddChild(titleLabel);
		valueLabel = new Label { Name = name + "Value", Text = "-", AutowrapMode = TextServer.AutowrapMode.WordSmart };
		valueLabel.AddThemeFontSizeOverride("font_size", 18);
		valueLabel.AddThemeColorOverride("font_color", new Color(0.94f, 0.98f, 1f, 1f));
		content.AddChild(valueLabel);
		detailLabel = new Label { Name = name + "Detail", Text = string.Empty, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		detailLabel.AddThemeFontSizeOverride("font_size", 10);
		detailLabel.AddThemeColorOverride("font_color", new Color(0.78f, 0.86f, 0.86f, 1f));
		content.AddChild(detailLabel);
		return panel;
	}

	private Button AddResultCard(VBoxContainer root, string name, string title, string iconKey, out RichTextLabel body)
	{
		var button = new Button { Name = name + "Button", CustomMinimumSize = new Vector2(650, 34), AutowrapMode = TextServer.AutowrapMode.WordSmart, Visible = false };
		StyleButton(button);
		ApplyButtonVisual(button, iconKey, "Show or hide the " + title + " recap card.", true);
		button.AddThemeConstantOverride("icon_max_width", 26);
		// The name captured here must match a case in ToggleResultCard. If it doesn't, the click
		// only plays a sound.
		button.Pressed += () => ToggleResultCard(name);
		root.AddChild(button);
		body = new RichTextLabel { Name = name + "Text", CustomMinimumSize = new Vector2(650, 88), BbcodeEnabled = true, FitContent = false, ScrollActive = true, AutowrapMode = TextServer.AutowrapMode.WordSmart, Visible = false };
		body.AddThemeFontSizeOverride("normal_font_size", 12);
		root.AddChild(body);
		return button;
	}

	private void StartResultCeremony(string fullRecapText, bool victory, bool endedByChoice)
	{
		_resultCeremonyElapsed = 0.0;
		_resultCeremonyActive = true;
		_resultCeremonyFinished = false;
		_resultLevelUpCuePlayed = false;
		_resultTalentCuePlayed = false;
		_resultDefeatInsightCuePlayed = false;
		_resultBuildCardCuePlayed = false;
		_resultDamageCardCuePlayed = false;
		_resultOathsCardCuePlayed = false;
		// The defeat card only appears for a loss that was not ended by the player's choice. Its
		// card starts expanded, and otherwise the Build card starts expanded instead.
		_resultShowsDefeatInsight = !victory && !endedByChoice;
		_resultDefeatCardExpanded = _resultShowsDefeatInsight;
		_resultBuildCardExpanded = !_resultShowsDefeatInsight;
		_resultDamageCardExpanded = false;
		_resultOathsCardExpanded = false;
		// The other sections are cut from the recap by header. ExtractResultRecapSection returns
		// the whole text when a header is missing, so a card can repeat the full recap.
		_resultDefeatCardDetails = _resultShowsDefeatInsight ? BuildDefeatInsightText() : string.Empty;
		_resultBuildCardDetails = ExtractResultRecapSection(fullRecapText, "Build", "Damage");
		_resultDamageCardDetails = ExtractResultRecapSection(fullRecapText, "Damage", "Oaths & Allies");
		_resultOathsCardDetails = ExtractResultRecapSection(fullRecapText, "Oaths & Allies", null);
		if (_resultSkipButton != null)
		{
			_resultSkipButton.Disabled = false;
			_resultSkipButton.Text = "Finish Animation";
		}

		PlaySfx("result.xp_count", 1.0f, 0.2f);

		// The first frame is drawn with cues off, so no reveal sounds play at progress 0. The
		// default skip that follows is silent because it passes false.
		UpdateResultCeremonyControls(0.0, false);
		// When skipping by default, the ceremony finishes in the same frame it starts in, so
		// UpdateResultCeremony never advances it.
		if (_skipRewardAnimationsByDefault)
		{
			FinishResultCeremonyAnimation(false);
		}
	}

	private void ResetResultCeremonyState()
	{
		_resultCeremonyElapsed = 0.0;
		_resultCeremonyActive = false;
		_resultCeremonyFinished = false;
		_resultLevelUpCuePlayed = false;
		_resultTalentCuePlayed = false;
		_resultDefeatInsightCuePlayed = false;
		_resultBuildCardCuePlayed = false;
		_resultDamageCardCuePlayed = false;
		_resultOathsCardCuePlayed = false;
		_lastRunBeforeClanXp = 0;
		_lastRunAfterClanXp = 0;
		_lastRunBeforeClanLevel = 1;
		_lastRunAfterClanLevel = 1;
		_lastRunXpCalculation = null;
		_resultShowsDefeatInsight = false;
	}

	private void UpdateResultCeremony(double delta)
	{
		if (!_resultCeremonyActive)
		{
			return;
		}

		// Elapsed is clamped to the duration, so rawProgress never goes above 1. Once elapsed
		// reaches the duration, the animation ends on this same frame.
		_resultCeremonyElapsed = Math.Min(ResultCeremonyDurationSeconds, _resultCeremonyElapsed + delta);
		var rawProgress = _resultCeremonyElapsed / ResultCeremonyDurationSeconds;
		UpdateResultCeremonyControls(rawProgress, true);
		if (_resultCeremonyElapsed >= ResultCeremonyDurationSeconds)
		{
			_resultCeremonyActive = false;
			_resultCeremonyFinished = true;
			// This final pass runs with cues off, after the cued pass at progress 1 has already
			// fired any sound that was still due.
			UpdateResultCeremonyControls(1.0, false);
		}
	}

	private bool TryHandleResultCeremonySkip(InputEvent @event)
	{
		// Input is consumed only while the animation runs and the result layer is shown. Returning
		// true marks the event as handled, so the first press does not also go to the result
		// buttons.
		if (!_resultCeremonyActive || _resultLayer == null || !_resultLayer.Visible)
		{
			return false;
		}

		// Echo events are skipped, so holding a key counts as a single press.
		if (@event is InputEventKey key && key.Pressed && !key.Echo)
		{
			FinishResultCeremonyAnimation();
			return true;
		}

		if (@event is InputEventMouseButton mouse && mouse.Pressed)
		{
			FinishResultCeremonyAnimation();
			return true;
		}

		if (@event is InputEventJoypadButton joypad && joypad.Pressed)
		{
			FinishResultCeremonyAnimation();
			return true;
		}

		return false;
	}

	private void FinishResultCeremonyAnimation()
	{
		FinishResultCeremonyAnimation(true);
	}

	private void FinishResultCeremonyAnimation(bool playSound)
	{
		// Finishing only happens once. Without this guard, a key press and a skip click together
		// would play the confirm sound twice and redo the final update.
		if (_resultCeremonyFinished)
		{
			return;
		}

		_resultCeremonyElapsed = ResultCeremonyDurationSeconds;
		_resultCeremonyActive = false;
		_resultCeremonyFinished = true;
		// playCues is false here, so skipping never plays the level, talent or card sounds that
		// would have played later. The cards still appear because _resultCeremonyFinished is now
		// true.
		UpdateResultCeremonyControls(1.0, false);
		if (playSound)
		{
			PlaySfx("ui.confirm", 1.0f, 0.08f);
		}
	}

	private void UpdateResultCeremonyControls(double rawProgress, bool playCues)
	{
		var p = Math.Clamp(rawProgress, 0.0, 1.0);
		// Each metric animates over its own slice of the timeline: XP over 0.02 to 0.42, level
		// over 0.2 to 0.7, and talents over 0.62 to 0.82. The slices overlap so the counts hand
		// over smoothly.
		var xpCount = SmoothStep(SegmentProgress(p, 0.02, 0.42));
		var calculation = _lastRunXpCalculation;
		// For example, with Total 120 and an eased count of 0.5, the label shows +60. Total is
		// rounded to a whole number at each step.
		var revealedXp = calculation == null ? 0 : (int)Math.Round(calculation.Total * xpCount);
		if (_resultXpValueLabel != null)
		{
			_resultXpValueLabel.Text = $"+{revealedXp} Run XP";
		}
		if (_resultXpBreakdownLabel != null)
		{
			_resultXpBreakdownLabel.Text = calculation == null ? "No XP recorded." : $"Waves {calculation.CompletedWaveXp} | Bosses {calculation.BossXp} | Deeds {calculation.DeedXp}";
		}

		var levelCount = SmoothStep(SegmentProgress(p, 0.2, 0.7));
		// The level shown is worked out from the interpolated XP. Because of this, the level steps
		// up partway through the count, where the XP crosses a threshold.
		var displayedClanXp = Lerp(_lastRunBeforeClanXp, _lastRunAfterClanXp, levelCount);
		var displayedClanLevel = ClanLevelForXp(displayedClanXp);
		// The gained-level count compares the stored before and after levels, not the animated
		// value, so the text stays the same for the whole animation.
		var levelUps = Math.Max(0, _lastRunAfterClanLevel - _lastRunBeforeClanLevel);
		if (_resultLevelValueLabel != null)
		{
			_resultLevelValueLabel.Text = $"Level {displayedClanLevel}";
		}
		if (_resultLevelBreakdownLabel != null)
		{
			// The next level is capped at ClanLevelCap, and the result is floored at 0. For
			// example, with 40 XP left to the next level it shows "40 XP to next". At the cap it
			// shows 0.
			_resultLevelBreakdownLabel.Text = levelUps > 0 ? $"+{levelUps} level{Plural(levelUps)} gained" : $"{Math.Max(0, XpRequiredForClanLevel(Math.Min(ClanLevelCap, _lastRunAfterClanLevel + 1)) - _lastRunAfterClanXp)} XP to next";
		}
		if (_resultLevelProgressBar != null)
		{
			_resultLevelProgressBar.Value = LevelProgressPercent(displayedClanXp);
		}
		// The level-up sound plays at 0.58, once the XP count is well past its midpoint.
		if (playCues && levelUps > 0 && !_resultLevelUpCuePlayed && p >= 0.58)
		{
			_resultLevelUpCuePlayed = true;
			PlaySfx("result.level_up", 1.0f, 0.25f);
		}

		var talentCount = SegmentProgress(p, 0.62, 0.82);
		var talents = _lastRunTalentPointsGained;
		if (_resultTalentValueLabel != null)
		{
			var revealedTalents = (int)Math.Round(talents * SmoothStep(talentCount));
			_resultTalentValueLabel.Text = talents > 0 ? $"+{revealedTalents} earned" : "None earned";
		}
		if (_resultTalentBreakdownLabel != null)
		{
			_resultTalentBreakdownLabel.Text = talents > 0 ? $"Global {_lastRunGlobalOathPointsGained} | Clan {_lastRunClanMemoryPointsGained}" : "Reach new waves or deeds to earn more.";
		}
		if (_resultTalentRevealBanner != null)
		{
			// The banner shows at 0.68, the same point as the talent sound, and is always shown
			// once the ceremony is finished.
			_resultTalentRevealBanner.Visible = talents > 0 && (p >= 0.68 || _resultCeremonyFinished);
			// The sine makes pulse swing between 0.50 and 0.94. Alpha is clamped to 0.66 to 0.94,
			// so the banner never fades below two thirds.
			var pulse = 0.72f + 0.22f * Mathf.Sin((float)_resultCeremonyElapsed * 9.0f);
			_resultTalentRevealBanner.Modulate = new Color(1.0f, 0.9f + pulse * 0.08f, 0.62f, Math.Clamp(pulse, 0.66f, 1.0f));
		}
		if (_resultTalentRevealText != null && talents > 0)
		{
			// The reveal text is only written when talents were earned. Otherwise the banner is
			// hidden, and any old text in it is never seen.
			_resultTalentRevealText.Text = $"[center][b][color=#ffd98a]New Talent Point{Plural(talents)} Earned[/color][/b]  Global Oath +{_lastRunGlobalOathPointsGained} | Clan Memory +{_lastRunClanMemoryPointsGained}[/center]";
		}
		if (playCues && talents > 0 && !_resultTalentCuePlayed && p >= 0.68)
		{
			_resultTalentCuePlayed = true;
			PlaySfx("result.talent_point", 1.0f, 0.25f);
		}

		// Cards are revealed in order: defeat at 0.38, build at 0.50, damage at 0.64, and oaths at
		// 0.78. A finished ceremony reveals all of them, which is how a skip shows every card at
		// once.
		var defeatRevealed = _resultShowsDefeatInsight && (p >= 0.38 || _resultCeremonyFinished);
		var buildRevealed = p >= 0.50 || _resultCeremonyFinished;
		var damageRevealed = p >= 0.64 || _resultCeremonyFinished;
		var oathsRevealed = p >= 0.78 || _resultCeremonyFinished;
		// Each card sound plays once per ceremony, guarded by its flag, which StartResultCeremony
		// resets. The card sounds use slightly different pitches so the sounds in the sequence
		// don't all sound identical.
		if (playCues && defeatRevealed && !_resultDefeatInsightCuePlayed)
		{
			_resultDefeatInsightCuePlayed = true;
			PlaySfx("result.defeat_insight", 1.0f, 0.16f);
		}
		if (playCues && buildRevealed && !_resultBuildCardCuePlayed)
		{
			_resultBuildCardCuePlayed = true;
			PlaySfx("result.card_reveal", 0.96f, 0.08f);
		}
		if (playCues && damageRevealed && !_resultDamageCardCuePlayed)
		{
			_resultDamageCardCuePlayed = true;
			PlaySfx("result.card_reveal", 1.0f, 0.08f);
		}
		if (playCues && oathsRevealed && !_resultOathsCardCuePlayed)
		{
			_resultOathsCardCuePlayed = true;
			PlaySfx("result.card_reveal", 1.04f, 0.08f);
		}
		UpdateResultCards(defeatRevealed, buildRevealed, damageRevealed, oathsRevealed);

		var pulseScale = 1.0f + 0.06f * Mathf.Sin((float)_resultCeremonyElapsed * 7.5f);
		SetResultIconPulse(_resultXpIcon, pulseScale);
		SetResultIconPulse(_resultLevelIcon, 1.0f + 0.05f * Mathf.Sin((float)_resultCeremonyElapsed * 6.0f + 0.7f));
		SetResultIconPulse(_resultTalentIcon, 1.0f + 0.07f * Mathf.Sin((float)_resultCeremonyElapsed * 8.0f + 1.2f));

		if (_resultSkipHintLabel != null)
		{
			var finished = _resultCeremonyFinished;
			_resultSkipHintLabel.Text = finished ? "Reward ceremony complete. Open a recap card or choose your next step." : "Click or press any key to finish the reward ceremony.";
		}
		if (_resultSkipButton != null)
		{
			_resultSkipButton.Disabled = _resultCeremonyFinished;
			_resultSkipButton.Visible = !_resultCeremonyFinished;
			_resultSkipButton.Text = _resultCeremonyFinished ? "Complete" : "Finish Animation";
		}
	}

	private void UpdateResultCards(bool defeatRevealed, bool buildRevealed, bool damageRevealed, bool oathsRevealed)
	{
		SetResultCard(_resultDefeatCardButton, _resultDefeatCardText, "What Went Wrong", _resultDefeatCardDetails, defeatRevealed, _resultDefeatCardExpanded);
		SetResultCard(_resultBuildCardButton, _resultBuildCardText, "Build", _resultBuildCardDetails, buildRevealed, _resultBuildCardExpanded);
		SetResultCard(_resultDamageCardButton, _resultDamageCardText, "Damage", _resultDamageCardDetails, damageRevealed, _resultDamageCardExpanded);
		SetResultCard(_resultOathsCardButton, _resultOathsCardText, "Oaths & Allies", _resultOathsCardDetails, oathsRevealed, _resultOathsCardExpanded);
	}

	private static void SetResultCard(Button button, RichTextLabel body, string title, string text, bool revealed, bool expanded)
	{
		if (button != null)
		{
			button.Visible = revealed;
			// The "v" prefix marks an expanded card and ">" marks a collapsed one.
			button.Text = (expanded ? "v" : ">") + " " + title;
		}
		if (body != null)
		{
			// A body is shown only when its card has been revealed and is expanded. Its text is
			// still rewritten on every update, even while it is hidden.
			body.Visible = revealed && expanded;
			body.Text = text;
		}
	}

	private void ToggleResultCard(string name)
	{
		switch (name)
		{
			case "ResultBuildCard": _resultBuildCardExpanded = !_resultBuildCardExpanded; break;
			case "ResultDefeatCard": _resultDefeatCardExpanded = !_resultDefeatCardExpanded; break;
			case "ResultDamageCard": _resultDamageCardExpanded = !_resultDamageCardExpanded; break;
			case "ResultOathsCard": _resultOathsCardExpanded = !_resultOathsCardExpanded; break;
		}
		PlaySfx("ui.click", 1.0f, 0.03f);
		// The controls are redrawn at the current progress with cues off. This shows the toggle
		// right away without playing reveal sounds early, even in the middle of the animation.
		UpdateResultCeremonyControls(_resultCeremonyFinished ? 1.0 : (_resultCeremonyElapsed / ResultCeremonyDurationSeconds), false);
	}

	private static string ExtractResultRecapSection(string text, string title, string nextTitle)
	{
		var header = "[b]" + title + "[/b]";
		// The header match ignores case. The next header is searched for only after this one, so
		// the sections must appear in the recap in Build, Damage, Oaths order.
		var headerIndex = text.IndexOf(header, StringComparison.OrdinalIgnoreCase);
		if (headerIndex < 0)
		{
			return text;
		}
		var startIndex = headerIndex + header.Length;
		var endIndex = text.Length;
		if (!string.IsNullOrEmpty(nextTitle))
		{
			var nextHeader = "[b]" + nextTitle + "[/b]";
			// If the next header is missing, the section runs to the end of the text.
			var nextIndex = text.IndexOf(nextHeader, startIndex, StringComparison.OrdinalIgnoreCase);
			if (nextIndex >= 0)
			{
				endIndex = nextIndex;
			}
		}
		// The header itself is left out, and the surrounding whitespace is trimmed.
		return text.Substring(startIndex, endIndex - startIndex).Trim();
	}
}
