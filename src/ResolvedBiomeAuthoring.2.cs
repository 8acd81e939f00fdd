/*
 * Bundles everything resolved for one biome: its authoring contract together with the resolved
 * visuals, atmosphere, effects, zones, native resolvers, statue, luggage, sound emitters and
 * stingers. The constructor stores each reference unchanged in a get-only property, so the arrays
 * are shared with the caller rather than copied, and changes made through either reference show up
 * in both. Statue is the only member typed as nullable, so a biome may resolve without one; no
 * argument is checked for null here.
 */
namespace JALLETIX.Library;


internal sealed class ResolvedBiomeAuthoring {
    internal ResolvedBiomeAuthoring(BiomeAuthoringContract BiomeContract, ResolvedVisual[] ResolvedVisuals, ResolvedCustomVisual[] ResolvedCustomVisuals, ResolvedAtmosphere ResolvedAtmosphere, ResolvedEffect[] ResolvedEffects, ResolvedEffectZone[] ResolvedEffectZones, ResolvedFogZone[] ResolvedFogZones, ResolvedNativeResolver[] ResolvedNativeResolvers, ResolvedStatue? ResolvedStatue, ResolvedLuggage[] ResolvedLuggage, ResolvedSoundEmitter[] ResolvedSoundEmitters, ResolvedStinger[] ResolvedStingers) {
        Contract = BiomeContract;
        Visuals = ResolvedVisuals;
        CustomVisuals = ResolvedCustomVisuals;
        Atmosphere = ResolvedAtmosphere;
        Effects = ResolvedEffects;
        EffectZones = ResolvedEffectZones;
        FogZones = ResolvedFogZones;
        NativeResolvers = ResolvedNativeResolvers;
        Statue = ResolvedStatue;
        Luggage = ResolvedLuggage;
        SoundEmitters = ResolvedSoundEmitters;
        Stingers = ResolvedStingers;
    }
    internal BiomeAuthoringContract Contract { get; }
    internal ResolvedVisual[] Visuals { get; }
    internal ResolvedCustomVisual[] CustomVisuals { get; }
    internal ResolvedAtmosphere Atmosphere { get; }
    internal ResolvedEffect[] Effects { get; }
    internal ResolvedEffectZone[] EffectZones { get; }
    internal ResolvedFogZone[] FogZones { get; }
    internal ResolvedNativeResolver[] NativeResolvers { get; }
    internal ResolvedStatue? Statue { get; }
    internal ResolvedLuggage[] Luggage { get; }
    internal ResolvedSoundEmitter[] SoundEmitters { get; }
    internal ResolvedStinger[] Stingers { get; }
}
