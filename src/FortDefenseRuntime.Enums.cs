/*
 * Nested enums that label boss hazards, play mode, inscription kinds, online update-gate outcomes,
 * pre-wave scouting threats and talent node kinds for this partial runtime class.
 */
namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    private enum BossHazardKind
    {
        RootLane,
        HeadlessCharge,
        Lament,
        Undertow,
        WallStrike
    }

    private enum FortPlayMode
    {
        /// <summary>
        /// As the first member, Unchosen is what default(FortPlayMode) and an unassigned field of
        /// this type hold.
        /// </summary>
        Unchosen,
        Offline,
        Online
    }

    private enum OghamInscriptionKind
    {
        Ward,
        Spear,
        Hearth,
        Mist
    }

    private enum OnlineUpdateGateResult
    {
        Ready,
        HandoffRequired,
        HandoffStarted,
        Blocked
    }

    private enum PreWaveScoutingThreatKind
    {
        /// <summary>
        /// None is the zero value, so an unset scouting threat reads as None.
        /// </summary>
        None,
        Horde,
        Siege,
        Glamour,
        Ranged,
        Frost,
        Bleed,
        Boss,
        Rival
    }

    private enum TalentNodeKind
    {
        Root,
        Branch,
        Choice,
        Keystone,
        Bridge,
        Capstone
    }
}
