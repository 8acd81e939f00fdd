/*
 * Coordinates a MapRun's initial map generation across a Photon room, so that no client continues
 * until each cohort actor still in the room reports the same generated network contract hash.
 * BeginGeneration captures the run's cohort and builds one readiness room-property key per cohort
 * position. Generation code then records its 32-byte hash, and the Wait coroutine publishes local
 * readiness and lets the master client publish a release certificate once every present actor
 * matches. Wait finishes when it sees a matching certificate. Values from another generation epoch
 * are ignored, while same-epoch values with a different revision, hash or cohort throw.
 */
using System;
using System.Collections;
using System.Globalization;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace JALLETIX.Library
{
    internal sealed class InitialGenerationBarrier
    {
        /// <summary>
        /// Room property the master client writes to release every waiting client; its value is an
        /// epoch, a layout revision and a payload of hash plus cohort actor snapshot.
        /// </summary>
        private const string GenerationCertificateKey = "af.jalletix.library/state/generation/go";

        private readonly MapRun Run;
        private Exception GenerationFailure;
        /// <summary>
        /// Encoded cohort sealed at BeginGeneration; Validate compares the live cohort against it
        /// on every loop of Wait.
        /// </summary>
        private object[] SealedCohortValue;

        /// <summary>
        /// Stays empty until RecordGeneratedNetworkContractHash runs; Wait throws unless it holds
        /// exactly 32 bytes.
        /// </summary>
        private byte[] GeneratedNetworkContractHash = Array.Empty<byte>();
        /// <summary>
        /// Parallel to the cohort: entry N is the readiness key of Cohort.ActorAt(N), so
        /// AllActorsReady and Wait index it with cohort positions.
        /// </summary>
        private string[] GenerationReadyKeys = Array.Empty<string>();

        internal InitialGenerationBarrier(MapRun Run)
        {
            this.Run = Run ?? throw new ArgumentNullException(nameof(Run));
        }

        internal bool GenerationRunning { get; private set; }

        internal void BeginGeneration()
        {
            if (GenerationRunning) throw new InvalidOperationException("Initial map generation is already running.");
            // With no cohort the keys stay empty, and Wait later throws because both cohort and
            // sealed value are required.
            MapRun.GenerationCohort Cohort = Run.InitialGenerationCohort;
            if (Cohort == null)
            {
                SealedCohortValue = null;
                GenerationReadyKeys = Array.Empty<string>();
            }
            else
            {
                SealedCohortValue = InitialGenerationCohortBarrier.Encode(Cohort);
                GenerationReadyKeys = new string[Cohort.Count];
                for (int Index = 0; Index < GenerationReadyKeys.Length; ++Index)
                    GenerationReadyKeys[Index] = GenerationReadyKey(Cohort.ActorAt(Index));
            }
            GenerationFailure = null;
            GenerationRunning = true;
        }

        internal void CompleteGeneration(Exception Failure)
        {
            // A null Failure marks success; the value is kept until TakeGenerationFailure reads
            // it.
            GenerationFailure = Failure;
            GenerationRunning = false;
        }

        internal Exception TakeGenerationFailure()
        {
            // One-shot read: a second call returns null until the next CompleteGeneration.
            Exception Failure = GenerationFailure;
            GenerationFailure = null;
            return Failure;
        }

        internal void RecordGeneratedNetworkContractHash(byte[] Hash)
        {
            if (Hash == null || Hash.Length != 32)
                throw new ArgumentException("The initial generated network contract hash must contain 32 bytes.", nameof(Hash));
            // Cloned so later changes to the caller's array cannot change what readiness and the
            // certificate are compared against.
            GeneratedNetworkContractHash = (byte[])Hash.Clone();
        }

        internal void ClearGeneratedNetworkContractHash()
        {
            GeneratedNetworkContractHash = Array.Empty<byte>();
        }

        internal void ConnectionStateChanged(ClientState State)
        {
            // Only a state other than Joined while a cohort exists can abort. An active run with
            // no feature mutation in progress is left alone.
            if (State == ClientState.Joined || Run.InitialGenerationCohort == null)
                return;
            if (Run.Lifecycle == MapRun.Phase.Active && !Run.FeatureMutationActive)
                return;
            // Passes the current map index when the run is active, otherwise 0.
            LazySlotGenerator.AbortLazyGeneration(Run.Active ? Map.Index : 0, "Map generation lost its Photon room", null);
        }

        internal void ReleaseState()
        {
            GeneratedNetworkContractHash = Array.Empty<byte>();
            GenerationFailure = null;
            SealedCohortValue = null;
            GenerationReadyKeys = Array.Empty<string>();
            GenerationRunning = false;
        }

        private static string GenerationReadyKey(int Actor)
        {
            // Invariant culture keeps the key identical on every client; actor 7 gives the key
            // ending in "/ready/7".
            return "af.jalletix.library/state/generation/ready/" +
                Actor.ToString(CultureInfo.InvariantCulture);
        }

        private bool AllActorsReady(MapRun.GenerationCohort Cohort, Room Room)
        {
            for (int Index = 0; Index < Cohort.Count; ++Index)
            {
                int Actor = Cohort.ActorAt(Index);
                // Actors that have left the room are skipped, so a departure cannot block the
                // barrier; an empty cohort counts as ready.
                if (!Room.Players.ContainsKey(Actor)) continue;
                if (!MatchingReady(Room.CustomProperties[GenerationReadyKeys[Index]], Actor))
                    return false;
            }
            return true;
        }

        private bool MatchingReady(object Value, int Actor)
        {
            // A null or empty array means no readiness yet, not an error.
            if (Value == null || (Value is object[] Empty && Empty.Length == 0))
                return false;
            // A value whose first element is another epoch's string is stale and is treated as not
            // ready rather than malformed.
            if (Value is object[] Owner && Owner.Length > 0 &&
                Owner[0] is string OwnerEpoch && OwnerEpoch != Run.GenerationEpoch)
                return false;
            if (!(Value is object[] Current) || Current.Length != 3 ||
                !(Current[0] is string Epoch) || !(Current[1] is int Revision) ||
                !(Current[2] is byte[] Hash) || Hash.Length != 32)
                throw new InvalidOperationException($"Client {Actor} published malformed initial generation readiness.");
            if (Epoch != Run.GenerationEpoch)
                return false;
            // Same epoch but different revision or hash means the clients diverged, so this throws
            // instead of waiting.
            if (Revision != Run.LayoutRevision)
                throw new InvalidOperationException($"Client {Actor} published a different initial generation revision.");
            if (!DeterministicObjectIdentity.SameHash(Hash, GeneratedNetworkContractHash))
                throw new InvalidOperationException($"Client {Actor} produced a different initial generated network contract hash.");
            return true;
        }

        private bool MatchingCertificate(MapRun.GenerationCohort Cohort, Room Room, object Value)
        {
            if (Value == null || (Value is object[] Empty && Empty.Length == 0))
                return false;
            if (Value is object[] Owner && Owner.Length > 0 &&
                Owner[0] is string OwnerEpoch && OwnerEpoch != Run.GenerationEpoch)
                return false;
            if (!(Value is object[] Certificate) || Certificate.Length != 3 ||
                !(Certificate[0] is string Epoch) || !(Certificate[1] is int Revision) ||
                !(Certificate[2] is object[] Payload) || Payload.Length != 2 ||
                !(Payload[0] is byte[] Hash) || Hash.Length != 32 ||
                !(Payload[1] is int[] CohortSnapshot))
                throw new InvalidOperationException("Initial generation certificate is malformed.");
            if (Epoch != Run.GenerationEpoch)
                return false;
            if (Revision != Run.LayoutRevision)
                throw new InvalidOperationException("Initial generation certificate has a different layout revision.");
            if (!DeterministicObjectIdentity.SameHash(Hash, GeneratedNetworkContractHash))
                throw new InvalidOperationException("Initial generation certificate hash differs from the local generated network contract.");
            if (!Cohort.Matches(CohortSnapshot))
                throw new InvalidOperationException("Initial generation certificate has a different actor cohort.");
            // Even a well-formed certificate releases only once every present cohort actor's
            // readiness also matches locally.
            return AllActorsReady(Cohort, Room);
        }

        private void Validate(MapRun.GenerationCohort Cohort, object[] ExpectedCohort, Room Room)
        {
            // Checked on every iteration so that an unpublished run, an aborted feature set, a
            // room change or a cohort change ends the wait with an exception.
            Run.RequirePublished();
            if (Run.Features.Aborted)
                throw new InvalidOperationException("Initial generated-object synchronization was aborted.");
            if (Room != PhotonNetwork.CurrentRoom || PhotonNetwork.NetworkClientState != ClientState.Joined)
                throw new InvalidOperationException("Initial generation synchronization lost its Photon room.");
            InitialGenerationCohortBarrier.RequireCurrent(Cohort, ExpectedCohort, Room);
        }

        internal IEnumerator Wait()
        {
            Run.RequirePublished();
            Room Room = PhotonNetwork.CurrentRoom;
            // Offline or roomless play has nobody to wait for, so the coroutine ends at once.
            if (Room == null || Room.IsOffline)
                yield break;
            if (GeneratedNetworkContractHash.Length != 32)
                throw new InvalidOperationException("The initial generated network contract hash is unavailable.");

            MapRun.GenerationCohort Cohort = Run.InitialGenerationCohort
                ?? throw new InvalidOperationException("The initial generation cohort is unavailable.");
            object[] CohortValue = SealedCohortValue
                ?? throw new InvalidOperationException("The sealed initial generation cohort is unavailable.");
            int Actor = PhotonNetwork.LocalPlayer.ActorNumber;
            if (Actor <= 0 || !Room.Players.ContainsKey(Actor))
                throw new InvalidOperationException("The local initial generation actor is unavailable.");
            // Stays null when the local actor is outside the cohort; such a client publishes no
            // readiness and only waits for, or as master issues, the certificate.
            string ReadyKey = null;
            for (int Index = 0; Index < Cohort.Count; ++Index)
                if (Cohort.ActorAt(Index) == Actor) { ReadyKey = GenerationReadyKeys[Index]; break; }
            object[] ExpectedCertificate = null;

            while (true)
            {
                Validate(Cohort, CohortValue, Room);
                if (MatchingCertificate(Cohort, Room, Room.CustomProperties[GenerationCertificateKey]))
                    yield break;

                if (ReadyKey != null)
                {
                    bool MatchingOwnReady = MatchingReady(Room.CustomProperties[ReadyKey], Actor);
                    // Publishes only when the room lacks a matching value and no earlier publish
                    // is still pending; a false result from Publish is fatal.
                    if (!MatchingOwnReady && !Run.Network.RunProperties.IsPending(ReadyKey) &&
                        !Run.Network.RunProperties.Publish(ReadyKey, GeneratedNetworkContractHash))
                        throw new InvalidOperationException("Initial generation readiness could not be published.");
                    // Waits a frame until the own readiness is both visible in the room and no
                    // longer pending, before any certificate step.
                    if (!MatchingOwnReady || Run.Network.RunProperties.IsPending(ReadyKey))
                    {
                        yield return null;
                        continue;
                    }
                }

                if (PhotonNetwork.IsMasterClient && AllActorsReady(Cohort, Room) &&
                    !Run.Network.RunProperties.IsPending(GenerationCertificateKey))
                {
                    // Built once per Wait call from a cloned hash and the cohort snapshot, so
                    // repeated frames compare against the same value.
                    if (ExpectedCertificate == null)
                        ExpectedCertificate = new object[] { (byte[])GeneratedNetworkContractHash.Clone(), Cohort.SnapshotActors() };
                    // Skips republishing when the room already holds this certificate; the next
                    // loop then sees it through MatchingCertificate and ends.
                    if (!Run.Network.RunProperties.MatchesRoomValue(GenerationCertificateKey, ExpectedCertificate) &&
                        !Run.Network.RunProperties.Publish(GenerationCertificateKey, ExpectedCertificate))
                        throw new InvalidOperationException("Initial generation release could not be published.");
                }
                yield return null;
            }
        }
    }
}
