// Stand-in for ExitGames.Client.Photon.Hashtable: a dictionary of properties whose indexer gives null for a missing key.

namespace ExitGames.Client.Photon
{
    using System.Collections;
    using System.Collections.Generic;

    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }

        public Hashtable(int x) : base(x) { }

        public new object this[object key]
        {
            get { return TryGetValue(key, out object value) ? value : null; }
            set { base[key] = value; }
        }

        public new DictionaryEntryEnumerator GetEnumerator() => new DictionaryEntryEnumerator(base.GetEnumerator());

        public object Clone() => new Hashtable(this);

        private Hashtable(Hashtable source) : base(source) { }

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (KeyValuePair<object, object> pair in (Dictionary<object, object>)this)
                parts.Add("(" + pair.Key + ")=" + pair.Value);
            return "{" + string.Join(", ", parts) + "}";
        }
    }

    /// <summary>Walks a Hashtable as DictionaryEntry values, so foreach (DictionaryEntry e in table) works.</summary>
    public struct DictionaryEntryEnumerator : IEnumerator<DictionaryEntry>, IDictionaryEnumerator
    {
        private Dictionary<object, object>.Enumerator inner;

        public DictionaryEntryEnumerator(Dictionary<object, object>.Enumerator inner) { this.inner = inner; }

        public DictionaryEntry Current => new DictionaryEntry(inner.Current.Key, inner.Current.Value);
        object IEnumerator.Current => Current;
        public DictionaryEntry Entry => Current;
        public object Key => inner.Current.Key;
        public object Value => inner.Current.Value;
        public bool MoveNext() => inner.MoveNext();
        /// <summary>
        /// Reset throws in this stub, unlike Photon's enumerator, which starts the walk over the
        /// table again.
        /// </summary>
        public void Reset() => throw new System.NotSupportedException();
        public void Dispose() => inner.Dispose();
    }
}
