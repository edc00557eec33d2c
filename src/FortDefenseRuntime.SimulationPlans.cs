/*
 * Sets up and reports automated balance-simulation runs. For a named plan it seeds event and
 * upgrade state, drafts an opening build, picks scripted normal and major upgrades, and scores
 * candidate upgrades. Script tokens go through ResolveSimulationToken before any eligibility
 * check, so one script can name clan techniques and mythic oaths for whichever clan is active. The
 * opening draft changes phase and embers for its duration and restores both afterwards. The
 * finished result list is then sorted and grouped into a Markdown report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime
{
	public partial class FortDefenseRuntime : Control
	{
		/// <summary>
		/// Seeds state before a plan runs. Each level is raised with Math.Max, so a level that is
		/// already higher is kept and a repeated call never lowers it.
		/// </summary>
		private void ApplySimulationPlanSetup(string plan)
		{
			if (plan == "Wolf Pack")
			{
				_completedEventIds.Add("wolf_attack");
				_completedEventKeys.Add("0:wolf_attack");
				_upgradeLevels["wolf_pack"] = Math.Max(_upgradeLevels["wolf_pack"], 1);
			}
			if (plan == "Raven Luck Projectiles")
			{
				_completedEventIds.Add("raven_omen");
				_completedEventKeys.Add("0:raven_omen");
				_upgradeLevels["raven_omen"] = Math.Max(_upgradeLevels["raven_omen"], 1);
			}
			// All five wall plans take the same path. EnsureWallSegments is called only after the
			// palisade level is at least 1.
			if (plan == "Outer Walls")
			{
				_upgradeLevels["outer_palisade_ring"] = Math.Max(_upgradeLevels["outer_palisade_ring"], 1);
				EnsureWallSegments();
			}
			else if (plan == "Hybrid Walls Projectiles" || plan == "Hybrid Champion Walls" || plan == "Wall Thorn Bleed" || plan == "Black Ice Walls")
			{
				_upgradeLevels["outer_palisade_ring"] = Math.Max(_upgradeLevels["outer_palisade_ring"], 1);
				EnsureWallSegments();
			}
		}

		private void ApplySimulationOpeningDraft(string plan)
		{
			GamePhase originalPhase = _phase;
			int originalEmbers = _embers;
			// Takes the plan's normal script if there is one, otherwise its opening fallback
			// script, otherwise an empty array.
			string[] scripted = SimulationNormalScripts.TryGetValue(plan, out string[]? script) ? script : SimulationOpeningFallbackScripts.GetValueOrDefault(plan, Array.Empty<string>());
			string[] openingScript = TryPureDamagePathAxis(plan, out _, out _) ? PureDamageOpeningBaseline : SimulationOpeningBaseline;
			// Baseline tokens come first, then at most the first seven scripted tokens. Distinct
			// keeps the first occurrence, so baseline order wins: baseline [a,b] with script [b,c]
			// gives a,b,c.
			foreach (string token in openingScript.Concat(scripted.Take(7)).Distinct(StringComparer.Ordinal))
			{
				string resolved = ResolveSimulationToken(token);
				// Tokens that resolve to empty or are not currently eligible are skipped without
				// stopping the draft.
				if (string.IsNullOrEmpty(resolved) || !CanApplyNormalUpgrade(resolved))
					continue;
				// Set inside the loop, so each ApplyUpgrade call starts in the upgrade phase with
				// at least one ember, whatever the previous call left.
				_phase = GamePhase.Upgrade;
				_embers = Math.Max(1, _embers);
				ApplyUpgrade(resolved);
			}
			// Restoring the saved values means the draft leaves the phase and ember count as they
			// were before the call.
			_phase = originalPhase;
			_embers = originalEmbers;
			RenderUpgradePanel();
		}

		/// <summary>
		/// Returns the first token, in script order, that resolves and is eligible as a normal
		/// upgrade. Returns empty if the plan has no script or no token qualifies.
		/// </summary>
		private string SelectScriptedNormalUpgrade(string plan)
		{
			if (!SimulationNormalScripts.TryGetValue(plan, out string[]? script))
				return string.Empty;
			foreach (string token in script)
			{
				string id = ResolveSimulationToken(token);
				if (!string.IsNullOrEmpty(id) && CanApplyNormalUpgrade(id))
					return id;
			}
			return string.Empty;
		}

		/// <summary>
		/// Works the same as the normal selector, but uses the major scripts and major eligibility.
		/// </summary>
		private string SelectScriptedMajorUpgrade(string plan)
		{
			if (!SimulationMajorScripts.TryGetValue(plan, out string[]? script))
				return string.Empty;
			foreach (string token in script)
			{
				string id = ResolveSimulationToken(token);
				if (!string.IsNullOrEmpty(id) && CanApplyMajorUpgrade(id))
					return id;
			}
			return string.Empty;
		}

		/// <summary>
		/// Maps clan-relative placeholder tokens to concrete ids for the current clan. Any other
		/// token is returned unchanged.
		/// </summary>
		private string ResolveSimulationToken(string token)
		{
			if (token == "clan_technique_1") return ClanAbilityId(_clan.Id, 1);
			if (token == "clan_technique_2") return ClanAbilityId(_clan.Id, 2);
			if (token == "clan_technique_3") return ClanAbilityId(_clan.Id, 3);
			if (token == "clan_technique_chain" || token == "clan_technique_split")
			{
				// Chain and split variants are built from the prefix of the clan's slot-1 ability,
				// giving prefix + "_technique_chain" or "_technique_split". An empty prefix yields
				// empty, so the token is later skipped.
				string techniquePrefix = ClanAbilityPrefix(ClanAbilityId(_clan.Id, 1));
				return string.IsNullOrEmpty(techniquePrefix) ? string.Empty : techniquePrefix + "_" + (token.EndsWith("chain", StringComparison.Ordinal) ? "technique_chain" : "technique_split");
			}
			if (token == "technique_mythic_1") return MythicTechniqueOathForSlot(1);
			if (token == "technique_mythic_2") return MythicTechniqueOathForSlot(2);
			if (token == "technique_mythic_3") return MythicTechniqueOathForSlot(3);
			return token;
		}

		private string MythicTechniqueOathForSlot(int slot)
		{
			string abilityId = ClanAbilityId(_clan.Id, slot);
			// Picks the first mythic oath whose technique ability matches this slot's clan
			// ability, or empty if none matches.
			return MythicOathIds().FirstOrDefault(id => MythicTechniqueAbilityId(id) == abilityId) ?? string.Empty;
		}

		private float SimulationUpgradeScore(string id, string plan, bool major = false)
		{
			IReadOnlyList<string> tags = UpgradeTags(id);
			// Eligible upgrades start at 1.1 and ineligible ones at -9, so ineligible choices sink
			// below almost any eligible one.
			float score = 1f + (CanApplyMajorUpgrade(id) || CanApplyNormalUpgrade(id) ? 0.1f : -10f);
			if (major)
				score += 0.6f;
			if (_fortDefenseRewardActive && FortDefenseUpgradeIds().Contains(id, StringComparer.Ordinal))
				score += 4f;
			switch (plan)
			{
			case "Fortification":
				if (tags.Contains("Walls", StringComparer.Ordinal)) score += 5f;
				if (tags.Contains("Fort", StringComparer.Ordinal) || tags.Contains("Defense", StringComparer.Ordinal)) score += 2.4f;
				if (tags.Contains("Troop", StringComparer.Ordinal)) score += 1f;
				break;
			case "Damage":
				if (tags.Contains("Damage", StringComparer.Ordinal) || tags.Contains("Projectiles", StringComparer.Ordinal) || tags.Contains("Melee", StringComparer.Ordinal)) score += 3.2f;
				if (tags.Contains("Champion", StringComparer.Ordinal)) score += 2f;
				// Worked example for the Damage plan: an eligible "weapon" with a Projectiles tag
				// at level 5 scores 1 + 0.1 + 3.2 + 2.8 + 0.4 = 7.5.
				if (id is "weapon" or "focus" or "watchtower" or "archer_post" or "chain_arrows" or "storm_volley") score += 2.8f;
				break;
			case "Status":
				if (tags.Any(tag => tag is "Burn" or "Mist" or "Bleed" or "Frost" or "Ogham" or "Fracture" or "Conversion")) score += 4f;
				if (tags.Contains("Spells", StringComparer.Ordinal)) score += 1.4f;
				break;
			default:
				// Fort upgrades get this bonus only while fort HP is below 55% of max, for example
				// 50 of 100.
				if (tags.Contains("Fort", StringComparer.Ordinal) && _fortHp < _fortMaxHp * 0.55f) score += 2.3f;
				if (tags.Contains("Champion", StringComparer.Ordinal)) score += 1.1f;
				if (tags.Contains("Troop", StringComparer.Ordinal)) score += 1f;
				if (tags.Contains("Passive", StringComparer.Ordinal)) score += 0.8f;
				break;
			}
			// Adds 0.08 per owned level, capped at 2, which is reached at level 25.
			score += Math.Min(2f, UpgradeLevelFor(id) * 0.08f);
			// This id is pushed down by 2 after all other bonuses are applied.
			if (id == "renewed_oath")
				score -= 2f;
			return score;
		}

		private string BuildBalanceSimulationReport(IReadOnlyList<BalanceSimulationResult> results, string title, int planCount, int targetWave, string planDescription, bool snapshot)
		{
			System.Text.StringBuilder report = new();
			report.AppendLine($"# {title}");
			report.AppendLine();
			// Uses local time, so two reports from identical results still differ in this line.
			report.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm}");
			report.AppendLine();
			report.AppendLine("## Method");
			report.AppendLine();
			report.AppendLine("- Automated deterministic AI runs using the current Godot/C# runtime.");
			report.AppendLine($"- 8 clans x {planCount} plans: {planDescription}.");
			report.AppendLine("- Scripted build plans force priority upgrades when eligible, then fall back to weighted choices.");
			// Snapshot runs describe a single aggregate wave. Progression runs describe resolving
			// every wave up to the cap.
			report.AppendLine(snapshot
				? $"- Snapshot wave: {targetWave}. Each row force-applies a mature path build and one shared defensive baseline, then evaluates one aggregate wave; this does not model progression through waves 1-{targetWave}."
				: $"- Target cap: wave {targetWave}. Balance fast-forward resolves each wave in aggregate using current upgrade state, scripted choices, damage typing, critical scaling, fort defense, and reward cadence while suppressing presentation-only VFX/SFX.");
			report.AppendLine("- Automation enabled: attack, move, and clan techniques. Enemy counts were not reduced by smoke assist.");
			report.AppendLine();
			report.AppendLine("## Results");
			report.AppendLine();
			report.AppendLine("| Clan | Plan | Wave | Defeat | Kills | Bosses | Events | Allies | Wall breaches | Walls | Fort HP | Top damage | Top share | Top category | Category share | Top type | Type share | Build |");
			report.AppendLine("|---|---|---:|---|---:|---:|---:|---:|---:|---|---:|---|---:|---|---:|---|---:|---|");
			// Rows are sorted by clan and then by plan, so table order does not depend on the
			// order of the input list.
			foreach (BalanceSimulationResult item in results.OrderBy(item => item.ClanName).ThenBy(item => item.Plan))
				report.AppendLine($"| {item.ClanName} | {item.Plan} | {item.Wave} | {(item.Defeated ? "yes" : "no")} | {item.Kills} | {item.Bosses} | {item.Events} | {item.Allies} | {item.WallBreaches} | {item.WallAlive}/{item.WallTotal} ({item.WallHpPercent:0}%) | {item.FortHpPercent:0}% | {item.TopDamageSource} | {item.TopDamageShare:0}% | {item.TopDamageCategory} | {item.TopDamageCategoryShare:0}% | {item.TopDamageType} | {item.TopDamageTypeShare:0}% | {item.BuildIdentity} |");
			report.AppendLine();
			report.AppendLine("## Aggregates");
			report.AppendLine();
			report.AppendLine("| Group | Avg wave | Defeats | Avg kills | Avg wall breaches | Avg top damage share |");
			report.AppendLine("|---|---:|---:|---:|---:|---:|");
			// Per-plan aggregates come first, then per-clan ones. Every group has at least one
			// result, so Average never sees an empty set.
			foreach (var byPlan in results.GroupBy(item => item.Plan).OrderBy(item => item.Key))
				report.AppendLine($"| Plan: {byPlan.Key} | {byPlan.Average(item => item.Wave):0.0} | {byPlan.Count(item => item.Defeated)}/{byPlan.Count()} | {byPlan.Average(item => item.Kills):0} | {byPlan.Average(item => item.WallBreaches):0.0} | {byPlan.Average(item => item.TopDamageShare):0}% |");
			foreach (var byClan in results.GroupBy(item => item.ClanName).OrderBy(item => item.Key))
				report.AppendLine($"| Clan: {byClan.Key} | {byClan.Average(item => item.Wave):0.0} | {byClan.Count(item => item.Defeated)}/{byClan.Count()} | {byClan.Average(item => item.Kills):0} | {byClan.Average(item => item.WallBreaches):0.0} | {byClan.Average(item => item.TopDamageShare):0}% |");
			report.AppendLine();
			report.AppendLine("## Balance feedback");
			report.AppendLine();
			// The feedback section's content is written directly into the same builder by
			// AddBalanceFeedback.
			AddBalanceFeedback(report, results);
			report.AppendLine();
			report.AppendLine("## Caveats");
			report.AppendLine();
			report.AppendLine("- These are automated policy runs, not expert player runs.");
			report.AppendLine("- Results are most useful for spotting outliers: clan survival spread, strategy dominance, early failure, wall breach frequency, and damage-source concentration.");
			report.AppendLine("- Follow-up recommendation: repeat after any major enemy-count, wall-HP, or boss-mechanic tuning.");
			return report.ToString();
		}
	}
}
