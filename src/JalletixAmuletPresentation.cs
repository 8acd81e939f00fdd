/*
 * Defines amulet pedestal presentations: a marker type for the native pedestal, and a custom
 * pedestal holding a model prefab, its amulet anchor and an optional surface-match material. The
 * base constructor is private protected, so only types in this assembly can derive from it. The
 * custom pedestal runs Validate both in its constructor and through RequireValid. Validate walks
 * every component of the model and throws ArgumentException at the first rule broken.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace JALLETIX.Library
{
    [Serializable]
    public abstract class JalletixAmuletPresentation
    {
        private protected JalletixAmuletPresentation()
        {
        }
    }

    [Serializable]
    public sealed class JalletixNativeAmuletPedestal : JalletixAmuletPresentation
    {
    }

    [Serializable]
    public sealed class JalletixCustomAmuletPedestal : JalletixAmuletPresentation
    {
        [SerializeField] GameObject Model;
        [SerializeField] Transform Anchor;
        [SerializeField] Material SurfaceMatchMaterial;

        public JalletixCustomAmuletPedestal(GameObject Model, Transform Anchor, Material SurfaceMatchMaterial = null)
        {
            Validate(Model, Anchor, SurfaceMatchMaterial);
            this.Model = Model;
            this.Anchor = Anchor;
            this.SurfaceMatchMaterial = SurfaceMatchMaterial;
        }
        public GameObject ModelPrefab => Model;
        public Transform AmuletAnchor => Anchor;
        public Material NativeSurfaceMatchMaterial => SurfaceMatchMaterial;
        /// <summary>
        /// Reruns the same checks on the current field values. These serialized fields can be
        /// filled by Unity deserialization without this constructor running.
        /// </summary>
        internal void RequireValid() => Validate(Model, Anchor, SurfaceMatchMaterial);

        static void Validate(GameObject Model, Transform Anchor, Material Match)
        {
            // The model must be active at its own level with an identity local transform. The
            // anchor must be the model itself or one of its descendants.
            if (!Model || !Model.activeSelf || !Anchor || (Anchor != Model.transform &&
                !Anchor.IsChildOf(Model.transform)) ||
                Model.transform.localPosition != Vector3.zero || Model.transform.localRotation !=
                Quaternion.identity || Model.transform.localScale != Vector3.one)
                throw new ArgumentException("The custom pedestal requires an active unit-transform model and its own amulet anchor.", nameof(Model));
            // SupportedMatch starts true when no material is declared, so only a declared material
            // has to be found on some renderer.
            bool Collision = false, Renderer = false, SupportedMatch = !(bool)Match;
            // Inactive descendants are validated too. A missing script shows up as a null entry
            // and is rejected.
            foreach (var Object in Model.GetComponentsInChildren<Component>(true))
            {
                if (!Object) throw new ArgumentException(
                    "The custom pedestal contains a missing component.", nameof(Model));
                // Particle systems are checked only by ParticleCallbackFailure and then skipped,
                // so they never reach the allowed-type test below.
                if (Object is ParticleSystem Particle)
                {
                    string ParticleFailure = JalletixAuthoringValueContract.ParticleCallbackFailure(Particle);
                    if (ParticleFailure != null) throw new ArgumentException(ParticleFailure, nameof(Model));
                    continue;
                }
                // Any component outside this fixed set of transform, mesh, particle renderer,
                // force field, light and collider types rejects the model.
                if (!(Object is Transform || Object is MeshFilter ||
                    Object is MeshRenderer || Object is ParticleSystemRenderer ||
                    Object is ParticleSystemForceField || Object is Light ||
                    Object is BoxCollider || Object is SphereCollider ||
                    Object is CapsuleCollider || Object is MeshCollider))
                    throw new ArgumentException("The custom pedestal contains an unsupported presentation or lifecycle component.", nameof(Model));
                // Only enabled non-trigger colliders count toward solid collision. Each object
                // from the collider up to, but excluding, the model must also be active; the
                // model's own activeSelf is already required above.
                if (Object is Collider OwnedCollider && OwnedCollider.enabled && !OwnedCollider.isTrigger)
                {
                    bool ActiveCollider = true;
                    for (var Part = OwnedCollider.transform; Part != Model.transform; Part = Part.parent)
                        if (!Part.gameObject.activeSelf) ActiveCollider = false;
                    Collision |= ActiveCollider;
                }
                // Every renderer, particle renderers included, needs at least one material, each
                // with a shader. The declared match material may sit on any renderer.
                if (Object is UnityEngine.Renderer OwnedRenderer)
                {
                    var Materials = OwnedRenderer.sharedMaterials;
                    if (Materials.Length == 0) throw new ArgumentException(
                        "The pedestal renderer has no materials.", nameof(Model));
                    foreach (var Material in Materials)
                    {
                        if (!Material || !Material.shader) throw new ArgumentException(
                            "The pedestal renderer has a missing material or shader.", nameof(Model));
                        SupportedMatch |= Material == Match;
                    }
                    // An enabled mesh renderer needs a mesh with vertices and at least one submesh
                    // with indices. Vertices with only zero-index submeshes still fail.
                    if (OwnedRenderer is MeshRenderer && OwnedRenderer.enabled)
                    {
                        var RendererFilter = OwnedRenderer.GetComponent<MeshFilter>();
                        var OwnedMesh = RendererFilter ? RendererFilter.sharedMesh : null;
                        bool IndexedGeometry = false;
                        if (OwnedMesh && OwnedMesh.vertexCount > 0)
                            for (int i = 0; i < OwnedMesh.subMeshCount; i++)
                                if (OwnedMesh.GetSubMesh(i).indexCount > 0)
                                {
                                    IndexedGeometry = true;
                                    break;
                                }
                        if (!IndexedGeometry)
                            throw new ArgumentException("The pedestal renderer has no drawable mesh.", nameof(Model));
                        bool ActiveRenderer = true;
                        for (var Part = OwnedRenderer.transform; Part != Model.transform; Part = Part.parent)
                            if (!Part.gameObject.activeSelf) ActiveRenderer = false;
                        Renderer |= ActiveRenderer;
                    }
                }
                // Each MeshFilter needs a mesh and a MeshRenderer on the same object.
                if (Object is MeshFilter OwnedFilter && (!OwnedFilter.sharedMesh ||
                    !OwnedFilter.GetComponent<MeshRenderer>()))
                    throw new ArgumentException("The pedestal mesh has no mesh renderer dependency.", nameof(Model));
            }
            // These are checked after the loop, so any per-component error above is reported
            // before a missing collider, renderer or match material.
            if (!Collision) throw new ArgumentException("The custom pedestal requires active solid collision.", nameof(Model));
            if (!Renderer) throw new ArgumentException("The custom pedestal requires an active mesh renderer.", nameof(Model));
            if (!SupportedMatch) throw new ArgumentException("The custom pedestal does not contain its declared surface-match material.", nameof(Match));
        }
    }
}
