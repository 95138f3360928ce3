using System.Collections.Concurrent;
using System.Collections.Frozen;
using GtaAssistant.Rpf.Crypto;

namespace GtaAssistant.Rpf.Meta;

/// <summary>
/// Recovers the readable names behind the raw hash values in Meta files.
///
/// <para>
/// Meta files name nothing: a structure is identified by the Jenkins hash of its name, so every one
/// of them resolves to a hex number unless something already knows the name behind it. Two sources
/// provide that knowledge:
/// </para>
///
/// <list type="bullet">
///   <item>A table of names that recur across Meta files, compiled in below.</item>
///   <item>Names learnt at run time via <see cref="Learn(string)"/>, for structures no table could
///         anticipate.</item>
/// </list>
///
/// <para>
/// A structure that never resolves keeps its <c>hash_XXXXXXXX</c> form.
/// </para>
/// </summary>
public static class MetaNames
{
    /// <summary>
    /// Names known to recur across game Meta files. On a collision the first name wins.
    /// </summary>
    private static readonly string[] Known =
    [
        // Root structures of the common Meta-container extensions
        "CMapData", "CMapTypes", "CBaseArchetypeDef", "CTimeArchetypeDef", "CMloArchetypeDef",
        "CEntityDef",

        // Instance extensions
        "CExtensionDefDoor", "CExtensionDefLightShaft", "CExtensionDefSpawnPoint",
        "CExtensionDefParticleEffect", "CExtensionDefAudioCollisionSettings", "CExtensionDefLadder",
        "CExtensionDefBuoyancy", "CExtensionDefExpression", "CExtensionDefLightEffect",
        "CExtensionDefProcObject", "CExtensionDefSpawnPointOverride", "CExtensionDefWindDisturbance",
        "CExtensionDefExplosionEffect", "CExtensionDefAudioEmitter", "CExtensionDefDoorPivot",

        // Field names
        "name", "parent", "flags", "contentFlags", "streamingExtentsMin", "streamingExtentsMax",
        "entitiesExtentsMin", "entitiesExtentsMax", "entities", "containerLods", "boxOccluders",
        "occludeModels", "physicsDictionaries", "instancedData", "timeCycleModifiers", "carGenerators",
        "LODLightsSOA", "DistantLODLightsSOA", "block", "version", "owner", "time", "exportedBy",
        "archetypeName", "guid", "position", "rotation", "scaleXY", "scaleZ", "parentIndex", "lodDist",
        "childLodDist", "lodLevel", "numChildren", "priorityLevel", "extensions", "ambientOcclusionMultiplier",
        "artificialAmbientOcclusion", "tintValue", "archetypes", "bbMin", "bbMax", "bsCentre", "bsRadius",
        "hdTextureDist", "assetName", "textureDictionary", "clipDictionary", "drawableDictionary",
        "physicsDictionary", "assetType", "specialAttribute", "timeFlags", "entitySets", "rooms",
        "portals", "mloFlags", "milesFileName",

        // Enum type names
        "rage__eLodType", "LODTYPES_DEPTH_HD", "LODTYPES_DEPTH_LOD", "LODTYPES_DEPTH_SLOD1",
        "LODTYPES_DEPTH_SLOD2", "LODTYPES_DEPTH_SLOD3", "LODTYPES_DEPTH_SLOD4", "LODTYPES_DEPTH_ORPHANHD",
        "rage__ePriorityLevel", "PRI_REQUIRED", "PRI_OPTIONAL_HIGH", "PRI_OPTIONAL_MEDIUM",
        "PRI_OPTIONAL_LOW", "fwArchetypeDef__eAssetType", "ASSET_TYPE_UNINITIALIZED",
        "ASSET_TYPE_FRAGMENT", "ASSET_TYPE_DRAWABLE", "ASSET_TYPE_DRAWABLEDICTIONARY",
        "ASSET_TYPE_ASSETLESS",

        // Car generators
        "cargens", "ccarGen", "orientX", "orientY", "perpendicularLength", "carModel", "popGroup",
        "livery", "modelSet",

        // Time cycle modifiers
        "cTimeCycleModifier", "minExtents", "maxExtents", "percentage", "range", "startHour", "endHour",

        // Expressions / boxes
        "iNumVertices", "iNumTris", "vCenter", "vSize", "cookieMinX", "cookieMaxX", "cookieMinZ",
        "cookieMaxZ", "cookieMinY", "cookieMaxY", "verts", "direction", "falloff", "falloffExponent",
        "timeAndStateFlags", "hash", "coneInnerAngle", "coneOuterAngleOrCapExtent", "coronaIntensity",
        "RGBI", "lightType", "colour", "intensity",

        // MLO interiors
        "CMloInstanceDef", "IgnoreWeatherRestrictions", "ScenarioType", "PreciseUseTime",
        "GrassInstanceList", "instances", "ExtendedRange", "rage__fwContainerLodDef", "numExitPortals",
        "IgnoreThreatsIfLosNotClear", "kOnlyMp", "iTimeStartOverride", "IgnoreLoitering", "lightHash",
        "volIntensity", "CScenarioPointFlags__Flags", "boneTag", "extents", "TerritorialScenario",
        "shadowNearClip", "posn", "BoxOccluder", "dependencies", "projectedTextureKey",
        "UseVehicleFrontForArrival", "CCompositeEntityType", "bodyColorRemap2", "Flags",
        "AllowInvestigation", "lightFadeDistance", "defaultEntitySets", "bodyColorRemap1", "ModelSet",
        "UseSearchlight", "EventsInRadiusTriggerThreatResponse", "AerialVehiclePoint", "cullingPlane",
        "coronaSize", "compositeEntityTypes", "Group", "bodyColorRemap4", "CTimeCycleModifier", "kBoth",
        "CCarGen", "bodyColorRemap3", "shadowFadeDistance", "rage__fwArchetypeDef__eAssetType",
        "LandVehicleOnArrival", "volSizeScale", "CDistantLODLight", "category", "volumetricFadeDistance",
        "rage__fwGrassInstanceListDef", "ImapLink", "SpawnedPedIsArrestable", "floorId",
        "NoRespawnUntilStreamedOut", "CLODLight", "volOuterColour", "NoSpawn", "padding2", "OpenDoor",
        "tangent", "groupId", "coronaZBias", "TaxiPlaneOnGround", "StationaryReactions",
        "AggressiveVehicleDriving", "iTimeEndOverride", "OccludeModel", "volOuterExponent",
        "AvailabilityInMpSp", "volOuterIntensity", "CBlockDesc", "rage__fwPropInstanceListDef", "Radius",
        "InWater", "coneOuterAngleOrCapExt", "padding1", "IgnoreMaxInRange", "OnlySpawnInSameInterior",
        "CheckCrossedArrivalPlane", "ResetNoCollisionOnCleanUp", "ActivateVehicleSiren", "HighPriority",
        "EventsInRadiusTriggerDisputes", "FlyOffToOblivion", "padding3", "PropInstanceList",
        "CSpawnPoint__AvailabilityMpSp", "offsetPosition", "shadowBlur", "EndScenarioIfPlayerWithinRadius",
        "numStreetLights", "ShortRange", "MLOInstflags", "FloatXYZ", "flashiness", "rage__fwInstancedMapData",
        "TimeTillPedLeaves", "NoVehicleSpawnMaxDistance", "CLightAttrDef", "specularFadeDistance",
        "kOnlySp", "coneOuterAngle",
    ];

