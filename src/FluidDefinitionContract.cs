/*
 * Captures a fluid definition's settings once, together with a byte fingerprint of them, so later
 * steps can detect edits and fill flow settings from the captured values. Capture keeps one
 * contract per definition in a dictionary the caller owns. The constructor validates the
 * definition, copies its fields and encodes the fingerprint. Validate re-encodes the live
 * definition and compares the bytes, WriteManifest emits the stored fingerprint, and Resolve
 * merges the captured output choices, prefabs and material into flow settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class FluidDefinitionContract
{
    /// <summary>
    /// Encoded bytes of the definition at capture time, used as the reference for Validate and
    /// written by WriteManifest.
    /// </summary>
    private readonly byte[] Fingerprint;
    internal readonly JalletixFluidDefinition Source;
    internal readonly JalletixFluidBehavior Behavior;
    internal readonly float MovementShallow, MovementDeep, AnimationShallow, AnimationDeep;
    internal readonly float MovementJumping, JumpMultiplier;
    internal readonly float HeatRate, Heat;
    internal readonly bool DisableSprintJump, IsKiln;
    internal readonly JalletixFluidMaterialMode ZoneMaterialMode, FlowMaterialMode;
    internal readonly Material ZoneMaterial, FlowMaterial;
    private readonly JalletixFlowOutput Landing, Splash, Samples, Details;
    private readonly GameObject LandingPrefab, SplashPrefab, SamplesPrefab;
    private readonly GameObject[] DetailsPrefabs;

    private FluidDefinitionContract(JalletixFluidDefinition Source)
    {
        Source.Validate();
        this.Source = Source;
        Behavior = Source.Behavior;
        MovementShallow = Source.MovementShallow; MovementDeep = Source.MovementDeep;
        AnimationShallow = Source.AnimationShallow; AnimationDeep = Source.AnimationDeep;
        MovementJumping = Source.MovementJumping; JumpMultiplier = Source.JumpMultiplier;
        DisableSprintJump = Source.DisableSprintJump;
        HeatRate = Source.HeatRate; Heat = Source.Heat; IsKiln = Source.IsKiln;
        ZoneMaterialMode = Source.ZoneMaterialMode; ZoneMaterial = Source.ZoneMaterial;
        FlowMaterialMode = Source.FlowMaterialMode; FlowMaterial = Source.FlowMaterial;
        Landing = Source.Landing; Splash = Source.Splash; Samples = Source.Samples; Details = Source.Details;
        LandingPrefab = Source.LandingPrefab; SplashPrefab = Source.SplashPrefab;
        // The clone keeps later edits to the source array out of the captured prefab list, while
        // the fingerprint still reveals such edits.
        SamplesPrefab = Source.SamplesPrefab; DetailsPrefabs = (GameObject[])Source.DetailsPrefabs.Clone();
        Fingerprint = Encode(Source);
    }
    internal static FluidDefinitionContract Capture(JalletixFluidDefinition Source,
        Dictionary<JalletixFluidDefinition, FluidDefinitionContract> Definitions)
    {
        // Unity's bool conversion makes this reject a destroyed definition as well as null.
        if (!Source) throw new ArgumentException("Custom Fluid needs a Fluid Definition.");
        // A repeat capture of the same definition returns the first contract, so its fingerprint
        // stays the one taken at first capture.
        if (Definitions.TryGetValue(Source, out FluidDefinitionContract Definition)) return Definition;
        Definition = new(Source);
        Definitions.Add(Source, Definition);
        return Definition;
    }
    internal void Validate()
    {
        // Throws if the definition was destroyed or any encoded value differs from what was
        // encoded at capture.
        if (!Source || !Fingerprint.AsSpan().SequenceEqual(Encode(Source))) throw new InvalidOperationException(
            "Fluid Definition changed after preparation.");
    }
    internal void WriteManifest(BinaryWriter Writer)
    {
        // The length prefix lets a reader take the fingerprint bytes as one block.
        Writer.Write(Fingerprint.Length); Writer.Write(Fingerprint);
    }
    private static byte[] Encode(JalletixFluidDefinition Source)
    {
        using MemoryStream Buffer = new(); using BinaryWriter Writer = new(Buffer, Encoding.UTF8, true);
        // A leading layout tag means a change to the tag changes every fingerprint.
        Writer.Write("JALLETIX/FluidDefinition/v1"); Writer.Write(Source.DisplayName);
        Writer.Write((byte)Source.Behavior);
        NativeFlowProvider.WriteScalars(Writer, new[] {
            Source.MovementShallow, Source.MovementDeep, Source.AnimationShallow, Source.AnimationDeep,
            Source.MovementJumping, Source.JumpMultiplier, Source.HeatRate, Source.Heat });
        Writer.Write(Source.DisableSprintJump); Writer.Write(Source.IsKiln);
        WriteMaterial(Source.ZoneMaterialMode, Source.ZoneMaterial); WriteMaterial(Source.FlowMaterialMode, Source.FlowMaterial);
        WriteOutput(Source.Landing, Source.LandingPrefab); WriteOutput(Source.Splash, Source.SplashPrefab);
        WriteOutput(Source.Samples, Source.SamplesPrefab); Writer.Write((byte)Source.Details);
        // Writing the count before the prefabs lets a reader tell where the detail list ends.
        Writer.Write(Source.DetailsPrefabs.Length);
        foreach (GameObject Prefab in Source.DetailsPrefabs) NativeFlowProvider.WritePrefab(Writer, Prefab);
        return Buffer.ToArray();

        void WriteMaterial(JalletixFluidMaterialMode Mode, Material Material)
        {
            // The presence flag keeps a missing material distinct from a present one, and only a
            // present material adds its serialized hash.
            Writer.Write((byte)Mode); Writer.Write((bool)Material);
            if (Material) Writer.Write(VisualFingerprintWriter.HashSerializedObject(Material,
                "JALLETIX/FluidMaterial/v1"));
        }
        void WriteOutput(JalletixFlowOutput Choice, GameObject Prefab)
        { Writer.Write((byte)Choice); NativeFlowProvider.WritePrefab(Writer, Prefab); }
    }
    internal JalletixNativeFlowSettings Resolve(JalletixNativeFlowSettings Settings)
    {
        // The flow material comes only from the definition, so settings that already carry one are
        // rejected.
        if (Settings.Material) throw new ArgumentException("Custom Fluid material belongs to its Fluid Definition.");
        Settings.Material = FlowMaterial;
        Settings.LandingModel = ResolveChoice(Settings.LandingModel, Landing);
        // An EndRock the caller set takes precedence, and the definition's landing prefab only
        // fills an empty slot when the resolved model is Custom.
        if (Settings.LandingModel == JalletixFlowOutput.Custom && !Settings.EndRock) Settings.EndRock = LandingPrefab;
        Settings.SplashPresentation = ResolveChoice(Settings.SplashPresentation, Splash);
        if (Settings.SplashPresentation == JalletixFlowOutput.Custom && !Settings.Splash) Settings.Splash = SplashPrefab;
        Settings.SamplePresentation = ResolveChoice(Settings.SamplePresentation, Samples);
        if (Settings.SamplePresentation == JalletixFlowOutput.Custom && !Settings.SpawnAlongSpline)
            Settings.SpawnAlongSpline = SamplesPrefab;
        // True only for a non-null, non-empty array, so an empty array is replaced just like a
        // missing one.
        bool HasDetails = Settings.DetailsAlongSpline is { Length: > 0 };
        Settings.DetailPresentation = ResolveChoice(Settings.DetailPresentation, Details);
        if (Settings.DetailPresentation == JalletixFlowOutput.Custom && !HasDetails)
            Settings.DetailsAlongSpline = DetailsPrefabs;
        // The generate flags follow the resolved choices, so only a resolved None turns a feature
        // off.
        Settings.GenerateSplash = Settings.SplashPresentation != JalletixFlowOutput.None;
        Settings.GenerateAlongSpline = Settings.SamplePresentation != JalletixFlowOutput.None;
        Settings.GenerateDetails = Settings.DetailPresentation != JalletixFlowOutput.None;
        return Settings;
    }
    private static JalletixFlowOutput ResolveChoice(JalletixFlowOutput Choice, JalletixFlowOutput Default)
        => Choice is JalletixFlowOutput.Default or JalletixFlowOutput.Custom ? Default : Choice;
}
