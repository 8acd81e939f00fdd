/*
 * Holds an Inspector-assigned root and audio source, and builds a presentation transition from a
 * hidden, bundle-stored cover delay on every read.
 */
using UnityEngine;

namespace JALLETIX.Library
{
    [AddComponentMenu("JALLETIX/Audio/Sound Emitter")]
    public sealed class JalletixSoundEmitterAuthoring:MonoBehaviour
    {
        [SerializeField]GameObject root;
        [SerializeField]AudioSource audioSource;
        [SerializeField][HideInInspector]float BundleCoverDelaySeconds;
        public JalletixPresentationTransition Transition=>new JalletixPresentationTransition(BundleCoverDelaySeconds);
        public GameObject Root=>root;
        public AudioSource AudioSource=>audioSource;
    }
}
