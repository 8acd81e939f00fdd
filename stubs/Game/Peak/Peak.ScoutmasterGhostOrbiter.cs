// Stands in for the game's class Peak.ScoutmasterGhostOrbiter: the scoutmaster's ghost circling the summit.
using System;
using UnityEngine;
using Photon.Pun;

namespace Peak
{
    public partial class ScoutmasterGhostOrbiter : MonoBehaviour
    {
        public PhotonView view;
        public float radius = 10f;
        public float speed = 0.2f;
        public float angle;

        public void Awake()
        {
            if (view == null)
                view = GetComponent<PhotonView>();
        }

        public void Update()
        {
            angle += speed * Time.deltaTime;
            transform.localPosition = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
        }
    }
}
