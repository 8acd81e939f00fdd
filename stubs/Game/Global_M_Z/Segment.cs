// Stands in for the game's enum Segment: the run's segments in climbing order; several names share a value where the game names the same segment twice.
public enum Segment
{
    Beach = 0,
    Tropics = 1,
    Alpine = 2,
    Caldera = 3,
    Volcano = 3,
    TheKiln = 4,
    Kiln = 4,
    Darkness = 4,
    Peak = 5,
    Void = 6,
    VoidBiome = 6,
    VoidSwim = 6,
    SPECIAL_H = 6,
    ENDOFDEMO = 6,
}
