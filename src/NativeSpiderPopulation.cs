/*
 * Gives spiders inside placed segments their own SpiderManager by mapping each segment container,
 * its manager and each registered spider to one shared Population record held in weak tables.
 * Prepare adopts the single manager already under a container. When a spider's Start runs, the
 * transpiled registration picks its manager: first by walking up the spider's parents, then by
 * scanning the current run's slots (creating a hidden manager if needed), and finally by using the
 * native singleton or a lazily created global one. Harmony prefixes then skip the native Awake for
 * adopted managers and gate their Update on the run's spawn readiness for that occurrence. They
 * also replace ground casts for registered spiders and route those spiders' OnDestroy to the
 * owning manager.
 */
namespace JALLETIX.Library
{
    using HarmonyLib;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Runtime.CompilerServices;
    using UnityEngine;

    // Native spiders register with their enclosing authored segment rather than
    // a global root. That gives every cloned manifest class an isolated
    // population while leaving non-JALLETIX scenes on PEAK's original singleton.
    internal static class NativeSpiderPopulation
    {
        /// <summary>
        /// Global manager created on first need when no native singleton exists, and reused while
        /// the Unity object is alive.
        /// </summary>
        private static SpiderManager fallbackManager;

        /// <summary>
        /// Adopts the one SpiderManager found under the occurrence's container, inactive ones
        /// included, as that container's population. A second call for the same container returns
        /// early, which also keeps the weak table's Add from throwing on a duplicate key. A
        /// container with no manager is left alone, and one with two or more throws.
        /// </summary>
        internal static void Prepare(MapRun Run, FeatureOccurrence Occurrence)
        {
            if (Roots.TryGetValue(Occurrence.Container, out _))
                return;

            SpiderManager[] Managers =
                Occurrence.Container.GetComponentsInChildren<SpiderManager>(true);

            if (Managers.Length == 0)
                return;

            if (Managers.Length != 1)
            {
                throw new System.InvalidOperationException(
                    "A cloned native spider occurrence must own exactly one SpiderManager.");
            }

            Population instances =
                new Population(Run, Occurrence, Managers[0]);

            // The adopted manager starts with an empty list, and spiders are added back only as
            // their Start registers them.
            instances.Manager.spiders.Clear();
            Roots.Add(Occurrence.Container, instances);
            NativeSpiderPopulation.Managers.Add(instances.Manager, instances);
        }

        /// <summary>
        /// Called from the rewritten start of Spider.Start in place of reading
        /// SpiderManager.instance. The nearest ancestor that is a prepared container wins, so a
        /// spider in nested segments joins the innermost population. Only spiders resolved to a
        /// population are recorded in Registrations, which is what the other patches test.
        /// </summary>
        private static SpiderManager RegistrationManager(Spider Spider)
        {
            for (Transform Node = Spider.transform;
                 Node;
                 Node = Node.parent)
            {
                if (Roots.TryGetValue(Node, out Population instances))
                {
                    Registrations.Add(Spider, instances);

                    return instances.Manager;
                }
            }

            // No prepared ancestor was found, so look for a placed occurrence whose container
            // holds the spider.
            Population AuthoredInstance = AuthoredPopulation(Spider);

            if (AuthoredInstance != null)
            {
                Registrations.Add(Spider, AuthoredInstance);
                return AuthoredInstance.Manager;
            }

            // A spider outside every authored segment has no authored population to preserve;
            // any found native manager is still usable, but one is no longer guaranteed.
            return SpiderManager.instance
                ? SpiderManager.instance
                : FallbackManager();
        }

