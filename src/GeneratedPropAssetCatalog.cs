/*
 * Builds a per-biome lookup from the compiled prop catalog's prefab, mesh, material and physics
 * material arrays to their ordinals, after checking that those arrays exactly match what the
 * hooked generation roots can reach. Create scans each root's components and prop spawners, then
 * follows candidate graph edges from every declared prefab, collecting reachable prefabs and the
 * meshes, materials and physics materials their components reference. Each supplied array must
 * match both the decoded table length and the reachable set, with every asset present exactly
 * once; an asset's array index becomes its ordinal. The resulting instance answers ordinal lookups
 * and writes the catalog bytes unchanged into a manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class GeneratedPropAssetCatalog
{
    /// <summary>
    /// Private copy of the catalog bytes passed to Create, written verbatim by WriteManifest.
    /// </summary>
    private readonly byte[] CanonicalBytes;
    private readonly GameObject[] Prefabs;
    /// <summary>
    /// Keys are exactly the entries of Prefabs and values are their indices, so
    /// Prefab(PrefabOrdinal(p)) returns p.
    /// </summary>
    private readonly Dictionary<GameObject,int> PrefabOrdinals;
    private readonly Dictionary<Mesh,int> MeshOrdinals;
    private readonly Dictionary<Material,int> MaterialOrdinals;
    private readonly Dictionary<PhysicsMaterial,int> PhysicsMaterialOrdinals;

    private GeneratedPropAssetCatalog(byte[] CanonicalBytes,GameObject[] Prefabs,Dictionary<GameObject,int> PrefabOrdinals,Dictionary<Mesh,int> MeshOrdinals,Dictionary<Material,int> MaterialOrdinals,Dictionary<PhysicsMaterial,int> PhysicsMaterialOrdinals)
    {
        this.CanonicalBytes = CanonicalBytes;
        this.Prefabs = Prefabs;
        this.PrefabOrdinals = PrefabOrdinals;
        this.MeshOrdinals = MeshOrdinals;
        this.MaterialOrdinals = MaterialOrdinals;
        this.PhysicsMaterialOrdinals = PhysicsMaterialOrdinals;
    }

    /// <summary>
    /// Indexing past the array throws IndexOutOfRangeException; no other range check is made.
    /// </summary>
    internal GameObject Prefab(int Ordinal) => Prefabs[Ordinal];
    internal int PrefabOrdinal(GameObject Prefab)
    {
        if(!PrefabOrdinals.TryGetValue(Prefab,out int Ordinal)) throw new InvalidOperationException("Hooked generation selected an unsealed prefab.");
        return Ordinal;
    }
    /// <summary>
    /// Meshes and physics materials use Try lookups so callers can handle absence, whereas prefab
    /// and material lookups throw.
    /// </summary>
    internal bool TryMeshOrdinal(Mesh Mesh,out int Ordinal) => MeshOrdinals.TryGetValue(Mesh,out Ordinal);
    internal int MaterialOrdinal(Material Material)
    {
        if(!MaterialOrdinals.TryGetValue(Material,out int Ordinal)) throw new InvalidOperationException("Hooked generation produced an unsealed material.");
        return Ordinal;
    }
    internal bool TryPhysicsMaterialOrdinal(PhysicsMaterial Material,out int Ordinal) => PhysicsMaterialOrdinals.TryGetValue(Material,out Ordinal);
    internal void WriteManifest(BinaryWriter Writer) => Writer.Write(CanonicalBytes);

    /// <summary>
    /// With no roots, returns null with an empty AllowedPrefabOrdinals, but only when no catalog
    /// data was supplied; otherwise AllowedPrefabOrdinals[i] is the sorted list of prefab ordinals
    /// reachable from Roots[i].
    /// </summary>
    internal static GeneratedPropAssetCatalog Create(BiomeId Id,byte[] Bytes,GameObject[] Prefabs,Mesh[] Meshes,Material[] Materials,PhysicsMaterial[] PhysicsMaterials,IReadOnlyList<Transform> Roots,AuthoringCandidateGraph Graph,out int[][] AllowedPrefabOrdinals)
    {
        // Assigned first so the out parameter is set on the early null return and on every throw.
        AllowedPrefabOrdinals = Array.Empty<int[]>();
        if(Roots.Count==0)
        {
            if((Bytes!=null&&Bytes.Length>0)||(Prefabs!=null&&Prefabs.Length>0)||(Meshes!=null&&Meshes.Length>0)||(Materials!=null&&Materials.Length>0)||(PhysicsMaterials!=null&&PhysicsMaterials.Length>0))
            throw new ArgumentException($"Biome '{Id}' has a generated prop catalog without a Hooked generation source.");
            return null;
        }
        // Empty asset arrays pass this check; any count mismatch is caught later by Resolve.
        if(Bytes==null||Bytes.Length<=0||Prefabs==null||Meshes==null||Materials==null||PhysicsMaterials==null)
            throw new ArgumentException($"Biome '{Id}' is missing its compiled generated prop asset catalog.");
        // The decoded tables are used here only for their lengths.
        var Tables=GeneratedPropAssetCatalogCodec.Decode(Bytes);
        // The graph's source root counts as reachable and must appear in Prefabs, but because it
        // is pre-added, EnqueuePrefab never validates it or collects its assets.
        var AllowedPrefabs=new HashSet<GameObject>{Graph.SourceRoot};
        var AllowedMeshes=new HashSet<Mesh>();
        var AllowedMaterials=new HashSet<Material>();
        var AllowedPhysicsMaterials=new HashSet<PhysicsMaterial>();
        // One set per root, so a prefab reachable from two roots appears in both roots' ordinal
        // lists.
        var Targets=new HashSet<GameObject>[Roots.Count];
        var Pending=new Queue<GameObject>();
        // Target.Add stops revisits within one root, so cycles end; AllowedPrefabs.Add ensures
        // validation and asset collection happen only once per prefab across all roots, while
        // queueing still happens per root so each root gets that prefab's full candidate closure.
        void EnqueuePrefab(GameObject Prefab,HashSet<GameObject> Target)
        {
            if(!Target.Add(Prefab)) return;
            if(AllowedPrefabs.Add(Prefab))
            {
                if(!Graph.Contains(Prefab)) throw new ArgumentException($"Biome '{Id}' Hooked generation references a foreign prefab.");
                JalletixHookedPropGenerationSourceContract.ValidateCandidate(Prefab.transform,Component=>Component is IGenConfigStep||Component is Peak.Island.GloomVoiceConfuser);
                CommandAssets(Prefab.transform,true);
            }
            Pending.Enqueue(Prefab);
        }
        // Includes inactive children. Only candidate prefabs are checked for missing components
        // and unsupported presentation; the roots themselves are scanned with Candidate false.
        void CommandAssets(Transform Root,bool Candidate)
        {
            foreach(var Component in Root.GetComponentsInChildren<Component>(true))
            {
                if(Candidate&&(!Component||JalletixHookedPropGenerationSourceContract.UnsupportedPresentation(Component)))
                    throw new ArgumentException($"Biome '{Id}' Hooked generation references unsupported presentation.");
                // Unity's boolean conversion skips null and destroyed references, so empty slots
                // never enter the sets.
                if(Component is MeshFilter Filter&&Filter.sharedMesh) AllowedMeshes.Add(Filter.sharedMesh);
                if(Component is RockMaterialSwapper Swapper&&Swapper.mat) AllowedMaterials.Add(Swapper.mat);
                if(Component is Renderer Renderer)
                {
                    if(Renderer is SkinnedMeshRenderer Skinned&&Skinned.sharedMesh) AllowedMeshes.Add(Skinned.sharedMesh);
                    foreach(var Material in Renderer.sharedMaterials) if(Material) AllowedMaterials.Add(Material);
                }
                if(Component is Collider Collider)
                {
                    if(Collider is MeshCollider MeshCollider&&MeshCollider.sharedMesh) AllowedMeshes.Add(MeshCollider.sharedMesh);
                    if(Collider.sharedMaterial) AllowedPhysicsMaterials.Add(Collider.sharedMaterial);
                }
            }
        }
        for(int Index=0;Index<Roots.Count;Index++)
        {
            var Root=Roots[Index];
            var Target=Targets[Index]=new HashSet<GameObject>();
            CommandAssets(Root,false);
            foreach(var Spawner in Root.GetComponentsInChildren<PropSpawner>(true))
            {
                var Declared=NativePrefabContracts.EffectiveProps(Spawner);
                // A spawner with no effective prop list contributes nothing.
                if(Declared!=null) foreach(var Prefab in Declared) EnqueuePrefab(Prefab,Target);
            }
            while(Pending.Count>0) foreach(var Candidate in Graph.CandidatesFrom(Pending.Dequeue())) EnqueuePrefab(Candidate,Target);
        }
        // Resolved only after all roots are walked, because each reachable set must be complete.
        var resolvedPrefabs=Resolve(Prefabs,Tables.Prefabs.Length,AllowedPrefabs,"prefab");
        var resolvedMeshes=Resolve(Meshes,Tables.Meshes.Length,AllowedMeshes,"mesh");
        var resolvedMaterials=Resolve(Materials,Tables.Materials.Length,AllowedMaterials,"material");
        var resolvedPhysicsMaterials=Resolve(PhysicsMaterials,Tables.PhysicsMaterials.Length,AllowedPhysicsMaterials,"physics material");
        AllowedPrefabOrdinals=new int[Roots.Count][];
        for(int Index=0;Index<Targets.Length;Index++)
        {
            var Ordinals=AllowedPrefabOrdinals[Index]=new int[Targets[Index].Count];
            int Count=0;
            foreach(var Prefab in Targets[Index]) Ordinals[Count++]=resolvedPrefabs[Prefab];
            // Sorted because HashSet order is unspecified; a target holding ordinals 3 and 1
            // becomes [1,3].
            Array.Sort(Ordinals);
        }
        return new GeneratedPropAssetCatalog((byte[])Bytes.Clone(),(GameObject[])Prefabs.Clone(),resolvedPrefabs,resolvedMeshes,resolvedMaterials,resolvedPhysicsMaterials);

        // Requires Assets.Length == Count == Reachable.Count and every entry non-null, of exactly
        // type T, reachable and not repeated; together these make the array a reordering of the
        // reachable set. Example: Count 4 with 4 distinct reachable entries succeeds, while a
        // repeated entry fails TryAdd.
        Dictionary<T,int> Resolve<T>(T[] Assets,int Count,HashSet<T> Reachable,string Name) where T:UnityEngine.Object
        {
            if(Assets.Length!=Count||Assets.Length!=Reachable.Count)
                throw new ArgumentException($"Biome '{Id}' generated prop {Name} catalog does not match its reachable assets.");
            var Ordinals=new Dictionary<T,int>(Count);
            for(int Index=0;Index<Assets.Length;Index++)
            {
                // The exact-type test rejects subclasses of T as well as foreign types.
                if(!Assets[Index]||Assets[Index].GetType()!=typeof(T)||!Reachable.Contains(Assets[Index])||!Ordinals.TryAdd(Assets[Index],Index))
                    throw new ArgumentException($"Biome '{Id}' generated prop {Name} catalog contains a missing, duplicate, or foreign asset.");
            }
            return Ordinals;
        }
    }
}
