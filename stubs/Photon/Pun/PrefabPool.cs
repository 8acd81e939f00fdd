// Stand-in for Photon.Pun's prefab pool: where PhotonNetwork.Instantiate gets its objects. The default pool loads
// a prefab by name from Resources (or its cache) and returns an inactive copy, so view ids are set before Awake.

namespace Photon.Pun
{
    using System.Collections.Generic;
    using UnityEngine;

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out GameObject prefab) || prefab == null)
            {
                prefab = Resources.Load<GameObject>(prefabId);
                if (prefab == null)
                {
                    Debug.LogError("DefaultPool failed to load \"" + prefabId + "\". Make sure it's in a \"Resources\" folder.");
                    return null;
                }
                ResourceCache[prefabId] = prefab;
            }
            bool wasActive = prefab.activeSelf;
            if (wasActive) prefab.SetActive(false);
            GameObject instance = Object.Instantiate(prefab, position, rotation);
            if (wasActive) prefab.SetActive(true);
            return instance;
        }

        public void Destroy(GameObject gameObject) => Object.Destroy(gameObject);
    }
}
