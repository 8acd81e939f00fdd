/*
 * Finds a single native mounted pickaxe template among the game's prefabs and reuses it to build
 * tool models, crack and break presentations, and sound bindings. Capture walks the prefabs
 * reachable from the "Mesa" container through prop spawners. Each template found is checked by the
 * constructor, and all of them must produce the same fingerprint. That fingerprint is written into
 * manifests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class NativeMountedToolSource {
    private readonly ShittyPiton Template;
    private readonly byte[] Fingerprint;
    private readonly List<GameObject> Models = new List<GameObject>();
    private NativeMountedToolSource(ShittyPiton Template) {
        this.Template = Template;
        var Target = Template.GetComponent<ClimbHandle>();
        // Throws unless the handle is a pickaxe, crack and vfx exist inside the template and start
        // inactive, and both sound arrays are non-null.
        if (!Target || !Target.isPickaxe || !Template.crack || !Template.vfx || !TransformOwnership.Contains(Template.transform, Template.crack.transform) || !TransformOwnership.Contains(Template.transform, Template.vfx.transform) || Template.crack.activeSelf || Template.vfx.activeSelf || Template.cracKSFX == null || Template.breakSFX == null) throw new InvalidOperationException("The native mounted tool has an incomplete handle or presentation graph.");
        // Only direct children that overlap neither crack nor vfx and hold any renderer, even an
        // inactive one, become model parts.
        foreach (Transform Child in Template.transform) {
            if (!TransformOwnership.Overlaps(Child, Template.crack.transform) && !TransformOwnership.Overlaps(Child, Template.vfx.transform) && Child.GetComponentInChildren<Renderer>(true)) Models.Add(Child.gameObject);
        }
        if (Models.Count == 0) throw new InvalidOperationException("The native mounted tool has no separate tool model.");
        // Hashes a version tag, the whole hierarchy and both sound lists, so a change in the graph
        // or the sounds yields a different fingerprint.
        Fingerprint = ManifestEncoding.Hash(Writer => {
            Writer.Write("JALLETIX/NativeMountedTool/v2");
            Writer.Write(DeterministicObjectIdentity.HashObjectHierarchy(Template.transform, "JALLETIX/MountedToolGraph/v1"));
            Sounds(Writer, Template.cracKSFX); Sounds(Writer, Template.breakSFX);
        });
    }
    internal static NativeMountedToolSource Capture(NativeSegmentCatalog Catalog) {
        NativeMountedToolSource Source = null;
        // Breadth-first walk; Seen skips prefabs reached through more than one spawner.
        var Queue = new Queue<GameObject>(); var Seen = new HashSet<GameObject>(); Queue.Enqueue(Catalog.RequireOrdinary("Mesa").Container.gameObject);
        while (Queue.Count != 0) {
            var Current = Queue.Dequeue(); if (!Seen.Add(Current)) continue;
            // Only objects outside a valid scene, meaning prefab assets, are scanned; the first
            // template wins and any later one with a different fingerprint throws.
            if (!Current.scene.IsValid()) foreach (var Tool in Current.GetComponentsInChildren<ShittyPiton>(true)) { var Candidate = new NativeMountedToolSource(Tool); if (Source == null) Source = Candidate; else if (!Source.Fingerprint.AsSpan().SequenceEqual(Candidate.Fingerprint)) throw new InvalidOperationException("Native mounted tool providers have different retained recipes."); }
            // A null prop list counts as empty, but a null entry in it throws.
            foreach (var Spawner in Current.GetComponentsInChildren<PropSpawner>(true)) foreach (var Prop in NativePrefabContracts.EffectiveProps(Spawner) ?? Array.Empty<GameObject>()) { if (!Prop) throw new InvalidOperationException("The mounted tool provider has a missing native candidate."); Queue.Enqueue(Prop); }
        }
        return Source ?? throw new InvalidOperationException("PEAK's mounted tool template is unavailable.");
    }
    internal GameObject CreateModel(Transform Parent) {
        // Stays inactive until every part is cloned beneath it, so the copies only activate once
        // the model is complete.
        var Model = new GameObject("JALLETIX_MountedToolModel"); Model.SetActive(false); Model.transform.SetParent(Parent, false);
        foreach (var Source in Models) UnityEngine.Object.Instantiate(Source, Model.transform, false);
        Model.SetActive(true); return Model;
    }
    internal GameObject CreatePresentation(JalletixFixturePresentation Profile, GameObject Custom, Transform Parent, bool Crack) {
        // Custom hands back the caller's object unchanged and unparented; Native clones the
        // template's crack or vfx; any other profile gets an empty, inactive pose object.
        if (Profile == JalletixFixturePresentation.Custom) return Custom;
        if (Profile == JalletixFixturePresentation.Native) return UnityEngine.Object.Instantiate(Crack ? Template.crack : Template.vfx, Parent, false);
        var Pose = new GameObject(Crack ? "JALLETIX_MountedCrackPose" : "JALLETIX_MountedBreakPose"); Pose.SetActive(false); Pose.transform.SetParent(Parent, false); return Pose;
    }
    internal void BindSounds(ShittyPiton Target, JalletixFixturePresentation Crack, JalletixFixturePresentation Break) {
        // Only a Native profile keeps the template's sounds; every other profile gets an empty
        // array.
        Target.cracKSFX = Crack == JalletixFixturePresentation.Native ? Template.cracKSFX : Array.Empty<SFX_Instance>(); Target.breakSFX = Break == JalletixFixturePresentation.Native ? Template.breakSFX : Array.Empty<SFX_Instance>();
    }
    internal void WriteManifest(BinaryWriter Writer) { Writer.Write(Fingerprint.Length); Writer.Write(Fingerprint); }
    /// <summary>
    /// Writes the count, then each sound in order; a missing entry throws.
    /// </summary>
    private static void Sounds(BinaryWriter Writer, SFX_Instance[] Sounds) { Writer.Write(Sounds.Length); foreach (var Sound in Sounds) { if (!Sound) throw new InvalidOperationException("Native mounted tool sound is missing."); NativeFlowProvider.WriteSfx(Writer, Sound); } }
}
