// Stands in for the game's Zorro.Core.Singleton<T>: a scene component that is the one instance of its type.
using UnityEngine;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null) _instance = Object.FindAnyObjectByType<T>();
                return _instance;
            }
        }

        protected virtual void Awake()
        {
            _instance = (T)this;
        }

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(_instance, this)) _instance = null;
        }
    }
}
