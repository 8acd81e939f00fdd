// Stands in for the game's Zorro.Core.Optionable<T>: a value that may be absent.
using System;

namespace Zorro.Core
{
    [Serializable]
    public struct Optionable<T>
    {
        public bool IsSome;
        public T Value;

        public bool IsNone => !IsSome;

        public static Optionable<T> None => default;

        public static Optionable<T> Some(T value) => new Optionable<T> { IsSome = true, Value = value };

        public override string ToString() => IsSome ? "Some(" + Value + ")" : "None";
    }
}
