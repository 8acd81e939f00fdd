// Stands in for the game's class Peak.MovingSawBlade: a saw blade running along a spline that injures scouts it touches.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Splines;

namespace Peak
{
    public partial class MovingSawBlade : MonoBehaviour
    {
        public SplineContainer path;
        public GameObject sawBlade;
        public GameObject sawBladeVisual;
        public Animator Animate;
        public SFX_Instance hitSound;
        public float traceSpeed = 0.1f;
        public float sawOscillateSpeed = 10f;
        public float initialInjury = 0.2f;
        public float initialInjuryCooldown = 1f;
        public float constantInjury = 0.05f;
        public float buffer = 0.5f;
        public float timeout = 2f;
        public float progress;
        public float sinceHit = float.MaxValue;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            progress = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            sinceHit += Time.deltaTime;
            progress = Mathf.Repeat(progress + traceSpeed * Time.deltaTime, 1f);
            if (path != null && sawBlade != null)
                sawBlade.transform.position = path.EvaluatePosition(Mathf.PingPong(progress * 2f, 1f));
            if (sawBladeVisual != null)
                sawBladeVisual.transform.Rotate(Vector3.forward, sawOscillateSpeed * 360f * Time.deltaTime);
        }

        // A first touch injures more; staying in the blade keeps injuring a little each frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerStay(Collider other)
        {
            Character character = other.GetComponentInParent<Character>();
            if (character == null || character != Character.localCharacter || character.refs.afflictions == null)
                return;
            bool first = sinceHit > initialInjuryCooldown;
            float amount = first ? initialInjury : constantInjury * Time.deltaTime;
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, amount, false, true, true, false, false);
            if (first && hitSound != null)
                hitSound.Play(character.Center);
            sinceHit = 0f;
        }
    }
}
