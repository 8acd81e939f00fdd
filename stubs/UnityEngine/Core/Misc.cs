// Stand-in for UnityEngine.Hash128, AnimationCurve, Keyframe, WeightedMode, WrapMode,
// ISerializationCallbackReceiver, the inspector/serialization attributes and
// UnityEngine.Serialization.FormerlySerializedAs.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    /// <summary>A 128-bit hash: each Append folds more data into the value (MD5 of the value and the data).</summary>
    [Serializable]
    public struct Hash128 : IEquatable<Hash128>, IComparable<Hash128>
    {
        private ulong m_U64_0;
        private ulong m_U64_1;

        public Hash128(ulong u64_0, ulong u64_1)
        {
            m_U64_0 = u64_0;
            m_U64_1 = u64_1;
        }

        public bool isValid => m_U64_0 != 0 || m_U64_1 != 0;

        private byte[] Bytes()
        {
            var Result = new byte[16];
            BitConverter.TryWriteBytes(new Span<byte>(Result, 0, 8), m_U64_0);
            BitConverter.TryWriteBytes(new Span<byte>(Result, 8, 8), m_U64_1);
            return Result;
        }

        private static Hash128 FromBytes(ReadOnlySpan<byte> bytes) =>
            new Hash128(BitConverter.ToUInt64(bytes.Slice(0, 8)), BitConverter.ToUInt64(bytes.Slice(8, 8)));

        /// <summary>
        /// Hashing here is MD5 rather than SpookyHash, which Unity's Hash128 uses, so Compute and
        /// Append give different values from Unity for the same input. Each Append hashes the
        /// current 16 bytes followed by the new data, so the result also depends on the order of
        /// the calls.
        /// </summary>
        private void Fold(ReadOnlySpan<byte> data)
        {
            var Input = new byte[16 + data.Length];
            Bytes().CopyTo(Input, 0);
            data.CopyTo(new Span<byte>(Input, 16, data.Length));
            this = FromBytes(MD5.HashData(Input));
        }

        public void Append(string data) => Fold(Encoding.UTF8.GetBytes(data ?? ""));

        public void Append(int val) => Fold(BitConverter.GetBytes(val));

        public void Append(uint val) => Fold(BitConverter.GetBytes(val));

        public void Append(long val) => Fold(BitConverter.GetBytes(val));

        public void Append(ulong val) => Fold(BitConverter.GetBytes(val));

        public void Append(float val) => Fold(BitConverter.GetBytes(val));

        public void Append(byte[] data) => Fold(data ?? Array.Empty<byte>());

        public void Append<T>(ref T val) where T : unmanaged => Fold(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref val, 1)));

        public static Hash128 Compute(string data) => FromBytes(MD5.HashData(Encoding.UTF8.GetBytes(data ?? "")));

        public static Hash128 Compute(int val) => FromBytes(MD5.HashData(BitConverter.GetBytes(val)));

        public static Hash128 Compute(byte[] data) => FromBytes(MD5.HashData(data ?? Array.Empty<byte>()));

        /// <summary>Reads the 32 hexadecimal digits written by ToString; other text gives the zero hash.</summary>
        public static Hash128 Parse(string hashString)
        {
            if (hashString == null || hashString.Length != 32)
                return default;
            var Data = new byte[16];
            for (int Index = 0; Index < 16; Index++)
            {
                if (!byte.TryParse(hashString.AsSpan(Index * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out Data[Index]))
                    return default;
            }
            return FromBytes(Data);
        }

        public override string ToString() => Convert.ToHexString(Bytes()).ToLowerInvariant();

        public static bool operator ==(Hash128 a, Hash128 b) => a.m_U64_0 == b.m_U64_0 && a.m_U64_1 == b.m_U64_1;
        public static bool operator !=(Hash128 a, Hash128 b) => !(a == b);
        public static bool operator <(Hash128 x, Hash128 y) => x.CompareTo(y) < 0;
        public static bool operator >(Hash128 x, Hash128 y) => x.CompareTo(y) > 0;
        public bool Equals(Hash128 obj) => this == obj;
        public override bool Equals(object obj) => obj is Hash128 Other && this == Other;
        public override int GetHashCode() => HashCode.Combine(m_U64_0, m_U64_1);

        public int CompareTo(Hash128 rhs)
        {
            int First = m_U64_0.CompareTo(rhs.m_U64_0);
            return First != 0 ? First : m_U64_1.CompareTo(rhs.m_U64_1);
        }
    }

    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Clamp = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8
    }

    public enum WeightedMode
    {
        None = 0,
        In = 1,
        Out = 2,
        Both = 3
    }

    [Serializable]
    public struct Keyframe
    {
        private float m_Time;
        private float m_Value;
        private float m_InTangent;
        private float m_OutTangent;
        private int m_WeightedMode;
        private float m_InWeight;
        private float m_OutWeight;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
            m_WeightedMode = 0;
            m_InWeight = 1f / 3f;
            m_OutWeight = 1f / 3f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight)
            : this(time, value, inTangent, outTangent)
        {
            m_WeightedMode = (int)WeightedMode.Both;
            m_InWeight = inWeight;
            m_OutWeight = outWeight;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
        public float inWeight { get => m_InWeight; set => m_InWeight = value; }
        public float outWeight { get => m_OutWeight; set => m_OutWeight = value; }
        public WeightedMode weightedMode { get => (WeightedMode)m_WeightedMode; set => m_WeightedMode = (int)value; }
    }

    /// <summary>Keys evaluated as cubic Hermite segments (weights are kept but not applied).</summary>
    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        private Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = Sort(keys);
        }

        public AnimationCurve() : this(Array.Empty<Keyframe>())
        {
        }

        private static Keyframe[] Sort(Keyframe[] keys)
        {
            var Copy = (Keyframe[])(keys ?? Array.Empty<Keyframe>()).Clone();
            Array.Sort(Copy, (a, b) => a.time.CompareTo(b.time));
            return Copy;
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set => m_Keys = Sort(value);
        }

        public int length => m_Keys.Length;

        public Keyframe this[int index] => m_Keys[index];

        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;

        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            foreach (Keyframe Existing in m_Keys)
            {
                if (Existing.time == key.time)
                    return -1;
            }
            var List = new System.Collections.Generic.List<Keyframe>(m_Keys) { key };
            m_Keys = Sort(List.ToArray());
            return Array.FindIndex(m_Keys, k => k.time == key.time);
        }

        /// <summary>
        /// Unity's MoveKey returns the key's new index; this returns nothing. It also never checks
        /// whether another key already uses the new time, so two keys with the same time can
        /// result.
        /// </summary>
        public void MoveKey(int index, Keyframe key)
        {
            m_Keys[index] = key;
            m_Keys = Sort(m_Keys);
        }

        public void RemoveKey(int index)
        {
            var List = new System.Collections.Generic.List<Keyframe>(m_Keys);
            List.RemoveAt(index);
            m_Keys = List.ToArray();
        }

        private static float Wrap(float time, float start, float end, WrapMode mode)
        {
            float Length = end - start;
            if (Length <= 0f)
                return start;
            switch (mode)
            {
                case WrapMode.Loop:
                    return start + Mathf.Repeat(time - start, Length);
                case WrapMode.PingPong:
                    return start + Mathf.PingPong(time - start, Length);
                default:
                    return Mathf.Clamp(time, start, end);
            }
        }

        public float Evaluate(float time)
        {
            Keyframe[] Keys = m_Keys;
            if (Keys.Length == 0)
                return 0f;
            if (Keys.Length == 1)
                return Keys[0].value;
            float Start = Keys[0].time, End = Keys[Keys.Length - 1].time;
            if (time < Start)
                time = Wrap(time, Start, End, preWrapMode);
            else if (time > End)
                time = Wrap(time, Start, End, postWrapMode);
            for (int Index = 0; Index < Keys.Length - 1; Index++)
            {
                Keyframe A = Keys[Index], B = Keys[Index + 1];
                if (time > B.time)
                    continue;
                float Span = B.time - A.time;
                if (Span <= 0f)
                    return B.value;
                if (float.IsInfinity(A.outTangent) || float.IsInfinity(B.inTangent))
                    return time >= B.time ? B.value : A.value;
                float T = (time - A.time) / Span;
                float T2 = T * T, T3 = T2 * T;
                return (2f * T3 - 3f * T2 + 1f) * A.value + (T3 - 2f * T2 + T) * Span * A.outTangent +
                       (-2f * T3 + 3f * T2) * B.value + (T3 - T2) * Span * B.inTangent;
            }
            return Keys[Keys.Length - 1].value;
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float Tangent = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, Tangent), new Keyframe(timeEnd, valueEnd, Tangent, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        public bool Equals(AnimationCurve other)
        {
            if (other is null || other.preWrapMode != preWrapMode || other.postWrapMode != postWrapMode || other.m_Keys.Length != m_Keys.Length)
                return false;
            for (int Index = 0; Index < m_Keys.Length; Index++)
            {
                if (!m_Keys[Index].Equals(other.m_Keys[Index]))
                    return false;
            }
            return true;
        }

        public override bool Equals(object obj) => obj is AnimationCurve Other && Equals(Other);

        public override int GetHashCode() => HashCode.Combine(m_Keys.Length, preWrapMode, postWrapMode);
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();

        void OnAfterDeserialize();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeReference : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public abstract class PropertyAttribute : Attribute
    {
    }

    public sealed class MinAttribute : PropertyAttribute
    {
        public readonly float min;

        public MinAttribute(float min) => this.min = min;
    }

    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Enum)]
    public class InspectorNameAttribute : PropertyAttribute
    {
        public readonly string displayName;

        public InspectorNameAttribute(string displayName) => this.displayName = displayName;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) : this(menuName, 0)
        {
        }

        public AddComponentMenu(string menuName, int order)
        {
            componentMenu = menuName;
            componentOrder = order;
        }

        public string componentMenu { get; }

        public int componentOrder { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type m_Type0;
        internal readonly Type m_Type1;
        internal readonly Type m_Type2;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;

        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) =>
            m_Type1 = requiredComponent2;

        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
            : this(requiredComponent, requiredComponent2) => m_Type2 = requiredComponent3;
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }

        public string fileName { get; set; }

        public int order { get; set; }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true, Inherited = false)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) => this.oldName = oldName;

        public string oldName { get; }
    }
}
