namespace MelreDex.Runtime;

/// <summary>Catalog-stable values submitted with LorbeTra community leaderboards.</summary>
internal static class FortCommunityMetric
{
    public const string BestWave = "best_wave";
    public const string LargestCritical = "largest_critical";
    public const string RealmShifts = "realm_shifts";
}
