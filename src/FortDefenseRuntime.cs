/*
 * Holds the run, UI, combat-timer and online-community state of the fort-defense Godot control,
 * along with the code that loads and plays its audio. BuildAudio creates one music player and two
 * pools of sound-effect players. PlaySfx resolves a key to a stream through Audio, picks a pool by
 * the key's prefix, takes an idle player from that pool through NextSfxPlayer, and records a
 * per-key cooldown. Audio caches every stream it resolves and loads WAV files with its own RIFF
 * parser. _audioCache, _sfxCooldowns and the two player lists are shared between these methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Godot;
using MelreDex.Runtime;

namespace MelreDex.Runtime
{
    public partial class FortDefenseRuntime : Control
    {
        private const float PureDamageSnapshotDamageScale = 32f;
        private const float PureDamageSnapshotMitigationScale = 4f;
        private const int MaxBossObjectives = 12;
        private const int MaxBossHazards = 6;
        private const double BossObjectiveLifetimeSeconds = 14.0;
        private const double BossObjectiveTickSeconds = 0.5;
        private const float BossHazardSafetyMargin = 58.0f;
        private const int MaxGraveChoirEchoesPerWave = 12;
        private const int FirstEnemyAuraWave = 9;
        private const int NamedEnemyGuaranteeWave = 22;
        private const int NamedEnemyGuaranteeDeadlineWave = 24;
        private const int NamedEnemyRollScale = 1_000_000;
        private const int NamedEnemyExtraSlotWaveInterval = 40;
        private const int NamedEnemyExtraSlotChancePerThousand = 100;
        private const float EnemyAuraRadiusGrowthPerWave = 0.005f;
        private const float EnemyAuraMaximumWaveScale = 1.75f;
        private double _bossObjectiveTickTimer;
        private int _bossMechanicCastCount;
        private int _bossMechanicBossCursor;
        private FortDamageType _nameEaterSuppressedDamageType = FortDamageType.Physical;
        private NamedEnemyFateState _currentNamedEnemyFate;
        private int _graveChoirEchoesThisWave;
        private int _namedEnemiesSeenThisRun;
        private int _namedEnemiesThisWave;
        private double _enemyAuraPulseTimer;
        private double _fortSignatureRepairTimer;
        private double _fortSignatureVolleyTimer;
        private int _fortSignatureRepairs;
        private int _fortSignatureVolleys;
        private const string CheckpointPath = "user://fort-defense-checkpoint-v1.json";
        private FortDefenseCheckpointStore _checkpointStore;
        private FortRunCheckpoint _availableCheckpoint;
        private bool _newDefenseConfirmPending;
        private bool _checkpointSaveSuppressed;
        private bool _checkpointPersistenceOverrideForSmoke;

        private ClanContentDefinition _activeClanContent;

        private Vector2 _lastRenderedPlayerPosition;
        private bool _hasRenderedPlayerPosition;

        private FortCommunityApiClient _communityApi;
        private CancellationTokenSource _communityCancellation;
        private string _communityAccessToken;
        private string _communityDisplayName;
        private string _communityStatusMessage;
        private FortLinkStartResponse _pendingCommunityLink;
        private bool _communityBusy;
        private bool _communityFlushInProgress;
        private int _communityCredentialGeneration;
        private int _communityClanIndex;
        private Guid _communityRunId;
        private bool _communityRunQueued;
        private bool _communityRecordEligibleForRun;
        private int _realmShiftsCompletedThisRun;
        private float _largestCriticalHitDamage;
        private FortDamageCategory _largestCriticalHitCategory;
        private FortDamageType _largestCriticalHitType;

        private Label _communityAccountLabel;
        private Label _communityStatusLabel;
        private Label _communityPendingLabel;
        private RichTextLabel _communityLeaderboardText;
        private Button _communityAccountButton;
        private Button _communityOpenBrowserButton;
        private Button _communityRefreshButton;
        private OptionButton _communityClanOption;
        private OptionButton _communityVersionOption;
        private OptionButton _communityMetricOption;

        private double _groundFieldInteractionCheckSeconds;
        private int _groundFieldInteractionsResolvedLastUpdate;

        private Font _damageNumberFont;
        private Vector2 _drawWorldOffset;
        private int _activeDamageConversionCount;
        private bool _damageConversionCacheValid;
        private bool _hasActiveDamageConversionOath;


        private Control _menuLayer;
        private Control _hudLayer;
        private Control _upgradeLayer;
        private Label _titleLabel;
        private Label _statusLabel;
        private Label _hudLabel;
        private Label _loreLabel;
        private Label _damageCounterLabel;
        private Label _killCounterLabel;
        private TextureRect _upgradeHeaderIcon;
        private Control _upgradeFrame;
        private Control _upgradeFrameFitShell;
        private ScrollContainer _upgradeScroll;
        private VBoxContainer _upgradeRoot;
        private Label _upgradeTitle;
        private HBoxContainer _upgradeColumns;
        private VBoxContainer _fortUpgradeColumn;
        private VBoxContainer _championUpgradeColumn;
        private VBoxContainer _passiveUpgradeColumn;
        private Control _upgradeSummaryPanel;
        private TextureRect _upgradeSummaryIcon;
        private RichTextLabel _upgradeSummaryText;
        private bool _upgradeSummaryActive;
        private bool _ownedUpgradeGridsSuppressed;
        private const float OwnedUpgradeGridScrollHeight = 260.0f;
        private const int OwnedUpgradeGridColumns = 5;
        private GridContainer _ownedFortUpgradeGrid;
        private GridContainer _ownedChampionUpgradeGrid;
        private GridContainer _ownedPassiveUpgradeGrid;
        private Button _continueButton;
        private Button _rerollButton;
        private HBoxContainer _abilityRow;
        private Button _abilityOneButton;
        private Button _abilityTwoButton;
        private Button _abilityThreeButton;
        private Button _techniqueOneButton;
        private Button _techniqueTwoButton;
        private Button _techniqueThreeButton;
        private Label _championLabel;
        private Control _resultLayer;
        private TextureRect _resultEmblem;
        private Label _resultTitle;
        private RichTextLabel _resultBody;
        private Button _retryButton;
        private Button _clanSelectButton;
        private Control _hoverPanel;
        private RichTextLabel _hoverText;
        private Label _optionsStatusLabel;
        private RichTextLabel _talentDetailText;
        private HBoxContainer _automationToggleRow;
        private Button _speedButton;
        private Button _pauseSpeedButton;
        private Button _endRunButton;
        private Button _runMenuButton;
        private ColorRect _pauseBackdrop;
        private Control _pauseMenuLayer;
        private RichTextLabel _runMenuStatsText;
        private Control _damageMeterLayer;
        private RichTextLabel _damageMeterText;
        private Button _damageMeterViewButton;
        private Button _damageMeterModeButton;
        private Button _damageMeterScopeButton;
        private Button _damageMeterMinimizeButton;
        private Control _bossVowTrackerLayer;
        private RichTextLabel _bossVowTrackerText;
        private Button _bossVowTrackerMinimizeButton;
        private Control _namedEnemyFatePreviewLayer;
        private Button _namedEnemyFateSpriteButton;
        private RichTextLabel _namedEnemyFatePreviewText;
        /// <summary>
        /// PlaySfx only draws players from _combatSfxPlayers and _uiSfxPlayers, and _musicPlayer is
        /// never added to either list, so sound effects cannot take over the music stream.
        /// </summary>
        private Godot.AudioStreamPlayer _musicPlayer;
        private Godot.AudioStreamPlayer _sfxPlayer;
        private Godot.AudioStreamPlayer _uiSfxPlayer;

        private GamePhase _phase = GamePhase.MainMenu;
        private int _wave;
        private int _embers;
        private int _rerolls;
        private int _upgradeOfferSeed;
        private int _spawnedThisWave;
        private int _kills;
        private int _eventStartKills;
        private int _criticalHits;
        private int _waveCriticalHits;
        private float _totalDamageDealt;
        private float _waveDamageDealt;
        private float _runElapsedSeconds;
        private float _waveElapsedSeconds;
        private int _embersSpentThisRun;
        private int _rerollsUsedThisRun;
        private int _namedEnemiesSlainThisRun;
        private int _namedEnemiesSparedThisRun;
        private float _largestHitDamage;
        private FortDamageCategory _largestHitCategory;
        private FortDamageType _largestHitType;
        private int _largestKillBurst;
        private double _spawnTimer;
        private double _eventElapsedSeconds;
        private int _waveStartKills;
        private int _spawnPressureLastKills;
        private double _spawnPressureSampleSeconds;
        private double _spawnPressureKillRateEma;
        private double _shotTimer;
        private double _towerTimer;
        private double _warriorTimer;
        private double _wolfTimer;
        private double _drunkenWarriorTimer;
        private double _bardSongTimer;
        private double _gatehouseTimer;
        private float _wolfPackAngle;
        private float _drunkenWarriorAngle;
        private double _druidTimer;
        private double _brazierTimer;
        private double _slingerTimer;
        private double _spearTimer;
        private double _warriorSpawnTimer;
        private double _spearmanSpawnTimer;
        private double _slingerSpawnTimer;
        private double _wolfSpawnTimer;
        private double _spiritSpawnTimer;
        private double _trapTimer;
        private double _terrainKillZoneTimer;
        private double _undertowTimer;
        private double _ritualTimer;
        private double _ravenFlockTimer;
        private double _ravenOmenTimer;
        private double _oghamPulseTimer;
        private double _forgePulseTimer;
        private double _winterEngineTimer;
        private double _techniqueEchoTimer;
        private double _championResolveTimer;
        private double _musteringPulseTimer;
        private double _enemyAuraTickAccumulator;
        private const int WavesPerChapter = 8;
        private const int ClanLevelCap = 20;
        private const string GlobalTalentTreeId = "global";
        private double _ancestorTimer;
        private double _moraleTimer;
        private float _warriorPatrolAngle;
        private double _abilityOneCooldown;
        private double _abilityTwoCooldown;
        private double _abilityThreeCooldown;
        private double _manualAttackCooldown;
        private double _flailTimer;
        private double _tideGateTimer;
        private double _mistSidheTimer;
        private int _tideGateCasts;
        private double _memorySpiritTimer;
        private double _kingUnderStoneCooldown;
        private int _memorySpiritCharges;
        private const int MythicRewardInterval = 24;
        private int _mythicWolfKillCount;
        private int _mythicSpearKillCount;
        private int _warriorCleaveKillCount;
        private int _wolfPounceKillCount;
        private int _wallMemoryStacks;
        private int _wallBreachesThisRun;
        private int _undertowCasts;
        private const int KingEveryStoneCooldownWaves = 40;
        private const int ConversionOathGuaranteeWave = 48;
        private const int DamageConversionOathGuaranteeWave = 56;
        private int _lastAbilitySlot;
        private int _winterEnginePulses;
        private int _drunkenWarriorWaveKills;
        private int _oghamStatusEchoesThisFrame;
        private int _pathDeathEchoesThisFrame;
        private bool _damageMeterMinimized;
        private bool _bossVowTrackerMinimized;
        private bool _compactHudDefaultsApplied;
        private bool _combatClarityMode;
        private bool _colorblindStatusMode;
        private bool _skipRewardAnimationsByDefault;
        private double _musicFadeRemaining;
        private EnemyState _currentBoss;
        private EnemyState _currentRivalChampion;
        private ClanDefinition _rivalClan;
        private const double BalanceSimulationTickSeconds = 2.0;
        private const int BalanceSimulationWaveCap = 40;
        private const int BalanceSimulationStallTicks = 90;
        private const int BalanceSimulationMaxTicks = 1200;
        private const float BalanceSimulationEnemySampleScale = 0.06f;
        private const int BalanceSimulationMaxWaveEnemies = 140;
        private bool _bossFightActive;
        private bool _bossDefeatedPending;
        private bool _rivalFightActive;
        private bool _rivalDefeatedPending;
        private bool _eventFightActive;
        private bool _eventDefeatedPending;
        private int _bossesDefeated;
        private int _bossesDefeatedThisWave;
        private int _luck;
        private int _temporaryLuck;
        private ControlAction? _pendingRebind;
        private bool _preWaveUpgradeActive;
        private int _pendingStartingEmbers;
        private bool _endRunConfirmPending;
        private bool _runRewardsGranted;
        private bool _runRewardsPersisted;
        private bool _runEndedByChoice;
        private bool _defeatedEnemiesPending;
        private int _codexViewedCount;
        private int _selectedClanCarouselIndex;
        private double _codexPulseTimer;
        private const int MaxRerolls = 5;
        private const float DamageMeterWidth = 328.0f;
        private const float AoeReachRadiusPerLevel = 0.02f;
        private const float ControllerMoveDeadzone = 0.18f;
        private const float ControllerAimDeadzone = 0.22f;
        private const string ControllerMoveLeftAction = "fort_controller_move_left";
        private const string ControllerMoveRightAction = "fort_controller_move_right";
        private const string ControllerMoveUpAction = "fort_controller_move_up";
        private const string ControllerMoveDownAction = "fort_controller_move_down";
        private const string ControllerAimLeftAction = "fort_controller_aim_left";
        private const string ControllerAimRightAction = "fort_controller_aim_right";
        private const string ControllerAimUpAction = "fort_controller_aim_up";
        private const string ControllerAimDownAction = "fort_controller_aim_down";
        private const string ControllerAttackAction = "fort_controller_attack";
        private const string ControllerAbilityOneAction = "fort_controller_ability_one";
        private const string ControllerAbilityTwoAction = "fort_controller_ability_two";
        private const string ControllerAbilityThreeAction = "fort_controller_ability_three";
        private const string ControllerTechniqueOneAction = "fort_controller_technique_one";
        private const string ControllerTechniqueTwoAction = "fort_controller_technique_two";
        private const string ControllerTechniqueThreeAction = "fort_controller_technique_three";
        private const string ControllerSpeedAction = "fort_controller_speed";
        private const string ControllerMenuAction = "fort_controller_menu";

        private Label _controllerPromptLabel;
        private bool _controllerConnected;
        private bool _controllerInputForSmoke;
        private double _controllerRefreshSeconds;
        private int _lastRunXpGained;
        private int _lastRunSelectedClanXp;
        private int _lastRunAlliedClanXp;
        private int _lastRunDeedXp;
        private int _lastRunBestWaveXp;
        private int _lastRunTalentPointsGained;
        private int _lastRunLevelsGained;
        private int _lastRunGlobalOathPointsGained;
        private int _lastRunClanMemoryPointsGained;
        private int _runStartingBestWave;
        private int _smokeRunSeedCounter;
        private int _damageNumberSequence;
        private const int FortDefenseRewardInterval = 4;
        private const float EventSpawnTargetDurationMultiplier = 0.36f;
        private const float EventSpawnMinimumTargetDurationSeconds = 6f;
        private const float FortHitRadius = 215f;
        private double _wallRepairTimer;
        private double _wallSallyTimer;
        private double _livingRampartTimer;
        private double _wallBreachAlertTimer;
        private bool _smokeAssist;
        private bool _fortDefenseRewardActive;
        private bool _conversionOathRewardActive;
        private bool _damageConversionOathRewardActive;
        private bool _simulationFastForward;
        private bool _runtimeInitialized;
        private bool _diagnosticsUnavailable;
        private double _diagnosticsHeartbeatTimer;
        private double _diagnosticsSlowFrameCooldown;
        private double _automationUiRefreshTimer;
        /// <summary>
        /// Starts at the same phase as _phase's initial value.
        /// </summary>
        private GamePhase _diagnosticsLastPhase = GamePhase.MainMenu;
        private int _diagnosticsDetailedFramesRemaining;

        private const int WallSectorCount = 12;
        private const float DruidCastRadius = 1250f;
        private const float BossAddSpawnBase = 1.45f;
        private const double ProjectileTrailTickSeconds = 0.18;
        private const int MaxProjectileTrails = 420;
        private const float ProjectileTrailSegmentLength = 115.0f;
        private const int MaxActiveDamageNumbers = 650;
        private const int MaxActiveVfx = 900;
        private const double MaxRuntimeGameplayDeltaSeconds = 0.1;
        private const double DotDamageNumberCooldownSeconds = 0.2;
        private const double EnemyTargetRefreshSeconds = 0.16;
        private const double EnemyAuraTickSeconds = 0.12;
        private const int MaxOghamStatusEchoesPerFrame = 40;
        private const int MaxPathDeathEchoesPerFrame = 24;
        private const float LuckCriticalChanceMaxBonus = 0.18f;
        private const float LuckCriticalChanceScale = 60f;
        private const double DiagnosticsHeartbeatSeconds = 5.0;
        private const double DiagnosticsSlowFrameSeconds = 0.33;
        private const double DiagnosticsSlowFrameCooldownSeconds = 8.0;
        private const double DiagnosticsStageLogThresholdSeconds = 0.01;
        private const long DiagnosticsMaxBytes = 1_000_000L;
        private const double MusicFadeSeconds = 0.65;
        private const string RecordsPath = "user://fort-defense-records.cfg";
        private const string DiagnosticsPath = "user://fort-defense-diagnostics.log";
        private const float EnemySpatialCellSize = 86f;
        private const double AutomationUiRefreshIntervalSeconds = 0.1;
        private const int MaxMistFields = 64;
        private const float MaximumMistFieldRadius = 220f;
        private const double MistFieldContactIntervalSeconds = 0.35;
        private const double MistFieldSecondaryIntervalSeconds = 0.9;
        private const double MistFieldExitLingerSeconds = 0.72;
        private const int MaxGroundAreaFields = 72;
        private const float MaximumGroundAreaFieldRadius = 760f;
        private const double GroundAreaFieldContactIntervalSeconds = 0.3;
        private const double GroundAreaFieldSecondaryIntervalSeconds = 0.9;
        private const int MaxGroundFieldInteractionCooldowns = 192;
        private const int MaxGroundFieldInteractionsPerUpdate = 12;
        private const int MaxGroundFieldInteractionTargets = 12;
        private const double GroundFieldInteractionCheckIntervalSeconds = 0.3;
        private const double GroundFieldInteractionPairCooldownSeconds = 1.25;

        private const int OghamSocketCount = 8;
        private const float OghamSocketRadius = 420.0f;

        private OghamInscriptionKind _selectedOghamKind = OghamInscriptionKind.Ward;
        private Control _oghamGridLayer;
        private Label _oghamGridStatusLabel;
        private Label _oghamGridWordsLabel;
        private Button _oghamGridOpenButton;
        private double _oghamInscriptionPulseTimer;
        private double _oghamInscriptionRepairTimer;

        private FortPlayMode _playMode = FortPlayMode.Unchosen;
        private bool _onlineAccountValidated;
        private int _playModeGeneration;
        private CancellationTokenSource _onlineModeCancellation;
        private bool _progressionSaveFailureForSmoke;
        private bool _realmShiftFightActive;
        private bool _realmShiftRewardActive;
        private bool _realmShiftFailurePending;
        private int _realmShiftStartKills;
        private double _realmShiftElapsedSeconds;
        private double _realmShiftBannerSeconds;
        private double _realmShiftHazardTimer;
        private int _realmShiftLeakCount;
        private int _realmShiftScarWavesRemaining;
        private FortDamageType _realmShiftTopDamageType = FortDamageType.Physical;
        private bool _realmShiftAssetsValidated;
        private bool _realmShiftAssetsAvailable;

        private const double ResultCeremonyDurationSeconds = 4.8;
        private VBoxContainer _resultCeremonyRoot;
        private Label _resultXpValueLabel;
        private Label _resultXpBreakdownLabel;
        private Label _resultLevelValueLabel;
        private Label _resultLevelBreakdownLabel;
        private ProgressBar _resultLevelProgressBar;
        private Label _resultTalentValueLabel;
        private Label _resultTalentBreakdownLabel;
        private PanelContainer _resultTalentRevealBanner;
        private RichTextLabel _resultTalentRevealText;
        private Label _resultSkipHintLabel;
        private Button _resultSkipButton;
        private TextureRect _resultXpIcon;
        private TextureRect _resultLevelIcon;
        private TextureRect _resultTalentIcon;
        private Button _resultBuildCardButton;
        private Button _resultDamageCardButton;
        private Button _resultOathsCardButton;
        private Button _resultDefeatCardButton;
        private RichTextLabel _resultBuildCardText;
        private RichTextLabel _resultDamageCardText;
        private RichTextLabel _resultOathsCardText;
        private RichTextLabel _resultDefeatCardText;
        private double _resultCeremonyElapsed;
        private bool _resultCeremonyActive;
        private bool _resultCeremonyFinished;
        private bool _resultLevelUpCuePlayed;
        private bool _resultTalentCuePlayed;
        private bool _resultDefeatInsightCuePlayed;
        private bool _resultBuildCardCuePlayed;
        private bool _resultDamageCardCuePlayed;
        private bool _resultOathsCardCuePlayed;
        private bool _resultDamageCardExpanded;
        private bool _resultOathsCardExpanded;
        private bool _resultDefeatCardExpanded;
        private bool _resultShowsDefeatInsight;
        private int _lastRunBeforeClanXp;
        private int _lastRunAfterClanXp;
        private RunXpCalculation _lastRunXpCalculation;
        private string _selectedTalentTreeTalentId;

        private const string ScoutingChoiceWallWatch = "wall_watch";
        private const string ScoutingChoiceHunterMarks = "hunter_marks";
        private const string ScoutingChoiceOpenGate = "open_gate";

        private RichTextLabel _scoutingReportText;
        private PreWaveScoutingReport _currentScoutingReport;
        private bool _preWaveScoutingActive;
        private int _scoutedWave;
        private PreWaveScoutingThreatKind _activeScoutingThreat;

        private const string TalentTreeNavigationSmokeTalentId = "responsibility_record";
        private int _talentTreeExpectedScrollForSmoke;
        private int _talentTreeExpectedRankForSmoke;

        private const double ShatteredMercyCooldownSeconds = 1.0;
        private const float ShatteredMercyEchoDamageMultiplier = 0.30f;
        private const double ShatteredMercyEchoFractureMultiplier = 0.50;
        private int _shatteredMercyChainDepth;
        private int _shatteredMercyEchoesRemaining;

        private const string UpdateCheckStatusVariable = "LORBETRA_UPDATE_CHECK_STATUS";
        private bool _onlineUpdateHandoffStarted;
        private bool _launcherPromotionAttempted;
        private const int MaxWaveProfileSamples = 384;
        private bool _bossVowRewardActive;
        private bool _pendingBossVowReward;
        private double _bossVowAlertTimer;

        /// <summary>
        /// Positional sealed record, so two definitions with equal field values compare equal under
        /// the record's generated value equality.
        /// </summary>
        private sealed record ClanUnlockDefinition(
            string ClanId,
            string Name,
            string ObjectiveText,
            string AlternateText,
            int Target,
            string ProgressLabel,
            string IconKey);

        /// <summary>
        /// Also a positional sealed record with value equality; it differs from
        /// ClanUnlockDefinition mainly by carrying its own Id and a MemoryPointReward.
        /// </summary>
        private sealed record ClanDeedDefinition(
            string Id,
            string ClanId,
            string Name,
            string Description,
            int Target,
            int MemoryPointReward,
            string IconKey);


        /// <summary>
        /// Mutable value type, so assigning or passing a PureDamageTestHit copies its three fields
        /// rather than sharing one instance.
        /// </summary>
        private struct PureDamageTestHit
        {
            public FortDamageType Type;
            public float Amount;
            public float Mitigation;
        }

        /// <summary>
        /// Creates the music player and the two sound-effect pools. The combat pool ends up with
        /// six players (the base _sfxPlayer plus five extras) and the UI pool with five (the base
        /// _uiSfxPlayer plus four). Music then starts on the menu ambience. The players must exist
        /// before SetMusic or PlaySfx run.
        /// </summary>
        private void BuildAudio()
        {
            _musicPlayer = new Godot.AudioStreamPlayer { Name = "MusicPlayer", VolumeDb = -18.0f };
            _sfxPlayer = new Godot.AudioStreamPlayer { Name = "SfxPlayer", VolumeDb = -8.0f };
            _uiSfxPlayer = new Godot.AudioStreamPlayer { Name = "UiSfxPlayer", VolumeDb = -10.0f };
            // Players are added as children so they live in the scene tree, which Godot needs
            // before an AudioStreamPlayer can play.
            AddChild(_musicPlayer);
            AddChild(_sfxPlayer);
            AddChild(_uiSfxPlayer);
            // The base players are added first, so they sit at index 0 of each list, and
            // NextSfxPlayer falls back to them when every player is busy.
            _combatSfxPlayers.Add(_sfxPlayer);
            _uiSfxPlayers.Add(_uiSfxPlayer);
            for (var index = 1; index <= 5; index++)
            {
                // The index suffix gives every sibling a distinct node name. Without it, Godot
                // would rename the duplicates itself.
                var combatPlayer = new Godot.AudioStreamPlayer { Name = $"CombatSfxPlayer{index}", VolumeDb = -8.0f };
                _combatSfxPlayers.Add(combatPlayer);
                AddChild(combatPlayer);
            }
            for (var index = 1; index <= 4; index++)
            {
                var uiPlayer = new Godot.AudioStreamPlayer { Name = $"UiSfxPlayer{index}", VolumeDb = -10.0f };
                _uiSfxPlayers.Add(uiPlayer);
                AddChild(uiPlayer);
            }
            // Runs last, after all players exist and are in the tree.
            SetMusic("ui.menu.ambience");
        }

        /// <summary>
        /// Resolves a sound key to a stream in three steps: the cache, then the AudioPaths map,
        /// then a file inferred from the key. Returns null when none of them yields a path. Only
        /// non-null streams are cached, so a key whose file fails to load is looked up and loaded
        /// again on every call.
        /// </summary>
        private Godot.AudioStream Audio(string key)
        {
            if (_audioCache.TryGetValue(key, out var cached))
            {
                return cached;
            }
            // The short-circuit means inference runs only when AudioPaths has no entry. When the
            // map does have the key, its path is used even if no file exists there.
            if (!AudioPaths.TryGetValue(key, out var path) && !TryInferGeneratedAudioPath(key, out path))
            {
                return null;
            }
            // Files ending in .wav (in any case) go through LoadWavStream instead of Godot's
            // resource loader. Keys beginning with "music." are loaded looping and every other key
            // plays once, so "music.x" loops while "ui.click" does not.
            Godot.AudioStream stream = path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
                ? LoadWavStream(path, key.StartsWith("music.", StringComparison.Ordinal))
                : GD.Load<Godot.AudioStream>(path);
            if (stream != null)
            {
                _audioCache[key] = stream;
            }
            return stream;
        }

        private static bool TryInferGeneratedAudioPath(string key, out string path)
        {
            var safeName = SafeName(key);
            var wavPath = "res://Assets/AI/Audio/" + safeName + ".wav";
            if (Godot.FileAccess.FileExists(wavPath))
            {
                path = wavPath;
                return true;
            }
            var oggPath = "res://Assets/AI/Audio/" + safeName + ".ogg";
            if (Godot.FileAccess.FileExists(oggPath))
            {
                path = oggPath;
                return true;
            }
            path = string.Empty;
            return false;
        }

        /// <summary>
        /// Reads the file through System.IO at its globalized OS path rather than through Godot's
        /// importer, then parses the RIFF chunks itself. Returns null for a missing file, a
        /// non-RIFF/WAVE header, a non-PCM or non-8/16-bit format, or missing or empty sample data.
        /// </summary>
        private static AudioStreamWav LoadWavStream(string resourcePath, bool loop)
        {
            var absolutePath = ProjectSettings.GlobalizePath(resourcePath);
            if (!File.Exists(absolutePath))
            {
                return null;
            }
            var bytes = File.ReadAllBytes(absolutePath);
            // 44 bytes is the smallest canonical WAV: a 12-byte RIFF/WAVE header, a 24-byte fmt
            // chunk and an 8-byte data chunk header. "RIFF" must sit at byte 0 and "WAVE" at byte
            // 8.
            if (bytes.Length < 44 || ChunkId(bytes, 0) != "RIFF" || ChunkId(bytes, 8) != "WAVE")
            {
                return null;
            }
            // Fallback format values, used as-is if the file has a data chunk but no fmt chunk.
            var channels = 1;
            var mixRate = 44100;
            var bitsPerSample = 16;
            byte[] pcmData = null;
            // Chunk scanning starts right after the 12-byte RIFF header.
            var offset = 12;
            // Each chunk header is a 4-byte id plus a 4-byte size. BitConverter reads in host byte
            // order, which matches WAV's little-endian layout on little-endian machines.
            while (offset + 8 <= bytes.Length)
            {
                var chunkName = ChunkId(bytes, offset);
                var chunkSize = BitConverter.ToInt32(bytes, offset + 4);
                offset += 8;
                // A negative size, or one that runs past the end of the file, stops the scan.
                // Whatever data chunk was already copied is kept, and if none was, the method
                // returns null below.
                if (chunkSize < 0 || chunkSize > bytes.Length - offset)
                {
                    break;
                }
                // In a fmt chunk, byte 0 is the format code (1 means PCM), byte 2 the channel
                // count, byte 4 the sample rate and byte 14 the bits per sample. Bytes 8 and 12,
                // the byte rate and block align, are not read.
                if (chunkName == "fmt " && chunkSize >= 16)
                {
                    var audioFormat = BitConverter.ToInt16(bytes, offset);
                    // A zero channel count is raised to 1, so the Stereo and LoopEnd calculations
                    // below never divide by zero channels.
                    channels = Math.Max(1, (int)BitConverter.ToInt16(bytes, offset + 2));
                    mixRate = BitConverter.ToInt32(bytes, offset + 4);
                    bitsPerSample = BitConverter.ToInt16(bytes, offset + 14);
                    if (audioFormat != 1 || (bitsPerSample != 8 && bitsPerSample != 16))
                    {
                        return null;
                    }
                }
                else if (chunkName == "data")
                {
                    // The samples are copied into their own array. If a file has more than one
                    // data chunk, the last one overwrites the earlier ones.
                    pcmData = new byte[chunkSize];
                    Buffer.BlockCopy(bytes, offset, pcmData, 0, chunkSize);
                }
                // RIFF pads each chunk to an even length, so an odd size is rounded up; a 7-byte
                // chunk advances the offset by 8.
                offset += chunkSize + chunkSize % 2;
            }
            if (pcmData == null || pcmData.Length == 0)
            {
                return null;
            }
            // LoopEnd is counted in frames, not bytes: bytes / (channels × bytes per sample). For
            // example, 88,200 bytes of 16-bit stereo gives 88,200 / (2 × 2) = 22,050 frames, half
            // a second at 44,100 Hz. Any channel count above one sets Stereo.
            return new AudioStreamWav
            {
                Data = pcmData,
                Format = bitsPerSample == 8 ? AudioStreamWav.FormatEnum.Format8Bits : AudioStreamWav.FormatEnum.Format16Bits,
                MixRate = mixRate,
                Stereo = channels > 1,
                LoopMode = loop ? AudioStreamWav.LoopModeEnum.Forward : AudioStreamWav.LoopModeEnum.Disabled,
                LoopBegin = 0,
                LoopEnd = pcmData.Length / Math.Max(1, channels * (bitsPerSample / 8))
            };
        }

        /// <summary>
        /// Turns four bytes into a four-character string by casting each byte straight to a char.
        /// Returns an empty string when fewer than four bytes remain, so the caller's comparison
        /// against "RIFF", "WAVE", "fmt " or "data" simply fails.
        /// </summary>
        private static string ChunkId(byte[] bytes, int offset)
        {
            if (offset + 4 > bytes.Length)
            {
                return string.Empty;
            }
            return new string(new[]
            {
                (char)bytes[offset],
                (char)bytes[offset + 1],
                (char)bytes[offset + 2],
                (char)bytes[offset + 3]
            });
        }

        /// <summary>
        /// Plays a one-shot effect unless the simulation is fast-forwarding or the key's cooldown
        /// entry is still positive. Keys starting with ui., upgrade., talent. or result. use the UI
        /// pool and all other keys use the combat pool. After playing, the key's cooldown is set to
        /// the given value (0.03 seconds by default), so repeat calls for that key return early
        /// while the entry stays above zero.
        /// </summary>
        private void PlaySfx(string key, float pitch = 1.0f, double cooldown = 0.03)
        {
            if (_simulationFastForward)
            {
                return;
            }
            // A key with no entry reads as 0, so the first request for any sound is never blocked.
            if (_sfxCooldowns.GetValueOrDefault(key) > 0.0)
            {
                return;
            }
            var stream = Audio(key);
            if (stream == null)
            {
                return;
            }
            var isUiSound = key.StartsWith("ui.", StringComparison.Ordinal)
                || key.StartsWith("upgrade.", StringComparison.Ordinal)
                || key.StartsWith("talent.", StringComparison.Ordinal)
                || key.StartsWith("result.", StringComparison.Ordinal);
            var player = isUiSound ? NextSfxPlayer(_uiSfxPlayers) : NextSfxPlayer(_combatSfxPlayers);
            if (player == null)
            {
                return;
            }
            // Pitch and volume are set on every call because pooled players are reused across
            // keys. The per-key volume from SfxVolumeForKey replaces the volume given at
            // construction. When every player is busy and the first one is reused, assigning the
            // new stream and calling Play cuts off what it was playing.
            player.Stream = stream;
            player.PitchScale = pitch;
            player.VolumeDb = VolumeToDb(SfxVolumeForKey(key));
            player.Play();
            // The cooldown is recorded only after a successful Play. A key whose stream is missing
            // therefore never gets an entry and is looked up again on each call.
            _sfxCooldowns[key] = cooldown;
        }

        /// <summary>
        /// Returns the first player in list order that is not playing. For example, with combat
        /// players 0 to 2 busy, it returns player 3. When all are busy it returns players[0], and
        /// it returns null only for an empty list.
        /// </summary>
        private static Godot.AudioStreamPlayer NextSfxPlayer(List<Godot.AudioStreamPlayer> players)
        {
            foreach (var player in players)
            {
                if (!player.Playing)
                {
                    return player;
                }
            }
            if (players.Count <= 0)
            {
                return null;
            }
            return players[0];
        }
    }
}
