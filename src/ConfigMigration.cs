/*
 * Pairs each bound config entry with its value kind and a migration flag. It also gives each kind
 * a type name and a test of whether raw text parses as that kind.
 */
using BepInEx.Configuration;
using System;

namespace JALLETIX.Library;

internal readonly struct BoundConfigSetting {
    internal BoundConfigSetting(ConfigEntryBase Entry, ConfigValueKind Kind, bool Migratable) {
        this.Entry = Entry;
        this.Kind = Kind;
        this.Migratable = Migratable;
    }
    internal ConfigEntryBase Entry { get; }
    internal ConfigValueKind Kind { get; }
    internal bool Migratable { get; }
}

internal static class ConfigValueKindOperations {
    /// <summary>
    /// nameof yields the .NET type names String, Boolean and Int32; any other kind throws.
    /// </summary>
    internal static string TypeName(this ConfigValueKind Kind) => Kind switch {
        ConfigValueKind.String => nameof(String),
        ConfigValueKind.Boolean => nameof(Boolean),
        ConfigValueKind.Int32 => nameof(Int32),
        _ => throw new ArgumentOutOfRangeException(nameof(Kind), Kind, null),
    };

    /// <summary>
    /// String accepts any text and Boolean uses bool.TryParse. Int32 parses with the invariant
    /// culture and NumberStyles.Integer, so " -5 " matches but "1,000" and "5.0" do not.
    /// </summary>
    internal static bool ValueMatches(this ConfigValueKind Kind, string Value) => Kind switch {
        ConfigValueKind.String => true,
        ConfigValueKind.Boolean => bool.TryParse(Value, out _),
        ConfigValueKind.Int32 => int.TryParse(
            Value,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out _
        ),
        _ => throw new ArgumentOutOfRangeException(nameof(Kind), Kind, null),
    };
}
