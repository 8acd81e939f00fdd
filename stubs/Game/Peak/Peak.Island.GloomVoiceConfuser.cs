// Stands in for the game's class Peak.Island.GloomVoiceConfuser: in the gloom, ravens on valid perches steal and echo voices; the host decides.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

namespace Peak.Island
{
    public partial class GloomVoiceConfuser : MonoBehaviour, ILevelGenFinalizer
    {
        public static RavenPerch[] AllPerches = Array.Empty<RavenPerch>();

        public StatusFieldGloom fogField;
        public float validPerchBoundary = 50f;
        public RavenPerch[] allPerches = Array.Empty<RavenPerch>();
        public RavenPerch[] _validPerches = Array.Empty<RavenPerch>();
        public bool _wasHost;
        public float spawnInterval = 20f;
        public float timer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            _wasHost = PhotonNetwork.IsMasterClient;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLevelGenFinished()
        {
            allPerches = UnityEngine.Object.FindObjectsByType<RavenPerch>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            AllPerches = allPerches;
            List<RavenPerch> valid = new List<RavenPerch>();
            foreach (RavenPerch perch in allPerches)
            {
                if (perch.CanSpawnVoiceStealRavens && Vector3.Distance(perch.transform.position, transform.position) < validPerchBoundary)
                    valid.Add(perch);
            }
            _validPerches = valid.ToArray();
        }

        // While the run is at the gloom's segment the host lands an ambience raven on a random valid perch now and then; losing the host role sends every raven away.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            bool host = PhotonNetwork.IsMasterClient;
            if (_wasHost && !host)
                DismissAllRavens();
            _wasHost = host;
            if (!host || _validPerches.Length == 0 || MapHandler.CurrentSegmentNumber != Segment.Caldera)
                return;
            timer += Time.deltaTime;
            if (timer < spawnInterval)
                return;
            timer = 0f;
            _validPerches[UnityEngine.Random.Range(0, _validPerches.Length)].SpawnAmbienceRaven();
        }

        public void DismissAllRavens()
        {
            foreach (RavenPerch perch in allPerches)
            {
                if (perch != null)
                    perch.DismissRaven();
            }
        }
    }
}
