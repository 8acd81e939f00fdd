/*
 * Holds everything resolved for one biome: the authoring contract it came from and the resolved
 * visuals, atmosphere, effects, zones, resolvers, statue, luggage, sound emitters and stingers.
 * The constructor stores each argument in a get-only property, so the references are fixed once
 * built. Statue is the only member typed as nullable; every other member is a single value or an
 * array.
 */
namespace JALLETIX.Library;

internal sealed class ResolvedBiomeAuthoring(
    BiomeAuthoringContract Contract,
    ResolvedVisual[] Visuals,
    ResolvedCustomVisual[] CustomVisuals,
    ResolvedAtmosphere Atmosphere,
    ResolvedEffect[] Effects,
    ResolvedEffectZone[] EffectZones,
    ResolvedFogZone[] FogZones,
    ResolvedNativeResolver[] NativeResolvers,
    ResolvedStatue? Statue,
    ResolvedLuggage[] Luggage,
    ResolvedSoundEmitter[] SoundEmitters,
    ResolvedStinger[] Stingers)
{
    internal BiomeAuthoringContract Contract { get; } = Contract;
    internal ResolvedVisual[] Visuals { get; } = Visuals;
    internal ResolvedCustomVisual[] CustomVisuals { get; } = CustomVisuals;
    internal ResolvedAtmosphere Atmosphere { get; } = Atmosphere;
    internal ResolvedEffect[] Effects { get; } = Effects;
    internal ResolvedEffectZone[] EffectZones { get; } = EffectZones;
    internal ResolvedFogZone[] FogZones { get; } = FogZones;
    internal ResolvedNativeResolver[] NativeResolvers { get; } = NativeResolvers;
    /// <summary>
    /// Null when the resolved biome carries no statue.
    /// </summary>
    internal ResolvedStatue? Statue { get; } = Statue;
    internal ResolvedLuggage[] Luggage { get; } = Luggage;
    internal ResolvedSoundEmitter[] SoundEmitters { get; } = SoundEmitters;
    internal ResolvedStinger[] Stingers { get; } = Stingers;
}
