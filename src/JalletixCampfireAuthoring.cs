/*
 * Component that references the parts of a campfire prefab: its root and model, fire particles,
 * separate smoke systems for the unlit and lit states, the log transform, one object to enable and
 * one to disable when lit, and a looping audio source. All references are assigned in the
 * inspector, exposed read-only, and may be null.
 */
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Props/Campfire")]
    public sealed class JalletixCampfireAuthoring : MonoBehaviour
    {
        [SerializeField]
        private GameObject root;

        [SerializeField]
        private GameObject modelRoot;

        [SerializeField]
        private ParticleSystem fireParticles;

        /// <summary>
        /// Unlit and lit smoke are kept as two separate particle systems rather than one.
        /// </summary>
        [SerializeField]
        private ParticleSystem smokeParticlesOff;

        [SerializeField]
        private ParticleSystem smokeParticlesLit;

        [SerializeField]
        private Transform logRoot;

        [SerializeField]
        private GameObject enableWhenLit;

        [SerializeField]
        private GameObject disableWhenLit;

        [SerializeField]
        private AudioSource loop;

        public GameObject Root => root;
        public GameObject ModelRoot => modelRoot;
        public ParticleSystem FireParticles => fireParticles;
        public ParticleSystem SmokeParticlesOff => smokeParticlesOff;
        public ParticleSystem SmokeParticlesLit => smokeParticlesLit;
        public Transform LogRoot => logRoot;
        public GameObject EnableWhenLit => enableWhenLit;
        public GameObject DisableWhenLit => disableWhenLit;
        public AudioSource Loop => loop;
    }
}
