using System;
using System.Linq;

namespace MelreDex.Runtime;

/// <summary>
/// Player-facing names, texts, icons and damage hints for upgrade ids, read from the realm reward
/// definitions, the damage source catalog, the oath text tables and the effect table.
/// </summary>
public partial class FortDefenseRuntime
{
    /// <summary>
    /// Set while UpgradeShortText reads the effect table, whose generic arm asks for the short
    /// text again; the inner call then answers from the long text.
    /// </summary>
    [ThreadStatic]
    private static bool _readingUpgradeEffectDetails;

    /// <summary>
    /// Clan abilities drop their clan prefix ("ri_shield_throw" is Shield Throw) and Mythic
    /// techniques their "tech_" prefix. A damage source with the same id lends its display name;
    /// any other id is spelled out from its words.
    /// </summary>
    private static string UpgradeName(string id)
    {
        if (FortDefenseRealmShiftRewards.IsReward(id))
        {
            return FortDefenseRealmShiftRewards.Definition(id).DisplayName;
        }

        var key = UpgradeNameKey(id);
        return UpgradeDamageSource(key)?.DisplayName ?? UpgradeDamageSource(id)?.DisplayName ?? PlayerFacingIdentifier(key);
    }

    /// <summary>
    /// Oaths read their own tables; every other id reads the director table, whose fallback
    /// sentence covers ids it does not list.
    /// </summary>
    private static string UpgradeLongText(string id)
    {
        if (FortDefenseRealmShiftRewards.IsReward(id))
        {
            return FortDefenseRealmShiftRewards.Definition(id).LongText;
        }

        if (IsStatusConversionOath(id))
        {
            return StatusConversionOathLongText(id);
        }

        return IsMythicOath(id) ? MythicOathLongText(id) : DirectorExpansionLongText(id);
    }

    /// <summary>
    /// One sentence without its closing period, so callers can append their own punctuation. It
    /// comes from the first line of the effect table when that table describes the id, and from
    /// the long text otherwise.
    /// </summary>
    private static string UpgradeShortText(string id)
    {
        if (FortDefenseRealmShiftRewards.IsReward(id))
        {
            return FirstUpgradeSentence(FortDefenseRealmShiftRewards.Definition(id).ShortText);
        }

        if (!_readingUpgradeEffectDetails && !IsMythicOath(id) && !IsStatusConversionOath(id))
        {
            _readingUpgradeEffectDetails = true;
            try
            {
                var details = UpgradeEffectDetails(id);
                if (!details.StartsWith("- Effect: ", StringComparison.Ordinal))
                {
                    return FirstUpgradeSentence(details.TrimStart('-', ' '));
                }
            }
            finally
            {
                _readingUpgradeEffectDetails = false;
            }
        }

        return FirstUpgradeSentence(UpgradeLongText(id));
    }

    /// <summary>
    /// The first sprite key that exists among the id's own icon families; champion and major ids
    /// without one share their track's icon.
    /// </summary>
    private static string UpgradeIcon(string id)
    {
        if (FortDefenseRealmShiftRewards.IsReward(id))
        {
            return FortDefenseRealmShiftRewards.Definition(id).IconKey;
        }

        var key = new[] { "upgrade." + id, "upgrade.major_" + id, "upgrade.mythic_" + id, "upgrade.passive_" + id, "ability." + id }
            .FirstOrDefault(SpritePaths.ContainsKey);
        if (key is not null)
        {
            return key;
        }

        if (ChampionUpgradeIds().Contains(id, StringComparer.Ordinal) || MajorChampionUpgradeIds().Contains(id, StringComparer.Ordinal))
        {
            return "upgrade.champion_training";
        }

        return MajorFortUpgradeIds().Contains(id, StringComparer.Ordinal) || IsMythicOath(id) ? "upgrade.relic_echo" : "upgrade." + id;
    }

    /// <summary>
    /// Clan abilities and the Mythic techniques built on them name their ability's damage type; an
    /// upgrade that is also a damage source names that source's category and type. Anything else
    /// gets an empty hint, which drops the line from the tooltip.
    /// </summary>
    private static string UpgradeDamageTypeHint(string id)
    {
        var abilityId = IsClanAbilityUpgrade(id) ? id : MythicTechniqueAbilityId(id);
        if (abilityId.Length > 0)
        {
            var abilityType = ClanAbilityDamageType(abilityId);
            return abilityType == FortDamageType.Auto ? string.Empty : FortDamageTypeName(abilityType);
        }

        var source = UpgradeDamageSource(UpgradeNameKey(id)) ?? UpgradeDamageSource(id);
        if (source is null)
        {
            return string.Empty;
        }

        return source.Category == FortDamageCategory.Auto
            ? FortDamageTypeName(source.DamageType)
            : $"{FortDamageCategoryName(source.Category)} / {FortDamageTypeName(source.DamageType)}";
    }

    private static string UpgradeNameKey(string id)
    {
        if (IsClanAbilityUpgrade(id))
        {
            return id[(id.IndexOf('_') + 1)..];
        }

        return IsMythicTechniqueOath(id) && id.StartsWith("tech_", StringComparison.Ordinal) ? id["tech_".Length..] : id;
    }

    private static FortDamageSourceDefinition UpgradeDamageSource(string id) =>
        FortDefenseDamageSources.ByDisplayName.Values.FirstOrDefault(source => string.Equals(source.Id, id, StringComparison.Ordinal));

    private static string FirstUpgradeSentence(string text)
    {
        var line = text.Split('\n')[0].Trim();
        var end = line.IndexOf(". ", StringComparison.Ordinal);
        return (end >= 0 ? line[..end] : line).TrimEnd('.', ' ');
    }

    /// <summary>
    /// Spells an internal id out for players: only the last dotted segment is kept and its words
    /// are capitalised, so "enemy.dead_eye" reads "Dead Eye" and "clan.ri" reads "Ri".
    /// </summary>
    private static string PlayerFacingIdentifier(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return string.Empty;
        }

        var words = id[(id.LastIndexOf('.') + 1)..].Split(['_', ' '], StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 ? id : string.Join(" ", words.Select(word => char.ToUpperInvariant(word[0]) + word[1..]));
    }

    private static string FortDamageTypeName(FortDamageType type) => FortDefenseCombatSystem.FortDamageTypeName(type);

    private static string FortDamageCategoryName(FortDamageCategory category) => FortDefenseCombatSystem.FortDamageCategoryName(category);

    private static string ClanDisplayName(string clanId) =>
        Clans.FirstOrDefault(clan => string.Equals(clan.Id, clanId, StringComparison.Ordinal))?.DisplayName ?? PlayerFacingIdentifier(clanId);

    /// <summary>
    /// The global tree is the Global Oath; each clan tree carries its clan's name.
    /// </summary>
    private static string TalentTreeName(string treeId) => treeId == GlobalTalentTreeId ? "Global Oath" : ClanDisplayName(treeId);
}
