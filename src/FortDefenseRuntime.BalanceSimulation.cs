/*
 * Holds one balance simulation outcome as a private nested immutable record of the partial runtime
 * class.
 */
using Godot;
using System.Text.Json;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Being a positional record, it compares by value; each top damage label is paired with a
    /// float share.
    /// </summary>
    private sealed record BalanceSimulationResult(
        string ClanId,
        string ClanName,
        string Plan,
        int Seed,
        int Wave,
        int Kills,
        int Bosses,
        int Events,
        int Allies,
        int WallBreaches,
        int WallAlive,
        int WallTotal,
        float WallHpPercent,
        float FortHpPercent,
        bool Defeated,
        string TopDamageSource,
        float TopDamageShare,
        string TopDamageCategory,
        float TopDamageCategoryShare,
        string TopDamageType,
        float TopDamageTypeShare,
        string BuildIdentity,
        int Ticks);
}