    private static readonly FrozenDictionary<uint, string> ByHash = HashAll();
    private static readonly ConcurrentDictionary<uint, string> Learned = new();

    /// <summary>The number of known names, for diagnostics.</summary>
    public static int Count => ByHash.Count;

    /// <summary>
    /// The name behind <paramref name="hash"/>, or <c>hash_XXXXXXXX</c> when unknown.
    ///
    /// <para>
    /// The fallback is deliberately part of the contract rather than a failure: a structure name
    /// nobody recognises is still a name.
    /// </para>
    /// </summary>
    public static string Resolve(uint hash) =>
        ByHash.TryGetValue(hash, out string? name) ? name
            : Learned.TryGetValue(hash, out name) ? name
            : $"hash_{hash:X8}";

    /// <summary>Whether <paramref name="hash"/> has a recorded name.</summary>
    public static bool IsKnown(uint hash) => ByHash.ContainsKey(hash) || Learned.ContainsKey(hash);

    /// <summary>
    /// Records a name discovered at run time, e.g. while decoding a structure the table does not
    /// cover. Only ever adds; a name already known is left alone.
    /// </summary>
    public static void Learn(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        Learned.TryAdd(RageCrypto.JenkinsHash(name), name);
    }

    /// <summary>Records several names; see <see cref="Learn(string)"/>.</summary>
    public static void Learn(IEnumerable<string> names)
    {
        foreach (string name in names) Learn(name);
    }

    /// <summary>
    /// Whether a value could be a per-archetype type marker rather than an enum value: any value
    /// up to and including 256.
    /// </summary>
    public static bool IsTypeMarker(uint value) => value <= 256;

    private static FrozenDictionary<uint, string> HashAll()
    {
        var map = new Dictionary<uint, string>();
        foreach (string name in Known)
        {
            // On the (theoretical) event two known names collide, the first one wins and the
            // second stays addressable by its hex number.
            map.TryAdd(RageCrypto.JenkinsHashExact(name), name);
        }
        return map.ToFrozenDictionary();
    }
}
