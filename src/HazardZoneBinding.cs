/*
 * Turns hazard zones authored in a biome template into runtime hazard generators.
 * HazardZoneContract.CreateAll checks every JalletixHazardZoneAuthoring under the template,
 * including inactive ones. It sorts them by relative component path and seals each zone's settings
 * into a Recipe. ResolveExternal attaches the native tornado, tumbleweed or eruption provider, and
 * Bind re-checks the runtime copy against the sealed recipe before returning a HazardZoneBinding
 * that is also stored on the zone. Each binding clears its output and then builds hosts under it:
 * a tornado spawner, tumbleweed spawners, an eruption spawner driven by
 * JalletixEruptionZoneRuntime, or a ground population of an authored prefab.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace JALLETIX.Library;

/// <summary>
/// Base for the runtime side of one zone, which owns the children of its output transform.
/// MaximumAlive is fixed at construction; the tornado and tumbleweed bindings generate nothing when
/// it is zero.
/// </summary>
internal abstract class HazardZoneBinding
{
    private readonly Transform Output;

    protected HazardZoneBinding(Transform Output, int MaximumAlive)
    {
        this.Output = Output;
        this.MaximumAlive = MaximumAlive;
    }

    internal int MaximumAlive { get; }
    internal virtual void AttachOccurrence(FeatureOccurrence Occurrence) { }
    /// <summary>
    /// The default coroutine generates everything synchronously and ends after one step, so callers
    /// can drive any binding as a coroutine.
    /// </summary>
    internal virtual IEnumerator Generate()
    {
        GenerateImmediately();
        yield break;
    }
    protected Transform OutputRoot => Output;
    internal abstract void GenerateImmediately();
    /// <summary>
    /// When a run exists, its NativeSpawns is first told to retire what sits under the output.
    /// Children are then destroyed from the last index down so the remaining indices stay valid as
    /// the list shrinks. DestroyImmediate leaves the output empty at once, so a generation later in
    /// the same frame starts with no children.
    /// </summary>
    internal virtual void Clear()
    {
        Map.CurrentRun?.NativeSpawns.RetireOutputs(Output.gameObject);
        for (int I = Output.childCount - 1; I >= 0; I--) Object.DestroyImmediate(Output.GetChild(I).gameObject);
    }
    /// <summary>
    /// Forwards every call, including Clear, to its population, so the base retire-and-destroy
    /// Clear never runs for authored zones.
    /// </summary>
    internal sealed class Authored : HazardZoneBinding
    {
        private readonly AuthoredPopulation Population;

        internal Authored(JalletixHazardZoneAuthoring Zone, Transform Output, JalletixZoneVolume Volume, GameObject Prefab,
            int Count, float Chance, float Slope, float Spacing) : base(Output, Count)
        {
            Population = new AuthoredPopulation(Zone, Output, Volume, Prefab, Count, Chance, Slope, Spacing);
        }

        internal override void AttachOccurrence(FeatureOccurrence Occurrence) => Population.AttachOccurrence(Occurrence);
        internal override IEnumerator Generate() => Population.Generate();
        internal override void GenerateImmediately() => Population.GenerateImmediately();
        internal override void Clear() => Population.Clear();
    }
    /// <summary>
    /// Uses EntityZoneBinding.GroundPopulation for placement and publishes a placement identity on
    /// each actor after either kind of generation.
    /// </summary>
    private sealed class AuthoredPopulation : EntityZoneBinding.GroundPopulation
    {
        private readonly GameObject Prefab;
        private readonly string ZoneId;
        /// <summary>
        /// Stays 0 until AttachOccurrence runs, so identities published before that carry seed 0.
        /// </summary>
        private int GenerationSeed;

        internal AuthoredPopulation(JalletixHazardZoneAuthoring Zone, Transform Output, JalletixZoneVolume Volume,
            GameObject Prefab, int Count, float Chance, float Slope, float Spacing)
            : base(Zone.transform, Output, Volume, Prefab, Count, Chance, Slope, Spacing)
        {
            this.Prefab = Prefab;
            ZoneId = Zone.Id;
        }

        /// <summary>
        /// Mixes the occurrence's seed with this zone's id through FeatureSeed, passing 0 in the
        /// same slot that the identities below also use.
        /// </summary>
        internal void AttachOccurrence(FeatureOccurrence Occurrence)
            => GenerationSeed = FeatureGeneration.FeatureSeed(Occurrence.GenerationSeed, 0, ZoneId);

        internal override void GenerateImmediately()
        {
            base.GenerateImmediately();
            BindIdentity();
        }

        /// <summary>
        /// Reads the actors from the output's first child. An output with no children means nothing
        /// was placed, so nothing is published. An actor lacking JalletixGeneratedPrefabIdentity
        /// gets one bound to this prefab. Each actor's identity uses its sibling index, so the
        /// third child publishes index 2, and reordering the bucket changes identities.
        /// </summary>
        private void BindIdentity()
        {
            if (Output.childCount == 0) return;
            Transform Bucket = Output.GetChild(0);
            for (int I = 0; I < Bucket.childCount; I++)
            {
                Transform Actor = Bucket.GetChild(I);
                JalletixGeneratedPrefabIdentity Identity = Actor.GetComponent<JalletixGeneratedPrefabIdentity>();
                if (!Identity)
                {
                    Identity = Actor.gameObject.AddComponent<JalletixGeneratedPrefabIdentity>();
                    Identity.Bind(Prefab, null);
                }
                Identity.PublishActorIdentity(new ActorPlacementIdentity(ZoneId, 0, GenerationSeed, I));
            }
        }

        /// <summary>
        /// Under Unity's coroutine scheduler, the nested base coroutine runs to its end before
        /// identities are bound.
        /// </summary>
        internal override IEnumerator Generate()
        {
            yield return base.Generate();
            BindIdentity();
        }
    }
    internal sealed class Tornado : HazardZoneBinding
    {
        private readonly NativeTornadoSource Source;
        private readonly Vector3[] Points;

        internal Tornado(Transform Output, NativeTornadoSource Source, int MaximumAlive, Vector3[] Points)
            : base(Output, MaximumAlive)
        {
            this.Source = Source;
            this.Points = Points;
        }

        /// <summary>
        /// The host stays inactive while it is assembled, so the PhotonView and TornadoSpawner
        /// receive Awake and OnEnable only when the points already exist. Source.Copy fills the
        /// spawner from the native tornado source before any point is added.
        /// </summary>
        internal override void GenerateImmediately()
        {
            Clear();
            if (MaximumAlive == 0) return;
            GameObject Host = new("__JALLETIX_TornadoSource");
            Host.SetActive(false);
            Host.transform.SetParent(OutputRoot, false);
            Host.AddComponent<PhotonView>();
            TornadoSpawner Spawner = Host.AddComponent<TornadoSpawner>();
            Source.Copy(Spawner);
            GameObject Points = new("TornadoPoints");
            Points.transform.SetParent(Host.transform, false);
            for (int I = 0; I < this.Points.Length; I++)
            {
                // Names are zero-padded to three digits with the invariant culture, so point 7 is
                // "007" and names sort in index order up to 999.
                GameObject Point = new(I.ToString("D3", CultureInfo.InvariantCulture));
                Point.transform.SetParent(Points.transform, false);
                Point.transform.localPosition = this.Points[I];
            }
            Host.SetActive(true);
        }
    }
    /// <summary>
    /// Creates one inactive host per position, each carrying its own NetworkedObjectSpawner and a
    /// DisableBasedOnRunSettings component. Source.Copy fills both, and each host is activated only
    /// after its spawner is configured.
    /// </summary>
    internal sealed class Tumbleweed : HazardZoneBinding
    {
        private readonly NativeTumbleweedSource Source;
        private readonly Vector3[] Positions;
        private readonly Vector3 Offset;

        internal Tumbleweed(Transform Output, NativeTumbleweedSource Source, int MaximumAlive,
            Vector3[] Positions, Vector3 Offset)
            : base(Output, MaximumAlive)
        {
            this.Source = Source;
            this.Positions = Positions;
            this.Offset = Offset;
        }

        internal override void GenerateImmediately()
        {
            Clear();
            if (MaximumAlive == 0) return;
            for (int I = 0; I < Positions.Length; I++)
            {
                GameObject Host = new("__JALLETIX_TumbleweedSource_" + I.ToString("D3",
                    CultureInfo.InvariantCulture));
                Host.SetActive(false);
                Host.transform.SetParent(OutputRoot, false);
                Host.transform.localPosition = Positions[I];
                NetworkedObjectSpawner Spawner = Host.AddComponent<NetworkedObjectSpawner>();
                Source.Copy(Spawner, Host.AddComponent<DisableBasedOnRunSettings>());
                // Offset is authored in the output's local space. TransformVector applies the
                // output's rotation and scale but not its position: with a uniform scale of 2 and
                // no rotation, (0,1,0) becomes (0,2,0). This value is set after Source.Copy, so it
                // is what remains on the spawner.
                Spawner.spawnOffset = OutputRoot.TransformVector(Offset);
                Host.SetActive(true);
            }
        }
    }
    /// <summary>
    /// MaximumAlive is 1 when Frequency is positive and 0 otherwise, and a non-positive Frequency
    /// builds no host. The host gets empty Start and Stop children, a PhotonView, an
    /// EruptionSpawner holding the native eruption prefab, and the runtime component that picks
    /// where eruptions happen.
    /// </summary>
    internal sealed class Eruption : HazardZoneBinding
    {
        private readonly NativeEruptionSource Source;
        private readonly Transform Zone;
        private readonly JalletixZoneVolume Volume;
        private readonly float Frequency;
        private readonly float Padding;
        internal Eruption(Transform Zone, Transform Output, NativeEruptionSource Source, JalletixZoneVolume Volume,
            float Frequency, float Padding) : base(Output, Frequency > 0f ? 1 : 0)
        {
            this.Zone = Zone;
            this.Source = Source;
            this.Volume = Volume;
            this.Frequency = Frequency;
            this.Padding = Padding;
        }
        internal override void GenerateImmediately()
        {
            Clear();
            if (Frequency <= 0f) return;
            GameObject Host = new("__JALLETIX_EruptionSource");
            Host.SetActive(false);
            Host.transform.SetParent(OutputRoot, false);
            new GameObject("Start").transform.SetParent(Host.transform, false);
            new GameObject("Stop").transform.SetParent(Host.transform, false);
            Host.AddComponent<PhotonView>();
            EruptionSpawner Spawner = Host.AddComponent<EruptionSpawner>();
            Spawner.eruption = Source.Prefab;
            Host.AddComponent<JalletixEruptionZoneRuntime>().Configure(Zone, Volume, Frequency, Padding);
            Host.SetActive(true);
        }
    }
}
/// <summary>
/// A countdown kept in seconds scaled by Frequency. Configure starts it at 10/Frequency, so
/// Frequency 2 gives 5 seconds before the first eruption can fire.
/// </summary>
internal sealed class JalletixEruptionZoneRuntime : MonoBehaviour
{
    private Transform Zone;
    private JalletixZoneVolume Volume;
    private float Frequency;
    private float Padding;
    private float Counter;
    internal void Configure(Transform Zone, JalletixZoneVolume Volume, float Frequency, float Padding)
    {
        this.Zone = Zone;
        this.Volume = Volume;
        this.Frequency = Frequency;
        this.Padding = Padding;
        Counter = 10f / Frequency;
    }
    internal void Tick(EruptionSpawner Spawner)
    {
        // Only the master client counts down, and only while a non-bot character is over the zone.
        // If any check fails, the counter is left untouched, so the countdown pauses rather than
        // resets.
        if (!PhotonNetwork.IsMasterClient || !Zone || Frequency <= 0f || !AnyPlayerOver()) return;
        Counter -= Time.deltaTime;
        if (Counter >= 0f) return;
        // The next delay is drawn from -5/Frequency to 15/Frequency. With Frequency 2 that is -2.5
        // to 7.5 seconds, and a negative draw fires again on the next qualifying tick.
        Counter = Random.Range(-5f, 15f) / Frequency;
        // Picks a random x and z inside the volume's footprint at the bottom face, in zone-local
        // space, then converts it to world space. With Center (0,5,0) and Size (10,4,10), x and z
        // fall in [-5,5] and y is 3. The RPC goes to all clients, so each spawns the eruption at
        // that same point.
        Vector3 Half = Volume.Size * .5f;
        Vector3 Local = new(Volume.Center.x + Random.Range(-Half.x, Half.x),
            Volume.Center.y - Half.y,
            Volume.Center.z + Random.Range(-Half.z, Half.z));
        Spawner.photonView.RPC("RPCA_SpawnEruption", RpcTarget.All,
            Zone.TransformPoint(Local));
    }
    /// <summary>
    /// Only x and z are tested, so a character at any height counts if it is within the footprint
    /// widened by Padding on each side. With Half.x 5 and Padding 2, |x| up to 7 passes. The test
    /// is done in zone-local space, so Padding is scaled by the zone's transform.
    /// </summary>
    private bool AnyPlayerOver()
    {
        Vector3 Half = Volume.Size * .5f;
        foreach (Character Candidate in Character.AllCharacters)
        {
            if (!Candidate || Candidate.isBot) continue;
            Vector3 Relative = Zone.InverseTransformPoint(Candidate.Center) - Volume.Center;
            if (Mathf.Abs(Relative.x) <= Half.x + Padding && Mathf.Abs(Relative.z) <= Half.z + Padding) return true;
        }
        return false;
    }
}

/// <summary>
/// A sealed record of one authored zone: bindings for its component and output root, its id, its
/// volume and a recipe snapshot of its source settings.
/// </summary>
internal sealed class HazardZoneContract
{
    private readonly ComponentBinding<JalletixHazardZoneAuthoring> Component;
    private readonly TransformBinding Output;
    private readonly JalletixZoneVolume Volume;
    private readonly Recipe RecipeValue;
    /// <summary>
    /// The recipe type follows the source's runtime type, and any other source type throws.
    /// </summary>
    private HazardZoneContract(Transform Template, JalletixHazardZoneAuthoring Source)
    {
        Component = ComponentBinding<JalletixHazardZoneAuthoring>.Create(Template, Source);
        Output = TransformBinding.Create(Template, Source.OutputRoot);
        Id = Source.Id;
        Volume = Source.Volume;
        RecipeValue = Source.Source switch
        {
            JalletixTornadoZoneSource Tornado => new TornadoRecipe(Tornado),
            JalletixTumbleweedZoneSource Tumbleweed => new TumbleweedRecipe(Tumbleweed),
            JalletixEruptionZoneSource Eruption => new EruptionRecipe(Eruption),
            JalletixAuthoredHazardZoneSource Authored => new AuthoredRecipe(Authored),
            _ => throw new InvalidOperationException("The validated Hazard Zone source is unsupported.")
        };
    }
    internal string Id { get; }
    /// <summary>
    /// Each flag is true only for its own recipe kind while that recipe is enabled. A disabled zone
    /// or an authored zone reports false for all three.
    /// </summary>
    internal bool RequiresTornados => RecipeValue is TornadoRecipe Tornado && Tornado.Enabled;
    internal bool RequiresTumbleweeds => RecipeValue is TumbleweedRecipe Tumbleweed && Tumbleweed.Enabled;
    internal bool RequiresEruptions => RecipeValue is EruptionRecipe Eruption && Eruption.Enabled;
    /// <summary>
    /// Zones placed in any generated candidate are rejected, inactive ones included, before
    /// anything else is checked. No zones in the template gives an empty array.
    /// </summary>
    internal static HazardZoneContract[] CreateAll(Transform Template, Transform Floor, Transform Campfire,
        BiomeId Biome, AuthoringCandidateGraph Graph, System.Collections.Generic.IReadOnlyList<EntityZoneContract> EntityZones)
    {
        foreach (GameObject Candidate in Graph.Ordered)
        {
            if (Candidate.GetComponentInChildren<JalletixHazardZoneAuthoring>(true))
                throw new ArgumentException($"Biome '{Biome}' places a Hazard Zone inside a generated candidate.", nameof(Template));
        }

        JalletixHazardZoneAuthoring[] Zones = Template.GetComponentsInChildren<JalletixHazardZoneAuthoring>(true);
        if (Zones.Length == 0) return Array.Empty<HazardZoneContract>();

        var Ordered = new System.Collections.Generic.List<(string Path, JalletixHazardZoneAuthoring Zone)>(Zones.Length);
        // Seeded with the entity zone ids, so RegisterId sees both entity and hazard ids in one
        // set; a non-null message from it aborts.
        var IdentityIds = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (EntityZoneContract Zone in EntityZones) IdentityIds.Add(Zone.Id);
        foreach (JalletixHazardZoneAuthoring Source in Zones)
        {
            string Failure = JalletixHazardZoneValueContract.Failure(Source);
            if (Failure != null)
                throw new ArgumentException($"{Failure} Biome '{Biome}', Hazard Zone '{Source.Id}'.", nameof(Source));

            string IdentityFailure = JalletixActorZoneSourceContract.RegisterId(IdentityIds, Source.Id);
            if (IdentityFailure != null) throw new ArgumentException(IdentityFailure + $" Biome '{Biome}'.", nameof(Source));

            string OutputFailure = JalletixActorZoneSourceContract.CompiledFailure(Template, Floor, Campfire, Source, Source.OutputRoot);
            if (OutputFailure != null)
                throw new ArgumentException(OutputFailure + $" Biome '{Biome}', Hazard Zone '{Source.Id}'.", nameof(Source));

            Ordered.Add((DeterministicObjectIdentity.RelativeComponentPath(Source, Template), Source));
        }
        // Ordinal comparison makes the order culture-independent; for example, "B/Zone" sorts
        // before "a/Zone". Contracts are built only after every zone passes, so a failure never
        // yields a partial array.
        Ordered.Sort((Left, Right) => StringComparer.Ordinal.Compare(Left.Path, Right.Path));

        var Contracts = new HazardZoneContract[Ordered.Count];
        for (int I = 0; I < Contracts.Length; I++) Contracts[I] = new HazardZoneContract(Template, Ordered[I].Zone);
        return Contracts;
    }
    /// <summary>
    /// Only the provider matching this recipe's kind is used. Eruptions defaults to null, so an
    /// enabled eruption zone throws unless one is passed. This must run before Bind, because Bind
    /// hands the stored provider to the binding.
    /// </summary>
    internal void ResolveExternal(NativeTornadoSource Tornados, NativeTumbleweedSource Tumbleweeds,
        NativeEruptionSource Eruptions = null)
    {
        switch (RecipeValue)
        {
            case TornadoRecipe Tornado: Tornado.Resolve(Tornados); break;
            case TumbleweedRecipe Tumbleweed: Tumbleweed.Resolve(Tumbleweeds); break;
            case EruptionRecipe Eruption: Eruption.Resolve(Eruptions); break;
            case AuthoredRecipe: break;
            default: throw new InvalidOperationException("The sealed Hazard Zone recipe is unsupported.");
        }
    }
    /// <summary>
    /// After this, Bind passes a null provider until ResolveExternal runs again.
    /// </summary>
    internal void ClearExternal() => RecipeValue.ClearExternal();
    /// <summary>
    /// Resolves the runtime copy of the component under RuntimeRoot and re-checks it against the
    /// sealed values. It builds the binding on the resolved output, stores it in Source.Binding and
    /// returns that same object.
    /// </summary>
    internal HazardZoneBinding Bind(Transform RuntimeRoot, BiomeId Biome)
    {
        JalletixHazardZoneAuthoring Source = Component.Resolve(RuntimeRoot, Biome, "Hazard Zone");
        ValidateMetadata(Source, Biome);
        return Source.Binding = RecipeValue.Bind(Source,
            Output.ResolveValidated(RuntimeRoot, Biome.Value, "Hazard Zone output"), Volume);
    }
    /// <summary>
    /// Besides the metadata, the zone must still point at the recorded output, and that output must
    /// have no children in the template.
    /// </summary>
    internal void Validate(Transform Template, BiomeId Biome)
    {
        Component.Validate(Template, Biome, "Hazard Zone");
        Output.Validate(Template, Biome.Value, "Hazard Zone output");
        ValidateMetadata(Component.Source, Biome);
        if (Component.Source.OutputRoot != Output.Source || Output.Source.childCount != 0)
            throw new InvalidOperationException($"Biome '{Biome}' Hazard Zone '{Id}' changed its compiled output branch.");
    }
    /// <summary>
    /// A disabled component, a different id, a volume that is not equal, or any recipe value that
    /// does not match all throw the same error. Float values are compared exactly, so 1 and
    /// 1.0000001 differ.
    /// </summary>
    private void ValidateMetadata(JalletixHazardZoneAuthoring Source, BiomeId Biome)
    {
        if (!Source.enabled || Source.Id != Id || !Source.Volume.Equals(Volume) || !RecipeValue.Matches(Source.Source))
            throw new InvalidOperationException($"Biome '{Biome}' Hazard Zone '{Id}' changed its sealed recipe.");
    }
    /// <summary>
    /// Fields are written in a fixed order: component, output, id, volume, then the recipe, which
    /// starts with its type code. The codes are tornado 0, tumbleweed 1, authored 2, eruption 3,
    /// and reordering any of this changes the manifest bytes.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        Component.WriteManifest(Writer);
        Output.WriteManifest(Writer);
        Writer.Write(Id);
        ZoneVolumeContract.WriteManifest(Writer, Volume);
        RecipeValue.WriteManifest(Writer);
    }

    private abstract class Recipe
    {
        internal abstract HazardZoneBinding Bind(JalletixHazardZoneAuthoring Zone, Transform Output, JalletixZoneVolume Volume);
        internal abstract bool Matches(JalletixHazardZoneSource Source);
        internal abstract void WriteManifest(BinaryWriter Writer);
        internal abstract void ClearExternal();
    }
    /// <summary>
    /// Points is cloned, and Vector3 is a struct, so later edits to the authored array cannot
    /// change the sealed copy.
    /// </summary>
    private abstract class PointRecipe : Recipe
    {
        protected PointRecipe(int MaximumAlive, Vector3[] Points)
        {
            this.MaximumAlive = MaximumAlive;
            this.Points = (Vector3[])Points.Clone();
        }
        protected int MaximumAlive { get; }
        protected Vector3[] Points { get; }
        internal bool Enabled => MaximumAlive > 0;
        /// <summary>
        /// Here this.Points is the sealed copy and Points is the incoming array. A null incoming
        /// array fails, and the elements are compared exactly, in order.
        /// </summary>
        protected bool Matches(int MaximumAlive, Vector3[] Points)
        {
            if (this.MaximumAlive != MaximumAlive || Points == null || this.Points.Length != Points.Length)
                return false;
            for (int I = 0; I < Points.Length; I++) if (!this.Points[I].Equals(Points[I])) return false;
            return true;
        }
        /// <summary>
        /// Two points are written as MaximumAlive, then 2, then two vectors.
        /// </summary>
        protected void WritePoints(BinaryWriter Writer)
        {
            Writer.Write(MaximumAlive);
            Writer.Write(Points.Length);
            foreach (Vector3 Point in Points) ManifestEncoding.WriteVector(Writer, Point);
        }
    }
    private sealed class TornadoRecipe : PointRecipe
    {
        private const byte TypeCode = 0;
        private NativeTornadoSource Provider;
        internal TornadoRecipe(JalletixTornadoZoneSource Source) : base(Source.MaximumAlive, Source.Points) { }
        /// <summary>
        /// Throws only when the recipe is enabled; a disabled zone accepts a null provider.
        /// AdmitAliveCount receives MaximumAlive in both cases.
        /// </summary>
        internal void Resolve(NativeTornadoSource Source)
        {
            if (Enabled && Source == null)
                throw new InvalidOperationException("The Hazard Zone requires PEAK's native Tornado provider.");
            NativeNetworkPrefabGraph.AdmitAliveCount(MaximumAlive);
            Provider = Source;
        }
        internal override bool Matches(JalletixHazardZoneSource Source)
            => Source is JalletixTornadoZoneSource Tornado && Matches(Tornado.MaximumAlive, Tornado.Points);
        internal override HazardZoneBinding Bind(JalletixHazardZoneAuthoring Zone, Transform Output, JalletixZoneVolume Volume)
            => new HazardZoneBinding.Tornado(Output, Provider, MaximumAlive, Points);
        internal override void WriteManifest(BinaryWriter Writer) { Writer.Write(TypeCode); WritePoints(Writer); }
        internal override void ClearExternal() => Provider = null;
    }
    private sealed class TumbleweedRecipe : PointRecipe
    {
        private const byte TypeCode = 1;
        private readonly Vector3 Offset;
        private NativeTumbleweedSource Provider;
        internal TumbleweedRecipe(JalletixTumbleweedZoneSource Source) : base(Source.MaximumAlive, Source.Positions)
            => Offset = Source.SpawnOffset;
        internal void Resolve(NativeTumbleweedSource Source)
        {
            if (Enabled && Source == null)
                throw new InvalidOperationException("The Hazard Zone requires PEAK's native Tumbleweed provider.");
            NativeNetworkPrefabGraph.AdmitAliveCount(MaximumAlive);
            Provider = Source;
        }
        /// <summary>
        /// Besides the positions and count, the spawn offset must equal the sealed one exactly.
        /// </summary>
        internal override bool Matches(JalletixHazardZoneSource Source)
            => Source is JalletixTumbleweedZoneSource Tumbleweed && Matches(Tumbleweed.MaximumAlive, Tumbleweed.Positions)
                && Tumbleweed.SpawnOffset.Equals(Offset);
        internal override HazardZoneBinding Bind(JalletixHazardZoneAuthoring Zone, Transform Output, JalletixZoneVolume Volume)
            => new HazardZoneBinding.Tumbleweed(Output, Provider, MaximumAlive, Points, Offset);
        internal override void WriteManifest(BinaryWriter Writer)
        {
            Writer.Write(TypeCode); WritePoints(Writer); ManifestEncoding.WriteVector(Writer, Offset);
        }
        internal override void ClearExternal() => Provider = null;
    }
    private sealed class EruptionRecipe : Recipe
    {
        private const byte TypeCode = 3;
        private readonly float Frequency;
        private readonly float Padding;
        private NativeEruptionSource Provider;
        internal EruptionRecipe(JalletixEruptionZoneSource Source)
        {
            Frequency = Source.Frequency;
            Padding = Source.ActivationPadding;
        }
        internal bool Enabled => Frequency > 0f;
        /// <summary>
        /// Throws only when Frequency is positive and no provider is given.
        /// </summary>
        internal void Resolve(NativeEruptionSource Source)
        {
            if (Enabled && Source == null)
                throw new InvalidOperationException("The Hazard Zone requires PEAK's native caldera eruption.");
            Provider = Source;
        }
        internal override bool Matches(JalletixHazardZoneSource Source)
            => Source is JalletixEruptionZoneSource Eruption && Eruption.Frequency.Equals(Frequency)
                && Eruption.ActivationPadding.Equals(Padding);
        internal override HazardZoneBinding Bind(JalletixHazardZoneAuthoring Zone, Transform Output, JalletixZoneVolume Volume)
            => new HazardZoneBinding.Eruption(Zone.transform, Output, Provider, Volume, Frequency, Padding);
        internal override void WriteManifest(BinaryWriter Writer)
        {
            Writer.Write(TypeCode); ManifestEncoding.WriteScalar(Writer, Frequency); ManifestEncoding.WriteScalar(Writer, Padding);
        }
        internal override void ClearExternal() => Provider = null;
    }
    /// <summary>
    /// Needs no external provider, so ResolveExternal skips it and ClearExternal does nothing. The
    /// prefab must carry a JalletixHazardAuthoring, because the constructor reads it.
    /// </summary>
    private sealed class AuthoredRecipe : Recipe
    {
        private const byte TypeCode = 2;
        private readonly GameObject Prefab;
        private readonly string DefinitionId;
        private readonly int Count;
        private readonly float Chance, Slope, Spacing;
        internal AuthoredRecipe(JalletixAuthoredHazardZoneSource Source)
        {
            Prefab = Source.Prefab;
            // The definition id is taken from the prefab's JalletixHazardAuthoring. Matches re-reads
            // it, so editing that id on the prefab counts as a change.
            DefinitionId = Prefab.GetComponent<JalletixHazardAuthoring>().Id;
            Count = Source.MaximumInitialCount;
            Chance = Source.SpawnChance;
            Slope = Source.MaximumSlope;
            Spacing = Source.MinimumSpacing;
        }
        /// <summary>
        /// The prefab is compared by reference, and its definition id is read again from the prefab
        /// itself.
        /// </summary>
        internal override bool Matches(JalletixHazardZoneSource Source)
            => Source is JalletixAuthoredHazardZoneSource Authored && Authored.Prefab == Prefab
                && Prefab.GetComponent<JalletixHazardAuthoring>().Id == DefinitionId && Authored.MaximumInitialCount == Count
                && Authored.SpawnChance.Equals(Chance) && Authored.MaximumSlope.Equals(Slope)
                && Authored.MinimumSpacing.Equals(Spacing);
        internal override HazardZoneBinding Bind(JalletixHazardZoneAuthoring Zone, Transform Output, JalletixZoneVolume Volume)
            => new HazardZoneBinding.Authored(Zone, Output, Volume, Prefab, Count, Chance, Slope, Spacing);
        /// <summary>
        /// The manifest holds the definition id rather than a prefab reference, followed by the
        /// count and three scalars.
        /// </summary>
        internal override void WriteManifest(BinaryWriter Writer)
        {
            Writer.Write(TypeCode); Writer.Write(DefinitionId); Writer.Write(Count);
            ManifestEncoding.WriteScalar(Writer, Chance); ManifestEncoding.WriteScalar(Writer, Slope);
            ManifestEncoding.WriteScalar(Writer, Spacing);
        }
        internal override void ClearExternal() { }
    }
}
