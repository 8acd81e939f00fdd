namespace JALLETIX.Library;

public enum JalletixContentKind : byte
{
    Items,
    Props,
}

public enum JalletixNativeSpawnerKind : byte
{
    Items,
    Props,
    GroundFood,
    AttachedFood,
}

public enum JalletixFoodPlacement : byte
{
    Attached,
    Ground,
}

/// <summary>
/// The native food pools a food spawner may draw from. A pool is cast straight to the game's SpawnPool,
/// so each member carries that pool's value.
/// </summary>
public enum JalletixFoodPool
{
    Mushrooms = (int)SpawnPool.Mushrooms,
    BeachBerries = (int)SpawnPool.BeachBerries,
    JungleBerries = (int)SpawnPool.JungleBerries,
    SpikyVine = (int)SpawnPool.SpikyVine,
    Coconuts = (int)SpawnPool.Coconuts,
    JungleWillow = (int)SpawnPool.JungleWillow,
    JungleVine = (int)SpawnPool.JungleVine,
    Winterberries = (int)SpawnPool.Winterberries,
    Nest = (int)SpawnPool.Nest,
    Cactus = (int)SpawnPool.Cactus,
    Redwood = (int)SpawnPool.Redwood,
}

/// <summary>
/// When a child prop is placed: with its parent, or after the placement decisions.
/// </summary>
public enum JalletixChildPropTiming : byte
{
    Immediate,
    Late,
}

/// <summary>
/// Values.IsDefined accepts 0 to 2.
/// </summary>
public enum JalletixLuggageContentsMode : byte
{
    NativeProgression,
    NativeLuggage,
    CustomItems,
}

/// <summary>
/// Values.IsDefined accepts 0 and 1.
/// </summary>
public enum JalletixLuggageRepeatMode : byte
{
    NoRepeats,
    AllowRepeats,
}

/// <summary>
/// The game's native actor groups. NativeActorProfileTable gives each one a bit by its value, so the
/// values stay within 0 to 63.
/// </summary>
public enum JalletixNativeActorProfile : byte
{
    Scorpions,
    Antlions,
    Spiders,
    Beehives,
    JellyfishGround,
    JellyfishWalls,
    VenusFlyTraps,
    GhostFires,
    Cacti,
    CactusBalls,
    Dynamite,
    Mushrooms,
    TickPlants,
    HotSpring,
    Oasis,
    TickMonsteras,
    Frogs,
    JungleVines,
    SwampVines,
    Cattails,
}
