/*
 * Reads a JSON clan manifest from the Godot resource filesystem, checks it against a fixed shape,
 * and turns it into clan, ability, fort and garrison definitions served through static lookups.
 * Load runs from the initializer of State, so the first touch of any public member parses the
 * whole file, and any contract breach throws. While it walks the clans, Load registers every asset
 * reference into one shared key-to-path dictionary. That dictionary, the clan list, an index by
 * fort-defense id and an index of garrison units by damage-source display name together form the
 * CatalogState the accessors read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;

namespace MelreDex.Runtime;

/// <summary>Internal contract-checked adapter for the shared eight-clan manifest.</summary>
internal static class FortDefenseClanCatalog
{
    private const string CatalogPath = "res://Assets/Data/lorbetra-clans.json";
    private const string SpriteRoot = "res://Assets/AI/Sprites/";

    /// <summary>
    /// Built once during type initialization; if Load throws, the exception surfaces wrapped in a
    /// TypeInitializationException and every later access to this class fails the same way.
    /// </summary>
    private static readonly CatalogState State = Load();

    public static IReadOnlyList<ClanContentDefinition> Clans => State.Clans;
    public static IReadOnlyDictionary<string, string> SpritePaths => State.SpritePaths;

    /// <summary>
    /// Lookup is ordinal and case-sensitive against each clan's fortDefenseId; an unknown id throws
    /// rather than returning null.
    /// </summary>
    public static ClanContentDefinition Get(string fortDefenseClanId)
    {
        if (!State.ByFortDefenseId.TryGetValue(fortDefenseClanId, out var definition))
            throw new KeyNotFoundException($"Shared clan catalog does not contain '{fortDefenseClanId}'.");
        return definition;
    }

    /// <summary>
    /// Keys come from every RegisterAsset call: presentation VFX, champion, fort, ability icons,
    /// unit sprites, ground, fog, movement and terrain. On a miss, path is null despite its
    /// non-nullable type.
    /// </summary>
    public static bool TryGetSpritePath(string key, out string path) =>
        State.SpritePaths.TryGetValue(key, out path!);

    /// <summary>
    /// The key is a unit's display name (its Name), not its id, so lookups must pass the name
    /// exactly, with ordinal casing.
    /// </summary>
    public static bool TryGetGarrisonByDamageSource(string source, out GarrisonUnitDefinition unit) =>
        State.GarrisonsByDamageSource.TryGetValue(source, out unit!);

    private sealed record CatalogState(
        IReadOnlyList<ClanContentDefinition> Clans,
        IReadOnlyDictionary<string, ClanContentDefinition> ByFortDefenseId,
        IReadOnlyDictionary<string, string> SpritePaths,
        IReadOnlyDictionary<string, GarrisonUnitDefinition> GarrisonsByDamageSource);

    /// <summary>
    /// Steps run in order: file checks, deserialization, schema and count checks, VFX registration,
    /// then per-clan building. Cross-clan uniqueness checks run last, before the indexes are built.
    /// </summary>
    private static CatalogState Load()
    {
        if (!FileAccess.FileExists(CatalogPath))
            throw new InvalidOperationException($"Shared clan catalog is missing: {CatalogPath}");
        string json = FileAccess.GetFileAsString(CatalogPath);
        if (string.IsNullOrWhiteSpace(json))
            throw new InvalidOperationException($"Shared clan catalog is empty: {CatalogPath}");

        CanonManifestDto manifest;
        try
        {
            // Case-insensitive binding lets camelCase JSON keys such as "schemaVersion" fill the
            // PascalCase properties. A document that is the JSON literal null deserializes to null
            // and hits the explicit throw, which the JsonException catch below does not intercept.
            manifest = JsonSerializer.Deserialize<CanonManifestDto>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? throw new InvalidOperationException($"Shared clan catalog could not be deserialized: {CatalogPath}");
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException($"Shared clan catalog contains invalid JSON: {CatalogPath}", exception);
        }

        // A manifest with no schemaVersion field deserializes it as 0 and is rejected here.
        if (manifest.SchemaVersion != 1)
            throw new InvalidOperationException($"Unsupported shared clan catalog schema {manifest.SchemaVersion}; expected 1.");
        if (manifest.Clans is null || manifest.Clans.Count != 8)
            throw new InvalidOperationException("Shared clan catalog must contain exactly eight clans.");

        // Ordinal and shared by the whole load, so an asset key used by two clans, or by a clan
        // and a VFX entry, must resolve to the same path in both places.
        var spritePaths = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var asset in RequiredList(manifest.PresentationVfx, "presentationVfx"))
            RegisterAsset(spritePaths, asset, "presentation VFX");

        var clans = new List<ClanContentDefinition>(manifest.Clans.Count);
        var clanIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sourceClan in manifest.Clans)
        {
            string clanId = Required(sourceClan.Id, "clan.id");
            // Duplicate clan ids are caught here. A duplicate fortDefenseId is not checked in this
            // loop; the ToDictionary at the end throws an ArgumentException for it instead.
            if (!clanIds.Add(clanId))
                throw new InvalidOperationException($"Shared clan catalog repeats clan id '{clanId}'.");
            string fortDefenseId = Required(sourceClan.FortDefenseId, $"{clanId}.fortDefenseId");
            var champion = RequiredObject(sourceClan.Champion, $"{clanId}.champion");
            var fort = RequiredObject(sourceClan.Fort, $"{clanId}.fort");
            var battlefield = RequiredObject(sourceClan.Battlefield, $"{clanId}.battlefield");
            var units = RequiredList(sourceClan.Units, $"{clanId}.units");
            // The unit count is checked before any of the clan's assets are registered.
            if (units.Count != 6)
                throw new InvalidOperationException($"Shared clan '{clanId}' must contain exactly six garrison units.");

            string championSprite = RegisterAsset(spritePaths, champion.Sprite, $"{clanId} champion");
            var championAbilities = BuildAbilities(spritePaths,
                RequiredList(champion.Abilities, $"{clanId}.champion.abilities"),
                $"{clanId} champion");
            // The count is checked after BuildAbilities has already registered the icons; a
            // failure still aborts the whole load, so the partial registrations never escape.
            if (championAbilities.Count != 3)
                throw new InvalidOperationException($"Shared clan '{clanId}' champion must contain exactly three abilities.");

            string fortSprite = RegisterAsset(spritePaths, fort.Sprite, $"{clanId} fort");
            var fortAbilities = BuildAbilities(spritePaths,
                RequiredList(fort.Abilities, $"{clanId}.fort.abilities"), $"{clanId} fort");
            if (fortAbilities.Count != 2)
                throw new InvalidOperationException($"Shared clan '{clanId}' fort must contain exactly two abilities.");

            var signatureDto = RequiredObject(fort.Signature, $"{clanId}.fort.signature");
            // The signature names its abilities by id, and both ids must match, ordinally, one of
            // the fort's two abilities. A missing id is null and can never match, so it also lands
            // in the throw.
            var repairAbility = fortAbilities.FirstOrDefault(ability => ability.Id == signatureDto.RepairAbilityId)
                ?? throw new InvalidOperationException($"Shared clan '{clanId}' repair ability is not present in its fort abilities.");
            var volleyAbility = fortAbilities.FirstOrDefault(ability => ability.Id == signatureDto.VolleyAbilityId)
                ?? throw new InvalidOperationException($"Shared clan '{clanId}' volley ability is not present in its fort abilities.");
            var volleyType = ParseEnum<FortDamageType>(signatureDto.VolleyDamageType, $"{clanId}.fort.signature.volleyDamageType");
            // The damage source id is "fort_signature_" plus the clan id, and its display name is
            // the volley ability's name. The volley damage type is used as parsed, without the
            // NormalizeType step that garrison units get.
            var signature = new FortSignatureDefinition(repairAbility, volleyAbility,
                Positive(signatureDto.RepairIntervalSeconds, $"{clanId}.fort.signature.repairIntervalSeconds"),
                Positive(signatureDto.RepairAmount, $"{clanId}.fort.signature.repairAmount"),
                Positive(signatureDto.VolleyIntervalSeconds, $"{clanId}.fort.signature.volleyIntervalSeconds"),
                Positive(signatureDto.VolleyDamageScale, $"{clanId}.fort.signature.volleyDamageScale"),
                ParseEnum<GarrisonTrait>(signatureDto.VolleyTrait, $"{clanId}.fort.signature.volleyTrait"),
                    new FortDamageSourceDefinition($"fort_signature_{clanId}", volleyAbility.Name, volleyType));

            // Despite the name, the values are asset keys returned by RegisterAsset, not paths;
            // the real paths live in spritePaths. An empty terrain object is accepted.
            var terrainPaths = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, terrain) in RequiredDictionary(battlefield.Terrain, $"{clanId}.battlefield.terrain"))
                terrainPaths[key] = RegisterAsset(spritePaths, terrain, $"{clanId} terrain {key}");

            // Arguments evaluate left to right, so the RequiredObject check on Theme runs before
            // the two later bare battlefield.Theme reads.
            var clanBattlefield = new ClanBattlefieldPresentation(
                Required(battlefield.Id, $"{clanId}.battlefield.id"),
                Required(battlefield.Name, $"{clanId}.battlefield.name"),
                RegisterAsset(spritePaths, battlefield.Ground, $"{clanId} ground"),
                RegisterAsset(spritePaths, battlefield.GroundAlt, $"{clanId} alternate ground"),
                RegisterAsset(spritePaths, battlefield.Fog, $"{clanId} fog"),
                RegisterAsset(spritePaths, battlefield.Movement, $"{clanId} movement"),
                ColorFromRgb(RequiredObject(battlefield.Theme, $"{clanId}.battlefield.theme").Ground),
                ColorFromRgb(battlefield.Theme.GroundAlt),
                ColorFromRgb(battlefield.Theme.Fog),
                terrainPaths);

            var garrison = new List<GarrisonUnitDefinition>(units.Count);
            foreach (var sourceUnit in units)
            {
                string unitId = Required(sourceUnit.Id, $"{clanId}.unit.id");
                var profile = RequiredObject(sourceUnit.FortDefense, $"{unitId}.fortDefense");
                var basicDamageType = FortDamageProfile.NormalizeType(ParseEnum<FortDamageType>(
                    RequiredObject(sourceUnit.BasicAttack, $"{unitId}.basicAttack").DamageType,
                    $"{unitId}.basicAttack.damageType"));
                var mode = ParseEnum<GarrisonAttackMode>(profile.AttackMode, $"{unitId}.fortDefense.attackMode");
                // Melee and Projectile map to matching categories; any other attack mode falls
                // through to Spell.
                var category = mode == GarrisonAttackMode.Melee ? FortDamageCategory.Melee
                    : mode == GarrisonAttackMode.Projectile ? FortDamageCategory.Projectile
                    : FortDamageCategory.Spell;
                var unit = new GarrisonUnitDefinition(
                    unitId,
                    Required(sourceUnit.Name, $"{unitId}.name"),
                    Required(sourceUnit.Role, $"{unitId}.role"),
                    RegisterAsset(spritePaths, sourceUnit.Sprite, $"{unitId} sprite"),
                    ParseEnum<TroopKind>(profile.TroopKind, $"{unitId}.fortDefense.troopKind"),
                    mode,
                    ParseEnum<GarrisonTrait>(profile.Trait, $"{unitId}.fortDefense.trait"),
                    new FortDamageSourceDefinition($"garrison_{unitId.Replace('-', '_')}",
                        Required(sourceUnit.Name, $"{unitId}.name"), category, basicDamageType),
                    Positive(profile.HpMultiplier, $"{unitId}.fortDefense.hpMultiplier"),
                    Positive(profile.DamageMultiplier, $"{unitId}.fortDefense.damageMultiplier"),
                    Positive(profile.RangeMultiplier, $"{unitId}.fortDefense.rangeMultiplier"),
                    Positive(profile.CadenceMultiplier, $"{unitId}.fortDefense.cadenceMultiplier"),
                    Positive(profile.MoveMultiplier, $"{unitId}.fortDefense.moveMultiplier"),
                    Positive(profile.TraitStrength, $"{unitId}.fortDefense.traitStrength"));
                garrison.Add(unit);

                // Unit ability icons are registered only so their sprites can be looked up by key;
                // the abilities themselves are not kept on the unit definition. An empty list is
                // accepted.
                foreach (var ability in RequiredList(sourceUnit.Abilities, $"{unitId}.abilities"))
                    RegisterAsset(spritePaths, ability.Icon, $"{unitId} ability");
            }

            // With exactly six units and two required of each of these three kinds, a unit of any
            // other TroopKind always leaves one count short and fails here.
            foreach (var kind in new[] { TroopKind.Warrior, TroopKind.Spearman, TroopKind.Slinger })
            {
                if (garrison.Count(unit => unit.TroopKind == kind) != 2)
                    throw new InvalidOperationException($"Shared clan '{clanId}' must contain two {kind} garrison units.");
            }

            clans.Add(new ClanContentDefinition(
                clanId,
                fortDefenseId,
                Required(sourceClan.DisplayName, $"{clanId}.displayName"),
                Required(sourceClan.ShortName, $"{clanId}.shortName"),
                Required(sourceClan.Motto, $"{clanId}.motto"),
                Required(champion.Name, $"{clanId}.champion.name"),
                Required(champion.FortDefenseRole, $"{clanId}.champion.fortDefenseRole"),
                championSprite,
                championAbilities,
                Required(fort.Name, $"{clanId}.fort.name"),
                fortSprite,
                fortAbilities,
                signature,
                clanBattlefield,
                garrison));
        }

        // Eight clans of six units give 48, so any repeated unit id anywhere in the catalog,
        // compared ordinally, drops the distinct count below 48.
        if (clans
            .SelectMany(clan => clan.GarrisonUnits)
            .Select(unit => unit.Id)
            .Distinct(StringComparer.Ordinal)
            .Count() != 48)
            throw new InvalidOperationException("Shared clan catalog must contain 48 unique garrison unit ids.");

        // ToDictionary throws an ArgumentException if two garrison units in any clans share a
        // display name.
        var garrisons = clans.SelectMany(clan => clan.GarrisonUnits)
            .ToDictionary(unit => unit.DamageSource.DisplayName, StringComparer.Ordinal);
        return new CatalogState(clans,
            clans.ToDictionary(clan => clan.FortDefenseId, StringComparer.Ordinal),
            spritePaths, garrisons);
    }

    /// <summary>
    /// ToArray forces the lambda to run once, right away, so the icon registrations and the
    /// missing-field checks happen during Load instead of on each later enumeration.
    /// </summary>
    private static IReadOnlyList<CanonAbilityDefinition> BuildAbilities(
        IDictionary<string, string> spritePaths,
        IReadOnlyList<CanonAbilityDto> abilities,
        string owner) =>
        abilities.Select(ability =>
        {
            string id = Required(ability.Id, $"{owner}.ability.id");
            return new CanonAbilityDefinition(id,
                Required(ability.Name, $"{owner}.{id}.name"),
                RegisterAsset(spritePaths, ability.Icon, $"{owner}.{id}.icon"));
        }).ToArray();

    private static string RegisterAsset(IDictionary<string, string> spritePaths, CanonAssetDto? asset, string label)
    {
        asset = RequiredObject(asset, label);
        string key = Required(asset.Key, $"{label}.key");
        string sourcePng = Required(asset.SourcePng, $"{label}.sourcePng");
        string path = SpriteRoot + sourcePng;
        if (spritePaths.TryGetValue(key, out string? existing) && existing != path)
            throw new InvalidOperationException($"Shared asset key '{key}' maps to both '{existing}' and '{path}'.");
        spritePaths[key] = path;
        return key;
    }

    private static T RequiredObject<T>(T? value, string label) where T : class =>
        value ?? throw new InvalidOperationException($"Shared clan catalog is missing '{label}'.");

    private static IReadOnlyList<T> RequiredList<T>(List<T>? value, string label) =>
        value ?? throw new InvalidOperationException($"Shared clan catalog is missing '{label}'.");

    private static IReadOnlyDictionary<string, CanonAssetDto> RequiredDictionary(
        Dictionary<string, CanonAssetDto>? value, string label) =>
        value ?? throw new InvalidOperationException($"Shared clan catalog is missing '{label}'.");

    /// <summary>
    /// Empty and whitespace-only strings fail just as null does.
    /// </summary>
    private static string Required(string? value, string label)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException($"Shared clan catalog is missing '{label}'.");
        return value;
    }

    private static float Positive(float value, string label)
    {
        // Written as a negated comparison so NaN fails along with zero and negatives; a numeric
        // field absent from the JSON defaults to 0 and is rejected here.
        if (!(value > 0f))
            throw new InvalidOperationException($"Shared clan catalog '{label}' must be positive.");
        return value;
    }

    private static double Positive(double value, string label)
    {
        if (!(value > 0d))
            throw new InvalidOperationException($"Shared clan catalog '{label}' must be positive.");
        return value;
    }

    private static T ParseEnum<T>(string? value, string label) where T : struct, Enum
    {
        // Matching ignores case. Enum.TryParse also accepts numeric strings such as "7" even when
        // no member has that value, so such input passes this check.
        if (!Enum.TryParse<T>(Required(value, label), ignoreCase: true, out var parsed))
            throw new InvalidOperationException($"Shared clan catalog '{label}' has unsupported value '{value}'.");
        return parsed;
    }

    /// <summary>
    /// Reads the value as 0xRRGGBB and ignores the top byte; Godot's three-argument Color sets
    /// alpha to 1. For example, 0x336699 gives red 51/255 = 0.2, green 102/255 = 0.4 and blue
    /// 153/255 = 0.6.
    /// </summary>
    private static Color ColorFromRgb(uint rgb) => new Color(
        ((rgb >> 16) & 0xFF) / 255.0f,
        ((rgb >> 8) & 0xFF) / 255.0f,
        (rgb & 0xFF) / 255.0f);

    /// <summary>
    /// The DTOs mirror the JSON layout with nullable members, so absent fields arrive as null and
    /// the Required helpers report them by label instead of failing inside the serializer.
    /// </summary>
    private sealed class CanonManifestDto
    {
        public int SchemaVersion { get; set; }
        public List<CanonAssetDto>? PresentationVfx { get; set; }
        public List<CanonClanDto>? Clans { get; set; }
    }

    private sealed class CanonClanDto
    {
        public string? Id { get; set; }
        public string? FortDefenseId { get; set; }
        public string? DisplayName { get; set; }
        public string? ShortName { get; set; }
        public string? Motto { get; set; }
        public CanonChampionDto? Champion { get; set; }
        public CanonFortDto? Fort { get; set; }
        public CanonBattlefieldDto? Battlefield { get; set; }
        public List<CanonUnitDto>? Units { get; set; }
    }

    private sealed class CanonChampionDto
    {
        public string? Name { get; set; }
        public string? Role { get; set; }
        public string? FortDefenseRole { get; set; }
        public CanonAssetDto? Sprite { get; set; }
        public List<CanonAbilityDto>? Abilities { get; set; }
    }

    private sealed class CanonFortDto
    {
        public string? Name { get; set; }
        public CanonAssetDto? Sprite { get; set; }
        public List<CanonAbilityDto>? Abilities { get; set; }
        public CanonFortSignatureDto? Signature { get; set; }
    }

    private sealed class CanonFortSignatureDto
    {
        public double RepairIntervalSeconds { get; set; }
        public float RepairAmount { get; set; }
        public double VolleyIntervalSeconds { get; set; }
        public float VolleyDamageScale { get; set; }
        public string? VolleyDamageType { get; set; }
        public string? VolleyTrait { get; set; }
        public string? RepairAbilityId { get; set; }
        public string? VolleyAbilityId { get; set; }
    }

    private sealed class CanonBattlefieldDto
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public CanonBattlefieldThemeDto? Theme { get; set; }
        public CanonAssetDto? Ground { get; set; }
        public CanonAssetDto? GroundAlt { get; set; }
        public Dictionary<string, CanonAssetDto>? Terrain { get; set; }
        public CanonAssetDto? Fog { get; set; }
        public CanonAssetDto? Movement { get; set; }
    }

    private sealed class CanonBattlefieldThemeDto
    {
        /// <summary>
        /// The colors must be JSON numbers; a string or a negative value fails deserialization and
        /// is rethrown as the invalid-JSON error.
        /// </summary>
        public uint Ground { get; set; }
        public uint GroundAlt { get; set; }
        public uint Fog { get; set; }
    }

    private sealed class CanonUnitDto
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Role { get; set; }
        public CanonAssetDto? Sprite { get; set; }
        public CanonBasicAttackDto? BasicAttack { get; set; }
        public List<CanonAbilityDto>? Abilities { get; set; }
        public CanonGarrisonProfileDto? FortDefense { get; set; }
    }

    private sealed class CanonBasicAttackDto
    {
        public string? DamageType { get; set; }
    }

    private sealed class CanonGarrisonProfileDto
    {
        public string? TroopKind { get; set; }
        public string? AttackMode { get; set; }
        public string? Trait { get; set; }
        public float HpMultiplier { get; set; }
        public float DamageMultiplier { get; set; }
        public float RangeMultiplier { get; set; }
        public float CadenceMultiplier { get; set; }
        public float MoveMultiplier { get; set; }
        public float TraitStrength { get; set; }
    }

    private sealed class CanonAbilityDto
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public CanonAssetDto? Icon { get; set; }
    }

    private sealed class CanonAssetDto
    {
        public string? Key { get; set; }
        public string? SourcePng { get; set; }
    }
}
