/*
 * Maps each biome behavior to a pairing of a segment and a native biome type, and checks that a
 * behavior value is defined before it is used. The Authored behavior maps to no pairing, and any
 * value the switch does not list throws instead of falling back to a default.
 */
using System;

namespace JALLETIX.Library
{
    /// <summary>
    /// Pairs the segment a behavior belongs to with the native biome type it stands for; both
    /// values are fixed at construction.
    /// </summary>
    internal readonly struct NativeCompatibility
    {
        internal NativeCompatibility(Segment Role, Biome.BiomeType Biome)
        {
            this.Role = Role;
            this.Biome = Biome;
        }

        internal Segment Role { get; }
        internal Biome.BiomeType Biome { get; }
    }

    internal static class JalletixBiomeBehaviorCompatibility
    {
        /// <summary>
        /// Throws an ArgumentException with parameter name "definition" and the caller's Context at
        /// the start of the message when JalletixAuthoringValueContract reports the value as
        /// undefined.
        /// </summary>
        internal static void RequireDefined(JalletixBiomeBehavior Behavior, string Context)
        {
            if (!JalletixAuthoringValueContract.IsDefined(Behavior))
                throw new ArgumentException($"{Context} has undefined biome behavior '{Behavior}'.",
                    "definition");
        }

        /// <summary>
        /// Segment and biome type are not interchangeable: Tropics and Roots both map to
        /// Segment.Tropics, while Caldera maps to Segment.Volcano and the Volcano behavior maps to
        /// Segment.Kiln.
        /// </summary>
        internal static NativeCompatibility? Resolve(JalletixBiomeBehavior Behavior) =>
            Behavior switch
            {
                JalletixBiomeBehavior.Authored => null,
                JalletixBiomeBehavior.Beach =>
                    new NativeCompatibility(Segment.Beach, Biome.BiomeType.Beach),
                JalletixBiomeBehavior.Tropics =>
                    new NativeCompatibility(Segment.Tropics, Biome.BiomeType.Tropics),
                JalletixBiomeBehavior.Roots =>
                    new NativeCompatibility(Segment.Tropics, Biome.BiomeType.Roots),
                JalletixBiomeBehavior.Alpine =>
                    new NativeCompatibility(Segment.Alpine, Biome.BiomeType.Alpine),
                JalletixBiomeBehavior.Mesa =>
                    new NativeCompatibility(Segment.Alpine, Biome.BiomeType.Mesa),
                JalletixBiomeBehavior.Caldera =>
                    new NativeCompatibility(Segment.Volcano, Biome.BiomeType.Volcano),
                JalletixBiomeBehavior.Gloom =>
                    new NativeCompatibility(Segment.Volcano, Biome.BiomeType.Gloom),
                JalletixBiomeBehavior.Volcano =>
                    new NativeCompatibility(Segment.Kiln, Biome.BiomeType.Volcano),
                JalletixBiomeBehavior.Citadel =>
                    new NativeCompatibility(Segment.Kiln, Biome.BiomeType.Citadel),
                _ => throw new InvalidOperationException(
                    $"Biome behavior '{Behavior}' is outside the sealed behavior model.")
            };
    }
}
