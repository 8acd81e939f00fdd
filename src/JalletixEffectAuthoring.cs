/*
 * Stores an effect's inspector settings (particles, duration, mode, audio, colors, hook and roots)
 * and exposes each one through a read-only property. Values pass through unchanged, except that a
 * null particle array or emit hook comes back empty. Transition wraps the hidden cover delay in a
 * new JalletixPresentationTransition on each read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>Declares a Visual/Audio/Composite Effect in an Area Plugin.</summary>
[DisallowMultipleComponent]
[AddComponentMenu("JALLETIX/Effects/Effect")]
public sealed class JalletixEffectAuthoring : MonoBehaviour
{
    [SerializeField] ParticleSystem[] particles = Array.Empty<ParticleSystem>();
    /// <summary>
    /// Min(0) clamps only in the inspector; Duration returns the stored value as it is.
    /// </summary>
    [SerializeField, Min(0)] float duration = 1.0f;
    [SerializeField] JalletixEffectMode mode = JalletixEffectMode.Timed;
    [SerializeField] AudioClip ambience;
    [SerializeField, InspectorName("Biome Ambient Color")] Color color = Color.white;
    [SerializeField] AudioClip sound;
    [SerializeField] string emitHook = "";
    [SerializeField] GameObject presentationRoot;
    [SerializeField] JalletixEffectParticleColorMode ParticleColorModeValue;
    [SerializeField] GameObject root;
    [SerializeField, HideInInspector] float BundleCoverDelaySeconds;
    [SerializeField] Color ParticleColorValue = Color.white;
    [SerializeField] JalletixNativeEffectParticles NativeParticlesValue;
    [SerializeField] JalletixEffectMaterialColorChannel MaterialColorChannelValue;
    [SerializeField] Color MaterialColorValue = Color.white;
    [SerializeField] Renderer ColorRendererValue;
    /// <summary>
    /// Also clamped at zero only by the inspector. ColorMaterialSlot does no bounds check against
    /// the renderer's material count.
    /// </summary>
    [SerializeField, Min(0)] int ColorMaterialSlotValue;

    public JalletixPresentationTransition Transition => new JalletixPresentationTransition(BundleCoverDelaySeconds);
    public GameObject Root => root;
    public IReadOnlyList<ParticleSystem> Particles => particles ?? Array.Empty<ParticleSystem>();
    public float Duration => duration;
    public JalletixEffectMode Mode => mode;
    public AudioClip Ambience => ambience;
    public Color Color => color;
    public AudioClip Sound => sound;
    public string EmitHook => emitHook ?? "";
    public GameObject PresentationRoot => presentationRoot;
    public JalletixEffectParticleColorMode ParticleColorMode => ParticleColorModeValue;
    public Color ParticleColor => ParticleColorValue;
    public JalletixNativeEffectParticles NativeParticles => NativeParticlesValue;
    public JalletixEffectMaterialColorChannel MaterialColorChannel => MaterialColorChannelValue;
    public Renderer ColorRenderer => ColorRendererValue;
    public int ColorMaterialSlot => ColorMaterialSlotValue;
    public Color MaterialColor => MaterialColorValue;
}
