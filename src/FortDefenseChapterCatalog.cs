/*
 * Holds a fixed catalog of eight fort-defense chapters, each tied to a clan id and listing six
 * enemy units built by the Unit helper. Two lookup tables are derived once from that list: enemies
 * by id, and sprite resource paths by sprite key. CreateRunOrder gives each run a random order of
 * the chapters, leaving out the chapter of the player's own clan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

internal static class FortDefenseChapterCatalog
{
    /// <summary>
    /// Prefix joined directly to each sprite key, so it must keep its trailing slash; ".png" is
    /// appended after the key.
    /// </summary>
    private const string SpriteRoot = "res://Assets/AI/Sprites/";

    /// <summary>
    /// Declared before the two dictionaries on purpose: static initializers run in text order, and
    /// both tables read this list, so moving it below them would leave it null during their
    /// construction. Each colour is a Godot RGBA value with components in the 0–1 range, and each
    /// chapter's clan id is what CreateRunOrder compares against the player's clan.
    /// </summary>
    public static IReadOnlyList<FortDefenseChapterDefinition> Chapters { get; } =
    [
        Chapter("stone_oath_muster", "clan.ri", "Stone-Oath Muster", "Rí companies test whether the fort keeps faith with those beyond its walls.", new Color(0.62f, 0.50f, 0.28f, 1f),
            Unit("ri-ringfort-levy", "Ringfort Levy", ChapterEnemyRole.Swarm, FortDamageType.Melee),
            Unit("ri-oath-bound-shieldman", "Oath-Bound Shieldman", ChapterEnemyRole.Line, FortDamageType.Melee),
            Unit("ri-spear-guard", "Rí Spear Guard", ChapterEnemyRole.Line, FortDamageType.Melee),
            Unit("ri-hearth-keeper", "Hearth-Keeper", ChapterEnemyRole.Support, FortDamageType.Spirit),
            Unit("ri-cairn-breaker", "Cairn Breaker", ChapterEnemyRole.Elite, FortDamageType.Siege),
            Unit("ri-oathsworn-champion-guard", "Oathsworn Champion Guard", ChapterEnemyRole.Elite, FortDamageType.Melee)),
        Chapter("blackthorn_reckoning", "clan.dorcha", "Blackthorn Reckoning", "Dorcha scouts press old accusations into the open rather than accept another scapegoat.", new Color(0.36f, 0.22f, 0.44f, 1f),
            Unit("dorcha-blackthorn-trapper", "Blackthorn Trapper", ChapterEnemyRole.Skirmisher, FortDamageType.Bleed),
            Unit("dorcha-bog-ranger", "Bog Ranger", ChapterEnemyRole.Ranged, FortDamageType.Projectile),
            Unit("dorcha-bramble-scouts", "Bramble Scouts", ChapterEnemyRole.Swarm, FortDamageType.Melee),
            Unit("dorcha-raven-handler", "Raven Handler", ChapterEnemyRole.Support, FortDamageType.Spirit),
            Unit("dorcha-truth-bound-reaver", "Truth-Bound Reaver", ChapterEnemyRole.Elite, FortDamageType.Melee),
            Unit("dorcha-watch-archer", "Watch Archer", ChapterEnemyRole.Ranged, FortDamageType.Projectile)),
        Chapter("oak_ward_claim", "clan.darach", "Oak-Ward Claim", "Darach wardens contest stewardship of the old roots and the memories held beneath them.", new Color(0.28f, 0.52f, 0.26f, 1f),
            Unit("darach-sapling-wardens", "Sapling Wardens", ChapterEnemyRole.Swarm, FortDamageType.Melee),
            Unit("darach-root-bound-guardian", "Root-Bound Guardian", ChapterEnemyRole.Line, FortDamageType.Melee),
            Unit("darach-grove-healer", "Grove Healer", ChapterEnemyRole.Support, FortDamageType.Spirit),
            Unit("darach-frost-oak-archer", "Frost-Oak Archer", ChapterEnemyRole.Ranged, FortDamageType.Frost),
            Unit("darach-grove-bloomkeeper", "Grove Bloomkeeper", ChapterEnemyRole.Support, FortDamageType.Spirit),
            Unit("darach-ancient-thornguard", "Ancient Thornguard", ChapterEnemyRole.Elite, FortDamageType.Bleed)),
        Chapter("tide_channel_dispute", "clan.farraige", "Tide-Channel Dispute", "Farraige companies demand passage and answer a closed channel with nets, frost, and tide.", new Color(0.18f, 0.48f, 0.66f, 1f),
            Unit("farraige-tide-levy", "Tide Levy", ChapterEnemyRole.Swarm, FortDamageType.Melee),
            Unit("farraige-channel-archer", "Channel Archer", ChapterEnemyRole.Ranged, FortDamageType.Projectile),
            Unit("farraige-harpoon-skirmisher", "Harpoon Skirmisher", ChapterEnemyRole.Skirmisher, FortDamageType.Projectile),
            Unit("farraige-undertow-netter", "Undertow Netter", ChapterEnemyRole.Support, FortDamageType.Frost),
            Unit("farraige-deep-channel-warden", "Deep-Channel Warden", ChapterEnemyRole.Elite, FortDamageType.Frost),
            Unit("farraige-frost-tide-slinger", "Frost-Tide Slinger", ChapterEnemyRole.Ranged, FortDamageType.Frost)),
        Chapter("swift_dawn_pursuit", "clan.luatha", "Swift-Dawn Pursuit", "Luatha outriders turn an unanswered summons into a fast-moving trial of intent.", new Color(0.78f, 0.38f, 0.20f, 1f),
            Unit("luatha-swift-runners", "Swift Runners", ChapterEnemyRole.Swarm, FortDamageType.Melee),
            Unit("luatha-bailey-sprinter", "Bailey Sprinter", ChapterEnemyRole.Skirmisher, FortDamageType.Melee),
            Unit("luatha-dash-skirmisher", "Dash Skirmisher", ChapterEnemyRole.Skirmisher, FortDamageType.Melee),
            Unit("luatha-afterimage-duelist", "Afterimage Duelist", ChapterEnemyRole.Elite, FortDamageType.Melee),
            Unit("luatha-ember-feinter", "Ember Feinter", ChapterEnemyRole.Support, FortDamageType.Fire),
            Unit("luatha-name-thread-cutter", "Name-Thread Cutter", ChapterEnemyRole.Elite, FortDamageType.Spirit)),
        Chapter("lantern_truth_trial", "clan.solais", "Lantern-Truth Trial", "Solais witnesses arrive to expose concealed choices, not to erase those who made them.", new Color(0.92f, 0.72f, 0.24f, 1f),
            Unit("solais-lantern-bearers", "Lantern Bearers", ChapterEnemyRole.Swarm, FortDamageType.Spirit),
            Unit("solais-lantern-lancer", "Lantern Lancer", ChapterEnemyRole.Line, FortDamageType.Melee),
            Unit("solais-beacon-watcher", "Beacon Watcher", ChapterEnemyRole.Ranged, FortDamageType.Projectile),
            Unit("solais-truth-guardian", "Truth Guardian", ChapterEnemyRole.Line, FortDamageType.Spirit),
            Unit("solais-beacon-keeper", "Beacon Keeper", ChapterEnemyRole.Support, FortDamageType.Spirit),
            Unit("solais-oath-reveal-seer", "Oath-Reveal Seer", ChapterEnemyRole.Elite, FortDamageType.Spirit)),
        Chapter("red_anvil_demand", "clan.ceardai", "Red-Anvil Demand", "Ceardaí crews seek payment, repair rights, and an honest accounting of every broken wall.", new Color(0.76f, 0.30f, 0.16f, 1f),
            Unit("ceardai-forge-apprentices", "Forge Apprentices", ChapterEnemyRole.Swarm, FortDamageType.Melee),
            Unit("ceardai-rivet-gunner", "Rivet Gunner", ChapterEnemyRole.Ranged, FortDamageType.Projectile),
            Unit("ceardai-spark-engineer", "Spark Engineer", ChapterEnemyRole.Support, FortDamageType.Fire),
            Unit("ceardai-anvil-sapper", "Anvil Sapper", ChapterEnemyRole.Skirmisher, FortDamageType.Siege),
            Unit("ceardai-ember-braced-smith", "Ember-Braced Smith", ChapterEnemyRole.Line, FortDamageType.Fire),
            Unit("ceardai-red-anvil-smith", "Red-Anvil Smith", ChapterEnemyRole.Elite, FortDamageType.Fire)),
        Chapter("white_mist_silence", "clan.siocain", "White-Mist Silence", "Siocáin binders test whether the fort can listen before the lake closes over another name.", new Color(0.58f, 0.78f, 0.88f, 1f),
            Unit("siocain-mist-walkers", "Mist Walkers", ChapterEnemyRole.Swarm, FortDamageType.Frost),
            Unit("siocain-needle-caster", "Needle Caster", ChapterEnemyRole.Ranged, FortDamageType.Frost),
            Unit("siocain-white-mist-shrouds", "White-Mist Shrouds", ChapterEnemyRole.Support, FortDamageType.Spirit),
            Unit("siocain-black-ice-binder", "Black-Ice Binder", ChapterEnemyRole.Skirmisher, FortDamageType.Frost),
            Unit("siocain-frost-mirror-warden", "Frost-Mirror Warden", ChapterEnemyRole.Line, FortDamageType.Frost),
            Unit("siocain-lake-shatter-warden", "Lake-Shatter Warden", ChapterEnemyRole.Elite, FortDamageType.Frost))
    ];
    /// <summary>
    /// Flattens every chapter's enemies into one map. ToDictionary throws on a repeated key, so two
    /// units anywhere in the catalog with the same derived EnemyId make the type initializer fail
    /// on first use of the class. Keys are compared ordinally, so lookups are case-sensitive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ChapterEnemyDefinition> EnemiesById =
        Chapters.SelectMany(chapter => chapter.Enemies).ToDictionary(enemy => enemy.EnemyId, StringComparer.Ordinal);
    /// <summary>
    /// Built from the enemy map, so it holds one entry per distinct enemy. It also throws during
    /// initialization if two enemies share a SpriteKey.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SpritePaths =
        EnemiesById.Values.ToDictionary(enemy => enemy.SpriteKey, enemy => SpriteRoot + enemy.SpriteKey + ".png", StringComparer.Ordinal);

    /// <summary>
    /// Looks up an enemy by its full derived id, such as "enemy.clan.ri.spear.guard", not by the
    /// short hyphenated unit id. An unknown id returns false with enemy set to null, and a null id
    /// throws from the dictionary.
    /// </summary>
    public static bool TryGetEnemy(string enemyId, out ChapterEnemyDefinition enemy) =>
        EnemiesById.TryGetValue(enemyId, out enemy);

    /// <summary>
    /// Looks up a sprite key and returns its full resource path, built as SpriteRoot + key +
    /// ".png". An unknown key returns false and a null path.
    /// </summary>
    public static bool TryGetSpritePath(string spriteKey, out string path) =>
        SpritePaths.TryGetValue(spriteKey, out path);

    /// <summary>
    /// The shuffle draws only from the supplied Random, so the same seed and clan always give the
    /// same order.
    /// </summary>
    public static IReadOnlyList<FortDefenseChapterDefinition> CreateRunOrder(string playerClanId, Random random)
    {
        // Builds a new list, so shuffling it never changes Chapters. A clan id that matches no
        // chapter, null included, keeps all eight chapters; a match leaves seven.
        var order = Chapters.Where(candidate => candidate.ClanId != playerClanId).ToList();
        // Fisher–Yates shuffle, walking from the last slot down to slot 1. Slot 0 needs no pass of
        // its own, because the last swap already settles it.
        for (var index = order.Count - 1; index > 0; index--)
        {
            // Next(index + 1) returns a value from 0 to index inclusive, so an element may stay
            // where it is. For example, with seven chapters the first pass picks from 0–6, which
            // keeps every ordering equally likely.
            var swapIndex = random.Next(index + 1);
            (order[index], order[swapIndex]) = (order[swapIndex], order[index]);
        }

        // The return type is read-only, but the object is still the mutable List built above.
        return order;
    }

    /// <summary>
    /// The params array becomes the chapter's enemy collection in the order given.
    /// </summary>
    private static FortDefenseChapterDefinition Chapter(string id, string clanId, string displayName, string context, Color color, params ChapterEnemyDefinition[] enemies) =>
        new(id, clanId, displayName, context, color, enemies);

    /// <summary>
    /// Derives both id forms from one hyphenated unit id, replacing every hyphen. For example,
    /// "ri-spear-guard" gives "enemy.clan.ri.spear.guard" and "unit_ri_spear_guard_topdown".
    /// </summary>
    private static ChapterEnemyDefinition Unit(string unitId, string displayName, ChapterEnemyRole role, FortDamageType damageType) =>
        new("enemy.clan." + unitId.Replace('-', '.'), unitId, displayName, "unit_" + unitId.Replace('-', '_') + "_topdown", role, damageType);
}
