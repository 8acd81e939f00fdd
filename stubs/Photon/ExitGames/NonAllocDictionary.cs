// Stand-in for ExitGames.Client.Photon.NonAllocDictionary: the keyed store PhotonNetwork keeps its views in.

namespace ExitGames.Client.Photon
{
    using System.Collections.Generic;

    public class NonAllocDictionary<K, V>
    {
        private readonly Dictionary<K, V> items;

        public NonAllocDictionary(uint capacity = 29) { items = new Dictionary<K, V>((int)capacity); }

        public int Count => items.Count;
        public ICollection<K> Keys => items.Keys;
        public ICollection<V> Values => items.Values;

        public V this[K key]
        {
            get { return items[key]; }
            set { items[key] = value; }
        }

        public bool ContainsKey(K key) => items.ContainsKey(key);
        public bool TryGetValue(K key, out V val) => items.TryGetValue(key, out val);
        public void Add(K key, V val) => items.Add(key, val);
        public bool Remove(K key) => items.Remove(key);
        public void Clear() => items.Clear();
    }
}