        // A spider inside a placed segment without a prepared population gets an
        // isolated manager rather than falling back to another spawner's global singleton.
        private static Population AuthoredPopulation(Spider Spider)
        {
            // Without a current run there are no slots to search, and the spider falls through to
            // the global manager path.
            MapRun Run = Map.CurrentRun;

            if (Run == null)
                return null;

            foreach (MapSlot Slot in Run.Slots)
            {
                // Empty slots and slots without an occurrence are skipped; the first slot whose
                // container holds the spider decides.
                FeatureOccurrence Occurrence = Slot?.Occurrence;

                if (Occurrence == null
                    || !Occurrence.Container
                    || !Spider.transform.IsChildOf(Occurrence.Container))
                {
                    continue;
                }

                if (Roots.TryGetValue(Occurrence.Container,
                                      out Population instances))
                {
                    return instances;
                }

                // The node starts inactive so AddComponent does not run the manager's Awake yet.
                // The manager is entered in Managers before SetActive(true), so when Awake does
                // run, ManagerAwakePatch finds it and skips the native Awake; reversing these
                // steps would let the native Awake run.
                GameObject ManagerNode =
                    new GameObject("JALLETIX_SpiderManager");

                ManagerNode.SetActive(false);
                ManagerNode.transform.SetParent(Occurrence.Container, false);

                Population fallback = new Population(
                    Run,
                    Occurrence,
                    ManagerNode.AddComponent<SpiderManager>());

                Roots.Add(Occurrence.Container, fallback);
                Managers.Add(fallback.Manager, fallback);
                ManagerNode.SetActive(true);

                return fallback;
            }

            // The spider lies in no slot's container.
            return null;
        }

        /// <summary>
        /// Creates the global manager once and logs it; later calls reuse it until the object is
        /// destroyed, after which Unity's null check fails and a new one is made.
        /// </summary>
        private static SpiderManager FallbackManager()
        {
            if (fallbackManager)
                return fallbackManager;

            fallbackManager =
                new GameObject("JALLETIX_FallbackSpiderManager")
                    .AddComponent<SpiderManager>();

            Plugin.JALLETIXLog.LogInfo(
                "No PEAK spider manager in this scene; JALLETIX added one for its spiders.");

            return fallbackManager;
        }

        /// <summary>
        /// Per-container record linking the run, the occurrence and the manager; one instance is
        /// shared by that segment's Roots, Managers and Registrations entries.
        /// </summary>
        private sealed class Population
        {
            internal Population(
                MapRun Run,
                FeatureOccurrence Occurrence,
                SpiderManager Manager)
            {
                this.Run = Run;
                this.Occurrence = Occurrence;
                this.Manager = Manager;
            }

            internal MapRun Run { get; }
            internal FeatureOccurrence Occurrence { get; }
            internal SpiderManager Manager { get; }
        }

        // Registered spiders cast against Terrain/Map collision only, ignoring
        // their own colliders and hits closer than their minimum ray distance.
        [HarmonyPatch(typeof(Spider), "GetHit")]
        private static class SpiderGroundPatch
        {
            /// <summary>
            /// Unregistered spiders, and spiders without a startPoint, keep the native GetHit.
            /// Registered ones get a sphere cast straight down from startPoint, using the spider's
            /// castRadius and castDistance, against Terrain/Map layers with triggers ignored.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(
                Spider __instance,
                ref RaycastHit __result)
            {
                if (!Registrations.TryGetValue(
                        __instance, out Population instances)
                    || !__instance.startPoint)
                {
                    return true;
                }

                Vector3 start = __instance.startPoint.position;
                // Hits go into the shared 32-slot buffer; any further hits are dropped by the
                // NonAlloc call, and entries past count are left over from earlier calls.
                int count = Physics.SphereCastNonAlloc(
                    start,
                    __instance.castRadius,
                    Vector3.down,
                    GroundHits,
                    __instance.castDistance,
                    HelperFunctions
                        .GetMask(HelperFunctions.LayerType.TerrainMap)
                        .value,
                    QueryTriggerInteraction.Ignore);

                int earliest = -1;

                for (int index = 0; index < count; index++)
                {
                    RaycastHit candidate = GroundHits[index];

                    // A sphere cast reports zero distance for colliders already overlapping the
                    // start, so those are dropped along with the spider's own colliders.
                    if (!candidate.collider
                        || candidate.distance <= 0.0f
                        || candidate.collider.transform.IsChildOf(
                            __instance.transform))
                    {
                        continue;
                    }

                    if (earliest < 0
                        || candidate.distance < GroundHits[earliest].distance)
                    {
                        earliest = index;
                    }
                }

                // Example: with minRaycastDistance 0.5, a nearest hit whose point lies 0.3 from
                // start yields the default hit, while one at 1.2 is returned. Returning false
                // means the native GetHit never runs for registered spiders.
                __result = earliest < 0
                    || Vector3.Distance(start, GroundHits[earliest].point)
                        < __instance.minRaycastDistance
                    ? default
                    : GroundHits[earliest];

                return false;
            }
        }

