/*
 * Turns talent definitions and the runtime's current ranks, points, clan levels and deeds into the
 * labels, gate lines, requirement lists and tooltips of the talent screen, and builds the codex
 * menu. The talent helpers only read state, and TalentHoverText combines several of them (cost,
 * effect text and TalentRequirementText) into one tooltip. ShowCodex hides the other UI layers,
 * clears the menu layer and then fills it with a framed, scrollable two-column grid of codex
 * sections under a status legend strip. It also sets the phase, drops any pending rebind and
 * counts each codex opening.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
	        /// <summary>
	        /// Maps a tree id to a sprite key: the global tree gets a progression icon, each of the
	        /// eight listed clan ids gets its own talent key, and any other id falls back to
	        /// "talent.core".
	        /// </summary>
	        private static string TalentTreeIconKey(string treeId)
	        {
	            return treeId switch
	            {
	                GlobalTalentTreeId => "ui.progression.global_oath",
	                "clan.ri" => "talent.ri",
	                "clan.dorcha" => "talent.dorcha",
	                "clan.darach" => "talent.darach",
	                "clan.farraige" => "talent.farraige",
	                "clan.luatha" => "talent.luatha",
	                "clan.solais" => "talent.solais",
	                "clan.ceardai" => "talent.ceardai",
	                "clan.siocain" => "talent.siocain",
	                _ => "talent.core"
	            };
	        }
	        /// <summary>
	        /// Returns one status line for a tree's point pool, filled from the point, level,
	        /// unlock and deed queries. For a clan tree the result reads like "&lt;tree&gt; Memory:
	        /// 2 available / 5 earned. Level 3/&lt;cap&gt;. Unlocked. &lt;deed&gt;: &lt;bar&gt;".
	        /// </summary>
	        private string TalentTreePointSummary(string treeId)
	        {
	            // The global tree has no clan level, unlock state or deed, so it returns early
	            // with oath point counts and the fixed list of ways to earn them.
	            if (treeId == GlobalTalentTreeId)
	            {
	                return $"Global Oath Points: {AvailableGlobalOathPoints()} available / {EarnedGlobalOathPoints()} earned. Earn more from clan levels, best waves 10/16/24, and your first completed deed.";
	            }

	            // FirstClanDeed can return null, and then the text "No deed gate" replaces the
	            // progress bar.
	            var nextDeed = FirstClanDeed(treeId);
	            var nextDeedText = nextDeed is null ? "No deed gate" : $"{nextDeed.Name}: {ProgressBarText(ClanDeedProgress(nextDeed.Id), nextDeed.Target)}";
	            // A locked clan shows the text from ClanUnlockStatusText in place of "Unlocked",
	            // so the line explains how to unlock rather than only saying it is locked.
	            var unlockText = IsClanUnlocked(treeId) ? "Unlocked" : ClanUnlockStatusText(treeId);
	            return $"{TalentTreeName(treeId)} Memory: {AvailableClanMemoryPoints(treeId)} available / {EarnedClanMemoryPoints(treeId)} earned. Level {ClanLevel(treeId)}/{ClanLevelCap}. {unlockText}. {nextDeedText}";
	        }
	        /// <summary>
	        /// Tiers 1 to 5 get fixed headings. Any other number, including 0 or a negative one,
	        /// falls through to a generic label, for example tier 6 gives "Step 6".
	        /// </summary>
	        private static string TalentTierName(int tier)
	        {
	            return tier switch
	            {
	                1 => "Start",
	                2 => "Early Upgrades",
	                3 => "Choose a Path",
	                4 => "Build Definers",
	                5 => "Final Talent",
	                _ => $"Step {tier}"
	            };
	        }
	        /// <summary>
	        /// Every kind that is not listed here, including any enum value added later, is
	        /// labelled "Branch".
	        /// </summary>
	        private static string TalentNodeKindLabel(TalentNodeKind kind)
	        {
	            return kind switch
	            {
	                TalentNodeKind.Root => "Root",
	                TalentNodeKind.Choice => "Choice",
	                TalentNodeKind.Keystone => "Keystone",
	                TalentNodeKind.Bridge => "Bridge",
	                TalentNodeKind.Capstone => "Capstone",
	                _ => "Branch"
	            };
	        }
	        /// <summary>
	        /// Computes the tree-point gate for a whole tier as the smallest positive
	        /// RequiredTreePoints among its talents. Talents that need zero points are ignored. For
	        /// example, requirements {0, 10, 6} filter to {10, 6}, and the minimum 6 gives "Spend 6
	        /// points in this tree", even though one talent in that tier needs nothing.
	        /// </summary>
	        private static string TalentTierGateText(IGrouping<int, TalentDefinition> tierGroup)
	        {
	            // DefaultIfEmpty(0) supplies a value when every talent needs zero points, because
	            // Min throws on an empty sequence. The gate then comes out as 0, which gives
	            // "Available now".
	            var treeGate = tierGroup
	                .Select(talent => talent.RequiredTreePoints)
	                .Where(points => points > 0)
	                .DefaultIfEmpty(0)
	                .Min();
	            return treeGate > 0
	                ? $"Spend {treeGate} points in this tree"
	                : "Available now";
	        }
	        /// <summary>
	        /// Returns the first failing condition, checked in a fixed order: mastered, choice
	        /// block, prerequisites, tree-point gate, deed, and finally CanSpendTalent. Reordering
	        /// the checks changes which reason the player sees when several apply. Any refusal from
	        /// CanSpendTalent that the earlier checks did not catch is labelled "Need points".
	        /// </summary>
	        private string TalentStateLabel(TalentDefinition talent)
	        {
	            // Mastery is checked first, so a fully ranked talent reads "Mastered" even if a
	            // sibling choice or a missing deed would otherwise block it.
	            if (TalentRank(talent.Id) >= talent.MaxRank)
	            {
	                return "Mastered";
	            }
	            if (TalentChoiceBlocked(talent))
	            {
	                return "Blocked by another choice";
	            }
	            if (!TalentPrerequisitesMet(talent))
	            {
	                return "Requires earlier talent";
	            }
	            if (talent.RequiredTreePoints > 0 && SpentTreePoints(talent.TreeId) < talent.RequiredTreePoints)
	            {
	                return "Spend more points";
	            }
	            if (!string.IsNullOrEmpty(talent.RequiredDeedId) && !IsClanDeedComplete(talent.RequiredDeedId))
	            {
	                return "Requires deed";
	            }
	            if (!CanSpendTalent(talent.Id))
	            {
	                return "Need points";
	            }

	            // At this point every gate has passed, so the wording depends only on whether
	            // buying adds a rank ("Can upgrade") or the first rank ("Ready").
	            return TalentRank(talent.Id) > 0 ? "Can upgrade" : "Ready";
	        }
	        /// <summary>
	        /// Uses a per-node sprite when one exists on disk, otherwise the talent's own IconKey.
	        /// For example, id "ri_stone_wall" tries key "talent.node.ri_stone_wall", and if
	        /// TalentNodeSpritePath returns an empty path or the file is absent, talent.IconKey is
	        /// used instead.
	        /// </summary>
	        private string TalentDisplayIconKey(TalentDefinition talent)
	        {
	            var nodeIconKey = $"talent.node.{talent.Id}";
	            var nodeIconPath = TalentNodeSpritePath(nodeIconKey);
	            return !string.IsNullOrEmpty(nodeIconPath) && FileAccess.FileExists(nodeIconPath) ? nodeIconKey : talent.IconKey;
	        }
	        /// <summary>
	        /// Unlike TalentStateLabel, this collects every unmet condition rather than only the
	        /// first. It returns an empty string when nothing is missing. For a mastered talent it
	        /// returns " | max rank", whose leading separator lets callers append it to other text.
	        /// </summary>
	        private string TalentRequirementText(TalentDefinition talent)
	        {
	            if (TalentRank(talent.Id) >= talent.MaxRank)
	            {
	                return " | max rank";
	            }

	            var missing = new List<string>();
	            // Global tree talents are paid only from Global Oath Points. Other talents go
	            // through the clan checks below, which test unlock state, clan level and Clan
	            // Memory Points.
	            if (talent.TreeId == GlobalTalentTreeId)
	            {
	                if (AvailableGlobalOathPoints() < TalentPointCost(talent))
	                {
	                    // The cost is pluralised by count: a cost of 1 gives "1 Global Oath
	                    // Point", and a cost of 3 gives "3 Global Oath Points".
	                    missing.Add($"{TalentPointCost(talent)} Global Oath Point{(TalentPointCost(talent) == 1 ? string.Empty : "s")}");
	                }
	            }
	            else
	            {
	                // The clan checks key on ClanId, while the tree-point check further down keys
	                // on TreeId.
	                switch (talent.ClanId)
	                {
	                    // The "{ } treeId" pattern matches only a non-null ClanId and binds it.
	                    // With a null ClanId, none of the lock, level or memory-point entries are
	                    // added.
	                    case { } treeId:
	                    {
	                        if (!IsClanUnlocked(treeId))
	                        {
	                            missing.Add("clan locked");
	                        }
	                        if (ClanLevel(treeId) < talent.RequiredClanLevel)
	                        {
	                            missing.Add($"{ClanDisplayName(treeId)} level {talent.RequiredClanLevel}");
	                        }
	                        if (AvailableClanMemoryPoints(treeId) < TalentPointCost(talent))
	                        {
	                            missing.Add($"{TalentPointCost(talent)} Clan Memory Point{(TalentPointCost(talent) == 1 ? string.Empty : "s")}");
	                        }
	                        break;
	                    }
	                }
	            }

	            // This gate uses TreeId and sits outside the global/clan branch, so it applies to
	            // global talents as well.
	            if (talent.RequiredTreePoints > 0 && SpentTreePoints(talent.TreeId) < talent.RequiredTreePoints)
	            {
	                missing.Add($"spend {talent.RequiredTreePoints} points in this tree");
	            }

	            if (talent.PrerequisiteTalentIds is not null)
	            {
	                // Adds one "buy" entry for each prerequisite that HasTalent reports as not
	                // owned, so two missing prerequisites give two entries.
	                foreach (var requiredTalentId in talent.PrerequisiteTalentIds.Where(id => !HasTalent(id)))
	                {
	                    missing.Add($"buy {TalentNameForRequirement(requiredTalentId)}");
	                }
	            }

	            if (talent.MutuallyExclusiveTalentIds is not null)
	            {
	                // The method group HasTalent keeps only exclusive talents the player already
	                // owns, and each one adds its own "blocked by" entry.
	                foreach (var blockingTalentId in talent.MutuallyExclusiveTalentIds.Where(HasTalent))
	                {
	                    missing.Add($"blocked by {TalentNameForRequirement(blockingTalentId)}");
	                }
	            }

	            if (!string.IsNullOrEmpty(talent.RequiredDeedId) && !IsClanDeedComplete(talent.RequiredDeedId))
	            {
	                missing.Add("complete the deed");
	            }

	            // Joins the entries into one sentence. For example, the entries ["clan locked",
	            // "spend 6 points in this tree"] give "Need: clan locked, spend 6 points in this
	            // tree."
	            return missing.Count > 0 ? $"Need: {string.Join(", ", missing)}." : string.Empty;
	        }
	        /// <summary>
	        /// When TalentById finds no talent, the raw id is shown, so requirement and tooltip
	        /// text never show a blank name.
	        /// </summary>
	        private static string TalentNameForRequirement(string id)
	        {
	            return TalentById(id)?.Name ?? id;
	        }
	        /// <summary>
	        /// Builds a tooltip as newline-separated lines: the name, the rank and cost, the effect
	        /// text, then optional prerequisite, lockout and requirement lines. The rank shown is
	        /// the one the caller passes in, not a value read from TalentRank here.
	        /// </summary>
	        private string TalentHoverText(TalentDefinition talent, int rank)
	        {
	            // The currency name follows the tree: "Global Oath" for the global tree, otherwise
	            // the tree name plus "Memory". It uses the same pluralisation as
	            // TalentRequirementText.
	            var pointName = talent.TreeId == GlobalTalentTreeId ? "Global Oath" : $"{TalentTreeName(talent.TreeId)} Memory";
	            var lines = new List<string>
	            {
	                talent.Name,
	                $"Rank {rank}/{talent.MaxRank} | Cost: {TalentPointCost(talent)} {pointName} Point{(TalentPointCost(talent) == 1 ? string.Empty : "s")}",
	                TalentEffectText(talent.Id)
	            };

	            // The { Length: > 0 } pattern skips both null and empty arrays, so no bare
	            // "Requires:" or "Choice lockout:" line appears.
	            if (talent.PrerequisiteTalentIds is { Length: > 0 })
	            {
	                lines.Add($"Requires: {string.Join(", ", talent.PrerequisiteTalentIds.Select(TalentNameForRequirement))}");
	            }
	            if (talent.MutuallyExclusiveTalentIds is { Length: > 0 })
	            {
	                lines.Add($"Choice lockout: {string.Join(", ", talent.MutuallyExclusiveTalentIds.Select(TalentNameForRequirement))}");
	            }

	            // An empty requirement string is dropped. The " | max rank" marker of a mastered
	            // talent is not whitespace, so it is still added as the last line.
	            var requirement = TalentRequirementText(talent);
	            if (!string.IsNullOrWhiteSpace(requirement))
	            {
	                lines.Add(requirement);
	            }
	            return string.Join("\n", lines);
	        }
	        /// <summary>
	        /// A fixed lookup of effect descriptions by talent id, returning literal text rather
	        /// than values computed from the talent's data. Ids not listed get the generic
	        /// "Improves this build path.". Changing a talent's numbers elsewhere therefore needs a
	        /// matching edit here.
	        /// </summary>
	        private static string TalentEffectText(string id)
	        {
	            return id switch
	            {
                "fifth_peace_foundation" => "+1% max fort health, +0.6% damage, and +0.4% repairs per rank.",
                "oath_seed_cache" => "At rank 2, start each run with +1 reroll and gain +1 extra reroll from Wisp rewards.",
                "ember_memory" => "+1 starting Oath Ember per rank. Wolf event rewards also grant +1 ember per rank.",
                "battlefield_cartography" => "+3% run XP per rank. Distant kills periodically Expose nearby enemies and briefly open a Tide Channel field.",
                "lucky_omens" => "Improves passive rarity rolls and Raven temporary Luck chances. You cannot also take Memory Ledger.",
                "major_oath_memory" => "Boss and rival rewards grant extra repair and reroll momentum. Recruited rival clans gain more spillover XP.",
                "memory_ledger" => "+6% run XP and +6% recruited-clan spillover XP. You cannot also take Lucky Omens.",
                "consent_covenant" => "+2.5% max fort health, +2.5% repairs, stronger spared named allies, and -2% fort damage taken.",
                "chosen_responsibility" => "+2.5% all damage. Boss and rival victories grant +1 reroll and extra repair.",
                "fifth_peace_crown" => "+4% max fort health, +3.5% all damage, +1.8% repairs, and periodic Fifth Peace bursts from elite, Exposed, or controlled kills.",
                "ri_stone_wall" => "+1.8% max fort health and -1.2% fort damage taken per rank.",
                "ri_hearth_oath" => "+2% repair power per rank. Near-fort kills heal the fort, and low-fort kills briefly trigger Shield Wall.",
                "ri_gate_memory" => "+1.2% max fort health per rank and better Siege defense. Boar rewards add more fort health.",
                "ri_shield_crown" => "Defense path. Fort damage taken is reduced further, and near-fort kills periodically trigger Shield Wall and knockback.",
                "ri_king_under_stone" => "Last-stand path. Unlocks the lethal-hit save by spending a reroll or ember, even without the Major Oath.",
                "ri_oathstone_bastion" => "+3.5% max fort health and stronger protection against elite, boss, and Siege damage.",
                "ri_living_rampart" => "+1.8% repair power per rank. Near-fort kills trigger Wall Remembers and small repairs.",
                "ri_fifth_wall" => "+6% max fort health. Elite kills trigger a Siege burst and Shield Wall around the fort.",
                "dorcha_shadow_mark" => "Marked or close-fort kills seed Bleed on nearby enemies. Enemies near Ogham kill zones take more damage.",
                "dorcha_raven_scouts" => "Improves Raven temporary Luck chances and passive rarity rolls.",
                "dorcha_blackthorn_snare" => "Slowed, Exposed, or blackthorn-marked enemies take more damage. Blackthorn Stakes slow harder.",
                "dorcha_false_blame_exposed" => "Expose path. Exposed kills spread Expose and release a Spirit burst. You cannot also take Raven Court.",
                "dorcha_raven_court" => "Raven path. Raven Luck and passive rarity bonuses are stronger. You cannot also take False Blame Exposed.",
                "dorcha_named_witness" => "Named enemies, rival champions, bosses, and large enemies take more focused damage.",
                "dorcha_thorn_blood_bridge" => "+3.5% Bleed damage per rank. Bleed, blackthorn, and Ogham kill-zone builds reinforce each other.",
                "dorcha_moonless_truth" => "Reveal, raven, and blackthorn kills trigger stronger Bleed effects and better Raven Luck chances.",
                "darach_living_roots" => "Rootbind fields slow enemies harder.",
                "darach_green_menders" => "+2.5% repair power per rank and stronger Mercy repair scaling.",
                "darach_oak_ward_branch" => "Controlled kills trigger Oak Ward, Chill, and slow on nearby enemies.",
                "darach_mercy_grove" => "Mercy path. Spared named allies are stronger, and sparing one heals the fort and triggers Oak Ward.",
                "darach_thorn_briar" => "Control path. Controlled kills burst Bleed damage and can briefly grow a Rootbind field.",
                "darach_deep_grove_oath" => "Rootbind fields are much stronger and slow-control builds hold enemies longer.",
                "darach_hearthroot_bridge" => "+1.2% repair power per rank. Event ember rewards can increase from defensive builds.",
                "darach_fifth_peace_grove" => "Controlled kills heal the fort, trigger Oak Ward, and spread Chill/slow nearby.",
                "farraige_tidecraft" => "+1.8% projectile speed/reach per rank. Projectile kills carve short Frost tide lanes.",
                "farraige_sea_gate" => "Tide Channel fields slow enemies harder. Controlled kills briefly open a Tide Channel and knock enemies back.",
                "farraige_storm_fletching" => "+2% projectile speed/reach and +1.8% projectile damage per rank.",
                "farraige_ninth_wave_choice" => "Control path. Mist, Chill, and Tide slows are stronger, and controlled kills spread Mist/Chill.",
                "farraige_saltroad_arrows" => "Projectile path. Projectile speed and damage increase further. You cannot also take Ninth-Wave Drag.",
                "farraige_deep_current" => "Controlled kills open Tide Channel fields, knock enemies back, and spread Mist.",
                "farraige_mist_sail_bridge" => "Projectile/control hybrids reduce incoming projectile damage and increase damage against controlled enemies.",
                "farraige_drowned_gate_capstone" => "Controlled kills periodically trigger a Frost tide burst and a longer Tide Channel field.",
                "luatha_swift_hands" => "Champion attacks and abilities recover faster. Also improves allied champion and roaming ally attack speed.",
                "luatha_ember_runner" => "Adds starting embers/rerolls over ranks and improves run XP.",
                "luatha_first_dawn_cache" => "At rank 2, gain +1 starting ember and +1 starting reroll.",
                "luatha_knife_dance" => "Combat path. Champion attacks and abilities recover faster, and melee damage improves.",
                "luatha_quiet_builder" => "Economy path. Low-reroll runs earn more XP and Wisp rewards can grant extra rerolls.",
                "luatha_name_thread" => "Champion attacks, ability cooldowns, melee damage, and named/elite finishers improve.",
                "luatha_many_steps_bridge" => "Champion kills can summon temporary Warriors and briefly trigger Swift Rush.",
                "luatha_dawn_without_waste" => "+1 starting ember, +1 starting reroll, +3.5% run XP, and stronger champion attack speed.",
                "solais_truth_lantern" => "Exposed enemies take more Spirit/Truth damage. Exposed kills release Spirit pulses.",
                "solais_lantern_wards" => "Fort damage taken is reduced. Near-fort Exposed kills add Shield Wall and repair.",
                "solais_oath_reveal_branch" => "Expose and Truth effects last longer and increase spell damage.",
                "solais_mercy_beacon" => "Mercy path. Spared named allies are stronger and trigger Expose pulses and repair.",
                "solais_judgment_prism" => "Reveal path. Exposed enemies take heavier Spirit damage. You cannot also take Mercy Beacon.",
                "solais_unclouded_ring" => "Exposed kills extend Truth Beacon and spread Expose to nearby enemies.",
                "solais_named_lantern_bridge" => "Named and elite kills trigger Truth Beacon, repair the fort, and improve named-enemy XP.",
                "solais_fifth_light_capstone" => "Exposed kills trigger Truth Beacon and a Spirit burst.",
                "ceardai_red_anvil" => "+3 burn damage per rank and longer forge burns.",
                "ceardai_tempered_posts" => "Watchtowers and archer posts fire faster and hit harder.",
                "ceardai_forge_bellows" => "Burns deal more damage and last longer.",
                "ceardai_siege_rivets" => "Siege path. Watchpost kills trigger Forge Overdrive and Siege bursts.",
                "ceardai_living_iron" => "Craft path. Repairs, fort health, and troop support improve; burning kills can summon Spearmen.",
                "ceardai_red_anvil_word" => "Burning enemies take extra damage, and forge/fire effects are stronger.",
                "ceardai_cold_iron_bridge" => "Fire, Frost, Siege, and repair builds work together; chilled enemies take more Cold Iron damage.",
                "ceardai_forge_of_names" => "Elite or burning kills spread Forge of Names burns nearby.",
                "siocain_white_mist" => "Mist and Chill last longer, and frost shatters hit harder.",
                "siocain_black_ice" => "Freeze lasts longer, frost shatters hit wider, and more enemies can be hit by shatters.",
                "siocain_hoarfrost_echo" => "Mist/Chill duration improves and Ogham Hoarfrost echoes trigger more often.",
                "siocain_shatter_vow" => "Burst path. Frozen kills trigger stronger frost shatters. You cannot also take Silent Mist.",
                "siocain_silent_mist" => "Control path. Mist/Chill lasts longer and slows harder. You cannot also take Shatter Vow.",
                "siocain_lake_memory" => "Freeze lasts much longer, Freeze Bite hits harder, and frost shatter damage/coverage improves.",
                "siocain_winter_mercy_bridge" => "Controlled kills heal the fort and briefly trigger Oak Ward.",
                "siocain_white_world_capstone" => "Mist, Chill, Freeze, and frost shatter effects all become stronger.",
                "memory_of_mercy" => "Controlled kills near the fort restore 6/9 fort health and briefly strengthen Oak Ward.",
                "responsibility_record" => "Every fifth important, Exposed, or controlled kill damages nearby enemies, briefly strengthens Shield Wall and Truth Beacon, and opens a Tide Channel field.",
                "ri_warded_gates" => "Kills near the fort periodically restore 8/12 fort health and raise Shield Wall.",
                "ri_bastion_of_keeping" => "Defeating a boss, named, large, or rival enemy restores 12 fort health, pushes enemies back, and wakes Wall Remembers.",
                "dorcha_spared_names" => "Exposed or close-fort kills spread stronger Bleed to more nearby enemies.",
                "dorcha_witness_lantern" => "Defeating a boss, named, large, or rival enemy spreads Expose and can grant temporary Luck.",
                "darach_merciful_canopy" => "Every third controlled kill restores fort health and strengthens Oak Ward.",
                "darach_memory_blossom" => "Every fourth important or controlled kill heals nearby defenders, restores the fort, and wakes Wall Remembers.",
                "farraige_return_tide" => "Controlled kills open Tide Channel fields and push nearby enemies farther away.",
                "farraige_harbor_of_memory" => "Projectile kills spread Mist and briefly raise Shield Wall.",
                "luatha_quick_oath" => "Champion abilities recharge 2% faster per rank. Champion kills also trigger a short Swift Rush.",
                "luatha_shared_momentum" => "Every fourth champion kill calls a temporary Warrior, heals nearby defenders, and triggers Swift Rush.",
                "solais_open_hand" => "Exposed kills restore fort health. The heal is stronger after you spare a named enemy.",
                "solais_steadfast_candle" => "Exposed kills keep Truth Beacon active and release a Spirit pulse.",
                "ceardai_steady_rivet" => "Watchpost or burning kills release a forge burst and briefly trigger Forge Overdrive.",
                "ceardai_bell_of_names" => "Important or burning kills restore 12 fort health and briefly trigger Forge Overdrive.",
                "siocain_soft_blanket" => "Every second controlled kill restores fort health and briefly strengthens Oak Ward.",
                "siocain_last_thaw" => "Frozen kills spread Chill to nearby enemies and restore 8 fort health.",
                _ => "Improves this build path."
            };
        }

        /// <summary>
        /// Replaces whatever is on screen with the codex. It sets the phase, drops any pending
        /// rebind and hides the HUD, upgrade, automation, run menu, result and hover layers. It
        /// then builds the frame, title, summary, legend strip, scrollable sections and back
        /// button, and finally counts the view and plays the open sound and panel polish.
        /// </summary>
        private void ShowCodex()
        {
            _phase = GamePhase.Options;
            _pendingRebind = null;
            _hudLayer.Visible = false;
            _upgradeLayer.Visible = false;
            // The automation row and result layer can be null here and are checked, while the HUD
            // and upgrade layers are used directly.
            if (_automationToggleRow is not null)
            {
                _automationToggleRow.Visible = false;
            }
            HideRunMenu();
            if (_resultLayer is not null)
            {
                _resultLayer.Visible = false;
            }
            HideHoverInfo();
            // Clearing the menu layer before adding children makes the codex replace the previous
            // menu instead of stacking on top of it.
            ClearMenuLayer();

            var center = new CenterContainer { Name = "CodexCenter" };
            center.SetAnchorsPreset(LayoutPreset.FullRect);
            _menuLayer.AddChild(center);

            var frameSize = new Vector2(1120f, 660f);
            var frame = CreateMenuAssetFrame("CodexFrame", frameSize, false);
            AddFitMenuFrame(center, frame, frameSize, 0.72f);

            var root = AddMenuFrameRoot(frame, "CodexRoot", new Rect2(66, 56, 66, 50));

            var title = new Label
            {
                Name = "CodexTitleLabel",
                Text = "Bestiary & Upgrade Codex",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            title.AddThemeFontSizeOverride("font_size", 28);
            title.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f));
            root.AddChild(title);

            // The discovery counts are read once when the codex opens, so the label keeps the same
            // numbers until the codex is rebuilt.
            var summary = new Label
            {
                Name = "CodexSummaryLabel",
                Text = $"Discovered enemies: {_discoveredEnemyIds.Count} | Discovered upgrades: {_discoveredUpgradeIds.Count} | Hover entries for tags and synergies.",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            root.AddChild(summary);
            AddStatusLegendStrip(root);

            // FollowFocus makes the scroll container scroll to the focused control, so keyboard or
            // gamepad navigation keeps the selected entry in view. The 1040 width matches the
            // legend strip above.
            var scroll = new ScrollContainer
            {
                Name = "CodexScroll",
                FollowFocus = true,
                CustomMinimumSize = new Vector2(1040, 382)
            };
            root.AddChild(scroll);

            // With two columns, the five sections fill two rows of pairs (Enemies and Upgrades,
            // then the two damage sections), and Status Effects sits alone on the third row.
            var sections = new GridContainer
            {
                Name = "CodexSections",
                Columns = 2
            };
            sections.AddThemeConstantOverride("h_separation", 12);
            sections.AddThemeConstantOverride("v_separation", 12);
            scroll.AddChild(sections);

            AddCodexSection(sections, "Enemies", EnemyCodexEntries());
            // Concatenates the five upgrade id lists and removes duplicates with ordinal
            // comparison, so an id that appears in several lists shows only once, at its first
            // position.
            AddCodexSection(sections, "Upgrades", FortUpgradeIds().Concat(ChampionUpgradeIds()).Concat(MajorFortUpgradeIds()).Concat(MajorChampionUpgradeIds()).Concat(PassiveUpgradeIds()).Distinct(StringComparer.Ordinal));
            AddCodexSection(sections, "Damage Categories", DamageCategoryCodexEntries());
            AddCodexSection(sections, "Damage Types", DamageTypeCodexEntries());
            AddCodexSection(sections, "Status Effects", StatusEffectCodexEntries());

            AddMenuButton(root, "CodexBackButton", "Back to Main Menu", ShowMainMenu);
            // Incremented on every opening, including repeat visits in the same session.
            _codexViewedCount++;
            PlaySfx("ui.status_legend");
            PlayPanelOpenPolish(frame, "codex");
        }

        /// <summary>
        /// Adds a panel above the codex scroll with an optional legend icon, then one compact
        /// button per status effect. Each button shows the short name and carries the codex icon
        /// and text through ApplyButtonVisual.
        /// </summary>
        private void AddStatusLegendStrip(VBoxContainer root)
        {
            var panel = new PanelContainer
            {
                Name = "StatusLegendPanel",
                CustomMinimumSize = new Vector2(1040, 72)
            };
            ApplyMenuInsetPanelStyle(panel, 0.54f);
            root.AddChild(panel);

            var row = new HBoxContainer
            {
                Name = "StatusLegendRow"
            };
            row.AddThemeConstantOverride("separation", 5);
            panel.AddChild(row);

            // Sprite can return null, and then the row starts directly with the status buttons.
            var legendIcon = Sprite("ui.status_legend");
            if (legendIcon is not null)
            {
                row.AddChild(new TextureRect
                {
                    Name = "StatusLegendIcon",
                    Texture = legendIcon,
                    CustomMinimumSize = new Vector2(42, 42),
                    ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
                });
            }

            // Uses the same id list as the "Status Effects" codex section, so the strip and that
            // section list the same effects in the same order.
            foreach (var id in StatusEffectCodexEntries())
            {
                // FocusMode None keeps these buttons out of focus navigation, so moving focus
                // through the codex does not land on the legend strip.
                var button = new Button
                {
                    Name = $"StatusLegend_{SafeName(id)}Button",
                    Text = StatusLegendShortName(id),
                    CustomMinimumSize = new Vector2(100, 42),
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    FocusMode = Control.FocusModeEnum.None
                };
                StyleButton(button);
                // Font size 10 and a 24-pixel maximum icon width let a label and an icon fit
                // inside each 100-by-42 button. The text wraps by word via AutowrapMode.
                button.AddThemeFontSizeOverride("font_size", 10);
                ApplyButtonVisual(button, StatusEffectCodexIcon(id), StatusEffectCodexText(id), true);
                button.AddThemeConstantOverride("icon_max_width", 24);
                row.AddChild(button);
            }
        }

        /// <summary>
        /// Only "status.knockback_resist" is shortened, to "Resist". Every other status uses its
        /// full codex name on the legend button.
        /// </summary>
        private static string StatusLegendShortName(string id)
        {
            return id == "status.knockback_resist" ? "Resist" : StatusEffectCodexName(id);
        }
}
