/*
 * Checks one luggage authoring component in a biome template against strict placement and
 * component-shape rules, then freezes its settings and its component bindings into an immutable
 * contract. Create runs every check and builds the contract. ValidateAuthoredReplacement then
 * cross-checks replacement targets against the other contracts of the same biome. ResolveExternal
 * binds custom items and native contents, and only after it succeeds can Resolve or
 * ResolveGenerated produce a ResolvedLuggage or WriteManifest emit the external section.
 * ResolvedContents, NativeReplacementFingerprint and ExternalResolved are the only state that
 * changes after construction, and ClearExternal resets all three together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library {
    /// <summary>
    /// Every field except the three external-resolution members is set once by the private
    /// constructor, and only after Create has accepted the source.
    /// </summary>
    internal sealed class LuggageContract {
        /// <summary>
        /// Decides the root that bindings are resolved against, which rules ValidPlacement applies,
        /// and the first manifest byte.
        /// </summary>
        private readonly LuggagePlacement Placement;
        /// <summary>
        /// Each binding records a component relative to a root: the template for fixed luggage, the
        /// luggage's own transform for generated candidates.
        /// </summary>
        private readonly ComponentBinding<JalletixLuggageAuthoring> AuthoringBinding;
        private readonly ComponentBinding<Luggage> LuggageBinding;
        private readonly ComponentBinding<Photon.Pun.PhotonView> ViewBinding;
        private readonly ComponentBinding<Animator> AnimatorBinding;
        /// <summary>
        /// Null for generated candidates; for fixed luggage it binds CampfireRoot relative to the
        /// template.
        /// </summary>
        private readonly TransformBinding FixedOwnerBinding;
        /// <summary>
        /// Null when the authoring has no ActivateOnOpen object.
        /// </summary>
        private readonly ObjectBinding ActivateOnOpenBinding;
        /// <summary>
        /// Null unless this luggage replaces another authored luggage; Create never sets both this
        /// and a native replacement ID.
        /// </summary>
        private readonly ComponentBinding<JalletixLuggageAuthoring> ReplacesAuthoredBinding;
        private readonly LuggageSpawnGroupContract[] SpawnGroups;
        private readonly WeightedLuggageItemContract[] CustomItems;
        private readonly JalletixLuggageContentsMode ContentsMode;
        /// <summary>
        /// Null when the biome behavior gives no native compatibility; that rejects
        /// NativeProgression in Create and HeightBased native contents in ResolveExternal.
        /// </summary>
        private readonly NativeCompatibility? Compatibility;
        private readonly JalletixLuggageRepeatMode RepeatMode;
        /// <summary>
        /// May be null because the authoring's controller is optional. The runtime controller below
        /// is whatever the Animator actually held at Create, and validation compares both.
        /// </summary>
        private readonly RuntimeAnimatorController AuthoredAnimatorController;
        private readonly RuntimeAnimatorController RuntimeAnimatorController;
        private readonly string DisplayName;
        private readonly string NativeContentsId;
        private readonly string NativeReplacementId;
        private readonly float OpenTime;
        private readonly float SpawnChance;
        /// <summary>
        /// Set together with ExternalResolved by ResolveExternal and reset by ClearExternal;
        /// ResolveCore and the full manifest refuse to run while the flag is false.
        /// </summary>
        private NativeLuggageContents ResolvedContents;
        private bool ExternalResolved;

        /// <summary>
        /// Only Create calls this, after every check has passed, so the contract never holds
        /// unvalidated values.
        /// </summary>
        private LuggageContract(LuggagePlacement Placement,
                                ComponentBinding<JalletixLuggageAuthoring> AuthoringBinding,
                                ComponentBinding<Luggage> LuggageBinding,
                                ComponentBinding<Photon.Pun.PhotonView> ViewBinding,
                                ComponentBinding<Animator> AnimatorBinding,
                                TransformBinding FixedOwnerBinding,
                                ObjectBinding ActivateOnOpenBinding,
                                ComponentBinding<JalletixLuggageAuthoring> ReplacesAuthoredBinding,
                                LuggageSpawnGroupContract[] SpawnGroups,
                                WeightedLuggageItemContract[] CustomItems,
                                JalletixLuggageContentsMode ContentsMode,
                                NativeCompatibility? Compatibility,
                                JalletixLuggageRepeatMode RepeatMode,
                                RuntimeAnimatorController AuthoredAnimatorController,
                                RuntimeAnimatorController RuntimeAnimatorController,
                                string Id,
                                string DisplayName,
                                string NativeContentsId,
                                string ReplacesNativeId,
                                float OpenTime,
                                float SpawnChance) {
            this.Placement = Placement;
            this.AuthoringBinding = AuthoringBinding;
            this.LuggageBinding = LuggageBinding;
            this.ViewBinding = ViewBinding;
            this.AnimatorBinding = AnimatorBinding;
            this.FixedOwnerBinding = FixedOwnerBinding;
            this.ActivateOnOpenBinding = ActivateOnOpenBinding;
            this.ReplacesAuthoredBinding = ReplacesAuthoredBinding;
            this.SpawnGroups = SpawnGroups;
            this.CustomItems = CustomItems;
            this.ContentsMode = ContentsMode;
            this.Compatibility = Compatibility;
            this.RepeatMode = RepeatMode;
            this.AuthoredAnimatorController = AuthoredAnimatorController;
            this.RuntimeAnimatorController = RuntimeAnimatorController;
            this.Id = Id;
            this.DisplayName = DisplayName;
            this.NativeContentsId = NativeContentsId;
            // The parameter shares its name with the ReplacesNativeId property, so the value goes
            // into the NativeReplacementId field that the property reads.
            NativeReplacementId = ReplacesNativeId;
            this.OpenTime = OpenTime;
            this.SpawnChance = SpawnChance;
        }

        /// <summary>
        /// Returns the component captured at Create, not one re-resolved from a root.
        /// </summary>
        internal JalletixLuggageAuthoring Source => AuthoringBinding.Source;
        internal bool Generated => Placement == LuggagePlacement.GeneratedCandidate;
        internal GameObject Root => Source.gameObject;
        internal string Id { get; }
        internal JalletixLuggageAuthoring ReplacesAuthored => ReplacesAuthoredBinding?.Source;
        internal string ReplacesNativeId => NativeReplacementId;
        /// <summary>
        /// Counts either kind of replacement target; Create forbids having both.
        /// </summary>
        internal bool HasReplacement => ReplacesAuthoredBinding != null ||
                                        ReplacesNativeId.Length != 0;
        /// <summary>
        /// False only for CustomItems contents with no native replacement ID, which is the one case
        /// where ResolveExternal never touches the native catalog.
        /// </summary>
        internal bool RequiresNativeCatalog => ContentsMode != JalletixLuggageContentsMode.CustomItems ||
                                               ReplacesNativeId.Length != 0;
        internal NativeLuggageFingerprint NativeReplacementFingerprint { get; private set; }

        /// <summary>
        /// Runs its checks in a fixed order and throws ArgumentException at the first failure, so a
        /// broken source never produces a contract.
        /// </summary>
        internal static LuggageContract Create(Transform Template,
                                               Transform CampfireRoot,
                                               JalletixBiomeBehavior Behavior,
                                               BiomeId BiomeId,
                                               JalletixLuggageAuthoring Source,
                                               AuthoringCandidateGraph Graph) {
            // Uses Unity's overloaded bool, which also catches destroyed objects.
            if (!Source) {
                throw new ArgumentException(
                    string.Concat("Biome '", BiomeId, "' contains destroyed luggage authoring."),
                    nameof(Source));
            }
            var Root = Source.gameObject;
            // Fixed means the luggage lies under the template; Generated means its root is a
            // candidate in the graph. Exactly one must hold, so being in both or in neither is
            // rejected.
            var Fixed = TransformOwnership.Contains(Template, Source.transform);
            var Generated = Graph.Contains(Root);
            if (Fixed == Generated) {
                throw new ArgumentException(
                    string.Concat("Biome '", BiomeId,
                                  "' luggage '", Source.Id,
                                  "' must be one fixed root or one exact generated candidate root."),
                    nameof(Source));
            }
            LuggagePlacement Placement;
            Transform Owner = null;
            if (Generated) {
                Placement = LuggagePlacement.GeneratedCandidate;
            } else {
                // The luggage must be a strict descendant of CampfireRoot; CampfireRoot itself is
                // rejected.
                if (Source.transform == CampfireRoot ||
                    !TransformOwnership.Contains(CampfireRoot, Source.transform)) {
                    throw new ArgumentException(
                        string.Concat("Biome '", BiomeId, "' luggage '", Source.Id,
                                      "' must belong strictly under CampfireRoot."),
                        nameof(Source));
                }
                Placement = LuggagePlacement.FixedCampfire;
                Owner = CampfireRoot;
            }
            if (!JalletixAuthoringValueContract.IsLocalId(Source.Id) ||
                !JalletixAuthoringValueContract.IsDisplayText(Source.DisplayName)) {
                throw new ArgumentException(
                    string.Concat("Biome '", BiomeId, "' luggage ID or display name is invalid."),
                    nameof(Source));
            }
            if (!JalletixAuthoringValueContract.IsDefined(Source.ContentsMode) ||
                !JalletixAuthoringValueContract.IsDefined(Source.RepeatMode) ||
                !JalletixAuthoringValueContract.ValidLuggageContents(
                    Source.ContentsMode, Source.CustomItems.Count, Source.NativeContentsId)) {
                throw new ArgumentException(
                    string.Concat("Biome '", BiomeId, "' luggage '", Source.Id,
                                  "' has an invalid contents or repeat mode."),
                    nameof(Source));
            }
            // OpenTime must be positive and SpawnChance must be within 0 to 1 inclusive. Both must
            // also pass CanEncodeExactly, because both are later written with
            // ManifestEncoding.WriteScalar.
            if (!JalletixAuthoringValueContract.CanEncodeExactly(Source.OpenTime) ||
                Source.OpenTime <= 0f ||
                !JalletixAuthoringValueContract.CanEncodeExactly(Source.SpawnChance) ||
                Source.SpawnChance < 0f || Source.SpawnChance > 1f) {
                throw new ArgumentException(
                    string.Concat("Biome '", BiomeId, "' luggage '", Source.Id,
                                  "' has an invalid open time or spawn chance."),
                    nameof(Source));
            }
            // The final flag is true for the contents ID whenever the mode is not NativeLuggage,
            // and always true for the replacement ID.
            BiomeAuthoringContract.RequireToken(
                Source.NativeContentsId, BiomeId, "native luggage contents ID",
                Source.ContentsMode != JalletixLuggageContentsMode.NativeLuggage);
            BiomeAuthoringContract.RequireToken(
                Source.ReplacesNativeId, BiomeId, "native luggage replacement ID", true);
            // Only one replacement kind is allowed, which keeps HasReplacement unambiguous.
            if (Source.ReplacesAuthored && Source.ReplacesNativeId.Length != 0) {
                throw new ArgumentException(
                    string.Concat("Biome '", BiomeId, "' luggage '", Source.Id,
                                  "' cannot replace authored and native luggage together."),
                    nameof(Source));
            }
            if (ReferenceEquals(Source.ReplacesAuthored, Source)) {
                throw new ArgumentException(
                    string.Concat("Biome '", BiomeId, "' luggage '", Source.Id,
                                  "' cannot replace itself."),
                    nameof(Source));
            }
            // A null result forbids NativeProgression here and HeightBased native contents in
            // ResolveExternal.
            NativeCompatibility? Compatibility = JalletixBiomeBehaviorCompatibility.Resolve(Behavior);
            if (Source.ContentsMode == JalletixLuggageContentsMode.NativeProgression && !Compatibility.HasValue) {
                throw new ArgumentException(
                    string.Concat("Authored biome '", BiomeId, "' luggage '", Source.Id,
                                  "' has no native progression contents."),
                    nameof(Source));
            }
            // Generated candidates must be active, have SpawnChance exactly 1 and replace nothing.
            // Fixed luggage must be inactive, discoverable from CampfireRoot through its parents,
            // and have no prop spawner or configuration branch on that path. For example, a
            // generated candidate with SpawnChance 0.5 is rejected.
            if (Generated
                    ? !Root.activeSelf ||
                      Source.SpawnChance != 1f ||
                      Source.ReplacesAuthored || Source.ReplacesNativeId.Length != 0
                    : Root.activeSelf || !TransformOwnership.ParentDiscoverable(Owner, Source.transform) ||
                      TransformOwnership.HasPropSpawnerInPath(Owner, Source.transform) ||
                      TransformOwnership.HasConfigurationBranch(Owner, Source.transform)) {
                throw new ArgumentException(
                    string.Concat("Biome '", BiomeId, "' luggage '", Source.Id,
                                  "' violates its placement ownership contract."),
                    nameof(Source));
            }
            // GetComponents also returns disabled components, so a second disabled authoring
            // component still fails the count.
            var Components = Root.GetComponents<JalletixLuggageAuthoring>();
            if (!Source.enabled || Components.Length != 1) {
                throw new ArgumentException(
                    string.Concat("Biome '", BiomeId, "' luggage '", Source.Id,
                                  "' must own one enabled luggage authoring component."),
                    nameof(Source));
            }
            var NativeComponents = Root.GetComponents<Luggage>();
            var Views = Root.GetComponents<Photon.Pun.PhotonView>();
            var Animators = Root.GetComponents<Animator>();
            // The root must hold exactly one enabled, closed Luggage of the exact Luggage type, so
            // subclasses fail. It also needs one enabled PhotonView still at ViewID 0 and one
            // enabled Animator with a controller that equals the authored controller when one is
            // set. Counts over the whole subtree, inactive objects included, forbid extra copies
            // of these components and any Item, Campfire or RespawnChest.
            if (NativeComponents.Length != 1 || !NativeComponents[0] ||
                NativeComponents[0].GetType() != typeof(Luggage) ||
                !NativeComponents[0].enabled || NativeComponents[0].IsOpen ||
                !(Views.Length == 1 && Views[0] && Views[0].enabled && Views[0].ViewID == 0) ||
                !(Animators.Length == 1 && Animators[0] && Animators[0].enabled &&
                  Animators[0].runtimeAnimatorController &&
                  (!Source.AnimatorController ||
                   Animators[0].runtimeAnimatorController == Source.AnimatorController)) ||
                Root.GetComponentsInChildren<Luggage>(true).Length != 1 ||
                Root.GetComponentsInChildren<Photon.Pun.PhotonView>(true).Length != 1 ||
                Root.GetComponentsInChildren<Animator>(true).Length != 1 ||
                Root.GetComponentsInChildren<Item>(true).Length != 0 ||
                Root.GetComponentsInChildren<global::Campfire>(true).Length != 0 ||
                Root.GetComponentsInChildren<RespawnChest>(true).Length != 0) {
                throw new ArgumentException(
                    string.Concat("Biome '", BiomeId, "' luggage '", Source.Id,
                                  "' does not match its staged PEAK interaction shape."),
                    nameof(Source));
            }
            // Optional. Presentations is null when no object is set, and the later checks then
            // skip exclusion.
            var Presentation = Source.ActivateOnOpen;
            var Presentations = Presentation ? Presentation.transform : null;
            // Spawn groups and custom items are built before the presentation checks, so their own
            // errors surface first.
            var Groups = LuggageSpawnGroupContract.CreateAll(
                Source, Root.transform, Presentations, BiomeId);
            var CustomEntries = WeightedLuggageItemContract.CreateAll(Source, BiomeId);
            // The root must still be visible and collidable without the presentation subtree, the
            // open object must meet ValidActivateOnOpen's rules, and the staged spawn groups must
            // match the native Luggage using percentageOdds.
            if (!ValidRootPresentation(Root.transform, Presentations) ||
                !ValidActivateOnOpen(Source, Presentation) ||
                !JalletixStagedLuggageShapeContract.Matches(
                    NativeComponents[0], Source, Group => Group.percentageOdds)) {
                throw new ArgumentException(
                    string.Concat("Biome '", BiomeId, "' luggage '", Source.Id,
                                  "' has invalid presentation, open activation, or staged spawn groups."),
                    nameof(Source));
            }
            ComponentBinding<JalletixLuggageAuthoring> AuthoredTarget = null;
            // Only fixed luggage may replace authored luggage, and the target must sit under the
            // same template. Generated sources with a target were already rejected by the
            // placement check.
            if (Source.ReplacesAuthored) {
                if (!Fixed || !TransformOwnership.Contains(Template, Source.ReplacesAuthored.transform)) {
                    throw new ArgumentException(
                        string.Concat("Biome '", BiomeId, "' luggage '", Source.Id,
                                      "' has a foreign or generated authored replacement target."),
                        nameof(Source));
                }
                AuthoredTarget = ComponentBinding<JalletixLuggageAuthoring>.Create(
                    Template, Source.ReplacesAuthored);
            }
            // Generated bindings are relative to the candidate's own transform, so
            // ResolveGenerated can reuse them on a runtime instance by passing its transform.
            var BindingRoot = Generated ? Source.transform : Template;
            return new LuggageContract(
                Placement,
                ComponentBinding<JalletixLuggageAuthoring>.Create(BindingRoot, Source),
                ComponentBinding<Luggage>.Create(BindingRoot, NativeComponents[0]),
                ComponentBinding<Photon.Pun.PhotonView>.Create(BindingRoot, Views[0]),
                ComponentBinding<Animator>.Create(BindingRoot, Animators[0]),
                (object)Owner == null ? null : TransformBinding.Create(Template, Owner),
                Presentation == null ? null : ObjectBinding.Create(BindingRoot, Presentation),
                AuthoredTarget,
                Groups,
                CustomEntries,
                Source.ContentsMode,
                Compatibility,
                Source.RepeatMode,
                Source.AnimatorController,
                Animators[0].runtimeAnimatorController,
                Source.Id,
                Source.DisplayName,
                Source.NativeContentsId,
                Source.ReplacesNativeId,
                Source.OpenTime,
                Source.SpawnChance);
        }

        /// <summary>
        /// Needs the contracts of every luggage in the biome. The target must be registered, fixed,
        /// and without a replacement of its own, so chains stop at one step: if A replaces B and B
        /// replaces C, A is rejected.
        /// </summary>
        internal void ValidateAuthoredReplacement(
            IReadOnlyDictionary<JalletixLuggageAuthoring, LuggageContract> Contracts,
            BiomeId BiomeId) {
            if (ReplacesAuthoredBinding == null) {
                return;
            }
            if (!Contracts.TryGetValue(ReplacesAuthoredBinding.Source, out var Target) ||
                Target.Generated || Target.HasReplacement) {
                throw new ArgumentException(
                    string.Concat("Biome '", BiomeId, "' luggage '", Id,
                                  "' has an invalid authored replacement target."),
                    "source");
            }
        }

        /// <summary>
        /// Clears first so no earlier resolution survives. On any failure it clears again and
        /// rethrows, leaving ExternalResolved false.
        /// </summary>
        internal void ResolveExternal(
            ItemDatabaseCatalog Items,
            NativeLuggageCatalog Native,
            BiomeId BiomeId) {
            // Thrown lazily and only by branches that need the catalog, so a null Native is
            // accepted for CustomItems contents without a native replacement ID.
            System.InvalidOperationException MissingCatalog(BiomeId IdValue) =>
                new System.InvalidOperationException(
                    string.Concat("Biome '", IdValue, "' luggage '", Id,
                                  "' cannot resolve native contents before PEAK's canonical luggage catalog exists."));
            ClearExternal();
            try {
                // Each custom item must resolve to a distinct runtime GameObject; HashSet.Add
                // returns false on the second item sharing one, which aborts resolution.
                var Runtime = new HashSet<GameObject>();
                foreach (var Item in CustomItems) {
                    Item.ResolveExternal(Items, BiomeId, Id);
                    if (!Runtime.Add(Item.ResolveRuntime(BiomeId, Id))) {
                        throw new InvalidOperationException(
                            string.Concat("Biome '", BiomeId, "' luggage '", Id,
                                          "' custom items resolve to one ItemDatabase identity."));
                    }
                }
                // Progression and named native contents come from the catalog; CustomItems mode
                // leaves Contents null. Any value outside the three known modes throws.
                var Contents = ContentsMode switch {
                    JalletixLuggageContentsMode.NativeProgression =>
                        (Native ?? throw MissingCatalog(BiomeId)).ResolveProgression(
                            string.Concat("Biome '", BiomeId, "' luggage '", Id,
                                          "' progression contents")),
                    JalletixLuggageContentsMode.NativeLuggage =>
                        (Native ?? throw MissingCatalog(BiomeId)).ResolveContents(
                            NativeContentsId,
                            string.Concat("Biome '", BiomeId, "' luggage '", Id,
                                          "' native contents")),
                    JalletixLuggageContentsMode.CustomItems => null,
                    _ => throw new InvalidOperationException(
                        string.Concat("Biome '", BiomeId, "' luggage '", Id,
                                      "' contents mode is outside the sealed model."))
                };
                // HeightBased native contents are accepted only when the biome behavior supplied
                // native compatibility.
                if (ContentsMode == JalletixLuggageContentsMode.NativeLuggage &&
                    Contents != null && Contents.HeightBased && !Compatibility.HasValue) {
                    throw new InvalidOperationException(
                        string.Concat("Authored biome '", BiomeId, "' luggage '", Id,
                                      "' cannot use HeightBased native luggage contents."));
                }
                ResolvedContents = Contents;
                // The fingerprint stays null when there is no native replacement ID; otherwise the
                // ID must resolve in the native catalog.
                NativeReplacementFingerprint = ReplacesNativeId.Length == 0
                    ? null
                    : (Native ?? throw MissingCatalog(BiomeId)).Resolve(
                        ReplacesNativeId,
                        string.Concat("Biome '", BiomeId, "' luggage '", Id,
                                      "' native replacement")).Fingerprint;
                // Set last, so the flag is true only when every step above has succeeded.
                ExternalResolved = true;
            } catch {
                ClearExternal();
                throw;
            }
        }

        /// <summary>
        /// Also resets each custom item's external state, so the items and the contract never
        /// disagree about being resolved.
        /// </summary>
        internal void ClearExternal() {
            foreach (var Item in CustomItems) {
                Item.ClearExternal();
            }
            ResolvedContents = null;
            NativeReplacementFingerprint = null;
            ExternalResolved = false;
        }

        /// <summary>
        /// Fixed luggage resolves against the given template with no expected instance.
        /// </summary>
        internal ResolvedLuggage Resolve(Transform Template, BiomeId BiomeId) {
            if (Generated) {
                throw new InvalidOperationException(
                    string.Concat("Biome '", BiomeId, "' generated luggage '", Id,
                                  "' cannot resolve as a fixed root."));
            }
            return ResolveCore(Template, null, BiomeId);
        }

        /// <summary>
        /// Binds a generated contract to one runtime copy. The runtime component is passed both as
        /// the binding root and as the expected match.
        /// </summary>
        internal ResolvedLuggage ResolveGenerated(
            JalletixLuggageAuthoring Runtime, BiomeId BiomeId) {
            if (!Generated || !Runtime) {
                throw new InvalidOperationException(
                    string.Concat("Biome '", BiomeId, "' generated luggage '", Id,
                                  "' has an invalid runtime root."));
            }
            return ResolveCore(Runtime.transform, Runtime, BiomeId);
        }

        private ResolvedLuggage ResolveCore(
            Transform BindingRoot,
            JalletixLuggageAuthoring Expected,
            BiomeId BiomeId) {
            // Resolution needs sealed external contents because ResolvedContents and the
            // fingerprint are copied into the result.
            if (!ExternalResolved) {
                throw new InvalidOperationException(
                    string.Concat("Biome '", BiomeId, "' luggage '", Id,
                                  "' external contents were not sealed."));
            }
            var Value = AuthoringBinding.Resolve(
                BindingRoot, BiomeId, "luggage authoring");
            // The authoring found from the runtime root must be the runtime component itself. The
            // object cast skips Unity's null overload, so only a missing Expected skips the check.
            if ((object)Expected != null && !ReferenceEquals(Value, Expected)) {
                throw new InvalidOperationException(
                    string.Concat("Biome '", BiomeId, "' generated luggage '", Id,
                                  "' changed its runtime binding."));
            }
            var Native = LuggageBinding.Resolve(
                BindingRoot, BiomeId, "PEAK luggage");
            var View = ViewBinding.Resolve(
                BindingRoot, BiomeId, "luggage PhotonView");
            var Animator = AnimatorBinding.Resolve(
                BindingRoot, BiomeId, "luggage Animator");
            var FixedOwner = FixedOwnerBinding?.ResolveValidated(
                BindingRoot, BiomeId.Value, "luggage feature root");
            var ActivateOnOpen = ActivateOnOpenBinding?.Resolve(
                BindingRoot, BiomeId, "luggage open presentation");
            var ReplacesAuthored = ReplacesAuthoredBinding?.Resolve(
                BindingRoot, BiomeId, "luggage authored replacement");
            // Re-runs every shape and value check on the resolved components before anything is
            // handed out.
            ValidateResolved(Value, Native, View, Animator, FixedOwner,
                             ActivateOnOpen, ReplacesAuthored, BiomeId);
            // This local array shadows the CustomItems field; the field is reached through this.
            var CustomItems = new ResolvedLuggageItem[this.CustomItems.Length];
            for (var Index = 0; Index < CustomItems.Length; ++Index) {
                CustomItems[Index] = this.CustomItems[Index].Resolve(BiomeId, Id);
            }
            return new ResolvedLuggage(
                Value, Native, Value.gameObject, Generated, SpawnChance,
                ReplacesAuthored, CustomItems, ResolvedContents, NativeReplacementFingerprint);
        }

        /// <summary>
        /// Checks the captured source objects before sealing, using the same root choice as Create;
        /// the owner and authored-replacement bindings stay relative to the template.
        /// </summary>
        internal void Validate(Transform Template, BiomeId BiomeId, AuthoringCandidateGraph Graph) {
            var Root = Generated ? Source.transform : Template;
            AuthoringBinding.Validate(Root, BiomeId, "luggage authoring");
            LuggageBinding.Validate(Root, BiomeId, "PEAK luggage");
            ViewBinding.Validate(Root, BiomeId, "luggage PhotonView");
            AnimatorBinding.Validate(Root, BiomeId, "luggage Animator");
            FixedOwnerBinding?.Validate(Template, BiomeId.Value, "luggage feature root");
            ActivateOnOpenBinding?.Validate(Root, BiomeId, "luggage open presentation");
            ReplacesAuthoredBinding?.Validate(Template, BiomeId, "luggage authored replacement");
            // The placement kind must not have flipped, and the source PhotonView must still have
            // ViewID 0.
            if (Graph.Contains(Source.gameObject) != Generated ||
                ViewBinding.Source.ViewID != 0) {
                throw new InvalidOperationException(
                    string.Concat("Biome '", BiomeId, "' luggage '", Id,
                                  "' changed its placement or source PhotonView before sealing."));
            }
            // Passes the components captured at Create, so the snapshot is compared with its own
            // live source.
            ValidateResolved(Source, LuggageBinding.Source, ViewBinding.Source,
                             AnimatorBinding.Source,
                             FixedOwnerBinding?.Source,
                             ActivateOnOpenBinding?.Source,
                             ReplacesAuthoredBinding?.Source,
                             BiomeId);
        }

        /// <summary>
        /// Compares a live component set with the snapshot taken at Create. Floats are compared
        /// with Equals, and activeSelf must equal Generated: generated luggage is active, fixed
        /// luggage inactive.
        /// </summary>
        private void ValidateResolved(
            JalletixLuggageAuthoring Value,
            Luggage Native,
            Photon.Pun.PhotonView View,
            Animator Animator,
            Transform FixedOwner,
            GameObject ActivateOnOpen,
            JalletixLuggageAuthoring ReplacesAuthored,
            BiomeId BiomeId) {
            // Both controllers are compared: the authored reference on the authoring and the
            // Animator's actual controller, which Create captured. The subtree counts repeat
            // Create's shape rules.
            if (!Value.enabled || Value.GetComponents<JalletixLuggageAuthoring>().Length != 1 ||
                Value.Id != Id || Value.DisplayName != DisplayName ||
                Value.ContentsMode != ContentsMode ||
                Value.RepeatMode != RepeatMode ||
                Value.NativeContentsId != NativeContentsId ||
                Value.ReplacesNativeId != NativeReplacementId ||
                Value.ReplacesAuthored != ReplacesAuthored ||
                !Value.OpenTime.Equals(OpenTime) ||
                !Value.SpawnChance.Equals(SpawnChance) ||
                Value.AnimatorController != AuthoredAnimatorController ||
                Value.ActivateOnOpen != ActivateOnOpen ||
                Value.SpawnGroups.Count != SpawnGroups.Length ||
                Value.CustomItems.Count != CustomItems.Length ||
                Value.gameObject.activeSelf != Generated ||
                Native.gameObject != Value.gameObject ||
                View.gameObject != Value.gameObject ||
                Animator.gameObject != Value.gameObject ||
                !Native.enabled || !View.enabled || !Animator.enabled ||
                Animator.runtimeAnimatorController != RuntimeAnimatorController ||
                Value.gameObject.GetComponentsInChildren<Luggage>(true).Length != 1 ||
                Value.gameObject.GetComponentsInChildren<Photon.Pun.PhotonView>(true).Length != 1 ||
                Value.gameObject.GetComponentsInChildren<Animator>(true).Length != 1 ||
                Value.gameObject.GetComponentsInChildren<Item>(true).Length != 0 ||
                Value.gameObject.GetComponentsInChildren<global::Campfire>(true).Length != 0 ||
                Value.gameObject.GetComponentsInChildren<RespawnChest>(true).Length != 0 ||
                !ValidPlacement(Value.transform, FixedOwner) ||
                !ValidRootPresentation(
                    Value.transform,
                    ActivateOnOpen ? ActivateOnOpen.transform : null) ||
                !ValidActivateOnOpen(Value, ActivateOnOpen) ||
                !JalletixStagedLuggageShapeContract.Matches(
                    Native, Value, Group => Group.percentageOdds)) {
                throw new InvalidOperationException(
                    string.Concat("Biome '", BiomeId, "' luggage '", Id,
                                  "' does not match its registered contract."));
            }
            // The count checks above make the lists the same length, so index pairs line up. The
            // order of groups and items matters.
            for (var Index = 0; Index < SpawnGroups.Length; ++Index) {
                SpawnGroups[Index].Validate(
                    Value.SpawnGroups[Index],
                    Value.transform,
                    ActivateOnOpen ? ActivateOnOpen.transform : null,
                    BiomeId, Id);
            }
            for (var Index = 0; Index < CustomItems.Length; ++Index) {
                CustomItems[Index].Validate(Value.CustomItems[Index], BiomeId, Id);
            }
        }

        /// <summary>
        /// The full manifest includes the external section and needs ResolveExternal to have
        /// succeeded.
        /// </summary>
        internal void WriteManifest(BinaryWriter Writer) {
            WriteManifest(Writer, true);
        }

        /// <summary>
        /// The source manifest stops after the flag and works before external resolution.
        /// </summary>
        internal void WriteSourceManifest(BinaryWriter Writer) {
            WriteManifest(Writer, false);
        }

        /// <summary>
        /// The field order is fixed. Each optional part is written as a bool presence flag followed
        /// by its payload only when present, so reordering lines changes the bytes.
        /// </summary>
        private void WriteManifest(BinaryWriter Writer, bool External) {
            Writer.Write((byte)Placement);
            AuthoringBinding.WriteManifest(Writer);
            LuggageBinding.WriteManifest(Writer);
            ViewBinding.WriteManifest(Writer);
            AnimatorBinding.WriteManifest(Writer);
            Writer.Write(FixedOwnerBinding != null);
            FixedOwnerBinding?.WriteManifest(Writer);
            Writer.Write(Id);
            Writer.Write(DisplayName);
            Writer.Write(SpawnGroups.Length);
            foreach (var Group in SpawnGroups) {
                Group.WriteManifest(Writer);
            }
            // The reference test writes the name only when an authored controller was captured.
            Writer.Write((object)AuthoredAnimatorController != null);
            if ((object)AuthoredAnimatorController != null) {
                Writer.Write(AuthoredAnimatorController.name);
            }
            // Always written; Create only accepts Animators whose controller is set.
            Writer.Write(RuntimeAnimatorController.name);
            ManifestEncoding.WriteScalar(Writer, OpenTime);
            Writer.Write(ActivateOnOpenBinding != null);
            ActivateOnOpenBinding?.WriteManifest(Writer);
            Writer.Write((byte)ContentsMode);
            Writer.Write(CustomItems.Length);
            foreach (var Item in CustomItems) {
                Item.WriteManifest(Writer);
            }
            Writer.Write(NativeContentsId);
            Writer.Write((byte)RepeatMode);
            ManifestEncoding.WriteScalar(Writer, SpawnChance);
            Writer.Write(ReplacesAuthoredBinding != null);
            ReplacesAuthoredBinding?.WriteManifest(Writer);
            Writer.Write(NativeReplacementId);
            // Records which variant follows, so a reader can tell the source manifest from the
            // full one.
            Writer.Write(External);
            if (!External) {
                return;
            }
            if (!ExternalResolved) {
                throw new InvalidOperationException(
                    "Luggage '" + Id + "' external contents were not sealed.");
            }
            // Each external value gets its own presence flag; ResolvedContents is null for
            // CustomItems contents.
            Writer.Write(ResolvedContents != null);
            ResolvedContents?.Fingerprint.WriteManifest(Writer);
            Writer.Write(NativeReplacementFingerprint != null);
            NativeReplacementFingerprint?.WriteManifest(Writer);
        }

        /// <summary>
        /// Mirrors Create's placement check for any resolved root. For fixed luggage, FixedOwner
        /// must be a live transform and Placement must still be FixedCampfire.
        /// </summary>
        private bool ValidPlacement(Transform Root, Transform FixedOwner) {
            if (Generated) {
                return (object)FixedOwner == null && Root.gameObject.activeSelf &&
                       SpawnChance.Equals(1f) &&
                       ReplacesAuthoredBinding == null && ReplacesNativeId.Length == 0;
            }
            return FixedOwner && !Root.gameObject.activeSelf &&
                   TransformOwnership.ParentDiscoverable(FixedOwner, Root) &&
                   !TransformOwnership.HasPropSpawnerInPath(FixedOwner, Root) &&
                   !TransformOwnership.HasConfigurationBranch(FixedOwner, Root) &&
                   Placement == LuggagePlacement.FixedCampfire;
        }

        /// <summary>
        /// Needs at least one enabled renderer and one enabled non-trigger collider that are active
        /// below the root and outside the excluded subtree. The renderer loop runs first and
        /// returns false early, so a root whose only renderers sit under the presentation fails
        /// without checking colliders.
        /// </summary>
        private static bool ValidRootPresentation(Transform Root, Transform Excluded) {
            var Rendered = false;
            foreach (var Renderer in Root.GetComponentsInChildren<Renderer>(true)) {
                if (Renderer && Renderer.enabled &&
                    ((object)Excluded == null || !TransformOwnership.Contains(Excluded, Renderer.transform)) &&
                    FinalForceAuthoringContract.ActiveBelow(
                        Renderer.transform, Root, null)) {
                    Rendered = true;
                    break;
                }
            }
            if (!Rendered) {
                return false;
            }
            foreach (var Collider in Root.GetComponentsInChildren<Collider>(true)) {
                if (Collider && Collider.enabled && !Collider.isTrigger &&
                    ((object)Excluded == null ||
                     !TransformOwnership.Contains(Excluded, Collider.transform)) &&
                    FinalForceAuthoringContract.ActiveBelow(
                        Collider.transform, Root, null)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Having no open object is valid. Otherwise it must be a strict, inactive descendant whose
        /// parent is active below the root, so opening only toggles this one object.
        /// </summary>
        private static bool ValidActivateOnOpen(JalletixLuggageAuthoring Source,
                                                GameObject ActivateOnOpen) {
            if (!ActivateOnOpen) {
                return true;
            }
            var Root = Source.transform;
            var Presentation = ActivateOnOpen.transform;
            if (Presentation == Root ||
                !TransformOwnership.Contains(Root, Presentation) ||
                ActivateOnOpen.activeSelf || !Presentation.parent ||
                !FinalForceAuthoringContract.ActiveBelow(Presentation.parent, Root, null)) {
                return false;
            }
            // The presentation may not overlap any spawn point, so toggling it cannot affect where
            // items appear.
            foreach (var Group in Source.SpawnGroups) {
                foreach (var Point in Group.Points) {
                    if (Point && TransformOwnership.Overlaps(Presentation, Point)) {
                        return false;
                    }
                }
            }
            // Only inert visuals are allowed: Transform, MeshFilter, Renderer, Light, LODGroup,
            // non-looping particle systems and audio sources with a clip that do not loop. Any
            // other component fails the check.
            foreach (var Component in ActivateOnOpen.GetComponentsInChildren<Component>(true)) {
                // A missing or destroyed component entry fails the check.
                if (!Component) {
                    return false;
                }
                if (Component is Transform or MeshFilter or Renderer or Light or LODGroup) {
                    continue;
                }
                if (Component is ParticleSystem Particles) {
                    if (Particles.main.loop) {
                        return false;
                    }
                    continue;
                }
                if (Component is AudioSource Audio) {
                    if (!Audio.clip || Audio.loop) {
                        return false;
                    }
                    continue;
                }
                return false;
            }
            return true;
        }
    }
}
