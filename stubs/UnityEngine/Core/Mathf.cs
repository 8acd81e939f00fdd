// Stand-in for UnityEngine.Mathf and UnityEngine.Random (a seeded xorshift128 generator whose
// state can be read, saved and restored).
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Infinity = float.PositiveInfinity;
        public const float NegativeInfinity = float.NegativeInfinity;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static readonly float Epsilon = float.Epsilon;

        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Tan(float f) => MathF.Tan(f);
        public static float Asin(float f) => MathF.Asin(f);
        public static float Acos(float f) => MathF.Acos(f);
        public static float Atan(float f) => MathF.Atan(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Min(params float[] values) => values.Length == 0 ? 0f : Aggregate(values, Min);
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Max(params float[] values) => values.Length == 0 ? 0f : Aggregate(values, Max);
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Log(float f) => MathF.Log(f);
        public static float Log(float f, float p) => MathF.Log(f, p);
        public static float Log10(float f) => MathF.Log10(f);
        public static float Ceil(float f) => MathF.Ceiling(f);
        public static float Floor(float f) => MathF.Floor(f);
        public static float Round(float f) => MathF.Round(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;

        private static float Aggregate(float[] values, Func<float, float, float> pick)
        {
            float Result = values[0];
            for (int Index = 1; Index < values.Length; Index++)
                Result = pick(Result, values[Index]);
            return Result;
        }

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;

        public static bool Approximately(float a, float b) =>
            Abs(b - a) < Max(1E-06f * Max(Abs(a), Abs(b)), Epsilon * 8f);

        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);

        public static float PingPong(float t, float length)
        {
            t = Repeat(t, length * 2f);
            return length - Abs(t - length);
        }

        public static float HalfToFloat(ushort val) => (float)BitConverter.UInt16BitsToHalf(val);

        private static readonly int[] s_Permutation = BuildPermutation();

        private static int[] BuildPermutation()
        {
            var Table = new int[512];
            var Order = new int[256];
            for (int Index = 0; Index < 256; Index++)
                Order[Index] = Index;
            uint Seed = 0x9E3779B9u;
            for (int Index = 255; Index > 0; Index--)
            {
                Seed ^= Seed << 13;
                Seed ^= Seed >> 17;
                Seed ^= Seed << 5;
                int Swap = (int)(Seed % (uint)(Index + 1));
                (Order[Index], Order[Swap]) = (Order[Swap], Order[Index]);
            }
            for (int Index = 0; Index < 512; Index++)
                Table[Index] = Order[Index & 255];
            return Table;
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        private static float Gradient(int hash, float x, float y)
        {
            switch (hash & 7)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                case 3: return -x - y;
                case 4: return x;
                case 5: return -x;
                case 6: return y;
                default: return -y;
            }
        }

        /// <summary>2D gradient noise in about [0, 1].</summary>
        public static float PerlinNoise(float x, float y)
        {
            int X0 = FloorToInt(x), Y0 = FloorToInt(y);
            float FX = x - X0, FY = y - Y0;
            int XI = X0 & 255, YI = Y0 & 255;
            int[] P = s_Permutation;
            float U = Fade(FX), V = Fade(FY);
            float A = LerpUnclamped(Gradient(P[P[XI] + YI], FX, FY), Gradient(P[P[XI + 1] + YI], FX - 1f, FY), U);
            float B = LerpUnclamped(Gradient(P[P[XI] + YI + 1], FX, FY - 1f), Gradient(P[P[XI + 1] + YI + 1], FX - 1f, FY - 1f), U);
            return Clamp01(LerpUnclamped(A, B, V) * 0.5f + 0.5f);
        }
    }

    public static class Random
    {
        [Serializable]
        public struct State : IEquatable<State>
        {
            internal uint s0, s1, s2, s3;

            public bool Equals(State other) => s0 == other.s0 && s1 == other.s1 && s2 == other.s2 && s3 == other.s3;
            public override bool Equals(object obj) => obj is State Other && Equals(Other);
            public override int GetHashCode() => HashCode.Combine(s0, s1, s2, s3);
        }

        private static State s_State = Seeded((int)DateTime.UtcNow.Ticks);

        /// <summary>
        /// A seed here is spread over the four state words with a splitmix64 step, so a seed passed
        /// to InitState gives a different sequence of values than the same seed does in Unity.
        /// </summary>
        private static State Seeded(int seed)
        {
            ulong Mix = (ulong)(uint)seed;
            uint Next()
            {
                Mix += 0x9E3779B97F4A7C15UL;
                ulong Z = Mix;
                Z = (Z ^ (Z >> 30)) * 0xBF58476D1CE4E5B9UL;
                Z = (Z ^ (Z >> 27)) * 0x94D049BB133111EBUL;
                return (uint)(Z ^ (Z >> 31));
            }
            var Result = new State { s0 = Next(), s1 = Next(), s2 = Next(), s3 = Next() };
            if ((Result.s0 | Result.s1 | Result.s2 | Result.s3) == 0)
                Result.s0 = 1;
            return Result;
        }

        public static State state
        {
            get => s_State;
            set => s_State = value;
        }

        public static void InitState(int seed) => s_State = Seeded(seed);

        private static uint NextUInt()
        {
            uint T = s_State.s0 ^ (s_State.s0 << 11);
            s_State.s0 = s_State.s1;
            s_State.s1 = s_State.s2;
            s_State.s2 = s_State.s3;
            s_State.s3 = s_State.s3 ^ (s_State.s3 >> 19) ^ T ^ (T >> 8);
            return s_State.s3;
        }

        /// <summary>Uniform in [0, 1], both ends included.</summary>
        public static float value => (NextUInt() & 0x7FFFFF) / (float)0x7FFFFF;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
                return minInclusive;
            return (int)(minInclusive + NextUInt() % (uint)((long)maxExclusive - minInclusive));
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float Z = Range(-1f, 1f);
                float Angle = Range(0f, 2f * Mathf.PI);
                float Radius = MathF.Sqrt(MathF.Max(0f, 1f - Z * Z));
                return new Vector3(Radius * MathF.Cos(Angle), Radius * MathF.Sin(Angle), Z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float Angle = Range(0f, 2f * Mathf.PI);
                float Radius = MathF.Sqrt(value);
                return new Vector2(Radius * MathF.Cos(Angle), Radius * MathF.Sin(Angle));
            }
        }

        public static Quaternion rotation => Quaternion.Normalize(new Quaternion(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)));

    }
}
