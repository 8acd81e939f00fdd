// Stands in for the game's class DayNightProfile: a biome's sky, sun, fog colours and global shader values over the day.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

[CreateAssetMenu]
public class DayNightProfile : ScriptableObject
{
    public Gradient sunGradient = new Gradient();
    public Gradient skyTopGradient = new Gradient();
    public Gradient skyMidGradient = new Gradient();
    public Gradient skyBottomGradient = new Gradient();
    public Gradient fogGradient = new Gradient();
    public AnimationCurve sunIntensity = AnimationCurve.Constant(0f, 1f, 1f);
    public AnimationCurve moonIntensity = AnimationCurve.Constant(0f, 1f, 0.2f);
    public ShaderParameters[] globalStaticShaderFloats = Array.Empty<ShaderParameters>();
    public ShaderParametersColors[] globalStaticShaderColors = Array.Empty<ShaderParametersColors>();
    public AnimatedShaderParameters[] globalShaderFloats = Array.Empty<AnimatedShaderParameters>();
    public AnimatedShaderParameters[] animatedGlobalShaderFloats = Array.Empty<AnimatedShaderParameters>();
}
