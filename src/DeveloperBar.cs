/*
 * Draws a developer note beside the main menu's logos, makes three logos bob up and down, and puts
 * a version mark with an icon on the main and pause menus. MainMenuDeveloperBarControl receives a
 * binding and owned content in Initialize and then listens to two sources: DeveloperNoteLoader for
 * the note text, and layout changes for Reflow, which moves the note next to the other notes and
 * above the logo row. Each frame, LateUpdate computes one cosine offset and passes it to the three
 * MainMenuDeveloperLogoBob effects, which shift their mesh vertices. MenuVersionMark is driven by
 * Harmony postfixes on the two menus' Start methods, and Shutdown removes what it built.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALLETIX.Library;

/// <summary>
/// Between Initialize and Dispose it holds the binding and the owned content; the Initialized flag
/// makes every callback and Reflow do nothing outside that window, including loader or layout
/// events that arrive late.
/// </summary>
internal sealed class MainMenuDeveloperBarControl : MonoBehaviour
{
    /// <summary>
    /// One full bob cycle: the offset rises from 0 to BobTravel and falls back to 0 over this many
    /// seconds.
    /// </summary>
    private const float BobPeriodSeconds = 2.0f;
    /// <summary>
    /// Peak upward shift of the logos; Reflow also uses it so the note clears the foundation logo
    /// at the top of its bob.
    /// </summary>
    private const float BobTravel = 13.05f;
    /// <summary>
    /// Together with NoteHorizontalOffset, this puts the note's right edge at anchor.xMin - 125 +
    /// 72, i.e. 53 units left of the anchor notes.
    /// </summary>
    private const float NoteGap = 125f;
    private const float NoteHorizontalOffset = 72f;
    /// <summary>
    /// Vertical space between the raised top of the logo bounds and the bottom of the note.
    /// </summary>
    private const float NoteLogoGap = 8f;

    private MainMenuDeveloperBar.MainMenuBinding Binding;
    private MainMenuDeveloperBar.MainMenuOwnedContent Content;
    private float AnimationStartedAt;
    private bool Initialized;
    /// <summary>
    /// Scratch buffer for GetWorldCorners, overwritten on every GetLocalBounds call.
    /// </summary>
    private readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// Scratch list for GetVisibleBounds; it is cleared at the start of each call.
    /// </summary>
    private readonly List<Graphic> Graphics = new();

    /// <summary>
    /// Unregister always runs, while the teardown below runs only once, because Initialized is
    /// cleared; a later OnDestroy therefore only repeats the unregister.
    /// </summary>
    internal void Dispose()
    {
        MainMenuDeveloperBar.Unregister(this);
        if (!this.Initialized)
        {
            return;
        }

        DeveloperNoteLoader.ResultAvailable -= this.SetDeveloperNote;
        // This runs while Initialized is still true, so the logo offsets are reset to zero before
        // the content is released.
        this.OnDisable();
        this.Initialized = false;
        // The field is cleared before Release, so Reflow and OnDisable, which check Content, find
        // nothing to act on.
        MainMenuDeveloperBar.MainMenuOwnedContent content = this.Content;
        this.Content = null;
        foreach (TextMeshProUGUI text in this.Binding.OfficialTexts)
        {
            // Skips texts that Unity has already destroyed.
            if (text)
            {
                text.UnregisterDirtyLayoutCallback(this.Reflow);
            }
        }

        this.Binding = default;
        content.Release();
    }

    /// <summary>
    /// Initialized is set before the callbacks are registered, because SetDeveloperNote and Reflow
    /// return early without it. A result that arrived before the subscription is applied at once,
    /// and only then is the loader started.
    /// </summary>
    internal void Initialize(
        MainMenuDeveloperBar.MainMenuBinding Binding,
        MainMenuDeveloperBar.MainMenuOwnedContent OwnedContent)
    {
        this.Binding = Binding;
        this.Content = OwnedContent;
        this.Initialized = true;
        // The bob phase starts at zero here; unscaled time keeps the logos moving while
        // Time.timeScale is 0.
        this.AnimationStartedAt = Time.unscaledTime;
        foreach (TextMeshProUGUI text in Binding.OfficialTexts)
        {
            text.RegisterDirtyLayoutCallback(this.Reflow);
        }

        DeveloperNoteLoader.ResultAvailable += this.SetDeveloperNote;
        if (DeveloperNoteLoader.Result is { } notes)
        {
            this.SetDeveloperNote(notes);
        }

        DeveloperNoteLoader.Start(FileManager.GetNote.Value);
    }

    /// <summary>
    /// The same text goes to the sizing copy and the message copy. The note root is shown, and
    /// Reflow then fits the height and position to the new text.
    /// </summary>
    private void SetDeveloperNote(string Text)
    {
        if (!this.Initialized)
        {
            return;
        }

        MainMenuDeveloperBar.MainMenuOwnedContent content = this.Content;
        content.NoteSizingText.text = Text;
        content.NoteMessageText.text = Text;
        if (!content.NoteRoot.activeSelf)
        {
            content.NoteRoot.SetActive(true);
        }

        this.Reflow();
    }

    private void LateUpdate()
    {
        if (!this.Initialized)
        {
            return;
        }

        MainMenuDeveloperBar.MainMenuOwnedContent content = this.Content;
        float elapsed = Time.unscaledTime - this.AnimationStartedAt;
        // Raised cosine from 0 to 1: at t=0 it is 0, at t=0.5 cos(π/2)=0 gives 0.5 and an offset
        // of 6.525, at t=1 it is 1 (offset 13.05), and at t=2 it is back to 0.
        float wave = 0.5f * (1f - Mathf.Cos(elapsed * 2f * Mathf.PI / BobPeriodSeconds));
        float offset = BobTravel * wave;
        content.LandfallLogo.SetOffset(offset);
        content.AggroCrabLogo.SetOffset(offset);
        content.FoundationLogo.SetOffset(offset);
        RectTransform noteRect = content.NoteSizingText.rectTransform;
        Vector2 position = noteRect.anchoredPosition;
        // The note's sizing text follows the y of whichever normal text is showing;
        // ShillNormalText is used while the shill group is active in the hierarchy.
        float targetY = (this.Binding.ShillGroup.gameObject.activeInHierarchy ? this.Binding.ShillNormalText : this.Binding.NormalText)
            .anchoredPosition.y;
        // When the position already matches, it is not written again each frame.
        if (Mathf.Approximately(position.y, targetY))
        {
            return;
        }

        position.y = targetY;
        noteRect.anchoredPosition = position;
    }

    /// <summary>
    /// If any required object is missing or destroyed, this does nothing. Otherwise it fits the
    /// sizing text's height to the message, then measures every bound in NoteParent local space and
    /// shifts the note by the difference.
    /// </summary>
    private void Reflow()
    {
        if (!this.Initialized ||
            this.Content is not { } content ||
            !content.LogoRoot ||
            !content.FoundationLogo ||
            !this.Binding.NoteParent ||
            !content.NoteRect ||
            !content.NoteSizingText ||
            !content.NoteMessageText ||
            !this.Binding.NormalNote ||
            !this.Binding.ShillNormalNote ||
            !this.Binding.ShillPromoNote ||
            !this.Binding.ShillGroup)
        {
            return;
        }

        float width = content.NoteMessageText.rectTransform.rect.width;
        // The height is left unbounded so the result is the full height the text needs at the
        // current width.
        float preferredHeight = content.NoteMessageText.GetPreferredValues(width, float.PositiveInfinity).y;
        RectTransform sizingRect = content.NoteSizingText.rectTransform;
        if (!Mathf.Approximately(sizingRect.rect.height, preferredHeight))
        {
            sizingRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferredHeight);
        }

        // While the shill group is showing, the note lines up with the union of both shill notes;
        // otherwise it lines up with the normal note.
        Rect anchor = this.Binding.ShillGroup.gameObject.activeInHierarchy
            ? Union(this.GetVisibleBounds(this.Binding.ShillNormalNote), this.GetVisibleBounds(this.Binding.ShillPromoNote))
            : this.GetVisibleBounds(this.Binding.NormalNote);
        Rect noteBounds = this.GetVisibleBounds(content.NoteRect);
        Rect logoBounds = this.GetVisibleBounds((RectTransform)content.LogoRoot.transform);
        // Converts the logo's BobTravel lift into NoteParent space; with no rotation and equal
        // scales this is 13.05. The Max below keeps a flipped transform from pulling the note
        // down.
        float foundationLift = this.Binding.NoteParent.InverseTransformVector(
            content.FoundationLogo.transform.TransformVector(Vector3.up * BobTravel)).y;
        float elevation = MathF.Max(0f, foundationLift);
        // Example: anchor.xMin=500 and noteBounds.xMax=400 give dx = 500-125-400+72 = 47; logo
        // yMax=100, elevation 13.05, gap 8 and note yMin=90 give dy = 31.05. The delta is measured
        // from the current bounds, so a second call gives roughly zero.
        Vector2 delta = new(
            anchor.xMin - NoteGap - noteBounds.xMax + NoteHorizontalOffset,
            logoBounds.yMax + elevation + NoteLogoGap - noteBounds.yMin);
        // Squared threshold: moves smaller than 0.01 units are ignored.
        if (delta.sqrMagnitude > 0.0001f)
        {
            content.NoteRect.anchoredPosition += delta;
        }
    }

    private void OnRectTransformDimensionsChange()
    {
        if (this.Initialized)
        {
            this.Reflow();
        }
    }

    /// <summary>
    /// Unions the bounds of enabled graphics with alpha above 0.001 that lie in active objects
    /// under Root, including Root itself. When none qualify, Root's own rectangle is used.
    /// </summary>
    private Rect GetVisibleBounds(RectTransform Root)
    {
        this.Graphics.Clear();
        Root.GetComponentsInChildren(false, this.Graphics);
        Rect bounds = default;
        bool hasBounds = false;
        foreach (Graphic graphic in this.Graphics)
        {
            if (!graphic.enabled || graphic.color.a <= 0.001f)
            {
                continue;
            }

            Rect graphicBounds = this.GetLocalBounds(graphic.rectTransform);
            bounds = hasBounds ? Union(bounds, graphicBounds) : graphicBounds;
            hasBounds = true;
        }

        return hasBounds ? bounds : this.GetLocalBounds(Root);
    }

    /// <summary>
    /// The four world corners are mapped into NoteParent space and their axis-aligned box is
    /// returned, so a rotated or scaled rect still gets an enclosing rectangle; z is dropped.
    /// </summary>
    private Rect GetLocalBounds(RectTransform TargetRect)
    {
        TargetRect.GetWorldCorners(this.Corners);
        Vector2 minimum = new(float.PositiveInfinity, float.PositiveInfinity);
        Vector2 maximum = new(float.NegativeInfinity, float.NegativeInfinity);
        for (int i = 0; i < this.Corners.Length; i++)
        {
            Vector3 localCorner = this.Binding.NoteParent.InverseTransformPoint(this.Corners[i]);
            minimum = Vector2.Min(minimum, localCorner);
            maximum = Vector2.Max(maximum, localCorner);
        }

        return Rect.MinMaxRect(minimum.x, minimum.y, maximum.x, maximum.y);
    }

    /// <summary>
    /// Smallest rectangle that contains both inputs.
    /// </summary>
    private static Rect Union(Rect First, Rect Second)
    {
        return Rect.MinMaxRect(
            Math.Min(First.xMin, Second.xMin),
            Math.Min(First.yMin, Second.yMin),
            Math.Max(First.xMax, Second.xMax),
            Math.Max(First.yMax, Second.yMax));
    }

    /// <summary>
    /// Resets the logos to zero offset so they don't stay raised while this component is disabled.
    /// </summary>
    private void OnDisable()
    {
        if (this.Initialized && this.Content is { } content)
        {
            content.LandfallLogo.SetOffset(0f);
            content.AggroCrabLogo.SetOffset(0f);
            content.FoundationLogo.SetOffset(0f);
        }
    }

    private void OnDestroy()
    {
        this.Dispose();
    }
}

/// <summary>
/// Shifts every vertex of its graphic up by Offset. SetOffset marks the vertices dirty only when
/// the value changes, so the mesh is rebuilt only then.
/// </summary>
internal sealed class MainMenuDeveloperLogoBob : BaseMeshEffect
{
    private float Offset;

    internal void SetOffset(float Value)
    {
        if (Mathf.Approximately(this.Offset, Value))
        {
            return;
        }

        this.Offset = Value;
        this.graphic.SetVerticesDirty();
    }

    public override void ModifyMesh(VertexHelper VertexHelper)
    {
        // A zero offset leaves the mesh untouched.
        if (!this.IsActive() || Mathf.Approximately(this.Offset, 0f))
        {
            return;
        }

        UIVertex vertex = default;
        for (int i = 0; i < VertexHelper.currentVertCount; i++)
        {
            VertexHelper.PopulateUIVertex(ref vertex, i);
            vertex.position.y += this.Offset;
            VertexHelper.SetUIVertex(vertex, i);
        }
    }
}

internal static class MenuVersionMark
{
    private const string IconResource = "JALLETIX.Library.MainMenu.PackageIcon.png";
    private const string MarkName = "JALLETIX Version Mark";

    /// <summary>
    /// Offsets from the page's bottom-left corner, because Attach sets the anchors and pivot to
    /// zero.
    /// </summary>
    private static readonly Vector2 MainPosition = new(38f, 34f);
    private static readonly Vector2 PausePosition = new(70f, 24f);
    private static GameObject mainRoot;
    private static GameObject pauseRoot;
    private static OwnedTerminalImage IconImage;

    /// <summary>
    /// Both buttons must share one panel, and the panel's parent must be a full-stretch rect; the
    /// mark goes on that parent.
    /// </summary>
    private static void AttachMain(MainMenu menu)
    {
        if (!menu ||
            !menu.landfallButton ||
            !menu.aggrocrabButton ||
            menu.landfallButton.transform is not RectTransform landfallRect ||
            menu.aggrocrabButton.transform is not RectTransform aggrocrabRect ||
            landfallRect.parent is not RectTransform panel ||
            aggrocrabRect.parent != panel ||
            panel.parent is not RectTransform canvasRect ||
            !IsFullStretch(canvasRect))
        {
            Plugin.JALLETIXLog.LogError("PEAK's main-menu panel is incomplete. The JALLETIX version mark could not be added.");
            return;
        }

        // The mark copies its font, material and style from an existing button label.
        TextMeshProUGUI style = canvasRect.Find("Menu/Buttons/Button_Quit/Hinge/Text")?.GetComponent<TextMeshProUGUI>();
        if (style == null || !style.font || !style.fontSharedMaterial)
        {
            Plugin.JALLETIXLog.LogError("PEAK's main-menu panel is incomplete. The JALLETIX version mark could not be added.");
            return;
        }

        Attach(ref mainRoot, canvasRect, style, MainPosition);
    }

    private static void AttachPause(GUIManager manager)
    {
        if (!manager || !manager.pauseMenuMainPage ||
            manager.pauseMenuMainPage.transform is not RectTransform page ||
            !IsFullStretch(page))
        {
            Plugin.JALLETIXLog.LogError("PEAK's pause-menu panel is incomplete. The JALLETIX version mark could not be added.");
            return;
        }

        TextMeshProUGUI style = page.Find("MainPage/Options/UI_MainMenuButton_Resume/Text")?.GetComponent<TextMeshProUGUI>();
        if (style == null || !style.font || !style.fontSharedMaterial)
        {
            Plugin.JALLETIXLog.LogError("PEAK's pause-menu panel is incomplete. The JALLETIX version mark could not be added.");
            return;
        }

        Attach(ref pauseRoot, page, style, PausePosition);
    }

    /// <summary>
    /// A full-stretch rect covers its whole parent, so a zero anchor sits at the visible
    /// bottom-left corner.
    /// </summary>
    private static bool IsFullStretch(RectTransform value)
    {
        return value.anchorMin == Vector2.zero && value.anchorMax == Vector2.one;
    }

    /// <summary>
    /// If the mark already sits under this page, nothing happens; a mark under another page is
    /// destroyed and rebuilt. The root stays inactive while it is built, and if any step throws,
    /// finally destroys the partial root.
    /// </summary>
    private static void Attach(
        ref GameObject ownedRoot,
        RectTransform page,
        TextMeshProUGUI style,
        Vector2 position)
    {
        if (ownedRoot && ownedRoot.transform.parent == page)
        {
            return;
        }

        if (ownedRoot)
        {
            UnityEngine.Object.Destroy(ownedRoot);
        }

        GameObject root = new(MarkName, typeof(RectTransform));
        root.SetActive(false);
        bool active = false;
        try
        {
            root.layer = page.gameObject.layer;
            root.transform.SetParent(page, false);
            RectTransform rect = (RectTransform)root.transform;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = position;
            // A 190x36 box: a 28-unit icon at the left, and text starting at x=36.
            rect.sizeDelta = new Vector2(190f, 36f);
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;
            rect.SetAsLastSibling();

            CreateIcon(rect, root.layer);
            CreateText(rect, root.layer, style);
            // ownedRoot is assigned only after both children are built.
            ownedRoot = root;
            root.SetActive(true);
            active = true;
        }
        finally
        {
            if (!active)
            {
                UnityEngine.Object.Destroy(root);
            }
        }
    }

    private static void CreateIcon(RectTransform parent, int layer)
    {
        GameObject iconObject = new(
            "JALLETIX Package Icon",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image));
        iconObject.layer = layer;
        iconObject.transform.SetParent(parent, false);
        Image icon = iconObject.GetComponent<Image>();
        RectTransform rect = icon.rectTransform;
        // The icon is centred vertically at the left edge.
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(28f, 28f);
        icon.sprite = GetIconSprite();
        icon.preserveAspect = true;
        icon.raycastTarget = false;
    }

    private static void CreateText(RectTransform parent, int layer, TextMeshProUGUI style)
    {
        GameObject textObject = new("Version", typeof(RectTransform));
        textObject.layer = layer;
        textObject.transform.SetParent(parent, false);
        TextMeshProUGUI text = textObject.AddComponent<TextMeshProUGUI>();
        RectTransform rect = text.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        // The text starts 36 units in, which leaves 8 units after the 28-unit icon.
        rect.offsetMin = new Vector2(36f, 0f);
        rect.offsetMax = Vector2.zero;
        text.font = style.font;
        text.fontSharedMaterial = style.fontSharedMaterial;
        text.fontSize = 16f;
        text.fontStyle = style.fontStyle;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.enableAutoSizing = false;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;
        text.text = "JALLETIX v" + PrireVel.PluginVersion;
    }

    /// <summary>
    /// The embedded image is loaded on first use and cached; it is reloaded if the cached sprite
    /// has been destroyed.
    /// </summary>
    internal static Sprite GetIconSprite()
    {
        if (IconImage is { } image && image.Sprite)
        {
            return image.Sprite;
        }

        IconImage = TerminalPresentation.LoadEmbeddedImage(typeof(MenuVersionMark), IconResource, "JALLETIX Package Icon");
        return IconImage.Sprite;
    }

    /// <summary>
    /// Destroys both marks, releases the icon image, and clears the fields so a later Start can
    /// build new marks.
    /// </summary>
    internal static void Shutdown()
    {
        if (mainRoot)
        {
            UnityEngine.Object.Destroy(mainRoot);
        }

        if (pauseRoot)
        {
            UnityEngine.Object.Destroy(pauseRoot);
        }

        IconImage?.Release();
        mainRoot = null;
        pauseRoot = null;
        IconImage = null;
    }

    /// <summary>
    /// Runs after the main menu's Start and adds the main-menu mark.
    /// </summary>
    [HarmonyPatch(typeof(MainMenu), "Start")]
    private static class MainMenuStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MainMenu __instance)
        {
            MenuVersionMark.AttachMain(__instance);
        }
    }

    /// <summary>
    /// Runs after GUIManager's Start and adds the pause-menu mark.
    /// </summary>
    [HarmonyPatch(typeof(GUIManager), "Start")]
    private static class GUIManagerStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(GUIManager __instance)
        {
            MenuVersionMark.AttachPause(__instance);
        }
    }
}
