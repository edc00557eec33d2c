/*
 * Builds the defeat recap text, with bold markup tags, from damage tallies, fight flags, the
 * remaining enemies and the wall state. Below it sit small helpers for eased progress, integer
 * interpolation, plural suffixes, icon pulsing, progress-bar styling and the clan level
 * percentage.
 */
using Godot;
using System;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
	private string BuildDefeatInsightText()
	{
		// Zero entries are filtered out, so an empty tally yields a default entry whose Value is
		// 0; later checks therefore test Value rather than null.
		var topCategory = _damageByCategory.Where(item => item.Value > 0.0f).OrderByDescending(item => item.Value).FirstOrDefault();
		var topType = _damageByType.Where(item => item.Value > 0.0f).OrderByDescending(item => item.Value).FirstOrDefault();
		var topSource = _damageBySource.Where(item => item.Value > 0.0f).OrderByDescending(item => item.Value).FirstOrDefault();
		// Fight flags are checked in a fixed priority (boss, rival, event, Realm Shift). Only when
		// none is set does an enemy count above 45 decide the cause.
		var likelyCause = _bossFightActive
			? "Boss pressure overwhelmed the fort."
			: _rivalFightActive
				? "Rival pressure overwhelmed the fort."
				: _eventFightActive
					? "Event enemies overwhelmed the fort."
					: _realmShiftFightActive
						? "Realm Shift pressure overwhelmed the fort."
						: _enemies.Count > 45
							? "Enemy numbers outpaced your clear speed."
							: "Fort health reached zero.";
		// Groups remaining enemies by Id. The result is null only when no enemies remain.
		var largestTypeGroup = _enemies.GroupBy(enemy => enemy.Id).OrderByDescending(group => group.Count()).FirstOrDefault();
		var enemyNote = largestTypeGroup == null ? "No enemy group remained when the recap was prepared." : $"Largest remaining group: {EnemyCodexName(largestTypeGroup.Key)} x{largestTypeGroup.Count()}.";
		var wallNote = _wallSegments.Count == 0 ? "No wall ring was active." : $"Walls standing: {_wallSegments.Count(segment => segment.Hp > 0.0f)}/{_wallSegments.Count}; breaches this run: {_wallBreachesThisRun}.";
		// The category falls back to "Other" when type damage exists but no category damage was
		// recorded.
		var pressureNote = topType.Value <= 0.0f ? "No dominant player damage type was recorded." : $"Your strongest damage combination was {(topCategory.Value > 0.0f ? FortDamageCategoryName(topCategory.Key) : "Other")} / {FortDamageTypeName(topType.Key)}.";
		var buildNote = topSource.Value > 0.0f ? $"Your best damage source was {topSource.Key} ({FormatCompactNumber(topSource.Value)})." : "No major player damage source was recorded.";
		// Any wall breach takes precedence over the enemy-count advice.
		var nextRun = _wallBreachesThisRun > 0
			? "Next run: invest earlier in repairs, wall health, or control before adding more damage."
			: _enemies.Count > 45
				? "Next run: add area damage, slows, or faster target clearing before the next chapter spike."
				: "Next run: add a defensive layer or control tool before pushing deeper.";
		return $"[b]Likely cause[/b]\n{likelyCause}\n{enemyNote}\n\n[b]Pressure[/b]\n{pressureNote}\n{wallNote}\n\n[b]Build note[/b]\n{buildNote}\n{nextRun}";
	}

	private static double SegmentProgress(double progress, double start, double end)
	{
		// A zero-length or inverted segment acts as a step, e.g. start = end = 0.5 with progress
		// 0.5 gives 1.
		if (end <= start)
		{
			return progress >= end ? 1.0 : 0.0;
		}
		// E.g. progress 0.6 over 0.5–0.7 gives 0.5.
		return Math.Clamp((progress - start) / (end - start), 0.0, 1.0);
	}

	private static double SmoothStep(double value)
	{
		value = Math.Clamp(value, 0.0, 1.0);
		// For example, 0.25 maps to 0.15625.
		return value * value * (3.0 - 2.0 * value);
	}

	private static int Lerp(int start, int end, double t)
	{
		// Math.Round uses banker's rounding, so Lerp(0, 10, 0.25) gives 2.5, which rounds to 2.
		return (int)Math.Round(start + (end - start) * Math.Clamp(t, 0.0, 1.0));
	}

	private static string Plural(int count)
	{
		return count == 1 ? string.Empty : "s";
	}

	private static void SetResultIconPulse(TextureRect icon, float scale)
	{
		if (icon == null)
		{
			return;
		}
		// Centering the pivot makes the pulse scale from the icon's middle.
		icon.PivotOffset = icon.Size / 2.0f;
		icon.Scale = new Vector2(Math.Clamp(scale, 0.96f, 1.06f), Math.Clamp(scale, 0.96f, 1.06f));
	}

	private static StyleBoxFlat ResultProgressStyle(Color background, Color border)
	{
		return new StyleBoxFlat
		{
			BgColor = background,
			BorderColor = border,
			BorderWidthLeft = 1,
			BorderWidthTop = 1,
			BorderWidthRight = 1,
			BorderWidthBottom = 1,
			CornerRadiusTopLeft = 6,
			CornerRadiusTopRight = 6,
			CornerRadiusBottomRight = 6,
			CornerRadiusBottomLeft = 6
		};
	}

	private static double LevelProgressPercent(int xp)
	{
		var level = ClanLevelForXp(xp);
		if (level >= ClanLevelCap)
		{
			return 100.0;
		}
		var current = XpRequiredForClanLevel(level);
		var next = XpRequiredForClanLevel(level + 1);
		// Gives the percentage through the current level, e.g. thresholds 100 and 300 with xp 200
		// give 50. Math.Max avoids dividing by zero when both thresholds are equal.
		return Math.Clamp((double)(xp - current) / Math.Max(1, next - current) * 100.0, 0.0, 100.0);
	}
}
