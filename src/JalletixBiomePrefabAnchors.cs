/*
 * Component on a biome prefab that references the objects marking its floor, campfire, statue and
 * player formation, plus the start, plane and fog transforms. All references are assigned in the
 * inspector, exposed read-only, and null when left unassigned.
 */
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Biomes/Biome Anchors")]
    public sealed class JalletixBiomePrefabAnchors : MonoBehaviour
    {
        [SerializeField]
        private GameObject floorRoot;

        [SerializeField]
        private GameObject campfireRoot;

        [SerializeField]
        private GameObject statueRoot;

        [SerializeField]
        private Transform startAnchor;

        [SerializeField]
        private GameObject playerFormationRoot;

        [SerializeField]
        private Transform planeAnchor;

        /// <summary>
        /// Fog begin and fog cutoff are separate transforms, and each is read on its own through
        /// its getter.
        /// </summary>
        [SerializeField]
        private Transform fogBeginAnchor;

        [SerializeField]
        private Transform fogCutoffAnchor;

        public GameObject FloorRoot => floorRoot;
        public GameObject CampfireRoot => campfireRoot;
        public GameObject StatueRoot => statueRoot;
        public Transform StartAnchor => startAnchor;
        public GameObject PlayerFormationRoot => playerFormationRoot;
        public Transform PlaneAnchor => planeAnchor;
        public Transform FogBeginAnchor => fogBeginAnchor;
        public Transform FogCutoffAnchor => fogCutoffAnchor;
    }
}
