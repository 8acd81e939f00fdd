// Stands in for the game's class Peak.ForceHeroTextTrigger: shows a hero title once the local scout walks into its box.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

namespace Peak
{
    public partial class ForceHeroTextTrigger : MonoBehaviour
    {
        public PhotonView photonView;
        public string textIndex = string.Empty;
        public Vector3 centerOffset;
        public Vector3 extents = Vector3.one;
        public Bounds bounds;
        public bool triggered;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            if (photonView == null)
                photonView = GetComponent<PhotonView>();
            bounds = new Bounds(transform.position + centerOffset, extents);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            Character character = Character.localCharacter;
            if (triggered || character == null || !bounds.Contains(character.Center))
                return;
            triggered = true;
            GUIManager.instance.SetHeroTitle(LocalizedText.GetText(textIndex), null, false);
        }
    }
}
