/*
 * Terminal visual helpers: pink palette colors, copying one RectTransform's layout onto another,
 * and loading an embedded PNG into a texture and sprite. LoadEmbeddedImage either hands both
 * objects to one OwnedTerminalImage, which later releases them together, or destroys them before
 * the exception leaves.
 */
namespace JALLETIX.Library;

using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

internal static class TerminalPalette
{
    internal static readonly Color NoteDark =
        new(0.74509805f, 0.1764706f, 0.49019608f, 1);

    internal static readonly Color NoteLight =
        new(1, 0.4117647f, 0.7058824f, 1);

    internal static readonly Color PinkShadow =
        new(0.29411766f, 0.05490196f, 0.18431373f, 1);
}

static class TerminalPresentation
{
    /// <summary>
    /// Copies anchors, pivot, position, size, rotation and scale; parent and children are left
    /// untouched.
    /// </summary>
    internal static void CopyRect(
        RectTransform Target,
        RectTransform Source)
    {
        Target.anchorMin = Source.anchorMin;
        Target.anchorMax = Source.anchorMax;
        Target.pivot = Source.pivot;
        Target.anchoredPosition = Source.anchoredPosition;
        Target.sizeDelta = Source.sizeDelta;
        Target.localRotation = Source.localRotation;
        Target.localScale = Source.localScale;
    }

    internal static OwnedTerminalImage LoadEmbeddedImage(
        Type ResourceOwner,
        string ResourceName,
        string AssetName)
    {
        using Stream PngStream
            = ResourceOwner.Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidDataException(
                $"Embedded resource '{ResourceName}' is missing.");
        using BinaryReader PngReader = new(PngStream);
        // The checked cast throws for a resource longer than int.MaxValue bytes instead of reading
        // a wrapped length.
        byte[] PngBytes = PngReader.ReadBytes(checked((int)PngStream.Length));
        // ReadBytes returns fewer bytes when the stream ends early, so a short read is reported
        // rather than decoded.
        if (PngBytes.Length != PngStream.Length)
        {
            throw new EndOfStreamException(
                $"Embedded resource '{ResourceName}' ended early.");
        }
        // A 2x2 placeholder; LoadImage resizes it to the PNG, and its true argument makes the
        // texture non-readable afterwards.
        Texture2D Texture = new(
            2,
            2,
            TextureFormat.RGBA32,
            false)
        {
            name = AssetName
        };
        Sprite? Sprite = null;
        bool Transferred = false;
        try
        {
            if (!ImageConversion.LoadImage(Texture, PngBytes, true))
            {
                throw new InvalidDataException(
                    $"Embedded resource '{ResourceName}' is not a valid image.");
            }

            // Center pivot at 100 pixels per unit, so a 200x100 image spans 2 by 1 units.
            Sprite = Sprite.Create(
                Texture,
                new Rect(0, 0, Texture.width, Texture.height),
                new Vector2(0.5f, 0.5f),
                100);
            Sprite.name = AssetName;
            OwnedTerminalImage Owner = new(Texture, Sprite);
            // Set only once the owner holds both objects; any earlier throw lets the finally
            // destroy what was created.
            Transferred = true;
            return Owner;
        }
        finally
        {
            if (!Transferred)
            {
                if (Sprite)
                {
                    UnityEngine.Object.Destroy(Sprite);
                }
                UnityEngine.Object.Destroy(Texture);
            }
        }
    }
}

// Owns a loaded terminal PNG sprite and its backing texture together.
internal sealed class OwnedTerminalImage
{
    bool Released;

    internal OwnedTerminalImage(
        Texture2D Texture,
        Sprite Sprite)
    {
        this.Texture = Texture;
        this.Sprite = Sprite;
    }

    internal Texture2D Texture { get; }
    internal Sprite Sprite { get; }

    /// <summary>
    /// Repeat calls do nothing, and each object is destroyed only if Unity still reports it alive.
    /// </summary>
    internal void Release()
    {
        if (Released)
        {
            return;
        }
        Released = true;
        if (Sprite)
        {
            UnityEngine.Object.Destroy(Sprite);
        }
        if (Texture)
        {
            UnityEngine.Object.Destroy(Texture);
        }
    }
}
