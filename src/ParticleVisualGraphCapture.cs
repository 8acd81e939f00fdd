/*
 * Checks a particle effect hierarchy under Root and turns it into a fixed-order list of
 * ParticleSystems, the systems that no other system uses as a sub-emitter, and a fingerprint.
 * Capture checks ownership and the allowed component kinds first. It then sorts the systems by
 * path so their order does not depend on Unity's traversal. Next it checks that sub-emitter and
 * Lights references stay inside the hierarchy, checks renderers and rejects sub-emitter cycles.
 * Only then does it hash the graph. Every failure throws InvalidOperationException, so a caller
 * never gets a partial graph.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    internal static class ParticleVisualGraphCapture
    {
        /// <summary>
        /// RequireStaged adds extra checks: every system stopped, empty and not playOnAwake, every
        /// root looping, and Root itself inactive.
        /// </summary>
        internal static ResolvedParticleGraph Capture(GameObject Root, Transform IdentityRoot, JalletixCustomVisualAuthoring Authoring, bool RequireStaged)
        {
            // Root must sit under IdentityRoot as TransformOwnership defines it, and Unity's bool
            // check rejects null or destroyed objects.
            if (!Root || !IdentityRoot || !TransformOwnership.Contains(IdentityRoot, Root.transform))
            {
                throw new InvalidOperationException("A particle visual graph has invalid structural ownership.");
            }
            var graphAuthoring = Root.GetComponentsInChildren<JalletixCustomVisualAuthoring>(true);
            // With an Authoring given, it must be on Root itself and be the only one in the
            // hierarchy, inactive children included. Without one, none may exist anywhere below
            // Root.
            if (Authoring ? Authoring.gameObject != Root || graphAuthoring.Length != 1 || graphAuthoring[0] != Authoring : graphAuthoring.Length != 0)
            {
                throw new InvalidOperationException("A particle visual graph has invalid custom-authoring ownership.");
            }
            foreach (var component in Root.GetComponentsInChildren<Component>(true))
            {
                // A component whose script cannot load comes back as a destroyed reference, which
                // fails Unity's bool check.
                if (!component)
                {
                    throw new InvalidOperationException("A particle visual graph contains a missing component.");
                }
                // Renderer covers ParticleSystemRenderer and ordinary mesh renderers. The
                // authoring component is exempt only when it is the one passed in.
                if (!(component is Transform || component is ParticleSystem || component is Renderer || component is MeshFilter || component is ParticleSystemForceField || component is Light) && (!Authoring || component != Authoring))
                {
                    throw new InvalidOperationException("A particle visual graph contains unsupported component '" + component.GetType().FullName + "'.");
                }
            }
            var systems = Root.GetComponentsInChildren<ParticleSystem>(true);
            if (systems.Length == 0)
            {
                throw new InvalidOperationException("A particle visual graph contains no ParticleSystem.");
            }
            // The sort moves systems in step with their path keys, so later stages and the hash
            // see the same order on every run. Ordinal comparison avoids culture rules. For
            // example, paths "B" and "A/x" end up as "A/x", "B".
            if (systems.Length > 1)
            {
                var paths = new string[systems.Length];
                for (var index = 0; index < systems.Length; index++)
                {
                    paths[index] = DeterministicObjectIdentity.RelativeComponentPath(systems[index], Root.transform);
                }
                Array.Sort(paths, systems, StringComparer.Ordinal);
            }
            // Sub-emitters are checked against this set, so a reference to a system outside Root
            // is rejected.
            var owned = new HashSet<ParticleSystem>(systems);
            var hasParent = new HashSet<ParticleSystem>();
            var edges = new Dictionary<ParticleSystem, ParticleSystem[]>();
            var ownedLights = new HashSet<Light>();
            foreach (var particle in systems)
            {
                ValidateCallbacks(particle);
                // particleCount must be zero as well as isStopped, because a stopped system can
                // still hold live particles.
                if (RequireStaged && (particle.main.playOnAwake || !particle.isStopped || particle.particleCount > 0))
                {
                    throw new InvalidOperationException("A staged particle visual graph must be stopped, cleared, and playOnAwake=false.");
                }
                var subEmitters = particle.subEmitters;
                var children = new ParticleSystem[subEmitters.subEmittersCount];
                for (var index = 0; index < children.Length; index++)
                {
                    var child = subEmitters.GetSubEmitterSystem(index);
                    if (!child || !owned.Contains(child))
                    {
                        throw new InvalidOperationException("A particle visual graph has a missing or externally owned sub-emitter.");
                    }
                    children[index] = child;
                    // Any system used as a sub-emitter here is excluded from the roots later, even
                    // if it is used by several parents.
                    hasParent.Add(child);
                }
                edges.Add(particle, children);
                var lights = particle.lights;
                // A disabled Lights module may still name a prefab, and that Light is still
                // counted as owned.
                if (lights.enabled && !lights.light)
                {
                    throw new InvalidOperationException("A particle visual graph has an enabled Lights module without a Light prefab.");
                }
                if (lights.light)
                {
                    ownedLights.Add(lights.light);
                }
            }
            // Every Light under Root, inactive ones included, must be the prefab of some Lights
            // module; an unreferenced Light fails.
            foreach (var light in Root.GetComponentsInChildren<Light>(true))
            {
                if (!ownedLights.Contains(light))
                {
                    throw new InvalidOperationException("A particle visual graph owns a Light not referenced by its Lights modules.");
                }
            }
            ValidateRenderers(Root);
            // The state map has three cases: absent means unvisited, 1 means the system is on the
            // current search path, and 2 means it is finished. Meeting a 1 again means a cycle.
            // For example, with A→B→A, Visit(A) marks A as 1, Visit(B) marks B as 1, and Visit(A)
            // then finds 1 and throws.
            var state = new Dictionary<ParticleSystem, byte>();
            void Visit(ParticleSystem particle)
            {
                if (state.TryGetValue(particle, out var visited))
                {
                    if (visited == 1)
                    {
                        throw new InvalidOperationException("A particle visual graph contains a sub-emitter cycle.");
                    }
                    return;
                }
                state.Add(particle, 1);
                foreach (var child in edges[particle])
                {
                    Visit(child);
                }
                state[particle] = 2;
            }
            // The search starts from every system, not just roots, so a cycle whose members all
            // have parents, and so no root, is still found.
            foreach (var particle in systems)
            {
                Visit(particle);
            }
            var roots = new List<ParticleSystem>();
            // Roots keep the sorted order from above, so the array handed to the hash and the
            // result is stable.
            foreach (var particle in systems)
            {
                if (!hasParent.Contains(particle))
                {
                    if (RequireStaged && !particle.main.loop)
                    {
                        throw new InvalidOperationException("A custom visual root ParticleSystem must enable Loop.");
                    }
                    roots.Add(particle);
                }
            }
            if (RequireStaged && Root.activeSelf)
            {
                throw new InvalidOperationException("A staged custom visual root must be inactive.");
            }
            // The fingerprint is computed only after every check has passed.
            var fingerprint = VisualFingerprintWriter.HashParticleGraph(Root.transform, IdentityRoot, systems, roots);
            return new ResolvedParticleGraph(systems, roots.ToArray(), fingerprint);
        }

        internal static void ValidateCallbacks(ParticleSystem Particle)
        {
            // A non-null message from the value contract marks a failure and becomes the exception
            // text.
            var failure = JalletixAuthoringValueContract.ParticleCallbackFailure(Particle);
            if (failure != null)
            {
                throw new InvalidOperationException(failure);
            }
        }

        private static void ValidateRenderers(GameObject Root)
        {
            foreach (var renderer in Root.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                // The check fails on an empty material array and on any slot that is null or has
                // no shader.
                if (materials.Length == 0 || Array.Exists(materials, Material => !Material || !Material.shader))
                {
                    throw new InvalidOperationException("A particle visual Renderer has a missing material or shader.");
                }
                if (renderer is ParticleSystemRenderer particleRenderer)
                {
                    if (particleRenderer.renderMode == ParticleSystemRenderMode.Mesh)
                    {
                        // The buffer is sized from meshCount, and GetMeshes must fill all of it.
                        // Zero meshes or any null slot fails.
                        var meshes = new Mesh[particleRenderer.meshCount];
                        if (meshes.Length == 0 || particleRenderer.GetMeshes(meshes) != meshes.Length || Array.Exists(meshes, Mesh => !Mesh))
                        {
                            throw new InvalidOperationException("A particle visual mesh Renderer has a missing mesh.");
                        }
                    }
                    var owner = particleRenderer.GetComponent<ParticleSystem>();
                    // The trail material is checked only when the system on the same object has
                    // Trails enabled.
                    if (owner && owner.trails.enabled && (!particleRenderer.trailMaterial || !particleRenderer.trailMaterial.shader))
                    {
                        throw new InvalidOperationException("A particle visual trail Renderer has a missing material or shader.");
                    }
                }
            }
            foreach (var meshFilter in Root.GetComponentsInChildren<MeshFilter>(true))
            {
                // Each MeshFilter needs a mesh and a Renderer on the same GameObject.
                if (!meshFilter.sharedMesh || !meshFilter.GetComponent<Renderer>())
                {
                    throw new InvalidOperationException("A particle visual MeshFilter has no mesh Renderer dependency.");
                }
            }
        }
    }
}
