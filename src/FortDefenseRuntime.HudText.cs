using System.Linq;

namespace MelreDex.Runtime;

/// <summary>
/// Short HUD fragments and the per-run presentation reset. Fragments that follow another field
/// start with their own " | " separator and are empty when there is nothing to show.
/// </summary>
public partial class FortDefenseRuntime
{
    /// <summary>
    /// Luck as the offers see it, with the part that lasts only until the next wave called out.
    /// </summary>
    private string LuckText() =>
        _temporaryLuck > 0 ? $"Luck {EffectiveLuck()} (+{_temporaryLuck} omen)" : $"Luck {EffectiveLuck()}";

    private string WallHudText()
    {
        if (_wallSegments.Count == 0)
        {
            return string.Empty;
        }

        return $" | Walls {_wallSegments.Count(segment => segment.Hp > 0f)}/{_wallSegments.Count}";
    }

    /// <summary>
    /// The phase of the boss whose health the HUD shows, then its live objectives, hazards and any
    /// damage type the Name Eater is suppressing.
    /// </summary>
    private string BossMechanicHudText()
    {
        var boss = _currentBoss ?? _activeBosses.FirstOrDefault(item => item.Hp > 0f);
        if (!_bossFightActive || boss is null)
        {
            return string.Empty;
        }

        var text = $" | Phase {BossMechanicPhase(boss)}";
        var objectives = _enemies.Count(enemy => enemy.IsBossObjective && enemy.Hp > 0f);
        if (objectives > 0)
        {
            text += $" | Objectives {objectives}";
        }
        if (_bossHazards.Count > 0)
        {
            text += $" | Hazards {_bossHazards.Count}";
        }
        if (_nameEaterSuppressedDamageType != FortDamageType.Auto)
        {
            text += $" | {FortDamageTypeName(_nameEaterSuppressedDamageType)} silenced";
        }
        return text;
    }

    private int VisibleFortUpgradeChoiceCount => _fortUpgradeButtons.Count(button => button.Visible);

    private int VisiblePassiveUpgradeChoiceCount => _passiveUpgradeButtons.Count(button => button.Visible);

    /// <summary>
    /// Forgets where the last run's champion was drawn, so the new run's champion is not drawn
    /// moving from there.
    /// </summary>
    private void ResetClanPresentationForRun()
    {
        _hasRenderedPlayerPosition = false;
        _lastRenderedPlayerPosition = Godot.Vector2.Zero;
    }
}
