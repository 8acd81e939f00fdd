// Stands in for the game's Zorro.Core.SingletonAsset<T>: a ScriptableObject asset of which the game holds one.
using UnityEngine;

namespace Zorro.Core
{
    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
    {
        public static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    T[] loaded = Resources.FindObjectsOfTypeAll<T>();
                    _instance = loaded.Length > 0 ? loaded[0] : ScriptableObject.CreateInstance<T>();
                }
                return _instance;
            }
        }
    }
}
