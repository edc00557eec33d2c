/*
 * Declares six enemy roles; Swarm comes first, so it is the default value.
 */
namespace MelreDex.Runtime;

internal enum ChapterEnemyRole
{
    Swarm,
    Line,
    Ranged,
    Support,
    Skirmisher,
    Elite,
}
