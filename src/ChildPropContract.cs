/*
 * Captures, for each child-prop authoring component in a biome template's candidate graph, fixed
 * bindings to the component, its root, its points, the translated spawner under each point and an
 * optional grouper, along with the prop candidates, chance and timing. CreateAll builds one
 * contract per source, and each point must already have been translated into a single child
 * spawner that mirrors the authoring. Validate re-checks the staged template against the captured
 * values before sealing. ValidateStableRuntime and TryValidateGenerated resolve the same bindings
 * against a runtime root and throw on any difference, and WriteManifest serialises the captured
 * state in a fixed order. Staging, sealing and runtime all share ValidRoot, ValidChance and
 * ValidTranslation, so changing one of those rules changes all three phases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library
{
    // Sealed, lifecycle-neutral child-prop intent. Staged sources remain
    // immutable and runtime resolves root, points, candidates, and translated
    // spawner/grouper components through their fixed paths.
    internal sealed class ChildPropContract
    {
        /// <summary>
        /// Decides whether Late timing demands a grouper in ValidTranslation, and makes
        /// ValidateStableRuntime refuse the contract.
        /// </summary>
        internal bool Generated => Owner.Generated;
        private readonly AuthoringBindingOwner Owner;
        private readonly ComponentBinding<JalletixChildPropAuthoring> Component;
        private readonly ObjectBinding Root;
        /// <summary>
        /// Points, Spawners and Groupers are parallel arrays indexed by point, and a Groupers entry
        /// stays null when that point has no grouper.
        /// </summary>
        private readonly TransformBinding[] Points;
        private readonly ComponentBinding<PropSpawner>[] Spawners;
        private readonly ComponentBinding<PropGrouper>[] Groupers;
        private readonly GameObject[] Props;
        /// <summary>
        /// Parallel to Props, each entry holds that candidate's position in Graph.Ordered as it was
        /// at creation.
        /// </summary>
        private readonly int[] PropCandidateIndices;
        private readonly float Chance;
        private readonly JalletixChildPropTiming Timing;
        private ChildPropContract(AuthoringBindingOwner Owner, ComponentBinding<JalletixChildPropAuthoring> Component, ObjectBinding Root, TransformBinding[] Points, ComponentBinding<PropSpawner>[] Spawners, ComponentBinding<PropGrouper>[] Groupers, GameObject[] Props, int[] PropCandidateIndices, float Chance, JalletixChildPropTiming Timing)
        {
            this.Owner = Owner; this.Component = Component; this.Root = Root; this.Points = Points; this.Spawners = Spawners; this.Groupers = Groupers; this.Props = Props; this.PropCandidateIndices = PropCandidateIndices; this.Chance = Chance; this.Timing = Timing;
        }

        /// <summary>
        /// Returns one contract per source in the order GraphComponents yields them, or an empty
        /// array when there are none. Any invalid source throws, so a partial array is never
        /// returned.
        /// </summary>
        internal static ChildPropContract[] CreateAll(Transform Template, Transform Floor, Transform Campfire, BiomeId Id, AuthoringCandidateGraph Graph)
        {
            var sources = AuthoringBindingOwner.GraphComponents<JalletixChildPropAuthoring>(Template, Id, Graph, "child-prop authoring");
            var result = new ChildPropContract[sources.Count];
            for (int i = 0; i < result.Length; i++)
                result[i] = Create(Template, Floor, Campfire, Id, Graph, sources[i]);
            return result;
        }

        private static ChildPropContract Create(Transform Template, Transform Floor, Transform Campfire, BiomeId Id, AuthoringCandidateGraph Graph,
            (AuthoringBindingOwner Owner, string Menu, JalletixChildPropAuthoring Component) Entry)
        {
            var source = Entry.Component;
            // Rejects a bad root, an empty point or prop list, a chance outside 0..1 or not
            // encodable, or a timing value that is not a defined enum member.
            if (!ValidRoot(source, Entry.Owner, Floor, Campfire) || source.Points.Count == 0 ||
                source.Props.Count == 0 || !ValidChance(source.ChancePerPoint) || !Enum.IsDefined(typeof(JalletixChildPropTiming), source.Timing))
                throw new ArgumentException($"Biome '{Id}' child-prop authoring '{source.name}' is incomplete.", nameof(Template));
            var points = new TransformBinding[source.Points.Count]; var spawners = new ComponentBinding<PropSpawner>[points.Length]; var groupers = new ComponentBinding<PropGrouper>[points.Length];
            // Tracks points already seen, so the same transform listed twice throws.
            var seen = new HashSet<Transform>();
            for (int i = 0; i < points.Length; i++)
            {
                var point = source.Points[i];
                // The spawner must be the point's only child, and a point with zero or several
                // children yields null and fails below.
                var spawnerPoint = point && point.childCount == 1 ? point.GetChild(0) : null;
                var componentSpawners = spawnerPoint ? spawnerPoint.GetComponents<PropSpawner>() : Array.Empty<PropSpawner>();
                var componentGroupers = point ? point.GetComponents<PropGrouper>() : Array.Empty<PropGrouper>();
                // Two or more groupers collapse to null here, and ValidTranslation then fails
                // because the grouper count no longer matches.
                var grouper = componentGroupers.Length == 1 ? componentGroupers[0] : null;
                if (!point || !seen.Add(point) || spawnerPoint is null || spawnerPoint.name != "__JALLETIX_ChildSpawner" || componentSpawners.Length != 1 ||
                    !ValidTranslation(source, Entry.Owner.Generated, point, componentSpawners[0], grouper))
                    throw new ArgumentException($"Biome '{Id}' child-prop point has an invalid staged translation.", nameof(Template));
                points[i] = TransformBinding.Create(Entry.Owner.BindingRoot, point);
                spawners[i] = ComponentBinding<PropSpawner>.Create(Entry.Owner.BindingRoot, componentSpawners[0]);
                // Leaves the slot null when there is no grouper, which is why the later passes
                // reach Groupers through ?. calls.
                if (grouper) groupers[i] = ComponentBinding<PropGrouper>.Create(Entry.Owner.BindingRoot, grouper);
            }
            var props = new GameObject[source.Props.Count]; var propIndices = new int[props.Length];
            for (int i = 0; i < props.Length; i++)
            {
                // Records the linear-search index in the graph, where -1 means the prop is not a
                // sealed candidate and causes the throw on the next line.
                props[i] = source.Props[i]; propIndices[i] = IndexOf(Graph.Ordered, props[i]);
                if (!props[i] || !props[i].activeSelf || propIndices[i] < 0) throw new ArgumentException($"Biome '{Id}' child-prop authoring references an unsealed candidate.", nameof(Template));
            }
            return new ChildPropContract(Entry.Owner, ComponentBinding<JalletixChildPropAuthoring>.Create(Entry.Owner.BindingRoot, source), ObjectBinding.Create(Entry.Owner.BindingRoot, source.Root),
                points, spawners, groupers, props, propIndices, source.ChancePerPoint, source.Timing);
        }

        /// <summary>
        /// Runs just before sealing and throws InvalidOperationException rather than
        /// ArgumentException. It compares the live authoring with the captured values, requiring
        /// the same root object, an exactly equal chance, the same timing and unchanged point and
        /// prop counts.
        /// </summary>
        internal void Validate(Transform Template, Transform Floor, Transform Campfire, BiomeId Id, AuthoringCandidateGraph Graph)
        {
            Owner.Validate(Template, Graph, Component.Source.transform, Id, "child-prop authoring");
            Component.Validate(Owner.BindingRoot, Id, "child-prop authoring"); Root.Validate(Owner.BindingRoot, Id, "child-prop root");
            var source = Component.Source;
            if (!ValidRoot(source, Owner, Floor, Campfire) || source.Root != Root.Source || !ValidChance(source.ChancePerPoint) || source.ChancePerPoint != Chance ||
                source.Timing != Timing || source.Points.Count != Points.Length || source.Props.Count != Props.Length)
                throw new InvalidOperationException($"Biome '{Id}' changed child-prop authoring before sealing.");
            // Each prop must be the same active object and still sit at its recorded index in
            // Graph.Ordered, so reordering the graph fails this check.
            for (int i = 0; i < Props.Length; i++)
                if (!source.Props[i] || !source.Props[i].activeSelf || source.Props[i] != Props[i] || PropCandidateIndices[i] < 0 ||
                    PropCandidateIndices[i] >= Graph.Ordered.Count || Graph.Ordered[PropCandidateIndices[i]] != Props[i])
                    throw new InvalidOperationException($"Biome '{Id}' changed child-prop candidates before sealing.");
            var points = new HashSet<Transform>();
            for (int i = 0; i < Points.Length; i++)
            {
                Points[i].Validate(Owner.BindingRoot, Id.Value, "child-prop point"); Spawners[i].Validate(Owner.BindingRoot, Id, "translated child PropSpawner");
                Groupers[i]?.Validate(Owner.BindingRoot, Id, "translated child PropGrouper");
                // Order matters as well as membership, since source point i must still be captured
                // point i.
                if (!points.Add(Points[i].Source) || source.Points[i] != Points[i].Source || !ValidTranslation(source, Owner.Generated, Points[i].Source, Spawners[i].Source, Groupers[i]?.Source))
                    throw new InvalidOperationException($"Biome '{Id}' changed a translated child-prop spawner before sealing.");
            }
        }

        /// <summary>
        /// Only non-generated authoring can be resolved this way. Passing null as the expected
        /// source skips the identity check in ValidateRuntime.
        /// </summary>
        internal void ValidateStableRuntime(Transform RuntimeRoot, BiomeId Id)
        {
            if (Generated) throw new InvalidOperationException($"Biome '{Id}' cannot resolve generated child-prop authoring as stable.");
            ValidateRuntime(RuntimeRoot, null, Id);
        }

        /// <summary>
        /// Returns false when the source does not match this contract's generated binding, so the
        /// caller can try another contract. It returns true only after a full runtime check, which
        /// throws on any mismatch.
        /// </summary>
        internal bool TryValidateGenerated(JalletixChildPropAuthoring Source, BiomeId Id)
        {
            if (!Component.TryMatchGenerated(Owner, Source, Id, "generated child-prop authoring", out var expectedRoot)) return false;
            ValidateRuntime(expectedRoot, Source, Id);
            return true;
        }

        /// <summary>
        /// The byte layout follows from this call order: owner, component, root, chance, timing
        /// byte, prop count with an (index, name) pair per prop, then point count with point,
        /// spawner, a grouper-present flag and the grouper if present.
        /// </summary>
        internal void WriteManifest(BinaryWriter Writer)
        {
            Owner.WriteManifest(Writer); Component.WriteManifest(Writer); Root.WriteManifest(Writer); ManifestEncoding.WriteScalar(Writer, Chance); Writer.Write((byte)Timing);
            // A null name is written as an empty string, so the write never fails on a missing
            // name.
            Writer.Write(Props.Length); for (int i = 0; i < Props.Length; i++) { Writer.Write(PropCandidateIndices[i]); Writer.Write(Props[i].name ?? string.Empty); }
            Writer.Write(Points.Length); for (int i = 0; i < Points.Length; i++) { Points[i].WriteManifest(Writer); Spawners[i].WriteManifest(Writer); Writer.Write(Groupers[i] != null); Groupers[i]?.WriteManifest(Writer); }
        }

        private void ValidateRuntime(Transform BindingRoot, JalletixChildPropAuthoring Expected, BiomeId Id)
        {
            // The identity check uses ReferenceEquals, so an equal but different component still
            // counts as changed.
            var source = Component.Resolve(BindingRoot, Id, "child-prop authoring"); if (Expected is not null && !ReferenceEquals(source, Expected)) throw new InvalidOperationException($"Biome '{Id}' generated child-prop binding changed.");
            var root = Root.Resolve(BindingRoot, Id, "child-prop root");
            // Generated authoring must sit on the binding root's own GameObject, while stable
            // authoring may sit anywhere below it.
            if (!source.enabled || source.GetComponents<JalletixChildPropAuthoring>().Length != 1 || TransformOwnership.HasPropSpawnerInPath(BindingRoot, source.transform) ||
                (Generated && source.gameObject != BindingRoot.gameObject) || source.Root != root || !ValidChance(source.ChancePerPoint) || source.ChancePerPoint != Chance ||
                source.Timing != Timing || source.Points.Count != Points.Length || source.Props.Count != Props.Length)
                throw new InvalidOperationException($"Biome '{Id}' runtime changed sealed child-prop authoring.");
            for (int i = 0; i < Props.Length; i++) if (!source.Props[i] || !source.Props[i].activeSelf || source.Props[i] != Props[i]) throw new InvalidOperationException($"Biome '{Id}' runtime changed sealed child-prop candidates.");
            var points = new HashSet<Transform>();
            for (int i = 0; i < Points.Length; i++)
            {
                var point = Points[i].ResolveValidated(BindingRoot, Id.Value, "child-prop point"); var spawner = Spawners[i].Resolve(BindingRoot, Id, "translated child PropSpawner"); var grouper = Groupers[i]?.Resolve(BindingRoot, Id, "translated child PropGrouper");
                // Applies the same per-point rules as staging, with Generated taken from the
                // owner, against the resolved runtime objects.
                if (!points.Add(point) || source.Points[i] != point || !ValidTranslation(source, Generated, point, spawner, grouper)) throw new InvalidOperationException($"Biome '{Id}' runtime changed a translated child-prop spawner.");
            }
        }

        /// <summary>
        /// Timing Late needs a grouper only for non-generated authoring. With Late and not
        /// generated, the point must carry exactly two components, its Transform and one grouper
        /// timed After. With Late and generated, the point must carry only its Transform and no
        /// grouper.
        /// </summary>
        private static bool ValidTranslation(JalletixChildPropAuthoring Source, bool Generated, Transform Point, PropSpawner Spawner, PropGrouper Grouper)
        {
            bool late = Source.Timing == JalletixChildPropTiming.Late && !Generated;
            // The candidates' nested timing shapes the spawner. Immediate adds a second modifier
            // of type PSM_ChildSpawners, and Late adds one PSB_ChildSpawners post-spawn behaviour.
            // With no nested authoring there is one modifier and no behaviours.
            if (!NestedTiming(Source.Props, out var extensionTiming)) return false;
            bool hasExtension = extensionTiming == JalletixChildPropTiming.Immediate, hasLate = extensionTiming == JalletixChildPropTiming.Late;
            var groupers = Point.GetComponents<PropGrouper>();
            var spawnerPoint = Point.childCount == 1 ? Point.GetChild(0) : null;
            // The spawner child must be active, carry only a Transform and one enabled
            // PropSpawner, and have an identity local transform. It must make exactly one
            // non-random, non-raycast spawn over zero area, with a chance equal to ChancePerPoint,
            // an unmuted socket modifier first and no post-constraints.
            if (Point == Source.transform || !Point.IsChildOf(Source.transform) || !TransformOwnership.DiscoverableWhenActivated(Source.transform, Point) ||
                late != (Grouper != null) || groupers.Length != (late ? 1 : 0) || (Grouper && (groupers[0] != Grouper || Grouper.timing != PropGrouper.PropGrouperTiming.After)) ||
                Point.GetComponents<Component>().Length != (late ? 2 : 1) ||
                !spawnerPoint || !spawnerPoint.gameObject.activeSelf || spawnerPoint.name != "__JALLETIX_ChildSpawner" || Spawner.transform != spawnerPoint || spawnerPoint.GetComponents<Component>().Length != 2 ||
                spawnerPoint.GetComponents<PropSpawner>().Length != 1 || !Spawner.enabled ||
                Spawner.transform.parent != Point || Spawner.transform.localPosition != Vector3.zero || Spawner.transform.localRotation != Quaternion.identity || Spawner.transform.localScale != Vector3.one ||
                Spawner.area != Vector2.zero || Spawner.raycastPosition || Spawner.nrOfSpawns != 1 || Spawner.randomSpawns || Spawner.minSpawnCount != 0 ||
                !Spawner.chanceToUseSpawner.Equals(Source.ChancePerPoint) || Spawner.props == null || Spawner.props.Length != Source.Props.Count || Spawner.overrideProps || Spawner.overridePropsList is not null ||
                Spawner.modifiers == null || Spawner.modifiers.Count != (hasExtension ? 2 : 1) || Spawner.modifiers[0] is not JalletixSocketTransformModifier socket || socket.mute ||
                (hasExtension && (Spawner.modifiers[1] is not PSM_ChildSpawners childModifier || childModifier.mute)) || Spawner.postConstraints == null || Spawner.postConstraints.Count != 0 ||
                Spawner.postSpawnBehaviors == null || Spawner.postSpawnBehaviors.Count != (hasLate ? 1 : 0) ||
                (hasLate && (Spawner.postSpawnBehaviors[0] is not PSB_ChildSpawners childBehavior || childBehavior.mute)) || Spawner.constraints == null)
                return false;
            // Every constraint must be an unmuted JalletixNoPropSpawnConstraint. An empty constraint
            // list passes.
            foreach (var constraint in Spawner.constraints) if (constraint is not JalletixNoPropSpawnConstraint || constraint.mute) return false;
            // Props must match the authoring list position by position, not just as a set.
            for (int i = 0; i < Source.Props.Count; i++) if (Spawner.props[i] != Source.Props[i]) return false;
            return true;
        }

        /// <summary>
        /// A null candidate fails, and candidates without authoring are skipped. All nested
        /// authorings must share one timing, Immediate or Late, so Late, none, Late gives Late,
        /// while Immediate, none, Late fails. With no nested authoring, Timing stays null.
        /// </summary>
        private static bool NestedTiming(IReadOnlyList<GameObject> Candidates, out JalletixChildPropTiming? Timing)
        {
            Timing = null;
            foreach (var candidate in Candidates)
            {
                if (!candidate) return false;
                var nested = candidate.GetComponent<JalletixChildPropAuthoring>();
                if (!nested) continue;
                if (nested.Timing is not (JalletixChildPropTiming.Immediate or JalletixChildPropTiming.Late) || (Timing.HasValue && Timing.Value != nested.Timing)) return false;
                Timing = nested.Timing;
            }
            return true;
        }

        /// <summary>
        /// The source must be enabled, be the only authoring on its object, and name its own
        /// GameObject as Root, with no PropSpawner on its path from the binding root. Generated
        /// owners also need the object to be the owner's source root, and other sources must lie
        /// under Floor or Campfire.
        /// </summary>
        private static bool ValidRoot(JalletixChildPropAuthoring Source, AuthoringBindingOwner Owner, Transform Floor, Transform Campfire) => Source.enabled && Source.GetComponents<JalletixChildPropAuthoring>().Length == 1 &&
            Source.Root == Source.gameObject && !TransformOwnership.HasPropSpawnerInPath(Owner.BindingRoot, Source.transform) &&
            (Owner.Generated ? Source.gameObject == Owner.SourceRoot : TransformOwnership.Contains(Floor, Source.transform) || TransformOwnership.Contains(Campfire, Source.transform));

        /// <summary>
        /// Both bounds are inclusive, and NaN fails both comparisons.
        /// </summary>
        private static bool ValidChance(float Value) => Value >= 0f && Value <= 1f && ManifestEncoding.CanEncode(Value);
        /// <summary>
        /// Returns the first index whose element compares equal under Unity's object equality, or
        /// -1 when none does.
        /// </summary>
        private static int IndexOf(IReadOnlyList<GameObject> Values, GameObject Target) { for (int i = 0; i < Values.Count; i++) if (Values[i] == Target) return i; return -1; }
    }
}