        [HarmonyPatch(typeof(SpiderManager), "Awake")]
        private static class ManagerAwakePatch
        {
            /// <summary>
            /// Managers adopted or created for a population skip the native Awake; every other
            /// manager runs it unchanged.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(SpiderManager __instance) =>
                !Managers.TryGetValue(__instance, out _);
        }

        [HarmonyPatch(typeof(SpiderManager), "Update")]
        private static class ManagerUpdatePatch
        {
            /// <summary>
            /// Returning false skips this frame's native Update. Population managers wait on their
            /// run's native spawn admission for their own occurrence, and all others wait on the
            /// global NativeSpawnAdmission check.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(SpiderManager __instance)
            {
                if (!Managers.TryGetValue(__instance, out Population instances))
                {
                    return NativeSpawnAdmission.Ready(__instance);
                }

                return instances.Run.NativeSpawns.Ready(instances.Occurrence);
            }
        }

        [HarmonyPatch(typeof(Spider), "Start")]
        private static class SpiderStartPatch
        {
            // A Spider does not register itself until Start. Resolve the first
            // spatial parent before PEAK's original manager use.
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> Instructions)
            {
                // Requires Start to open with ldsfld SpiderManager.instance, ldarg.0, callvirt
                // Register, and throws otherwise, so patching fails instead of rewriting unknown
                // IL.
                List<CodeInstruction> instructions =
                    new List<CodeInstruction>(Instructions);

                if (instructions.Count < 3
                    || instructions[0].opcode != OpCodes.Ldsfld
                    || instructions[0].operand is not FieldInfo field
                    || field.DeclaringType != typeof(SpiderManager)
                    || field.Name != nameof(SpiderManager.instance)
                    || instructions[1].opcode != OpCodes.Ldarg_0
                    || instructions[2].opcode != OpCodes.Callvirt
                    || instructions[2].operand is not MethodInfo method
                    || method.DeclaringType != typeof(SpiderManager)
                    || method.Name != nameof(SpiderManager.Register))
                {
                    throw new System.MissingMethodException(
                        "Spider.Start no longer begins with native manager registration.");
                }

                // The ldsfld becomes ldarg.0, and a call to RegistrationManager is inserted after
                // it. This gives ldarg.0, call RegistrationManager, ldarg.0, callvirt Register, so
                // the spider picks its manager and then registers with it. Editing the first
                // instruction in place keeps any labels attached to it.
                instructions[0].opcode = OpCodes.Ldarg_0;
                instructions[0].operand = null;
                instructions.Insert(
                    1,
                    new CodeInstruction(
                        OpCodes.Call,
                        ((System.Func<Spider, SpiderManager>)RegistrationManager)
                            .Method));

                return instructions;
            }
        }

        [HarmonyPatch(typeof(Spider), "OnDestroy")]
        private static class SpiderDestroyPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Spider __instance)
            {
                // Spiders with no population use the native OnDestroy. Registered ones are dropped
                // from Registrations and unregistered from their own manager, and the native
                // method is skipped.
                if (!Registrations.TryGetValue(
                        __instance,
                        out Population instances))
                {
                    return true;
                }

                Registrations.Remove(__instance);
                instances.Manager.Unregister(__instance);

                return false;
            }
        }

        /// <summary>
        /// Maps each container to its population; keys are held weakly, so the table itself does
        /// not keep a container's managed object alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Transform, Population>
            Roots =
                new ConditionalWeakTable<Transform, Population>();

        /// <summary>
        /// Maps each manager to its population; the Awake and Update prefixes consult this table.
        /// </summary>
        private static readonly ConditionalWeakTable<SpiderManager, Population>
            Managers =
                new ConditionalWeakTable<SpiderManager, Population>();

        /// <summary>
        /// Maps each spider to its population; only RegistrationManager fills it, and the OnDestroy
        /// prefix removes entries.
        /// </summary>
        private static readonly
            ConditionalWeakTable<Spider, Population> Registrations =
                new ConditionalWeakTable<Spider, Population>();

        /// <summary>
        /// Shared buffer for GetHit casts, reused on every call and holding at most 32 hits.
        /// </summary>
        private static readonly RaycastHit[] GroundHits =
            new RaycastHit[32];
    }
}
