// Stands in for the game's enum SpawnPool: the item pools a spawner draws from, one bit each.
using System;

[Flags]
public enum SpawnPool
{
    None = 0,
    Mushrooms = 1 << 0,
    BeachBerries = 1 << 1,
    JungleBerries = 1 << 2,
    SpikyVine = 1 << 3,
    Coconuts = 1 << 4,
    JungleWillow = 1 << 5,
    JungleVine = 1 << 6,
    Winterberries = 1 << 7,
    Nest = 1 << 8,
    Cactus = 1 << 9,
    Redwood = 1 << 10,
    Supply = 1 << 14,
    Respawn = 1 << 17,
    Marshmallow = 1 << 25,
    Any = ~0,
}
