/*
 * Moves scene materials onto fog-capable shader variants from a size- and SHA-256-checked asset
 * bundle, and draws a full-screen fog composite for the main camera through URP's render graph.
 * One static Session, held in Owner, is opened by WriteRenderManifest or Prepare and counts as
 * prepared once its View buffer exists. After BindSources attaches a FogZoneCompositor, FogPass
 * samples it each frame and uploads the result into a float texture and a 96-byte constant buffer.
 * Each material swap is a MaterialLease that counts pins and attached renderers, and Retire undoes
 * it only when both reach zero. Harmony patches hook renderer material getters, ShaderEffect
 * add/remove and prop-spawner material comparisons, so copies and their sources stay
 * interchangeable to game code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using Peak;
using Peak.Afflictions;
using SpawnPropsSystem_Namespace;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using Zorro.Core;

namespace JALLETIX.Library;
internal static class NativeFogRenderRuntime
{
    /// <summary>
    /// Global constant buffer of six float4 rows, 96 bytes, matching the size passed to every
    /// SetGlobalConstantBuffer call in this class.
    /// </summary>
    private static readonly int ViewProperty = Shader.PropertyToID("JalletixFogView");
    private static readonly int ContributionsProperty =
        Shader.PropertyToID("JalletixFogContributions");
    private static readonly int DepthProperty =
        Shader.PropertyToID("JalletixFogDepth");
    /// <summary>
    /// AdaptFlowMaterial sets this float to 1 and returns its id to the caller.
    /// </summary>
    private static readonly int CoverageProperty = Shader.PropertyToID("_JalletixFlowCoverage");
    /// <summary>
    /// Entry points treat a non-null View on this session as "prepared"; a session can exist
    /// unprepared after WriteRenderManifest.
    /// </summary>
    private static Session? Owner;
    /// <summary>
    /// Keeps the unsupported-device warning to one log line per process.
    /// </summary>
    private static bool WarnedUnsupported;
    /// <summary>
    /// Writes the bundle's SHA-256 digest. If no session exists, one is created here, which opens
    /// and verifies the bundle file and throws if it is missing or altered; that unprepared session
    /// is kept for Prepare to reuse.
    /// </summary>
    internal static void WriteRenderManifest(BinaryWriter Writer) {
        Writer.Write((Owner ??= new Session()).RenderFingerprint);
    }
    internal static bool RenderingSupported =>
        SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Direct3D11;
    /// <summary>
    /// Returns at once if a session is already prepared, so a later call for another scene does
    /// nothing until Release. On a non-D3D11 device it warns once and leaves View null, which makes
    /// every other entry point a no-op.
    /// </summary>
    internal static void Prepare(Scene Scene,
        IEnumerable<JalletixFogShaderAdapter> ContentShaders) {
        Session? Preparing = Owner;
        if (Preparing?.View is not null)
            return;
        if (!RenderingSupported) {
            if (!WarnedUnsupported)
                Plugin.JALLETIXLog.LogWarning(
                    $"Fog zones are not drawn on {SystemInfo.graphicsDeviceType}: JALLETIX's " +
                    "fog shaders are built for Direct3D 11 only. The map still loads.");
            WarnedUnsupported = true;
            return;
        }
        if (!Scene.IsValid() || !Scene.isLoaded)
            throw new ArgumentException("Fog rendering requires a loaded scene.", nameof(Scene));
        // Owner is null while Session.Prepare runs, so the Harmony postfixes skip it. On failure
        // Session.Prepare disposes itself and rethrows, and Owner stays null instead of pointing
        // at a disposed session.
        Session Instance = Owner ?? new Session();
        Owner = null;
        Instance.Prepare(Scene, ContentShaders);
        Owner = Instance;
    }
    /// <summary>
    /// The contributions texture is sized for two texels per zone before the compositor is
    /// published, so FogPass does not sample more zones than the texture can hold.
    /// </summary>
    internal static void BindSources(Func<double?> ReadClock, FogZoneState[] Sources) {
        Session? Prepared = Owner;
        if (Prepared?.View is null)
            return;
        FogZoneCompositor SceneCompositor =
            new FogZoneCompositor(ReadClock, Sources);
        Prepared.AllocateContributions(Sources.Length);
        Prepared.Compositor = SceneCompositor;
    }
    /// <summary>
    /// Does nothing until BindSources has set a compositor; the texture is grown first and only
    /// reallocated when too small.
    /// </summary>
    internal static void ReplaceSources(FogZoneState[] Sources) {
        Session? Prepared = Owner;
        if (Prepared?.View is null || Prepared.Compositor is not { } SceneCompositor)
            return;
        Prepared.AllocateContributions(Sources.Length);
        SceneCompositor.ReplaceSources(Sources);
    }
    /// <summary>
    /// Dropping the compositor makes FogPass record the Neutral pass, and binding ZeroView clears
    /// any fog state left bound globally.
    /// </summary>
    internal static void ClearSources() {
        Session? Prepared = Owner;
        if (Prepared?.ZeroView is null)
            return;
        Prepared.Compositor = null;
        Shader.SetGlobalConstantBuffer(ViewProperty, Prepared.ZeroView, 0, 96);
    }
    /// <summary>
    /// The material's shader is mapped back to its original first. It qualifies when a flow variant
    /// is registered for that original; when the flow variant is the shader itself, its
    /// _SurfaceMode float must also be 2.
    /// </summary>
    internal static bool SupportsFlowMaterial(Material Material) {
        Session? Prepared = Owner;
        if (Prepared?.View is null)
            return false;
        Shader Source = CanonicalShader(Material.shader);
        return Prepared.FlowShaders.TryGetValue(Source, out Shader? FlowShader) &&
            (Source != FlowShader ||
             Material.GetFloat("_SurfaceMode") == 2f);
    }
    /// <summary>
    /// An adapter shader is mapped back to its original, so a material already moved onto a fog
    /// shader still reports as supported.
    /// </summary>
    internal static bool SupportsMaterial(Shader Shader) {
        Session? Prepared = Owner;
        if (Prepared?.View is null)
            return false;
        if (Prepared.NativeShaders.TryGetValue(Shader, out Shader? Source))
            Shader = Source;
        return Prepared.FogShaders.ContainsKey(Shader);
    }
    /// <summary>
    /// Moves the material onto its flow variant in place. The lease starts with one pin and no
    /// Source, so retiring it restores the native shader rather than destroying the material. A
    /// material whose flow variant is its own shader gets no lease and only the coverage value.
    /// </summary>
    internal static int AdaptFlowMaterial(Material Owned) {
        Session Prepared = Owner ??
            throw new InvalidOperationException("Fog rendering is not prepared.");
        if (!Prepared.FlowShaders.TryGetValue(Owned.shader, out Shader? FlowShader))
            throw new ArgumentException(
                "Flow material has no supported opacity channel.", nameof(Owned));
        if (FlowShader != Owned.shader) {
            Prepared.Leases.Add(Owned, new MaterialLease(Owned, Owned.shader, null, 1));
            AssignShader(Owned, FlowShader);
        }
        Owned.SetFloat(CoverageProperty, 1f);
        return CoverageProperty;
    }
    /// <summary>
    /// Removes one pin; a lease already at zero pins throws. Materials with no lease are ignored,
    /// and Retire frees the lease only once no renderer is attached either.
    /// </summary>
    internal static void RetireMaterial(Material Material) {
        Session? Prepared = Owner;
        if (Prepared is null || !Prepared.Leases.TryGetValue(Material, out MaterialLease? Lease))
            return;
        if (Lease.Pins is 0)
            throw new InvalidOperationException("Material lease has no retained owner.");
        Lease.Pins--;
        Prepared.Retire(Lease);
    }
    /// <summary>
    /// A fog copy maps back to the material it was copied from; leases with no Source, and a Source
    /// that Unity reports destroyed, map to the material itself.
    /// </summary>
    internal static Material CanonicalMaterial(Material Material) {
        Session? Prepared = Owner;
        return Prepared is not null &&
            Prepared.Leases.TryGetValue(Material, out MaterialLease? Lease) &&
            Lease.Source ? Lease.Source : Material;
    }
    internal static Shader CanonicalShader(Shader Shader) {
        Session? Prepared = Owner;
        return Prepared is not null && Prepared.NativeShaders.TryGetValue(Shader, out Shader? Source)
            ? Source
            : Shader;
    }
    /// <summary>
    /// Maps a source material to the fog copy made from it, using the Aliases table; anything else
    /// passes through.
    /// </summary>
    internal static Material TranslateMaterial(Material Material) {
        Session? Prepared = Owner;
        return Prepared is not null && Prepared.Aliases.TryGetValue(Material, out MaterialLease? Lease)
            ? Lease.Material
            : Material;
    }
    internal static Material RetainMaterialAlias(Material Material) =>
        Owner is { } Prepared
            ? Prepared.RetainMaterialAlias(Material)
            : Material;
    internal static void BindRenderer(Renderer Renderer) {
        Session? Prepared = Owner;
        if (Prepared?.View is not null)
            Prepared.BindRenderer(Renderer);
    }
    /// <summary>
    /// Walks every component under the root, inactive ones included, unpinning effect materials and
    /// detaching renderers. Renderer slots are not rewritten here.
    /// </summary>
    internal static void RetireRoot(GameObject Root) {
        if (Owner is null)
            return;
        foreach (Component Component in Root.GetComponentsInChildren<Component>(true))
            if (Component is ShaderEffect Effect)
                RetireEffect(Effect);
            else if (Component is Renderer Renderer)
                RetireRenderer(Renderer);
    }
    /// <summary>
    /// The effect's record is removed first; each listed material then loses one pin, so a material
    /// listed twice loses two.
    /// </summary>
    internal static void RetireEffect(ShaderEffect Effect) {
        Session? Prepared = Owner;
        if (Prepared is null || !Prepared.Effects.TryGetValue(Effect, out List<Material>? Materials)) {
            return;
        }
        _ = Prepared.Effects.Remove(Effect);
        foreach (Material Retained in Materials)
            RetireMaterial(Retained);
    }
    /// <summary>
    /// Detaches the renderer from each of its leases. A lease that is still pinned or used by
    /// another renderer survives Retire.
    /// </summary>
    internal static void RetireRenderer(Renderer Renderer) {
        Session? Prepared = Owner;
        if (Prepared is null || !Prepared.Renderers.TryGetValue(Renderer, out HashSet<MaterialLease>? Leases)) {
            return;
        }
        _ = Prepared.Renderers.Remove(Renderer);
        foreach (MaterialLease Lease in Leases) {
            _ = Lease.Renderers.Remove(Renderer);
            Prepared.Retire(Lease);
        }
    }
    /// <summary>
    /// Owner is cleared before Dispose, so any exception from cleanup still leaves no session for
    /// the patches to reach.
    /// </summary>
    internal static void Release() {
        Session? Disposing = Owner;
        Owner = null;
        Disposing?.Dispose();
    }
    /// <summary>
    /// The render queue is saved and written back so a shader swap leaves the material's draw order
    /// unchanged.
    /// </summary>
    private static void AssignShader(Material Material, Shader Shader) {
        int Queue = Material.renderQueue;
        Material.shader = Shader;
        Material.renderQueue = Queue;
    }
    /// <summary>
    /// Used in place of UnityEngine.Object's == operator in the transpiled methods. Materials are
    /// first reduced to their canonical source, so a fog copy compares equal to the material it
    /// came from; the final == is still Unity's operator.
    /// </summary>
    private static bool CanonicalEquality(UnityEngine.Object? Left,
        UnityEngine.Object? Right) =>
        (Left is Material LeftMaterial ? CanonicalMaterial(LeftMaterial) : Left) ==
            (Right is Material RightMaterial ? CanonicalMaterial(RightMaterial) : Right);
    /// <summary>
    /// Material is the instance in use; Native is the shader to restore; Source is set only when
    /// Material is a copy. Pins counts explicit holders such as effects and alias retains, and
    /// Renderers counts attached renderers.
    /// </summary>
    private sealed class MaterialLease
    {
        internal readonly Material Material;
        internal readonly Shader Native;
        internal readonly Material? Source;
        internal int Pins;
        internal readonly HashSet<Renderer> Renderers = new();
        internal MaterialLease(Material Material, Shader Native, Material? Source, int Pins) {
            this.Material = Material;
            this.Native = Native;
            this.Source = Source;
            this.Pins = Pins;
        }
        /// <summary>
        /// Skips a material Unity reports destroyed. A copy is destroyed, while a material swapped
        /// in place gets its native shader back with its queue kept.
        /// </summary>
        internal void Release() {
            if (!Material)
                return;
            if (Source is not null) {
                UnityEngine.Object.Destroy(Material);
                return;
            }
            AssignShader(Material, Native);
        }
    }
    /// <summary>
    /// Holds the verified bundle stream, the shader maps, the lease tables and the GPU resources
    /// for one prepared scene; Dispose undoes all of them.
    /// </summary>
    private sealed class Session : IDisposable
    {
        internal FogZoneCompositor? Compositor;
        internal GraphicsBuffer? View;
        internal GraphicsBuffer? ZeroView;
        internal Material? Opaque;
        internal FogPass? Pass;
        internal ResetPass? Reset;
        internal ResetPass? Neutral;
        internal Texture2D? Contributions;
        internal RTHandle? ContributionHandle;
        /// <summary>
        /// SHA-256 of the bundle bytes, checked against a fixed digest in the constructor and
        /// written by WriteRenderManifest.
        /// </summary>
        internal readonly byte[] RenderFingerprint;
        private AssetBundle? Bundle;
        /// <summary>
        /// Stays open for the whole session; Dispose closes it only after the bundle is unloaded.
        /// </summary>
        private readonly Stream BundleStream;
        /// <summary>
        /// Native adapter for "Particles/Standard Unlit"; null if the bundle has none.
        /// AdmitStockParticles checks blend settings only for materials mapped to it.
        /// </summary>
        private Shader? StockParticleFog;
        /// <summary>
        /// FogShaders maps an original shader to its fog adapter, FlowShaders maps an original to
        /// its flow variant, and NativeShaders maps adapters and flow variants back to originals.
        /// </summary>
        internal readonly Dictionary<Shader, Shader> FogShaders = new();
        internal readonly Dictionary<Shader, Shader> FlowShaders = new();
        internal readonly Dictionary<Shader, Shader> NativeShaders = new();
        /// <summary>
        /// Leases is keyed by the material in use; Aliases is keyed by the source of a copy, so
        /// Copy can hand back the existing copy.
        /// </summary>
        internal readonly Dictionary<Material, MaterialLease> Leases = new();
        internal readonly Dictionary<Material, MaterialLease> Aliases = new();
        /// <summary>
        /// Renderers lists the leases attached to each renderer; Effects lists each material an
        /// effect pinned, one entry per pin.
        /// </summary>
        internal readonly Dictionary<Renderer, HashSet<MaterialLease>> Renderers = new();
        internal readonly Dictionary<ShaderEffect, List<Material>> Effects = new();
        /// <summary>
        /// Rows written per frame by FogPass: row 0 holds screen and table sizes, rows 1–4 hold the
        /// inverse view-projection, row 5 holds the camera position and zone count.
        /// </summary>
        internal readonly Vector4[] ViewRows = new Vector4[6];
        /// <summary>
        /// CPU staging for the contributions texture, sized to its full width × height.
        /// </summary>
        internal Vector4[] Pixels = Array.Empty<Vector4>();
        /// <summary>
        /// Opens the bundle file for reading, converts a missing file or folder into a
        /// FileNotFoundException with an install hint, then checks the size and digest. The stream
        /// is disposed if any check fails.
        /// </summary>
        internal Session() {
            string Path = System.IO.Path.Combine(BepInEx.Paths.PluginPath,
                "TalveTro-JALLETIX_Fog_Resources", "NativeFog.bundle");
            try {
                BundleStream = new FileStream(
                    Path, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
            } catch (Exception Error)
                when (Error is FileNotFoundException or DirectoryNotFoundException)
            {
                throw new FileNotFoundException(
                    "Fog resources are missing. Install TalveTro-JALLETIX_Fog_Resources-1.0.0.",
                    Path, Error);
            }
            try {
                // The size check rejects a wrong file before it is hashed.
                if (BundleStream.Length != 6885080L)
                    throw new InvalidDataException(
                        "Fog resources have the wrong size. Reinstall TalveTro-JALLETIX_Fog_Resources-1.0.0.");
                using System.Security.Cryptography.SHA256 Hasher =
                    System.Security.Cryptography.SHA256.Create();
                RenderFingerprint = Hasher.ComputeHash(BundleStream);
                if (!string.Equals(
                        BitConverter.ToString(RenderFingerprint).Replace("-", string.Empty),
                        "9BCD3884BDD7BB01C681A6DDDDC1707E4040F99282B27AD235E90E7822C39C2C",
                        StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "Fog resources have different content. Reinstall TalveTro-JALLETIX_Fog_Resources-1.0.0.");
                // Hashing read to the end, so the stream is rewound for
                // AssetBundle.LoadFromStream.
                BundleStream.Position = 0;
            } catch {
                BundleStream.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Loads the bundle and indexes its shaders, walks the scene and the props it spawns,
        /// registers adapters, then creates the GPU resources and moves scene materials onto fog
        /// shaders. Any failure disposes the session and rethrows; if cleanup also fails, both
        /// errors become an AggregateException.
        /// </summary>
        internal void Prepare(Scene Scene, IEnumerable<JalletixFogShaderAdapter> ContentShaders) {
            try {
                Bundle = AssetBundle.LoadFromStream(BundleStream);
                if (!Bundle)
                    throw new InvalidOperationException("Fog shader bundle failed to load.");
                Dictionary<string, Shader> NativeNames = new(StringComparer.Ordinal);
                Dictionary<string, Shader> FlowNames = new(StringComparer.Ordinal);
                // Shaders are keyed by the name after their prefix, which must equal the scene
                // shader's own name. Two bundle shaders with the same suffix throw in Add.
                foreach (Shader Shader in Bundle.LoadAllAssets<Shader>())
                    if (Shader.name.StartsWith("JALLETIX/Fog/Native/", StringComparison.Ordinal))
                        NativeNames.Add(Shader.name.Substring("JALLETIX/Fog/Native/".Length), Shader);
                    else if (Shader.name.StartsWith("JALLETIX/Fog/Flow/", StringComparison.Ordinal))
                        FlowNames.Add(Shader.name.Substring("JALLETIX/Fog/Flow/".Length), Shader);
                _ = NativeNames.TryGetValue("Particles/Standard Unlit",
                    out StockParticleFog);

                List<Renderer> Sources = new();
                List<(Renderer Renderer, Material Source)> Stormy = new();
                List<ShaderEffect> Effects = new();
                Dictionary<Shader, string> RequiredShaders = new();
                HashSet<GameObject> VisitedRoots = new();
                // Breadth-first walk starting from the scene roots. Spawners and lava rivers
                // enqueue prefab roots, and VisitedRoots stops repeats and cycles.
                Queue<GameObject> PropRoots = new(Scene.GetRootGameObjects());
                while (PropRoots.Count is not 0) {
                    GameObject Root = PropRoots.Dequeue();
                    if (!VisitedRoots.Add(Root))
                        continue;
                    // Objects outside the scene, such as prefab roots from spawners, only add
                    // their shaders to RequiredShaders; only scene objects get bound, borrowed or
                    // pinned below.
                    bool Authored = Root.scene == Scene;
                    foreach (Component Component in
                             Root.GetComponentsInChildren<Component>(true)) {
                        if (Component is Renderer Renderer) {
                            foreach (Material Material in Renderer.sharedMaterials)
                                if (Material) {
                                    // A shader is required when the bundle has a native adapter
                                    // with exactly its name.
                                    Shader Original = Material.shader;
                                    if (Original &&
                                        NativeNames.ContainsKey(Original.name))
                                        RequiredShaders[Original] = Original.name;
                                }
                            if (!Authored)
                                continue;
                            Sources.Add(Renderer);
                            continue;
                        }
                        // Storm and transition materials are borrowed in place later rather than
                        // copied.
                        if (Component is StormVisual Storm) {
                            if (!Authored || !Storm.quadRend || !Storm.quadMat)
                                continue;
                            Stormy.Add((Storm.quadRend, Storm.quadMat));
                            continue;
                        }
                        if (Component is Transition_Shader Transition) {
                            if (!Authored || !Transition.rend || !Transition.mat)
                                continue;
                            Stormy.Add((Transition.rend, Transition.mat));
                        } else if (Component is ShaderEffect Effect) {
                            if (!Authored)
                                continue;
                            Effects.Add(Effect);
                        } else if (Component is PropSpawner Spawner) {
                            // A null list means the spawner has no props to walk.
                            GameObject[]? Props =
                                NativePrefabContracts.EffectiveProps(Spawner);
                            if (Props is null)
                                continue;
                            foreach (GameObject Prop in Props)
                                if (Prop)
                                    PropRoots.Enqueue(Prop);
                        } else if (Component is LavaRiver River) {
                            if (River.splash)
                                PropRoots.Enqueue(River.splash);
                            if (River.spawnAlongSpline)
                                PropRoots.Enqueue(River.spawnAlongSpline);
                            if (River.detailsAlongSpline is { } Details)
                                foreach (GameObject Detail in Details)
                                    if (Detail)
                                        PropRoots.Enqueue(Detail);
                        }
                    }
                }
                // Each required shader needs a supported adapter, or preparation fails. Both
                // directions are registered; a flow variant is optional but must be supported when
                // present.
                foreach (KeyValuePair<Shader, string> Required in RequiredShaders) {
                    Shader Adapter = NativeNames[Required.Value];
                    if (!Adapter || !Adapter.isSupported)
                        throw new InvalidOperationException(
                            $"Fog shader '{Required.Value}' is unsupported.");
                    FogShaders.Add(Required.Key, Adapter);
                    NativeShaders.Add(Adapter, Required.Key);
                    if (!FlowNames.TryGetValue(Required.Value, out Shader FogFlowShader))
                        continue;
                    if (!FogFlowShader || !FogFlowShader.isSupported)
                        throw new InvalidOperationException(
                            $"Flow shader '{Required.Value}' is unsupported.");
                    FlowShaders.Add(Required.Key, FogFlowShader);
                    NativeShaders.Add(FogFlowShader, Required.Key);
                }
                // Re-registering the same original with the same fog shader is accepted, a
                // different fog shader throws, and a fog shader already known in any role throws.
                // LayeredDirect adapters go into FlowShaders with no reverse entry, so
                // CanonicalShader leaves their fog shader unchanged.
                foreach (JalletixFogShaderAdapter Adapter in ContentShaders) {
                    Shader Original = Adapter.OriginalShader;
                    Shader FogShader = Adapter.FogShader;
                    if (FogShaders.TryGetValue(Original, out Shader? Registered)) {
                        if (Registered != FogShader)
                            throw new InvalidOperationException(
                                "Content fog shaders conflict for the same original shader.");
                        continue;
                    }
                    if (NativeShaders.ContainsKey(Original) ||
                        FogShaders.ContainsKey(FogShader) ||
                        NativeShaders.ContainsKey(FogShader))
                        throw new InvalidOperationException(
                            "Content fog shaders contain a conflicting adapter identity.");
                    if (!FogShader.isSupported)
                        throw new InvalidOperationException(
                            "A content fog shader is unsupported.");
                    FogShaders.Add(Original, FogShader);
                    if (Adapter.Kind == JalletixFogShaderAdapterKind.LayeredDirect)
                        FlowShaders.Add(Original, FogShader);
                    else
                        NativeShaders.Add(FogShader, Original);
                }
                Shader? OpaqueShader = Bundle.LoadAsset<Shader>(
                    "assets/fog/pllfogopaque.shader");
                if (!OpaqueShader || !OpaqueShader.isSupported)
                    throw new InvalidOperationException(
                        "Opaque fog shader is unsupported.");
                Opaque = new Material(OpaqueShader);
                // Six 16-byte elements, matching ViewRows.
                View = new GraphicsBuffer(GraphicsBuffer.Target.Constant,
                    6, 16);
                ZeroView = new GraphicsBuffer(GraphicsBuffer.Target.Constant,
                    6, 16);
                // ViewRows has not been written yet, so ZeroView receives its zero-filled contents
                // and stays that way as the neutral state.
                ZeroView.SetData(ViewRows);
                Pass = new FogPass(this);
                // Reset runs after transparents on the main camera; Neutral runs first on other
                // cameras and on frames with no fog samples.
                Reset = new ResetPass(RenderPassEvent.AfterRenderingTransparents);
                Neutral = new ResetPass(RenderPassEvent.BeforeRendering);
                Reset.Buffer = Neutral.Buffer = ZeroView;
                // Borrowing first puts storm and transition materials into Leases, so BindRenderer
                // attaches to them instead of making copies.
                foreach ((Renderer Renderer, Material Source) in Stormy)
                    Borrow(Renderer, Source);
                // Each effect's material list is rewritten in place with the retained copy, pinned
                // once per entry.
                foreach (ShaderEffect Effect in Effects)
                    for (int Index = 0; Index < Effect.currentEffects.Count; Index++)
                        Effect.currentEffects[Index] =
                            RetainEffect(Effect, Effect.currentEffects[Index]);
                foreach (Renderer Renderer in Sources)
                    BindRenderer(Renderer);
                // Zero state stays bound globally until the first frame that draws fog.
                Shader.SetGlobalConstantBuffer(ViewProperty, ZeroView, 0, 96);
            } catch (Exception Error) {
                try {
                    Dispose();
                } catch (Exception Cleanup) {
                    throw new AggregateException(
                        "Fog rendering preparation and cleanup failed.", Error, Cleanup);
                }
                throw;
            }
        }
        /// <summary>
        /// A material that already has a lease gains a pin and is returned as is. A material with a
        /// distinct adapter gets its copy, created or reused, pinned and returned. Anything else
        /// returns unchanged with no pin.
        /// </summary>
        internal Material RetainMaterialAlias(Material Material) {
            if (Leases.TryGetValue(Material, out MaterialLease? Lease)) {
                Lease.Pins++;
                return Material;
            }
            if (!FogShaders.TryGetValue(Material.shader, out Shader? Adapter) ||
                Adapter == Material.shader)
                return Material;
            Lease = Copy(Material);
            if (Lease is null)
                return Material;
            Lease.Pins++;
            return Lease.Material;
        }
        /// <summary>
        /// Leased materials attach the renderer; other fog-capable materials are swapped for their
        /// shared copy. Example: slots [rock, null, water] with only rock's shader adapted become
        /// [rockCopy, null, water], written back once.
        /// </summary>
        internal void BindRenderer(Renderer Renderer) {
            Material?[] Materials = Renderer.sharedMaterials;
            bool Changed = false;
            for (int Slot = 0; Slot < Materials.Length; Slot++) {
                Material? Material = Materials[Slot];
                if (!Material)
                    continue;
                if (Leases.TryGetValue(Material!, out MaterialLease? Lease))
                    Attach(Renderer, Lease);
                else if (FogShaders.TryGetValue(Material!.shader, out Shader? Adapter) &&
                    Adapter != Material.shader) {
                    Lease = Copy(Material);
                    if (Lease is null)
                        continue;
                    Attach(Renderer, Lease);
                    Materials[Slot] = Lease.Material;
                    Changed = true;
                }
            }
            if (Changed)
                Renderer.sharedMaterials = Materials;
        }
        /// <summary>
        /// One copy per source: a second request returns the same lease. A new lease starts with no
        /// pins and no renderers, so the caller must attach or pin it. A refused source gets none.
        /// </summary>
        internal MaterialLease? Copy(Material Source) {
            if (Aliases.TryGetValue(Source, out MaterialLease? Existing))
                return Existing;
            // The indexer throws if the shader has no adapter; both callers check FogShaders
            // first.
            Shader Adapter = FogShaders[Source.shader];
            if (!AdmitStockParticles(Source, Adapter))
                return null;
            // The copy takes all of the source's properties, then the adapter shader with the
            // source's queue.
            Material Copy = new Material(Source);
            AssignShader(Copy, Adapter);
            MaterialLease Lease = new MaterialLease(Copy, Source.shader, Source, 0);
            Aliases.Add(Source, Lease);
            Leases.Add(Copy, Lease);
            return Lease;
        }
        /// <summary>
        /// Both sets ignore duplicates, so attaching twice has no effect.
        /// </summary>
        internal void Attach(Renderer Renderer, MaterialLease Lease) {
            if (!Renderers.TryGetValue(Renderer, out HashSet<MaterialLease>? Leases))
                Renderers.Add(Renderer, Leases = new HashSet<MaterialLease>());
            _ = Leases.Add(Lease);
            _ = Lease.Renderers.Add(Renderer);
        }
        /// <summary>
        /// Only results that have a lease are recorded, since RetireEffect unpins each recorded
        /// entry once.
        /// </summary>
        internal Material RetainEffect(ShaderEffect Effect, Material Material) {
            Material Retained = RetainMaterialAlias(Material);
            if (!Leases.ContainsKey(Retained))
                return Material;
            if (!Effects.TryGetValue(Effect, out List<Material>? Materials))
                Effects.Add(Effect, Materials = new List<Material>());
            Materials.Add(Retained);
            return Retained;
        }
        /// <summary>
        /// Runs after the game removed the material. Renderers are reconciled before the pin is
        /// dropped, so Retire sees the lease's final renderer count.
        /// </summary>
        internal void RemoveEffect(ShaderEffect Effect, Material Material) {
            if (!Effects.TryGetValue(Effect, out List<Material>? Materials) ||
                !Materials.Remove(Material))
                return;
            if (Materials.Count is 0)
                _ = Effects.Remove(Effect);
            foreach (Renderer Renderer in Effect.renderers)
                Reconcile(Renderer);
            NativeFogRenderRuntime.RetireMaterial(Material);
        }
        /// <summary>
        /// An untracked renderer is simply bound. Otherwise leases whose material left the renderer
        /// are collected first, because the set cannot change while it is being enumerated; they
        /// are detached and retired, then the renderer is bound again to pick up new materials.
        /// </summary>
        internal void Reconcile(Renderer Renderer) {
            if (!Renderers.TryGetValue(Renderer, out HashSet<MaterialLease>? Leases)) {
                BindRenderer(Renderer);
                return;
            }
            Material?[] Current = Renderer.sharedMaterials;
            List<MaterialLease> Removed = new();
            foreach (MaterialLease Lease in Leases)
                if (Array.IndexOf(Current, Lease.Material) < 0)
                    Removed.Add(Lease);
            foreach (MaterialLease Lease in Removed) {
                _ = Leases.Remove(Lease);
                _ = Lease.Renderers.Remove(Renderer);
                Retire(Lease);
            }
            BindRenderer(Renderer);
        }
        /// <summary>
        /// Moves the material onto its adapter in place instead of copying. Example: a material
        /// already on adapter A of original O gets UnlitShader O and a lease whose Native is O, but
        /// keeps shader A.
        /// </summary>
        internal void Borrow(Renderer Renderer, Material? Material) {
            if (!Material)
                return;
            if (Leases.TryGetValue(Material!, out MaterialLease? Existing)) {
                Attach(Renderer, Existing);
                return;
            }
            Shader OriginalShader = Material!.shader;
            Shader UnlitShader = NativeShaders.TryGetValue(
                OriginalShader, out Shader? Unlit)
                ? Unlit
                : OriginalShader;
            if (!FogShaders.TryGetValue(UnlitShader, out Shader? Adapter) ||
                Adapter == UnlitShader)
                return;
            if (!AdmitStockParticles(Material, Adapter))
                return;
            // The lease starts with no pins; the attached renderer is what keeps it alive.
            MaterialLease Lease = new MaterialLease(Material, UnlitShader, null, 0);
            Leases.Add(Material, Lease);
            Attach(Renderer, Lease);
            if (!NativeShaders.ContainsKey(OriginalShader))
                AssignShader(Material, Adapter);
        }
        /// <summary>
        /// Only materials that take the stock particle fog adapter are checked; any other blend
        /// setup is refused with a warning, and the material is left as it is.
        /// </summary>
        internal bool AdmitStockParticles(Material Material, Shader Adapted) {
            if (Adapted != StockParticleFog)
                return true;
            float SourceBlend = Material.GetFloat("_SrcBlend");
            float DestinationBlend = Material.GetFloat("_DstBlend");
            float BlendOperation = Material.GetFloat("_BlendOp");
            // Example: values 5/10/0 pass; 1/1/0 logs "1/1/0" and returns false, so Copy returns
            // null and Borrow leaves the material alone.
            if (SourceBlend != 5f || DestinationBlend != 10f || BlendOperation != 0f) {
                Plugin.JALLETIXLog.LogWarning(
                    $"Particle material '{Material.name}' needs normal alpha blending for fog; " +
                    $"received {SourceBlend}/{DestinationBlend}/{BlendOperation}.");
                return false;
            }
            return true;
        }
        /// <summary>
        /// A lease with pins or attached renderers stays; otherwise it leaves both tables before
        /// its material is destroyed or restored.
        /// </summary>
        internal void Retire(MaterialLease Lease) {
            if (Lease.Pins is not 0 || Lease.Renderers.Count is not 0)
                return;
            _ = Leases.Remove(Lease.Material);
            if (Lease.Source is not null)
                _ = Aliases.Remove(Lease.Source);
            Lease.Release();
        }
        /// <summary>
        /// Two texels per zone with at least two, rows filled up to maxTextureSize. Example: 5
        /// zones give 10×1; 10,000 zones with a 16384 limit give 20,000 texels, so 16384×2. The
        /// multiply is checked, and the texture only grows.
        /// </summary>
        internal void AllocateContributions(int Count) {
            int Pixels = Math.Max(
                2, checked(Count * 2));
            int Width = Math.Min(Pixels, SystemInfo.maxTextureSize);
            int Height = (Pixels + Width - 1) / Width;
            if (Height > SystemInfo.maxTextureSize)
                throw new InvalidOperationException("Fog contributions exceed the texture capacity.");
            if (!Contributions || Contributions!.width * Contributions.height < Pixels) {
                // The RTHandle wraps the old texture, so it is released before that texture is
                // destroyed.
                ContributionHandle?.Release();
                if (Contributions)
                    UnityEngine.Object.Destroy(Contributions);
                Contributions = new Texture2D(Width, Height, TextureFormat.RGBAFloat, false, true) {
                    name = "JALLETIX Fog Contributions"
                };
                Contributions.filterMode = FilterMode.Point;
                Contributions.wrapMode = TextureWrapMode.Clamp;
                this.Pixels = new Vector4[Width * Height];
                ContributionHandle = RTHandles.Alloc(Contributions);
            }
        }
        /// <summary>
        /// Texel 2i holds zone i's colour and influence; texel 2i+1 holds its visibility distance
        /// in x. Texels past the sample keep old values and are bounded by the zone count in row 5;
        /// the whole array is uploaded, without mipmaps.
        /// </summary>
        internal void Upload(IReadOnlyList<FogZoneContribution> Sample) {
            for (int Index = 0; Index < Sample.Count; Index++) {
                FogZoneContribution Item = Sample[Index];
                Pixels[Index * 2] =
                    new Vector4(Item.Color.r, Item.Color.g, Item.Color.b, Item.Influence);
                Pixels[Index * 2 + 1] =
                    new Vector4(Item.VisibilityDistance, 0, 0, 0);
            }
            Contributions!.SetPixelData<Vector4>(Pixels, 0);
            Contributions.Apply(false, false);
        }
        /// <summary>
        /// Each step goes through CleanupOperations.Capture with a shared Failures list checked at
        /// the end. One failure is rethrown through ExceptionPropagation.Throw, and several become
        /// an AggregateException. Effects and renderers get their source materials back before
        /// leases release their copies.
        /// </summary>
        public void Dispose() {
            List<Exception>? Failures = null;
            if (View is not null)
                CleanupOperations.Capture(ref Failures, static () =>
                    Shader.SetGlobalConstantBuffer(
                        ViewProperty, (GraphicsBuffer?)null, 0, 0));
            // Effects Unity reports destroyed are skipped; copies in effect lists are replaced by
            // their sources.
            foreach (ShaderEffect Effect in Effects.Keys) {
                if (!Effect)
                    continue;
                CleanupOperations.Capture(ref Failures, () => {
                    for (int Index = 0; Index < Effect.currentEffects.Count; Index++)
                        if (Leases.TryGetValue(Effect.currentEffects[Index], out MaterialLease? Lease) &&
                            Lease.Source)
                            Effect.currentEffects[Index] = Lease.Source!;
                });
            }
            foreach (Renderer Renderer in Renderers.Keys)
            {
                if (!Renderer)
                    continue;
                CleanupOperations.Capture(ref Failures, () => {
                    Material?[] Materials = Renderer.sharedMaterials;
                    bool Changed = false;
                    for (int Slot = 0; Slot < Materials.Length; Slot++)
                        if (Materials[Slot] &&
                            Leases.TryGetValue(Materials[Slot]!, out MaterialLease? Lease) &&
                            Lease.Source) {
                            Materials[Slot] = Lease.Source;
                            Changed = true;
                        }
                    if (Changed)
                        Renderer.sharedMaterials = Materials;
                });
            }
            // Copies are destroyed and in-place swaps get their native shader back.
            foreach (MaterialLease Lease in Leases.Values)
                CleanupOperations.Capture(ref Failures, Lease.Release);
            Leases.Clear();
            Aliases.Clear();
            Renderers.Clear();
            Effects.Clear();
            if (ContributionHandle is { } ContributionTable)
                CleanupOperations.Capture(ref Failures, ContributionTable.Release);
            if (Contributions)
                CleanupOperations.Capture(ref Failures, () =>
                    UnityEngine.Object.Destroy(Contributions!));
            if (View is { } ReturnedView)
                CleanupOperations.Capture(ref Failures, ReturnedView.Dispose);
            if (ZeroView is { } ReturnedZeroView)
                CleanupOperations.Capture(ref Failures, ReturnedZeroView.Dispose);
            if (Opaque)
                CleanupOperations.Capture(ref Failures, () =>
                    UnityEngine.Object.Destroy(Opaque!));
            // Unload(true) also unloads assets loaded from the bundle, including the adapter
            // shaders.
            if (Bundle)
                CleanupOperations.Capture(ref Failures, () =>
                    Bundle!.Unload(true));
            // The stream is closed last, after the bundle it backs.
            CleanupOperations.Capture(ref Failures, BundleStream.Dispose);
            if (Failures is { Count: 1 })
                ExceptionPropagation.Throw(Failures[0]);
            if (Failures is { Count: > 1 })
                throw new AggregateException("Fog rendering cleanup failed.", Failures);
        }
    }
    /// <summary>
    /// Composites fog after the skybox. It asks URP for a depth texture and an intermediate color
    /// target, because it reads camera color and depth and replaces the color.
    /// </summary>
    private sealed class FogPass : ScriptableRenderPass
    {
        private readonly Session Owner;
        internal FogPass(Session Owner) {
            this.Owner = Owner;
            renderPassEvent = RenderPassEvent.AfterRenderingSkybox;
            requiresIntermediateTexture = true;
            ConfigureInput(ScriptableRenderPassInput.Depth);
        }
        /// <summary>
        /// An empty sample, including when no compositor is set, records the neutral reset.
        /// Otherwise it throws without an intermediate target or depth copy, uploads the zones,
        /// fills the view rows, and blits the scene color through the opaque fog material into a
        /// new texture.
        /// </summary>
        public override void RecordRenderGraph(RenderGraph Graph, ContextContainer Frame) {
            UniversalCameraData Camera = Frame.Get<UniversalCameraData>();
            IReadOnlyList<FogZoneContribution> Sample = Owner.Compositor?.Sample(
                    Camera.camera.transform.position) ??
                Array.Empty<FogZoneContribution>();
            if (Sample.Count is 0) {
                Owner.Neutral!.RecordRenderGraph(Graph, Frame);
                return;
            }
            UniversalResourceData Resources = Frame.Get<UniversalResourceData>();
            if (Resources.isActiveTargetBackBuffer || !Resources.cameraDepthTexture.IsValid())
                throw new InvalidOperationException(
                    "Fog camera has no intermediate color or copied opaque depth.");
            Owner.Upload(Sample);
            TextureHandle Source = Resources.activeColorTexture;
            TextureDesc Description = Graph.GetTextureDesc(Source);
            Description.name = "JALLETIX Fog Camera Color";
            Description.clearBuffer = false;
            // Converted for rendering into a texture, since the pass draws into an intermediate
            // target.
            Matrix4x4 Projection = GL.GetGPUProjectionMatrix(
                Camera.GetProjectionMatrix(0), true);
            // Inverse of projection × view, so the shader can map clip-space depth back to world
            // space.
            Matrix4x4 Inverse = (Projection * Camera.GetViewMatrix(0)).inverse;
            Vector3 CameraPosition = Camera.camera.transform.position;
            // Example: a 1920×1080 target gives 1/1920 and 1/1080; z is the contributions texture
            // width, and w is 0 for reversed depth or 1 otherwise.
            Owner.ViewRows[0] = new Vector4(
                1f / Camera.cameraTargetDescriptor.width,
                1f / Camera.cameraTargetDescriptor.height,
                Owner.Contributions!.width,
                SystemInfo.usesReversedZBuffer ? 0f : 1f);
            for (int Row = 0; Row < 4; Row++)
                Owner.ViewRows[Row + 1] = Inverse.GetRow(Row);
            Owner.ViewRows[5] = new Vector4(
                CameraPosition.x, CameraPosition.y, CameraPosition.z, Sample.Count);
            Owner.View!.SetData(Owner.ViewRows);
            TextureHandle Target = Graph.CreateTexture(Description);
            // The builder declares every read and the full write, so the render graph orders this
            // pass after color, depth and the table are produced.
            using (IRasterRenderGraphBuilder Pass = Graph.AddRasterRenderPass<PassInputs>(
                "JALLETIX Fog Camera", out PassInputs Data)) {
                Data.Color = Source;
                Data.Depth = Resources.cameraDepthTexture;
                Data.Material = Owner.Opaque;
                Data.View = Owner.View;
                Data.Contributions = Graph.ImportTexture(Owner.ContributionHandle!);
                Pass.UseTexture(Data.Color, AccessFlags.Read);
                Pass.UseTexture(Data.Depth, AccessFlags.Read);
                Pass.UseTexture(Data.Contributions, AccessFlags.Read);
                BufferHandle ExternalView = Graph.ImportBuffer(Owner.View);
                Pass.UseBuffer(ExternalView, AccessFlags.Read);
                Pass.SetRenderAttachment(Target, 0, AccessFlags.WriteAll);
                // The render function sets globals, which the render graph rejects unless this is
                // allowed.
                Pass.AllowGlobalStateModification(true);
                Pass.SetRenderFunc<PassInputs>(static (Data, Context) => {
                    Context.cmd.SetGlobalConstantBuffer(
                        Data.View, ViewProperty, 0, 96);
                    Context.cmd.SetGlobalTexture(
                        ContributionsProperty, Data.Contributions);
                    Context.cmd.SetGlobalTexture(DepthProperty, Data.Depth);
                    // Scale 1,1 and zero bias blit the whole source through pass 0 of the opaque
                    // fog material.
                    Blitter.BlitTexture(
                        Context.cmd, Data.Color, new Vector4(1f, 1f, 0f, 0f),
                        Data.Material, 0);
                });
            }
            // Later passes, including Reset after transparents, draw onto the fogged color.
            Resources.cameraColor = Target;
        }
        private sealed class PassInputs
        {
            internal TextureHandle Color;
            internal TextureHandle Depth;
            internal TextureHandle Contributions;
            internal Material? Material;
            internal GraphicsBuffer? View;
        }
    }
    /// <summary>
    /// Binds the zero buffer globally. Pass culling is off because the pass writes no attachment,
    /// which could otherwise get it culled.
    /// </summary>
    private sealed class ResetPass : ScriptableRenderPass
    {
        internal GraphicsBuffer? Buffer;
        internal ResetPass(RenderPassEvent Event) => renderPassEvent = Event;
        public override void RecordRenderGraph(RenderGraph Graph, ContextContainer Frame) {
            using IRasterRenderGraphBuilder Pass = Graph.AddRasterRenderPass<PassInputs>(
                "JALLETIX Fog Camera Release", out PassInputs Data);
            Data.Buffer = Buffer;
            Pass.UseBuffer(Graph.ImportBuffer(Buffer), AccessFlags.Read);
            Pass.AllowGlobalStateModification(true);
            Pass.AllowPassCulling(false);
            Pass.SetRenderFunc<PassInputs>(static (Data, Context) =>
                Context.cmd.SetGlobalConstantBuffer(
                    Data.Buffer, ViewProperty, 0, 96));
        }
        private sealed class PassInputs
        {
            internal GraphicsBuffer? Buffer;
        }
    }
    /// <summary>
    /// After each renderer gathers its passes, the main camera gets fog plus reset and every other
    /// camera gets only the neutral reset; nothing is queued until preparation ends.
    /// </summary>
    [HarmonyPatch(typeof(ScriptableRenderer), "AddRenderPasses")]
    private static class RenderPassPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ScriptableRenderer __instance,
            [HarmonyArgument(0)] ref RenderingData Data) {
            Session? Prepared = Owner;
            if (Prepared?.View is null)
                return;
            if (MainCamera.instance && Data.cameraData.camera ==
                MainCamera.instance!.cam) {
                __instance.EnqueuePass(Prepared.Pass);
                __instance.EnqueuePass(Prepared.Reset);
            } else
                __instance.EnqueuePass(Prepared.Neutral);
        }
    }
    /// <summary>
    /// The returned material is borrowed in place, so the material callers receive from the getter
    /// already uses the fog adapter and is tracked on this renderer.
    /// </summary>
    [HarmonyPatch(typeof(Renderer), nameof(Renderer.material), MethodType.Getter)]
    private static class MaterialPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Renderer __instance, Material __result) =>
            Owner?.Borrow(__instance, __result);
    }
    /// <summary>
    /// Same as the single-material getter, for each entry of the returned array.
    /// </summary>
    [HarmonyPatch(typeof(Renderer), nameof(Renderer.materials), MethodType.Getter)]
    private static class MaterialsPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Renderer __instance, Material[] __result) {
            Session? Prepared = Owner;
            if (Prepared is null)
                return;
            foreach (Material Material in __result)
                Prepared.Borrow(__instance, Material);
        }
    }
    /// <summary>
    /// Covers the list overload; the list filled by the call is borrowed entry by entry.
    /// </summary>
    [HarmonyPatch(typeof(Renderer), nameof(Renderer.GetMaterials), new[]
    {
        typeof(List<Material>)
    })]
    private static class MaterialListPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Renderer __instance,
            [HarmonyArgument(0)] List<Material> Materials) {
            Session? Prepared = Owner;
            if (Prepared is null)
                return;
            foreach (Material Material in Materials)
                Prepared.Borrow(__instance, Material);
        }
    }
    /// <summary>
    /// After Awake, the transition's renderer and material are borrowed like those found during
    /// preparation.
    /// </summary>
    [HarmonyPatch(typeof(Transition_Shader), "Awake")]
    private static class TransitionMaterialPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Transition_Shader __instance) =>
            Owner?.Borrow(__instance.rend, __instance.mat);
    }
    /// <summary>
    /// The prefix swaps the argument for a retained fog copy and records the pin; the postfix binds
    /// each renderer of the effect, which does nothing until preparation ends.
    /// </summary>
    [HarmonyPatch(typeof(ShaderEffect), nameof(ShaderEffect.AddEffect))]
    private static class AddEffectPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ShaderEffect __instance,
            [HarmonyArgument(0)] ref Material Material) {
            Session? Prepared = Owner;
            if (Prepared is null)
                return;
            Material = Prepared.RetainEffect(__instance, Material);
        }
        [HarmonyPostfix]
        private static void Postfix(ShaderEffect __instance) {
            foreach (Renderer Renderer in __instance.renderers)
                BindRenderer(Renderer);
        }
    }
    /// <summary>
    /// The prefix turns a source into its fog copy, so the game removes the entry it actually
    /// holds; the postfix then reconciles renderers and drops the pin.
    /// </summary>
    [HarmonyPatch(typeof(ShaderEffect), nameof(ShaderEffect.RemoveEffect))]
    private static class RemoveEffectPatch
    {
        [HarmonyPrefix]
        private static void Prefix([HarmonyArgument(0)] ref Material Material) =>
            Material = TranslateMaterial(Material);
        [HarmonyPostfix]
        private static void Postfix(ShaderEffect __instance,
            [HarmonyArgument(0)] Material Material) =>
            Owner?.RemoveEffect(__instance, Material);
    }
    /// <summary>
    /// Rewrites UnityEngine.Object == inside the listed prop modifiers, constraints and the
    /// amulet-statue setup, so their material checks treat a fog copy as equal to its source.
    /// </summary>
    [HarmonyPatch]
    private static class MaterialIdentityPatch
    {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.DeclaredMethod(
                typeof(PSM_ReplaceMaterial), nameof(PSM_ReplaceMaterial.ModifyObject));
            yield return AccessTools.DeclaredMethod(
                typeof(PSM_ReplaceMaterialWithRayTargetMaterial),
                nameof(PSM_ReplaceMaterialWithRayTargetMaterial.ModifyObject));
            yield return AccessTools.DeclaredMethod(
                typeof(PSM_MatchMaterial), nameof(PSM_MatchMaterial.ModifyObject));
            yield return AccessTools.DeclaredMethod(
                typeof(PSC_RequiredMaterial), nameof(PSC_RequiredMaterial.CheckConstraint));
            yield return AccessTools.DeclaredMethod(
                typeof(PSC_BannedMaterial), nameof(PSC_BannedMaterial.CheckConstraint));
            yield return AccessTools.DeclaredMethod(
                typeof(Peak.PropSpawner_AmuletStatues), nameof(Peak.PropSpawner_AmuletStatues.OnLevelGenFinished));
        }
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> Instructions) {
            MethodInfo CanonicalEqual = AccessTools.Method(
                typeof(NativeFogRenderRuntime), nameof(CanonicalEquality))!;
            foreach (CodeInstruction Instruction in Instructions) {
                // Matches by operand alone and forces a plain Call, since CanonicalEquality is
                // static.
                if (Instruction.operand is MethodInfo Target &&
                    Target.DeclaringType == typeof(UnityEngine.Object) &&
                    Target.Name == "op_Equality") {
                    Instruction.opcode = OpCodes.Call;
                    Instruction.operand = CanonicalEqual;
                }
                yield return Instruction;
            }
        }
    }
}
