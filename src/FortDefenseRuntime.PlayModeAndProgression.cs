/*
 * Tracks the Online or Offline play choice, builds the launch menus, and saves and loads local
 * progression for the fort runtime. A generation counter and a linked cancellation source scope
 * online work: changing mode or dropping authentication bumps the generation and cancels the
 * previous source. Async callers capture the generation, and the credential generation and token
 * if needed, then check OnlineOperationStillCurrent or OnlineCredentialStillCurrent before
 * applying a result. Progression first resets to defaults, then overlays values from a ConfigFile,
 * and is written back as a full snapshot through a temporary file. Talent points come from clan XP
 * levels, best waves and completed deeds, and the public smoke methods drive these paths and
 * report a pass flag.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
	/// <summary>
	/// Re-shows the gate only when its frame is already in the tree, so this refreshes an open gate
	/// and never opens one from another screen.
	/// </summary>
	private void RefreshOnlinePlayGate()
	{
		if (_playMode == FortPlayMode.Online
			&& !_onlineAccountValidated
			&& _phase == GamePhase.MainMenu
			&& FindChild("OnlineAccountGateFrame", recursive: true, owned: false) != null)
		{
			ShowOnlineAccountGate();
		}
	}

	private string PlayModeMenuSummary()
	{
		return _playMode switch
		{
			FortPlayMode.Offline => "Offline Play - no account required; community records stay disabled.",
			FortPlayMode.Online => $"Online Play - linked as {_communityDisplayName ?? "Tír Idir account"} | {CommunityRecordCountText(_pendingCommunityRecords.Count)} waiting to be shared.",
			_ => "Choose Online or Offline Play.",
		};
	}

	/// <summary>
	/// Prefers the mode-scoped source, then the community source, and otherwise uses
	/// CancellationToken.None, which never cancels.
	/// </summary>
	private CancellationToken OnlineModeCancellationToken => _onlineModeCancellation?.Token ?? _communityCancellation?.Token ?? CancellationToken.None;

	/// <summary>
	/// False as soon as the mode leaves Online, the generation has moved on, or the scoped token is
	/// cancelled. Callers read _playModeGeneration before awaiting and pass it back here.
	/// </summary>
	private bool OnlineOperationStillCurrent(int generation)
	{
		return _playMode == FortPlayMode.Online
			&& _playModeGeneration == generation
			&& !OnlineModeCancellationToken.IsCancellationRequested;
	}

	/// <summary>
	/// Also requires the same credential generation and an ordinally equal token. Re-linking with
	/// an identical token string still fails because the generation differs.
	/// </summary>
	private bool OnlineCredentialStillCurrent(int modeGeneration, int credentialGeneration, string accessToken)
	{
		return OnlineOperationStillCurrent(modeGeneration)
			&& OnlineModeAuthenticated
			&& _communityCredentialGeneration == credentialGeneration
			&& string.Equals(_communityAccessToken, accessToken, StringComparison.Ordinal);
	}

	private void SetPlayMode(FortPlayMode mode)
	{
		// The mode must be assigned before the reset, because ResetOnlineOperationScope reads
		// _playMode to decide whether to create a new linked source.
		_playMode = mode;
		ResetOnlineOperationScope();
		// Any mode switch, including re-selecting Online, requires the account to be validated
		// again.
		_onlineAccountValidated = false;
	}

	private void ResetOnlineOperationScope()
	{
		// Bumping the generation makes every captured generation stale, even for work that ignores
		// the token.
		_playModeGeneration++;
		_onlineModeCancellation?.Cancel();
		_onlineModeCancellation?.Dispose();
		// The linked source cancels when either this scope or the community source cancels.
		// Outside Online, or without a community source, it stays null and
		// OnlineModeCancellationToken falls back.
		_onlineModeCancellation = _playMode == FortPlayMode.Online && _communityCancellation != null
			? CancellationTokenSource.CreateLinkedTokenSource(_communityCancellation.Token)
			: null;
	}

	/// <summary>
	/// Same reset as SetPlayMode but keeps the current mode, so the player stays in Online and must
	/// re-validate.
	/// </summary>
	private void InvalidateOnlineAuthentication()
	{
		ResetOnlineOperationScope();
		_onlineAccountValidated = false;
	}

	/// <summary>
	/// Teardown only: cancels and releases the scoped source without bumping the generation or
	/// creating a replacement.
	/// </summary>
	private void DisposePlayModeOperations()
	{
		_onlineModeCancellation?.Cancel();
		_onlineModeCancellation?.Dispose();
		_onlineModeCancellation = null;
	}

	/// <summary>
	/// Returns false after routing the player to the screen that blocks them: mode selection first,
	/// then the account gate for an unauthenticated Online mode.
	/// </summary>
	private bool EnsureSelectedPlayModeAccess()
	{
		if (_playMode == FortPlayMode.Unchosen)
		{
			ShowPlayModeSelection();
			return false;
		}

		if (_playMode == FortPlayMode.Online && !OnlineModeAuthenticated)
		{
			ShowOnlineAccountGate();
			return false;
		}

		return true;
	}

	private void RetryCurrentFort()
	{
		// Restarts with the same clan and opens the opening upgrade, only when access is allowed.
		if (EnsureSelectedPlayModeAccess())
			StartRun(_clan, beginOpeningUpgrade: true);
	}

	/// <summary>
	/// Unlike RefreshOnlinePlayGate, this checks full authentication, also fires during Playing and
	/// Upgrade, and does not need the gate to be shown already.
	/// </summary>
	private void RedirectToOnlineGateIfRequired()
	{
		if (_playMode == FortPlayMode.Online
			&& !OnlineModeAuthenticated
			&& _phase is GamePhase.MainMenu or GamePhase.Playing or GamePhase.Upgrade)
		{
			ShowOnlineAccountGate();
		}
	}

	private (Control Panel, Label TitleLabel, Label StatusLabel, Label HeroLoreLabel, Label ProgressLabel, Label TalentLabel, Label ActionHeader, (VBoxContainer Buttons, Label Footer) Actions) BuildLaunchChoiceMenu(string frameName)
	{
		// Building a launch menu forces the MainMenu phase, drops any pending rebind, and hides
		// every in-run layer before clearing the menu layer.
		_phase = GamePhase.MainMenu;
		_pendingRebind = null;
		_hudLayer.Visible = false;
		_upgradeLayer.Visible = false;
		if (_automationToggleRow != null) _automationToggleRow.Visible = false;
		HideRunMenu();
		if (_resultLayer != null) _resultLayer.Visible = false;
		HideHoverInfo();
		ClearMenuLayer();

		var root = InstantiateMenuScene("res://Scenes/UI/MainMenu.tscn");
		var frame = root.GetNode<Control>("MainMenuCenter/MainMenuFrame");
		// The rename must come before the lookups below, since every later node path is built from
		// frameName.
		frame.Name = frameName;
		ApplyLaunchChoiceFrameFit(frame);
		ApplyMenuPanelStyle(frame, includeReadableFill: true, chromeScale: 1f);

		var hero = root.GetNode<Control>($"MainMenuCenter/{frameName}/MainMenuRoot/HeroPanel");
		var actions = root.GetNode<Control>($"MainMenuCenter/{frameName}/MainMenuRoot/ActionPanel");
		var progress = root.GetNode<Control>($"MainMenuCenter/{frameName}/MainMenuRoot/HeroPanel/HeroContent/ProgressPanel");
		ApplyMenuInsetPanelStyle(hero, 0.58f, compact: false);
		ApplyMenuInsetPanelStyle(actions, 0.74f, compact: false);
		ApplyMenuInsetPanelStyle(progress, 0.68f, compact: true);
		SetTextureRect(root.GetNode<TextureRect>($"MainMenuCenter/{frameName}/MainMenuRoot/HeroPanel/HeroVignette"), "ui.menu.hero_vignette", new Color(1f, 1f, 1f, 0.86f));
		SetTextureRect(root.GetNode<TextureRect>($"MainMenuCenter/{frameName}/MainMenuRoot/HeroPanel/HeroContent/TitleCrest"), "ui.menu.title_crest", Colors.White);

		_titleLabel = root.GetNode<Label>($"MainMenuCenter/{frameName}/MainMenuRoot/HeroPanel/HeroContent/TitleLabel");
		_statusLabel = root.GetNode<Label>($"MainMenuCenter/{frameName}/MainMenuRoot/HeroPanel/HeroContent/StatusLabel");
		var heroLoreLabel = root.GetNode<Label>($"MainMenuCenter/{frameName}/MainMenuRoot/HeroPanel/HeroContent/HeroLoreLabel");
		var progressLabel = root.GetNode<Label>($"MainMenuCenter/{frameName}/MainMenuRoot/HeroPanel/HeroContent/ProgressPanel/ProgressRoot/MainMenuBestWavesLabel");
		var talentLabel = root.GetNode<Label>($"MainMenuCenter/{frameName}/MainMenuRoot/HeroPanel/HeroContent/ProgressPanel/ProgressRoot/MainMenuTalentSummaryLabel");
		var divider = root.GetNode<VBoxContainer>($"MainMenuCenter/{frameName}/MainMenuRoot/HeroPanel/HeroContent/DividerSlot");
		var actionHeader = root.GetNode<Label>($"MainMenuCenter/{frameName}/MainMenuRoot/ActionPanel/ActionRoot/ActionHeaderLabel");
		var buttonColumn = root.GetNode<VBoxContainer>($"MainMenuCenter/{frameName}/MainMenuRoot/ActionPanel/ActionRoot/ButtonColumn");
		var footer = root.GetNode<Label>($"MainMenuCenter/{frameName}/MainMenuRoot/ActionPanel/ActionRoot/FooterLabel");
		// The divider slot is rebuilt with one divider. The button column is left empty for the
		// caller to fill through the returned tuple.
		ClearChildren(divider);
		AddMenuDivider(divider);
		ClearChildren(buttonColumn);
		return (frame, _titleLabel, _statusLabel, heroLoreLabel, progressLabel, talentLabel, actionHeader, (buttonColumn, footer));
	}

	private void ApplyLaunchChoiceFrameFit(Control frame)
	{
		// Uses the viewport when in the tree, otherwise the control's own Size, and falls back to
		// ViewportSize when that is zero.
		Vector2 availableSize = IsInsideTree() ? GetViewportRect().Size : Size;
		if (availableSize == Vector2.Zero)
			availableSize = ViewportSize;
		const float normalWidth = 1120f;
		const float normalHeight = 620f;
		// Scale fits the 1120x620 frame inside a 12px margin per side. At 960x540: min(936/1120,
		// 516/620) = 0.832. At 800x480: 0.693, clamped up to 0.72. At 1280x720 it clamps to 1.
		float fit = Math.Clamp(Math.Min((availableSize.X - 24f) / normalWidth, (availableSize.Y - 24f) / normalHeight), 0.72f, 1f);
		// The pivot sits at the centre of the nominal size, so the frame shrinks around its
		// middle.
		frame.PivotOffset = new Vector2(normalWidth, normalHeight) * 0.5f;
		frame.Scale = Vector2.One * fit;
	}

	public bool ShowPlayModeSelectionForSmoke()
	{
		ShowPlayModeSelection();
		// Passes only if the mode is still Unchosen and both choice buttons carry the expected
		// words.
		return _playMode == FortPlayMode.Unchosen
			&& GetUiText("PlayModeOnlineButton").Contains("Online", StringComparison.OrdinalIgnoreCase)
			&& GetUiText("PlayModeOfflineButton").Contains("Offline", StringComparison.OrdinalIgnoreCase);
	}

	public bool SelectOfflinePlayForSmoke()
	{
		SelectOfflinePlay();
		return _playMode == FortPlayMode.Offline
			&& _phase == GamePhase.MainMenu
			&& FindChild("MainMenuStartButton", recursive: true, owned: false) != null
			&& FindChild("MainMenuCommunityRecordsButton", recursive: true, owned: false) == null;
	}

	public bool ShowOnlineAccountGateForSmoke()
	{
		// Credentials and any pending link are cleared first so the gate has to offer the Link
		// action.
		_communityAccessToken = null;
		_communityDisplayName = null;
		_pendingCommunityLink = null;
		SelectOnlinePlay();
		return _playMode == FortPlayMode.Online
			&& !_onlineAccountValidated
			&& GetUiText("OnlineAccountActionButton").Contains("Link", StringComparison.OrdinalIgnoreCase)
			&& GetUiText("OnlinePlayOfflineButton").Contains("Offline", StringComparison.OrdinalIgnoreCase);
	}

	public bool ShowOnlineUpdateGateForSmoke()
	{
		// The status message is set first because the update gate displays it.
		_communityStatusMessage = "A current version is required for Online Play.";
		ShowOnlineUpdateGate();
		return GetUiText("OnlineUpdateRetryButton").Contains("Check", StringComparison.OrdinalIgnoreCase)
			&& GetUiText("OnlineUpdateOfflineButton").Contains("Offline", StringComparison.OrdinalIgnoreCase);
	}

	public bool SelectLinkedOnlinePlayForSmoke()
	{
		SetPlayMode(FortPlayMode.Online);
		// Skips real linking with a placeholder token. The credential generation is bumped as a
		// real link would, invalidating earlier credential captures.
		_communityAccessToken = "smoke-access-token";
		_communityCredentialGeneration++;
		_communityDisplayName = "Smoke Keeper";
		_onlineAccountValidated = true;
		ShowMainMenu();
		return OnlineModeAuthenticated
			&& FindChild("MainMenuCommunityRecordsButton", recursive: true, owned: false) != null;
	}

	public bool RunOfflineCommunityRecordGateSmoke()
	{
		// Every flag this smoke touches is saved and restored afterwards. The pending record list
		// is only compared by count.
		bool priorPersistence = _persistenceEnabled;
		FortPlayMode priorMode = _playMode;
		bool priorQueued = _communityRunQueued;
		bool priorEligible = _communityRecordEligibleForRun;
		int priorCount = _pendingCommunityRecords.Count;
		_persistenceEnabled = true;
		_playMode = FortPlayMode.Offline;
		_communityRunQueued = false;
		_communityRecordEligibleForRun = false;
		// With persistence forced on and Offline mode, queuing must leave the list unchanged,
		// leave nothing queued, and return a message mentioning Offline Play.
		string message = QueueCommunityRunRecord();
		bool passed = _pendingCommunityRecords.Count == priorCount
			&& !_communityRunQueued
			&& message.Contains("Offline Play", StringComparison.OrdinalIgnoreCase);
		_persistenceEnabled = priorPersistence;
		_playMode = priorMode;
		_communityRunQueued = priorQueued;
		_communityRecordEligibleForRun = priorEligible;
		return passed;
	}

	public bool RunPlayModeCancellationSmoke()
	{
		// Captures a token and generation in Online mode, then checks that switching to Offline
		// cancels and stales both.
		SetPlayMode(FortPlayMode.Online);
		int generation = _playModeGeneration;
		CancellationToken token = OnlineModeCancellationToken;
		SelectOfflinePlay();
		return token.IsCancellationRequested
			&& !OnlineOperationStillCurrent(generation)
			&& _playMode == FortPlayMode.Offline;
	}

	private void LoadBestWaves()
	{
		// Every progression collection is reset to defaults before reading, so disabled
		// persistence or a missing or unreadable file leaves a fresh profile with the starter
		// clans unlocked.
		_bestWavesByClan.Clear();
		_clanXpByClan.Clear();
		_talentRanks.Clear();
		_unlockedClanIds.Clear();
		_clanUnlockProgress.Clear();
		_clanDeedProgress.Clear();
		_completedClanDeedIds.Clear();
		_discoveredEnemyIds.Clear();
		_discoveredUpgradeIds.Clear();
		_rewardedRunIds.Clear();
		_persistedRewardedRunIds.Clear();
		foreach (var clan in Clans)
		{
			_bestWavesByClan[clan.Id] = 0;
			_clanXpByClan[clan.Id] = 0;
		}
		foreach (var clanId in StarterClanIds)
			_unlockedClanIds.Add(clanId);
		foreach (var talent in TalentDefinitions)
			_talentRanks[talent.Id] = 0;
		foreach (var unlock in ClanUnlockDefinitions)
			_clanUnlockProgress[unlock.ClanId] = 0;
		foreach (var deed in ClanDeedDefinitions)
			_clanDeedProgress[deed.Id] = 0;

		// Option fields are assigned only after a successful load, so on these early returns they
		// keep their current values.
		if (!_persistenceEnabled)
			return;

		var config = new ConfigFile();
		if (config.Load(RecordsPath) != Error.Ok)
			return;

		foreach (var clan in Clans)
		{
			_bestWavesByClan[clan.Id] = (int)config.GetValue("best_waves", clan.Id, 0);
			_clanXpByClan[clan.Id] = Math.Max(0, (int)config.GetValue("clan_xp", clan.Id, 0));
			// A clan counts as unlocked from its saved flag (defaulting to starter membership) or
			// from any saved XP or best wave.
			bool unlocked = (bool)config.GetValue("clan_unlocks", clan.Id, StarterClanIds.Contains(clan.Id))
				|| _clanXpByClan[clan.Id] > 0
				|| _bestWavesByClan[clan.Id] > 0;
			if (unlocked)
				_unlockedClanIds.Add(clan.Id);
		}
		foreach (var talent in TalentDefinitions)
			_talentRanks[talent.Id] = Math.Clamp((int)config.GetValue("talents", talent.Id, 0), 0, talent.MaxRank);
		foreach (var unlock in ClanUnlockDefinitions)
			_clanUnlockProgress[unlock.ClanId] = Math.Clamp((int)config.GetValue("clan_unlock_progress", unlock.ClanId, 0), 0, unlock.Target);
		foreach (var deed in ClanDeedDefinitions)
		{
			int progress = Math.Clamp((int)config.GetValue("clan_deed_progress", deed.Id, 0), 0, deed.Target);
			_clanDeedProgress[deed.Id] = progress;
			// A deed is complete if flagged or if its clamped progress has reached the target.
			if ((bool)config.GetValue("clan_deeds", deed.Id, false) || progress >= deed.Target)
				_completedClanDeedIds.Add(deed.Id);
		}
		_showDamageNumbers = (bool)config.GetValue("options", "show_damage_numbers", true);
		_combatClarityMode = (bool)config.GetValue("options", "combat_clarity", false);
		_colorblindStatusMode = (bool)config.GetValue("options", "colorblind_status", false);
		_skipRewardAnimationsByDefault = (bool)config.GetValue("options", "skip_reward_animations", false);
		// UI scale is held to 0.85..1.15 and each volume to 0..1.
		_uiScalePreference = Math.Clamp((float)config.GetValue("options", "ui_scale", 1f), 0.85f, 1.15f);
		_gameSpeedMultiplier = NormalizeGameSpeedMultiplier((int)config.GetValue("options", "game_speed", 1));
		_musicVolume = Math.Clamp((float)config.GetValue("options", "music_volume", 0.82f), 0f, 1f);
		_uiVolume = Math.Clamp((float)config.GetValue("options", "ui_volume", 0.9f), 0f, 1f);
		_combatVolume = Math.Clamp((float)config.GetValue("options", "combat_volume", 0.86f), 0f, 1f);
		_ambientVolume = Math.Clamp((float)config.GetValue("options", "ambient_volume", 0.7f), 0f, 1f);
		ApplyAudioVolumes();
		LoadCsvSet(config, "codex", "enemies", _discoveredEnemyIds);
		LoadCsvSet(config, "codex", "upgrades", _discoveredUpgradeIds);
		// Run ids are pipe-separated. Only 32-hex-digit "N" Guids are kept, duplicates are
		// skipped, and each goes into both lists because it is already on disk.
		foreach (var id in ((string)config.GetValue("run_rewards", "completed_run_ids", string.Empty)).Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
		{
			if (Guid.TryParseExact(id, "N", out _) && !_rewardedRunIds.Contains(id, StringComparer.Ordinal))
			{
				_rewardedRunIds.Add(id);
				_persistedRewardedRunIds.Add(id);
			}
		}
	}

	private Error SaveBestWaves()
	{
		// The smoke failure flag short-circuits before any state changes.
		if (_progressionSaveFailureForSmoke)
			return Error.FileCantWrite;
		// Without persistence, the in-memory rewarded ids are treated as persisted and nothing
		// touches disk.
		if (!_persistenceEnabled)
		{
			_persistedRewardedRunIds.Clear();
			_persistedRewardedRunIds.UnionWith(_rewardedRunIds);
			return Error.Ok;
		}
		// Each save writes a complete fresh snapshot rather than patching the existing file.
		var config = new ConfigFile();
		foreach (var clan in Clans)
		{
			config.SetValue("best_waves", clan.Id, BestWaveForClan(clan.Id));
			config.SetValue("clan_xp", clan.Id, _clanXpByClan.GetValueOrDefault(clan.Id));
			config.SetValue("clan_unlocks", clan.Id, IsClanUnlocked(clan.Id));
		}
		foreach (var talent in TalentDefinitions)
			config.SetValue("talents", talent.Id, TalentRank(talent.Id));
		foreach (var unlock in ClanUnlockDefinitions)
			config.SetValue("clan_unlock_progress", unlock.ClanId, ClanUnlockProgress(unlock.ClanId));
		foreach (var deed in ClanDeedDefinitions)
		{
			config.SetValue("clan_deed_progress", deed.Id, ClanDeedProgress(deed.Id));
			config.SetValue("clan_deeds", deed.Id, IsClanDeedComplete(deed.Id));
		}
		config.SetValue("options", "show_damage_numbers", _showDamageNumbers);
		config.SetValue("options", "combat_clarity", _combatClarityMode);
		config.SetValue("options", "colorblind_status", _colorblindStatusMode);
		config.SetValue("options", "skip_reward_animations", _skipRewardAnimationsByDefault);
		config.SetValue("options", "ui_scale", _uiScalePreference);
		config.SetValue("options", "game_speed", _gameSpeedMultiplier);
		config.SetValue("options", "music_volume", _musicVolume);
		config.SetValue("options", "ui_volume", _uiVolume);
		config.SetValue("options", "combat_volume", _combatVolume);
		config.SetValue("options", "ambient_volume", _ambientVolume);
		// Codex ids are sorted ordinally so the saved text stays stable between saves.
		config.SetValue("codex", "enemies", string.Join("|", _discoveredEnemyIds.OrderBy(item => item, StringComparer.Ordinal)));
		config.SetValue("codex", "upgrades", string.Join("|", _discoveredUpgradeIds.OrderBy(item => item, StringComparer.Ordinal)));
		// Rewarded run ids keep their insertion order.
		config.SetValue("run_rewards", "completed_run_ids", string.Join("|", _rewardedRunIds));
		string absolutePath = ProjectSettings.GlobalizePath(RecordsPath);
		string? directory = Path.GetDirectoryName(absolutePath);
		if (string.IsNullOrWhiteSpace(directory))
			return Error.FileBadPath;
		Directory.CreateDirectory(directory);
		// A uniquely named temp file beside the target is written, flushed to storage, then moved
		// over the records file, so the target is replaced whole.
		string temporaryPath = $"{absolutePath}.{Guid.NewGuid():N}.tmp";
		try
		{
			var saveError = config.Save(temporaryPath);
			if (saveError != Error.Ok)
				return saveError;
			// Reopening with WriteThrough and Flush(true) pushes the data to storage before the
			// move.
			using (var stream = new FileStream(temporaryPath, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough))
				stream.Flush(true);
			File.Move(temporaryPath, absolutePath, overwrite: true);
			// The persisted set is updated only after the move succeeds, so
			// RunRewardsAlreadyPersisted reflects what is on disk.
			_persistedRewardedRunIds.Clear();
			_persistedRewardedRunIds.UnionWith(_rewardedRunIds);
			return Error.Ok;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			GD.PushWarning($"Progression could not be saved: {exception.Message}");
			return Error.FileCantWrite;
		}
		finally
		{
			// Removes the temp file on any failure path. After a successful move it no longer
			// exists.
			if (File.Exists(temporaryPath))
				File.Delete(temporaryPath);
		}
	}

	private bool RunRewardsAlreadyApplied()
	{
		// Covers rewards applied in memory this session, whether or not they have been saved.
		return _rewardedRunIds.Contains(_communityRunId.ToString("N"), StringComparer.Ordinal);
	}

	private bool RunRewardsAlreadyPersisted()
	{
		// True only once a save or load has recorded this run id as persisted.
		return _persistedRewardedRunIds.Contains(_communityRunId.ToString("N"));
	}

	private void RememberRewardedRun()
	{
		// Records the run in memory only. A later SaveBestWaves persists it.
		string runId = _communityRunId.ToString("N");
		if (_rewardedRunIds.Contains(runId, StringComparer.Ordinal))
			return;
		_rewardedRunIds.Add(runId);
	}

	/// <summary>
	/// Adds to the target without clearing it. Entries are pipe-separated, trimmed, and empty
	/// pieces are skipped.
	/// </summary>
	private static void LoadCsvSet(ConfigFile config, string section, string key, HashSet<string> target)
	{
		foreach (var item in ((string)config.GetValue(section, key, string.Empty)).Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
			target.Add(item);
	}

	private int BestWaveForClan(string clanId)
	{
		return _bestWavesByClan.GetValueOrDefault(clanId);
	}

	private void UpdateBestWave()
	{
		int previous = BestWaveForClan(_clan.Id);
		// Only a strictly higher wave is recorded, and it saves immediately. The save result is
		// not checked here.
		if (_wave <= previous)
			return;

		_bestWavesByClan[_clan.Id] = _wave;
		SaveBestWaves();
	}

	private static int ClanLevelForXp(int xp)
	{
		int level = 1;
		// Walks up from level 1 until the next level's threshold exceeds the XP or the cap is
		// reached. For example, 900 XP passes 250 and 871 but not 1806, giving level 3.
		while (level < ClanLevelCap && xp >= XpRequiredForClanLevel(level + 1))
			level++;
		return level;
	}

	private static int XpRequiredForClanLevel(int level)
	{
		level = Math.Clamp(level, 1, ClanLevelCap);
		// Level 1 needs 0 XP. Level 2 needs 250·1^1.8 = 250, level 3 needs 250·2^1.8 ≈ 870.55
		// rounded to 871, and level 4 needs about 1806.
		return level <= 1 ? 0 : (int)MathF.Round(250f * MathF.Pow(level - 1, 1.8f));
	}

	private int ClanLevel(string clanId)
	{
		return ClanLevelForXp(_clanXpByClan.GetValueOrDefault(clanId));
	}

	/// <summary>
	/// Total pool: global oath points plus every clan's memory points.
	/// </summary>
	private int EarnedTalentPoints() => EarnedGlobalOathPoints() + Clans.Sum(clan => EarnedClanMemoryPoints(clan.Id));

	private int SpentTalentPoints() => TalentDefinitions.Sum(TalentSpentPoints);

	/// <summary>
	/// Clamped at zero so spending beyond the earned points never shows as negative.
	/// </summary>
	private int AvailableTalentPoints() => Math.Max(0, EarnedTalentPoints() - SpentTalentPoints());

	private int EarnedGlobalOathPoints()
	{
		// One point for each threshold in the list reached by the highest-levelled clan; the cap
		// itself is one of the thresholds.
		int highestLevel = Clans.Max(clan => ClanLevel(clan.Id));
		int points = new[] { 3, 6, 9, 12, 15, 18, ClanLevelCap }.Count(level => highestLevel >= level);
		int highestWave = Clans.Max(clan => BestWaveForClan(clan.Id));
		// Example: highest level 7, best wave 17 and one completed deed gives 2 level points, 2
		// wave points and 1 deed point, for 5.
		if (highestWave >= 10) points++;
		if (highestWave >= 16) points++;
		if (highestWave >= 24) points++;
		if (_completedClanDeedIds.Count > 0) points++;
		return points;
	}

	private int SpentGlobalOathPoints()
	{
		// Counts only talents in the global tree.
		return TalentDefinitions.Where(talent => talent.TreeId == GlobalTalentTreeId).Sum(TalentSpentPoints);
	}

	private int AvailableGlobalOathPoints() => Math.Max(0, EarnedGlobalOathPoints() - SpentGlobalOathPoints());

	private int EarnedClanMemoryPoints(string clanId)
	{
		// A clan earns one point per level above 1, plus the MemoryPointReward of each of its
		// completed deeds.
		int points = Math.Max(0, ClanLevel(clanId) - 1);
		points += ClanDeedDefinitions
			.Where(deed => deed.ClanId == clanId && IsClanDeedComplete(deed.Id))
			.Sum(deed => deed.MemoryPointReward);
		return points;
	}

	private int SpentClanMemoryPoints(string clanId)
	{
		// A clan's tree id is its clan id, so this sums spending in that clan's tree.
		return TalentDefinitions.Where(talent => talent.TreeId == clanId).Sum(TalentSpentPoints);
	}

	private int AvailableClanMemoryPoints(string clanId) => Math.Max(0, EarnedClanMemoryPoints(clanId) - SpentClanMemoryPoints(clanId));

	private int SpentTreePoints(string treeId) => TalentDefinitions.Where(talent => talent.TreeId == treeId).Sum(TalentSpentPoints);

	private int TalentRank(string id) => _talentRanks.GetValueOrDefault(id);

	private static TalentDefinition? TalentById(string id) => TalentDefinitions.FirstOrDefault(talent => talent.Id == id);

	/// <summary>
	/// Cost is at least 1, even if a definition gives zero or less.
	/// </summary>
	private static int TalentPointCost(TalentDefinition talent) => Math.Max(1, talent.PointCost);

	/// <summary>
	/// Points spent on a talent are its rank times its cost, for example rank 3 at cost 2 is 6
	/// points.
	/// </summary>
	private int TalentSpentPoints(TalentDefinition talent) => TalentRank(talent.Id) * TalentPointCost(talent);

}
