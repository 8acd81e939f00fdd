// Stands in for the game's class Peak.SpikeTrap: when a scout steps on it the spikes rise, stab, and sink back.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

namespace Peak
{
    public partial class SpikeTrap : MonoBehaviour
    {
        public PhotonView view;
        public Collider selfCollider;
        public Transform spikes;
        public Transform restSpikeTF;
        public Transform readySpikeTF;
        public Transform activeSpikeTF;
        public GameObject hitbox;
        public SFX_Instance[] attackSFX = Array.Empty<SFX_Instance>();
        public SFX_Instance[] restSFX = Array.Empty<SFX_Instance>();
        public float spikeWaitTime = 0.5f;
        public float spikeAttackWaitTime = 1f;
        public float readyTweenTime = 0.2f;
        public float attackTweenTime = 0.1f;
        public float returnToRestTweenTime = 0.5f;
        public float hitboxActiveTime = 0.2f;
        public bool _isAttacking;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            if (view == null)
                view = GetComponent<PhotonView>();
            if (hitbox != null)
                hitbox.SetActive(false);
            if (spikes != null && restSpikeTF != null)
                spikes.position = restSpikeTF.position;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other)
        {
            if (_isAttacking || other.GetComponentInParent<Character>() == null || !PhotonNetwork.IsMasterClient)
                return;
            if (view != null && PhotonNetwork.InRoom)
                view.RPC(nameof(SpikeTrapRPC), RpcTarget.All);
            else
                SpikeTrapRPC();
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpikeTrapRPC()
        {
            if (!_isAttacking)
                StartCoroutine(Attack());
        }

        public IEnumerator Attack()
        {
            _isAttacking = true;
            yield return Move(readySpikeTF, readyTweenTime);
            yield return new WaitForSeconds(spikeWaitTime);
            yield return Move(activeSpikeTF, attackTweenTime);
            foreach (SFX_Instance sound in attackSFX)
            {
                if (sound != null)
                    sound.Play(transform.position);
            }
            if (hitbox != null)
                hitbox.SetActive(true);
            yield return new WaitForSeconds(hitboxActiveTime);
            if (hitbox != null)
                hitbox.SetActive(false);
            yield return new WaitForSeconds(spikeAttackWaitTime);
            yield return Move(restSpikeTF, returnToRestTweenTime);
            foreach (SFX_Instance sound in restSFX)
            {
                if (sound != null)
                    sound.Play(transform.position);
            }
            _isAttacking = false;
        }

        public IEnumerator Move(Transform target, float time)
        {
            if (spikes == null || target == null)
                yield break;
            Vector3 start = spikes.position;
            for (float t = 0f; t < time; t += Time.deltaTime)
            {
                spikes.position = Vector3.Lerp(start, target.position, t / time);
                yield return null;
            }
            spikes.position = target.position;
        }
    }
}
