/*
 * Builds the talent tree menu and rebuilds it from scratch on every selection: each tab and talent
 * button calls RefreshTalentTree again with a new id, so the screen is recreated rather than
 * updated in place. The selected talent decides which tree is shown, and FirstTalentIdForTree
 * turns a tab's tree id into the talent id that the rebuild needs. Each rebuild writes the shared
 * fields _selectedTalentTreeTalentId, _phase, _pendingRebind and _talentDetailText. Tier rows come
 * from TalentDefinitions filtered to the shown tree, and tabs come from its distinct tree ids.
 */
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Rebuilds the talent tree screen around one talent: the tree tabs, the tiers of the selected
    /// talent's tree, and a detail card with Spend and Reset. An unknown id falls back to the first
    /// talent. Spending and resets go through SpendTalentPoint and RespecTalentTree, which refuse
    /// while a saved defense exists, so their buttons are disabled then.
    /// </summary>
    private void RefreshTalentTree(string talentId)
    {
        // A null id is turned into an empty string before the lookup. Any id that TalentById
        // cannot find falls back to TalentDefinitions[0], so the definitions list must not be
        // empty or this indexing throws.
        var selected = TalentById(talentId ?? string.Empty) ?? TalentDefinitions[0];
        // Stores the id that is actually shown, which is the fallback's id when the requested one
        // was unknown.
        _selectedTalentTreeTalentId = selected.Id;
        var treeId = selected.TreeId;

        _phase = GamePhase.TalentTree;
        // Opening this screen drops any pending key rebind.
        _pendingRebind = null;
        var root = OpenMenuScreen("TalentTree", new Rect2(56, 46, 56, 40), out var frame);
        root.AddThemeConstantOverride("separation", 6);

        var title = new Label { Name = "TalentTreeTitleLabel", Text = $"Talent Tree - {TalentTreeName(treeId)}", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 26);
        title.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f));
        root.AddChild(title);
        // The checkpoint warning is added only while _availableCheckpoint is set. This is the same
        // condition that disables the Reset button below.
        var summary = new Label
        {
            Name = "TalentTreeSummaryLabel",
            Text = TalentTreePointSummary(treeId) + (_availableCheckpoint is null ? string.Empty : "\nA saved defense is waiting: resume or discard it before changing talents."),
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        summary.AddThemeFontSizeOverride("font_size", 13);
        root.AddChild(summary);

        var tabs = new HBoxContainer { Name = "TalentTreeTabs", Alignment = BoxContainer.AlignmentMode.Center };
        tabs.AddThemeConstantOverride("separation", 4);
        root.AddChild(tabs);
        // Distinct keeps first-seen order, so the tabs follow the order in which each tree first
        // appears in TalentDefinitions.
        foreach (var tabTreeId in TalentDefinitions.Select(talent => talent.TreeId).Distinct())
        {
            var tab = new Button
            {
                Name = $"TalentTreeTab_{SafeName(tabTreeId)}Button",
                Text = TalentTreeName(tabTreeId),
                CustomMinimumSize = new Vector2(108f, 40f),
                ToggleMode = true,
                ButtonPressed = tabTreeId == treeId,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            };
            StyleButton(tab);
            ApplyButtonVisual(tab, TalentTreeIconKey(tabTreeId), TalentTreePointSummary(tabTreeId), true);
            tab.AddThemeConstantOverride("icon_max_width", 22);
            tab.AddThemeFontSizeOverride("font_size", 11);
            // Each foreach iteration has its own tabTreeId, so each tab opens its own tree.
            // Pressing the tab that is already active reopens that tree's root talent, not the
            // current selection.
            tab.Pressed += () =>
            {
                PlaySfx("ui.menu.tab", 1f, 0.04);
                RefreshTalentTree(FirstTalentIdForTree(tabTreeId));
            };
            tabs.AddChild(tab);
        }

        var body = new HBoxContainer { Name = "TalentTreeBody" };
        body.AddThemeConstantOverride("separation", 12);
        root.AddChild(body);
        var scroll = new ScrollContainer
        {
            Name = "TalentTreeScroll",
            FollowFocus = true,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(690f, 360f),
        };
        body.AddChild(scroll);
        var tiers = new VBoxContainer { Name = "TalentTreeTiers", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        tiers.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(tiers);
        // Only the shown tree's talents are used, grouped by Tier in ascending order. Each group
        // becomes a heading label followed by one row of buttons sorted by Column.
        foreach (var tierGroup in TalentDefinitions.Where(talent => talent.TreeId == treeId).GroupBy(talent => talent.Tier).OrderBy(group => group.Key))
        {
            var tierLabel = new Label { Name = $"TalentTier{tierGroup.Key}Label", Text = $"{TalentTierName(tierGroup.Key)} - {TalentTierGateText(tierGroup)}" };
            tierLabel.AddThemeFontSizeOverride("font_size", 13);
            tierLabel.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f));
            tiers.AddChild(tierLabel);
            var row = new HBoxContainer { Name = $"TalentTier{tierGroup.Key}Row", Alignment = BoxContainer.AlignmentMode.Center };
            row.AddThemeConstantOverride("separation", 8);
            tiers.AddChild(row);
            foreach (var talent in tierGroup.OrderBy(item => item.Column))
            {
                // This per-talent local is what the Pressed handler captures, so each button
                // reselects its own talent.
                var id = talent.Id;
                var rank = TalentRank(id);
                var node = new Button
                {
                    Name = $"Talent_{SafeName(id)}Button",
                    Text = $"{talent.Name}\n{TalentNodeKindLabel(talent.NodeKind)} {rank}/{talent.MaxRank} - {TalentStateLabel(talent)}",
                    CustomMinimumSize = new Vector2(214f, 58f),
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    ToggleMode = true,
                    ButtonPressed = id == selected.Id,
                };
                StyleButton(node);
                ApplyButtonVisual(node, TalentDisplayIconKey(talent), TalentHoverText(talent, rank), true);
                node.AddThemeConstantOverride("icon_max_width", 30);
                node.AddThemeFontSizeOverride("font_size", 11);
                node.Pressed += () =>
                {
                    PlaySfx("ui.click", 1f, 0.03);
                    RefreshTalentTree(id);
                };
                row.AddChild(node);
            }
        }

        var detail = new VBoxContainer { Name = "TalentDetailColumn" };
        detail.AddThemeConstantOverride("separation", 6);
        body.AddChild(detail);
        // The field is replaced on every rebuild, so it always refers to the label of the screen
        // built most recently.
        _talentDetailText = new RichTextLabel
        {
            Name = "TalentDetailText",
            BbcodeEnabled = false,
            FitContent = false,
            ScrollActive = true,
            CustomMinimumSize = new Vector2(310f, 250f),
            Text = $"{TalentHoverText(selected, TalentRank(selected.Id))}\nState: {TalentStateLabel(selected)}",
        };
        _talentDetailText.AddThemeFontSizeOverride("normal_font_size", 13);
        detail.AddChild(_talentDetailText);
        // The cost and the disabled state are read once, when the screen is built. They do not
        // follow later changes unless the screen is rebuilt.
        var spend = new Button
        {
            Name = "TalentSpendButton",
            Text = $"Spend {TalentPointCost(selected)} Point{Plural(TalentPointCost(selected))}: {selected.Name}",
            CustomMinimumSize = new Vector2(310f, 42f),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Disabled = !CanSpendTalent(selected.Id),
        };
        StyleButton(spend);
        spend.AddThemeFontSizeOverride("font_size", 13);
        // The handler captures the selected definition as it was when the screen was built.
        spend.Pressed += () => SpendTalentPoint(selected.Id);
        detail.AddChild(spend);
        var respec = new Button
        {
            Name = "TalentRespecButton",
            Text = $"Reset {TalentTreeName(treeId)}",
            CustomMinimumSize = new Vector2(310f, 42f),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Disabled = _availableCheckpoint is not null || SpentTreePoints(treeId) <= 0,
        };
        StyleButton(respec);
        respec.AddThemeFontSizeOverride("font_size", 13);
        respec.Pressed += () => RespecTalentTree(treeId);
        detail.AddChild(respec);

        AddMenuButton(root, "TalentTreeBackButton", "Back to Main Menu", ShowMainMenu);
        PlayPanelOpenPolish(frame, "talent-tree");
    }

    /// <summary>
    /// The first listed talent of a tree, which is its root. An unknown or empty tree falls back to
    /// the first talent overall.
    /// </summary>
    private static string FirstTalentIdForTree(string treeId)
    {
        // FirstOrDefault returns the earliest definition with a matching TreeId. When nothing
        // matches, the null-coalescing fallback returns the id of TalentDefinitions[0].
        return (TalentDefinitions.FirstOrDefault(talent => talent.TreeId == treeId) ?? TalentDefinitions[0]).Id;
    }
}
