/*
 * Parses, checks and serializes each biome's wall boxes and optional fog cutout.
 * BiomeSpatialSettings.TryParse splits the box text on ';' and passes each piece to
 * BiomeWallBox.TryParse. The fog text goes to FogCutoutOverride.TryParse. Both read
 * comma-separated invariant-culture floats through TryNumbers. The Configured flag picks the box
 * format: config text gives nine numbers with Euler degrees, and the other form gives ten numbers
 * with a raw quaternion. BiomeSpatialConfig binds the two BepInEx string entries, and its Capture
 * parses their current values. Write emits the id, the boxes in the ten-number form, and the fog
 * cutout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;

namespace JALLETIX.Library;

// Wall Box and Fog Cutout are parsed either from config or from the native scene overlay.
internal sealed class BiomeWallBox
{
    private BiomeWallBox(UnityEngine.Vector3 Center, UnityEngine.Vector3 Size, UnityEngine.Quaternion Rotation)
    { this.Center = Center; this.Size = Size; this.Rotation = Rotation; }
    internal UnityEngine.Vector3 Center { get; }
    internal UnityEngine.Vector3 Size { get; }
    internal UnityEngine.Quaternion Rotation { get; }

    internal static bool TryParse(ReadOnlySpan<char> Text, bool Configured, out BiomeWallBox Box)
    {
        Box = null;
        // The configured layout is center XYZ, size XYZ and Euler degrees XYZ, which is nine
        // numbers. The other layout ends in quaternion x, y, z, w, which is ten. TryNumbers
        // rejects any other field count.
        Span<float> values = stackalloc float[Configured ? 9 : 10];
        // A size of zero or below on any axis rejects the whole box.
        if (!BiomeSpatialSettings.TryNumbers(Text, values) || values[3] <= 0f || values[4] <= 0f || values[5] <= 0f)
            return false;
        // Only the Euler form is normalized; a raw quaternion is taken as given, so it must
        // already be unit length to pass the check below.
        UnityEngine.Quaternion rotation = Configured
            ? UnityEngine.Quaternion.Euler(values[6], values[7], values[8]).normalized
            : new UnityEngine.Quaternion(values[6], values[7], values[8], values[9]);
        // The squared length must lie within 0.00001 of 1: (0,0,0,1) gives 1 and passes, while
        // (0,0,0,2) gives 4 and fails.
        if (!float.IsFinite(rotation.x) || !float.IsFinite(rotation.y) ||
            !float.IsFinite(rotation.z) || !float.IsFinite(rotation.w) ||
            Math.Abs(UnityEngine.Quaternion.Dot(rotation, rotation) - 1f) > 0.00001f)
            return false;
        Box = new(new(values[0], values[1], values[2]), new(values[3], values[4], values[5]), rotation);
        return true;
    }
}

internal sealed class FogCutoutOverride
{
    private FogCutoutOverride(float Minimum, float Maximum, float Amount)
    { this.Minimum = Minimum; this.Maximum = Maximum; this.Amount = Amount; }
    internal float Minimum { get; }
    internal float Maximum { get; }
    internal float Amount { get; }

    internal static bool TryParse(ReadOnlySpan<char> Text, out FogCutoutOverride Override)
    {
        Override = null;
        Span<float> values = stackalloc float[3];
        // Fields are minimum, maximum and amount, with 0 <= minimum < maximum and 0 <= amount <=
        // 1: "5,20,0.5" passes, but "20,5,0.5" and "0,0,0.5" fail.
        if (!BiomeSpatialSettings.TryNumbers(Text, values) || values[0] < 0f ||
            values[0] >= values[1] || values[2] < 0f || values[2] > 1f)
            return false;
        Override = new(values[0], values[1], values[2]);
        return true;
    }
}

internal sealed class BiomeSpatialSettings
{
    private BiomeSpatialSettings(BiomeId Id, IReadOnlyList<BiomeWallBox> Boxes, FogCutoutOverride FogCutout)
    { this.Id = Id; this.Boxes = Boxes; this.FogCutout = FogCutout; }
    internal BiomeId Id { get; }
    internal IReadOnlyList<BiomeWallBox> Boxes { get; }
    internal FogCutoutOverride FogCutout { get; }
    internal static BiomeSpatialSettings Empty(BiomeId Id) => new(Id, Array.Empty<BiomeWallBox>(), null);

    // Configurations are validated before their settings become a candidate.
    internal static BiomeSpatialSettings ParseConfigured(BiomeId Id, string Boxes, string Fog)
    {
        // Unlike TryParse, this turns invalid input into an InvalidDataException. Capture relies
        // on that, so bad config text surfaces as an error rather than as empty settings.
        if (!TryParse(Id, Boxes, Fog, true, out BiomeSpatialSettings result))
            throw new InvalidDataException(
                string.Format("Biome '{0}' has invalid Wall Boxes or Fog Cutout settings.", Id));
        return result;
    }

    internal static bool TryParse(
        BiomeId Id,
        string Boxes,
        string Fog,
        bool Configured,
        out BiomeSpatialSettings Parsed)
    {
        Parsed = null;
        // Either string longer than 32767 bytes in UTF-8 is rejected before any parsing.
        if (Encoding.UTF8.GetByteCount(Boxes) > 32767 || Encoding.UTF8.GetByteCount(Fog) > 32767)
            return false;
        IReadOnlyList<BiomeWallBox> boxes = Array.Empty<BiomeWallBox>();
        // An empty string means no boxes. A trailing ';' still fails: the empty piece after it
        // counts as one field, not nine or ten.
        if (Boxes.Length != 0)
        {
            List<BiomeWallBox> parsed = new();
            System.ReadOnlySpan<char> rest = Boxes;
            while (true)
            {
                int split = rest.IndexOf(';');
                // One bad box fails the whole parse; no partial list is returned.
                if (!BiomeWallBox.TryParse(split < 0 ? rest : rest[..split], Configured, out BiomeWallBox Box))
                    return false;
                parsed.Add(Box);
                if (split < 0)
                    break;
                rest = rest[(split + 1)..];
            }
            boxes = parsed.AsReadOnly();
        }
        FogCutoutOverride cutout = null;
        // Empty fog text leaves FogCutout null; non-empty text that fails to parse rejects
        // everything, including boxes that parsed.
        if (Fog.Length != 0 && !FogCutoutOverride.TryParse(Fog, out cutout))
            return false;
        Parsed = new(Id, boxes, cutout);
        return true;
    }
    /// <summary>
    /// Counts commas first, so the field count must match Values.Length exactly: "1,2" for three
    /// slots gives a count of 2 and fails. Each field is then parsed in invariant culture, and NaN
    /// or infinity is refused. An empty field such as in "1,,2" fails float.TryParse.
    /// </summary>
    internal static bool TryNumbers(ReadOnlySpan<char> Text, Span<float> Values)
    {
        int count = 1;
        foreach (char character in Text)
            if (character == ',')
                ++count;
        if (count != Values.Length)
            return false;
        for (int i = 0; i < Values.Length; ++i)
        {
            int split = Text.IndexOf(',');
            // Slicing off each parsed field lets the next IndexOf find the following comma. The
            // last field runs to the end of the text.
            if (!float.TryParse(split < 0 ? Text : Text[..split], NumberStyles.Float, CultureInfo.InvariantCulture, out Values[i]) ||
                !float.IsFinite(Values[i]))
                return false;
            if (split >= 0)
                Text = Text[(split + 1)..];
        }
        return true;
    }

    // Scene settings have no independent digest, so they use the common frame.
    internal void Write(StringBuilder Writer)
    {
        // The frame holds three length-prefixed strings: id, walls, then fog. A reader must take
        // them in that order.
        LengthPrefixedText.Append(Writer, Id.Value);
        StringBuilder walls = new();
        foreach (BiomeWallBox box in Boxes)
        {
            if (walls.Length != 0)
                walls.Append(';');
            // Boxes are always written as ten numbers ending in the quaternion, with ';' between
            // boxes. That is the non-configured layout, so this text parses back with Configured
            // false.
            Scalar(box.Center.x, false, walls);
            Scalar(box.Center.y, false, walls);
            Scalar(box.Center.z, false, walls);
            Scalar(box.Size.x, false, walls);
            Scalar(box.Size.y, false, walls);
            Scalar(box.Size.z, false, walls);
            Scalar(box.Rotation.x, false, walls);
            Scalar(box.Rotation.y, false, walls);
            Scalar(box.Rotation.z, false, walls);
            Scalar(box.Rotation.w, true, walls);
        }
        LengthPrefixedText.Append(Writer, walls.ToString());
        FogCutoutOverride cutout = FogCutout;
        // A missing cutout is written as an empty string, which TryParse reads back as no cutout.
        LengthPrefixedText.Append(Writer, cutout == null
            ? string.Empty
            : Scalar(cutout.Minimum) + "," + Scalar(cutout.Maximum) + "," + Scalar(cutout.Amount));
    }
    /// <summary>
    /// "R" gives round-trip text in invariant culture. Negative zero compares equal to 0f and is
    /// replaced by positive zero, so both print as "0".
    /// </summary>
    private static string Scalar(float Value)
        => (Value == 0f ? 0f : Value).ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Appends one value followed by a comma unless Last is set, which is how the ten box fields
    /// are joined.
    /// </summary>
    private static void Scalar(float Value, bool Last, StringBuilder Writer)
    { Writer.Append(Scalar(Value)); if (!Last) Writer.Append(','); }
}

// The BepInEx text keeps the UI scalar even though installation builds an object.
internal sealed class BiomeSpatialConfig
{
    internal BiomeSpatialConfig(
        ConfigFile File,
        BiomeId Id,
        ConfigDefinition BoxesDefinition,
        ConfigDefinition FogDefinition)
    {
        this.Id = Id;
        // The empty default means a fresh config adds no walls.
        Boxes = File.Bind(
            BoxesDefinition,
            string.Empty,
            new ConfigDescription("Wall boxes in segment root coordinates: center X,Y,Z, full size X,Y,Z, rotation X,Y,Z in degrees. Separate boxes with ;. Use positive sizes; leave empty to add no walls."));
        FogCutout = File.Bind(
            FogDefinition,
            string.Empty,
            new ConfigDescription("Visual fog cutout: minimum radius, maximum radius, amount. Radii use world units; use 0 <= minimum < maximum and an amount from 0 to 1. Leave empty to keep the biome's fog settings. This also applies when Fogless is enabled."));
    }
    internal BiomeId Id { get; }
    internal ConfigEntry<string> Boxes { get; }
    internal ConfigEntry<string> FogCutout { get; }
    /// <summary>
    /// Reads the entries' current values on every call and throws InvalidDataException if they
    /// don't parse.
    /// </summary>
    internal BiomeSpatialSettings Capture()
        => BiomeSpatialSettings.ParseConfigured(Id, Boxes.Value, FogCutout.Value);
}
