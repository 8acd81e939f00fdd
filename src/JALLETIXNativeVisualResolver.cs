/*
 * A component that holds inspector-set visual options for native effects (a preset, whether native
 * particles are suppressed, and particle and material color modes with their colors) and exposes
 * each through a read-only property; it runs no logic of its own.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace JALLETIX.Library;

[DisallowMultipleComponent, AddComponentMenu("JALLETIX/Visuals/Native Visual Resolver")]
public sealed class JALLETIXNativeVisualResolver : MonoBehaviour
{
    [SerializeField] JalletixNativeVisualPreset preset;
    [SerializeField, InspectorName("Suppress Native Particles")] bool SuppressNativeParticlesValue;
    [SerializeField] JalletixEffectParticleColorMode ParticleColorModeValue;
    [SerializeField] Color ParticleColorValue = Color.white;
    [SerializeField] JalletixEffectMaterialColorChannel MaterialColorChannelValue;
    [SerializeField] Color MaterialColorValue = Color.white;
    [SerializeField, HideInInspector] float BundleCoverDelaySeconds;

    /// <summary>
    /// Builds a new transition value on every read from the delay field, which is serialized but
    /// hidden from the inspector.
    /// </summary>
    public JalletixPresentationTransition Transition => new(BundleCoverDelaySeconds);
    public JalletixNativeVisualPreset Preset => preset;
    public bool SuppressNativeParticles => SuppressNativeParticlesValue;
    public JalletixEffectParticleColorMode ParticleColorMode => ParticleColorModeValue;
    public Color ParticleColor => ParticleColorValue;
    public JalletixEffectMaterialColorChannel MaterialColorChannel => MaterialColorChannelValue;
    public Color MaterialColor => MaterialColorValue;
}
