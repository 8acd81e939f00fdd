/*
 * Shared helpers for reading compiled bundle data: the expected format number, typed reading of
 * serialized object and string arrays, and the exception raised when a field is absent. Both
 * readers throw on null input and return a shared empty array for empty input.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library
{
    internal static class JalletixBundleSerialization
    {
        /// <summary>
        /// JalletixBiomeDefinition rejects compiled data whose format differs from this value.
        /// </summary>
        internal const int Format = 2;
        internal const int MaximumHookedActions = 256;

        internal static T[] ReadArray<T>(object[] Source, string Field) where T : class
        {
            if (Source == null)
                throw Missing(Field);
            if (Source.Length == 0)
                return Array.Empty<T>();

            T[] Result = new T[Source.Length];
            for (int Index = 0; Index < Result.Length; ++Index)
            {
                // Each element must be a T; a null element also fails, because the as cast yields
                // null and the throw follows.
                Result[Index] = Source[Index] as T ?? throw new InvalidOperationException(
                    $"Compiled authoring field '{Field}[{Index}]' must contain {typeof(T).Name}.");
            }

            return Result;
        }

        internal static BiomeId[] ReadBiomeIds(string[] Source, string Field)
        {
            if (Source == null)
                throw Missing(Field);
            if (Source.Length == 0)
                return Array.Empty<BiomeId>();

            BiomeId[] Result = new BiomeId[Source.Length];
            for (int Index = 0; Index < Result.Length; ++Index)
            {
                // Parses directly into the result slot, and any entry that fails to parse stops
                // the whole read.
                if (!BiomeId.TryParse(Source[Index], out Result[Index]))
                    throw new InvalidOperationException(
                        $"Compiled authoring field '{Field}[{Index}]' has an invalid biome ID.");
            }

            return Result;
        }

        /// <summary>
        /// Builds the exception without throwing it, so callers can use it in a throw statement or
        /// in a null-coalescing throw expression.
        /// </summary>
        internal static InvalidOperationException Missing(string Field) =>
            new InvalidOperationException(
                $"Compiled authoring data for '{Field}' is missing. Rebuild the bundle with JALLETIX Creator 6.1.0.");
    }
}
