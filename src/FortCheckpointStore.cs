/*
 * Captures an in-progress fort run as one flat object: scalar progress, resources, combat
 * statistics, cooldowns and unit positions, then string-keyed dictionaries and lists of small
 * records for upgrades, timers, damage breakdowns, events, walls, troops and turrets. Every
 * property is public and init-only with a default, so an object built with only some values set
 * still has non-null collections and usable defaults. The two records at the end each pair one
 * damage type or category with an amount, for the list-based breakdowns.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MelreDex.Runtime;

/// <summary>
/// Init-only means each property can be set only in an object initializer or constructor;
/// afterwards the property cannot be reassigned, though the dictionaries and lists it holds can
/// still be changed in place.
/// </summary>
internal sealed class FortRunCheckpoint
{
    /// <summary>
    /// Defaults to 0 when not set, like every int here without an explicit initializer.
    /// </summary>
    public int SchemaVersion { get; init; }
    /// <summary>
    /// Non-empty placeholder default, so a snapshot taken without a game version still holds a
    /// readable value instead of an empty string.
    /// </summary>
    public string GameVersion { get; init; } = "unknown";
    public DateTimeOffset CapturedAtUtc { get; init; }
    /// <summary>
    /// ClanId and SelectedVowId default to the literals shown rather than to empty strings, unlike
    /// the other text properties below.
    /// </summary>
    public string ClanId { get; init; } = "clan.ri";
    public string SelectedVowId { get; init; } = "none";
    /// <summary>
    /// By default CompletedWave is 0 and NextWave is 1, so an unfilled checkpoint reads as no wave
    /// finished, with the first wave next.
    /// </summary>
    public int CompletedWave { get; init; }
    public int NextWave { get; init; } = 1;
    public int RunSeed { get; init; }
    public int ContinuationSeed { get; init; }
    public Guid CommunityRunId { get; init; }
    public bool CommunityRecordEligible { get; init; }
    public bool StartCountedWaveDirectly { get; init; }
    /// <summary>
    /// Both hit point values default to 0 when omitted, so a checkpoint with neither set describes
    /// a fort with zero health and zero maximum.
    /// </summary>
    public float FortHp { get; init; }
    public float FortMaxHp { get; init; }
    public int Embers { get; init; }
    public int Rerolls { get; init; }
    public int Luck { get; init; }
    public int UpgradeOfferSeed { get; init; }
    public int Kills { get; init; }
    public int CriticalHits { get; init; }
    public float TotalDamageDealt { get; init; }
    public float RunElapsedSeconds { get; init; }
    public int EmbersSpent { get; init; }
    public int RerollsUsed { get; init; }
    public int NamedEnemiesSlain { get; init; }
    public int NamedEnemiesSpared { get; init; }
    public float LargestHitDamage { get; init; }
    public string LargestHitSource { get; init; } = string.Empty;
    /// <summary>
    /// Enum properties default to whichever member has the underlying value 0.
    /// </summary>
    public FortDamageCategory LargestHitCategory { get; init; }
    public FortDamageType LargestHitType { get; init; }
    public int LargestKillBurst { get; init; }
    public int BossesDefeated { get; init; }
    public int MemorySpiritCharges { get; init; }
    public int MythicWolfKillCount { get; init; }
    public int MythicSpearKillCount { get; init; }
    public int WarriorCleaveKillCount { get; init; }
    public int WolfPounceKillCount { get; init; }
    public int WallMemoryStacks { get; init; }
    public int WallBreaches { get; init; }
    public int KingEveryStoneLastWave { get; init; }
    public int TideGateCasts { get; init; }
    public int UndertowCasts { get; init; }
    public int WinterEnginePulses { get; init; }
    public int FortSignatureRepairs { get; init; }
    public int FortSignatureVolleys { get; init; }
    public int RealmShiftsCompleted { get; init; }
    public int NamedEnemiesSeen { get; init; }
    public int RunStartingBestWave { get; init; }
    public float LargestCriticalHitDamage { get; init; }
    public string LargestCriticalHitSource { get; init; } = string.Empty;
    public FortDamageCategory LargestCriticalHitCategory { get; init; }
    public FortDamageType LargestCriticalHitType { get; init; }
    public int LastEventWave { get; init; }
    public int LastRealmShiftWave { get; init; }
    public int RealmShiftScarWavesRemaining { get; init; }
    public int ScoutedWave { get; init; }
    public int ActiveScoutingWave { get; init; }
    public string ActiveScoutingChoiceId { get; init; } = string.Empty;
    public string LastScoutingChoiceText { get; init; } = string.Empty;
    public int ActiveScoutingThreat { get; init; }
    /// <summary>
    /// Positions and directions are stored as separate X and Y floats; by default the player sits
    /// at (0, 0) and the aim direction is (0, 1), because AimDirectionY starts at 1.
    /// </summary>
    public float PlayerPositionX { get; init; }
    public float PlayerPositionY { get; init; }
    public float AimDirectionX { get; init; }
    public float AimDirectionY { get; init; } = 1f;
    /// <summary>
    /// Cooldowns and timers are doubles that default to 0.
    /// </summary>
    public double AbilityOneCooldown { get; init; }
    public double AbilityTwoCooldown { get; init; }
    public double AbilityThreeCooldown { get; init; }
    public double ManualAttackCooldown { get; init; }
    public double MemorySpiritTimer { get; init; }
    public double KingUnderStoneCooldown { get; init; }
    public double WallRepairTimer { get; init; }
    public double WallSallyTimer { get; init; }
    public double LivingRampartTimer { get; init; }
    public double FortSignatureRepairTimer { get; init; }
    public double FortSignatureVolleyTimer { get; init; }
    /// <summary>
    /// Unlike the other counters, LastAbilitySlot defaults to 1 rather than 0.
    /// </summary>
    public int LastAbilitySlot { get; init; } = 1;
    public int GateRefusesDeathUsedWave { get; init; }
    public int DrunkenWarriorWaveKills { get; init; }
    public int GraveChoirEchoesThisWave { get; init; }
    public int NamedEnemiesThisWave { get; init; }
    public int NamedEnemyCapWave { get; init; }
    public int NamedEnemyCapThisWave { get; init; }
    public float WarriorPatrolAngle { get; init; }
    public float WarriorFormationPositionX { get; init; }
    public float WarriorFormationPositionY { get; init; }
    public float WolfPackAngle { get; init; }
    public float WolfPackPositionX { get; init; }
    public float WolfPackPositionY { get; init; }
    public float DrunkenWarriorAngle { get; init; }
    public float DrunkenWarriorPositionX { get; init; }
    public float DrunkenWarriorPositionY { get; init; }
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive and culture-independent, so "Fire" and "fire"
    /// would be two separate entries.
    /// </summary>
    public Dictionary<string, int> UpgradeLevels { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> ChampionUpgradeLevels { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> MajorUpgradeLevels { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> PassiveUpgradeLevels { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> TalentRanks { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, double> EffectTimers { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, double> ClanAbilityTimers { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, double> EncounterTimers { get; init; } = new(StringComparer.Ordinal);
    /// <summary>
    /// The collection expression gives each new checkpoint its own empty list, so no two instances
    /// share one.
    /// </summary>
    public List<int> GarrisonSpawnSequences { get; init; } = [];
    public Dictionary<string, float> DamageBySource { get; init; } = new(StringComparer.Ordinal);
    /// <summary>
    /// These breakdowns are lists of small records rather than dictionaries, so each entry carries
    /// its enum key alongside the amount.
    /// </summary>
    public List<FortCheckpointDamageType> DamageByType { get; init; } = [];
    public List<FortCheckpointDamageCategory> DamageByCategory { get; init; } = [];
    public List<FortCheckpointSourceTypeDamage> DamageBySourceType { get; init; } = [];
    public List<FortCheckpointSourceCategoryDamage> DamageBySourceCategory { get; init; } = [];
    public List<string> RecruitedClanIds { get; init; } = [];
    public List<FortCheckpointAlliedChampion> AlliedChampions { get; init; } = [];
    public List<string> ChapterClanOrder { get; init; } = [];
    public List<string> CompletedEventKeys { get; init; } = [];
    public List<string> CompletedEventIds { get; init; } = [];
    public List<string> EventCycleCompletedIds { get; init; } = [];
    public List<string> CompletedRealmShiftIds { get; init; } = [];
    public List<string> RealmShiftCycleCompletedIds { get; init; } = [];
    public List<string> OfferedUpgradeIds { get; init; } = [];
    public List<string> SkippedUpgradeOfferIds { get; init; } = [];
    public List<FortCheckpointBossVow> BossVows { get; init; } = [];
    public List<FortCheckpointWall> Walls { get; init; } = [];
    public List<string> OghamInscriptions { get; init; } = [];
    public Dictionary<string, int> OghamInventory { get; init; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Defaults to the literal "Ward" rather than to an empty string.
    /// </summary>
    public string SelectedOghamKind { get; init; } = "Ward";
    public List<FortCheckpointTroop> Troops { get; init; } = [];
    public List<FortCheckpointTurret> PermanentTurrets { get; init; } = [];
}

/// <summary>
/// Positional record: the type and the amount become init-only properties, and two instances
/// compare equal when both values match.
/// </summary>
internal sealed record FortCheckpointDamageType(FortDamageType Type, float Amount);
internal sealed record FortCheckpointDamageCategory(FortDamageCategory Category, float Amount);
