/*
 * Adds a JALLETIX page and launcher buttons to the game's settings and pause menus by cloning the
 * native settings page inside each UIPageHandler. Harmony postfixes on three pages' Start methods
 * call AttachSettings or AttachPause. These validate the hierarchy with TryBind and then use
 * GetOrCreate, which keeps one Surface per page handler in a static list and disposes those whose
 * handler has been destroyed. A Surface owns the cloned page, the pink launchers next to each
 * native Back button, and at most one launcher spliced above Resume in the pause menu. Dispose and
 * Shutdown undo all of that: they restore the Back positions and navigation links the launchers
 * changed and destroy the created objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;
using Zorro.UI;
using Zorro.Settings.UI;

namespace JALLETIX.Library;

/// <summary>
/// All state lives in the static Surfaces list. The Harmony patch classes at the end are the entry
/// points, and Shutdown releases every surface.
/// </summary>
internal static class JalletixSettingsSurface
{
    /// <summary>
    /// Immutable snapshot of the native settings-page parts that TryBind located. It is only
    /// constructed after every check has passed.
    /// </summary>
    private readonly struct Binding
    {
        internal readonly UIPage NativePage;
        internal readonly UIPageHandler PageHandler;
        internal readonly RectTransform PageRect;
        internal readonly RectTransform PageParent;
        internal readonly Button BackButton;
        internal readonly TextMeshProUGUI Header;

        internal Binding(
            UIPage nativePage,
            UIPageHandler pageHandler,
            RectTransform pageRect,
            RectTransform pageParent,
            Button backButton,
            TextMeshProUGUI header)
        {
            NativePage = nativePage;
            PageHandler = pageHandler;
            PageRect = pageRect;
            PageParent = pageParent;
            BackButton = backButton;
            Header = header;
        }
    }

    /// <summary>
    /// Owns one cloned JALLETIX page together with every launcher that opens it inside a single page
    /// handler.
    /// </summary>
    private sealed class Surface
    {
        /// <summary>
        /// The cloned page object this surface created. Dispose destroys it.
        /// </summary>
        private readonly GameObject root;
        private readonly JalletixSettingsPage page;
        /// <summary>
        /// Pause-launcher state, for at most one launcher per surface. A later pause page replaces
        /// the earlier launcher.
        /// </summary>
        private GameObject? pauseLauncher;
        private PauseMenuMainPage? pauseSource;
        private Button? pauseSourceButton;
        /// <summary>
        /// The Resume button's original "up" neighbour, kept so ClearPauseLauncher can re-link it
        /// to Resume.
        /// </summary>
        private Selectable? pausePreviousUp;
        /// <summary>
        /// One entry per native settings page in this handler, matched by SettingsLauncher.Source.
        /// </summary>
        private readonly List<SettingsLauncher> settingsLaunchers = [];

        private Surface(UIPageHandler pageHandler, GameObject ownedRoot, JalletixSettingsPage ownedPage)
        {
            PageHandler = pageHandler;
            root = ownedRoot;
            page = ownedPage;
            // Launchers are re-centred when the language changes because the header text width
            // changes. Dispose removes this subscription.
            LocalizedText.OnLangugageChanged += RecenterSettingsLaunchers;
        }

        internal UIPageHandler PageHandler { get; }

        /// <summary>
        /// Builds the cloned page. If any step throws, the finally block destroys the half-built
        /// object and the exception propagates to the caller.
        /// </summary>
        internal static Surface Create(Binding binding)
        {
            GameObject pageObject = new("JALLETIX SettingsPage", typeof(RectTransform));
            // Kept inactive while it is assembled, so the clones parented under it are not active
            // until JalletixSettingsPage takes over.
            pageObject.SetActive(false);
            bool completed = false;
            try
            {
                pageObject.layer = binding.PageRect.gameObject.layer;
                pageObject.transform.SetParent(binding.PageParent, false);
                // The clone gets the native page's rect and, on the next line, the sibling slot
                // right after it.
                TerminalPresentation.CopyRect((RectTransform)pageObject.transform, binding.PageRect);
                pageObject.transform.SetSiblingIndex(binding.PageRect.GetSiblingIndex() + 1);
                // Only the children are copied, not the page object itself, so the new root
                // carries no native UIPage component.
                for (int index = 0; index < binding.PageRect.childCount; index++)
                {
                    Transform child = binding.PageRect.GetChild(index);
                    GameObject copy = UnityEngine.Object.Instantiate(child.gameObject, pageObject.transform, false);
                    // Instantiate appends "(Clone)" to the name, and the Find calls below match
                    // exact names, so the original name is restored.
                    copy.name = child.name;
                }

                SharedSettingsMenu[] panels = pageObject.GetComponentsInChildren<SharedSettingsMenu>(true);
                // Exactly one shared settings panel is accepted. Zero or several make the clone
                // ambiguous and abort the build.
                if (panels.Length != 1)
                    throw new InvalidOperationException("PEAK's settings-page clone does not contain one shared panel.");
                Transform shared = panels[0].transform;
                Transform header = shared.Find("Header")
                    ?? throw new InvalidOperationException("PEAK's settings-page clone has no header.");
                Transform content = shared.Find("Content")
                    ?? throw new InvalidOperationException("PEAK's settings-page clone has no content root.");
                Transform tabs = content.Find("TABS")
                    ?? throw new InvalidOperationException("PEAK's settings-page clone has no tabs.");
                Transform contentParent = content.Find("Parent")
                    ?? throw new InvalidOperationException("PEAK's settings-page clone has no settings-content parent.");
                Button back = shared.Find("UI_MainMenuButton_LeaveGame (2)")?.GetComponent<Button>()
                    ?? throw new InvalidOperationException("PEAK's settings-page clone has no Back button.");

                // DestroyImmediate removes the native settings behaviour at once, so the lookups
                // and AddComponent that follow never see it.
                DestroyComponents<SharedSettingsMenu>(pageObject);
                DestroyComponents<SettingsTABS>(pageObject);
                UnityEngine.Object.DestroyImmediate(contentParent.gameObject);
                // DestroyChild ignores names that are absent, so only the three tabs relabelled
                // below are required to exist.
                DestroyChild(tabs, "Controls");
                DestroyChild(tabs, "GlyphLeft");
                DestroyChild(tabs, "GlyphRight");
                DestroyChild(tabs, "Audio");
                // SetLiteralText also strips LocalizedText, so a later language change cannot
                // overwrite the fixed header.
                SetLiteralText(header, "JALLETIX");
                MakePink(back.gameObject);

                (string Tab, string Label)[] tabLabels =
                [
                    ("General", "Map"),
                    ("Accessibility", "JALLETIX Configuration"),
                    ("Graphics", "FAQ & Issues")
                ];
                // The three arrays are index-aligned with tabLabels. Entry 0 is the "General" tab
                // relabelled "Map", and so on.
                Button[] tabButtons = new Button[tabLabels.Length];
                GameObject[] selectedGraphics = new GameObject[tabLabels.Length];
                TextMeshProUGUI[] tabTexts = new TextMeshProUGUI[tabLabels.Length];
                for (int index = 0; index < tabLabels.Length; index++)
                {
                    (string tabName, string label) = tabLabels[index];
                    Transform tab = tabs.Find(tabName)
                        ?? throw new InvalidOperationException("PEAK's settings-page clone has no " + tabName + " tab.");
                    tabButtons[index] = tab.GetComponent<Button>()
                        ?? throw new InvalidOperationException("PEAK's settings-page clone " + tabName + " tab is not a button.");
                    SettingsTABSButton state = tab.GetComponent<SettingsTABSButton>()
                        ?? throw new InvalidOperationException("PEAK's settings-page clone " + tabName + " tab has no native state binding.");
                    // Unity's implicit bool test also treats references to destroyed objects as
                    // missing.
                    if (!state.SelectedGraphic || !state.text)
                        throw new InvalidOperationException("PEAK's settings-page clone " + tabName + " tab state binding is incomplete.");
                    selectedGraphics[index] = state.SelectedGraphic;
                    tabTexts[index] = state.text;
                    // A fresh event drops any listeners cloned from the native tab, so clicks only
                    // reach handlers added by JalletixSettingsPage.
                    tabButtons[index].onClick = new();
                    SetLiteralText(tabTexts[index].transform, label);
                }

                // The native tab-state components are removed only after their selected graphic
                // and text were captured. Those objects stay in the hierarchy for the new page to
                // drive.
                DestroyComponents<SettingsTABSButton>(pageObject);
                JalletixSettingsPage settingsPage = pageObject.AddComponent<JalletixSettingsPage>();
                settingsPage.Initialize(binding.PageHandler, back, tabButtons, selectedGraphics, tabTexts);
                // Set just before returning, so the finally block keeps the finished page.
                completed = true;
                return new Surface(binding.PageHandler, pageObject, settingsPage);
            }
            finally
            {
                if (!completed) UnityEngine.Object.Destroy(pageObject);
            }
        }

        /// <summary>
        /// Idempotent per native page: an existing launcher is only repositioned, otherwise a new
        /// one is cloned from that page's Back button.
        /// </summary>
        internal void EnsureSettingsLauncher(Binding binding)
        {
            PurgeStaleLaunchers();
            foreach (SettingsLauncher launcher in settingsLaunchers)
                if (launcher.Source == binding.NativePage)
                {
                    launcher.Position();
                    return;
                }

            RectTransform nativeBack = (RectTransform)binding.BackButton.transform;
            GameObject launcherObject = CreateLauncher(
                binding.BackButton,
                nativeBack.parent,
                "JALLETIX Settings Launcher",
                binding.NativePage,
                page,
                MenuVersionMark.GetIconSprite());
            RectTransform launcherRect = (RectTransform)launcherObject.transform;
            // The launcher takes Back's exact size. SettingsLauncher.Position relies on this to
            // lay the pair out symmetrically.
            launcherRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, nativeBack.rect.width);
            launcherRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, nativeBack.rect.height);
            launcherRect.SetSiblingIndex(nativeBack.GetSiblingIndex() + 1);
            CenterComposition(launcherObject.GetComponent<Button>());
            // SettingsLauncher records Back's anchoredPosition in its constructor, so it must be
            // created before Position moves Back.
            SettingsLauncher registered = new(binding.NativePage, launcherObject, binding.Header, nativeBack, launcherRect);
            registered.Position();
            settingsLaunchers.Add(registered);
            // Activated only once sizing, composition and positioning are done.
            launcherObject.SetActive(true);
        }

        /// <summary>
        /// Keeps the existing launcher when it is still alive for the same pause page. Otherwise it
        /// unlinks the old one and builds a new one above Resume. The pause page must belong to
        /// this surface's handler.
        /// </summary>
        internal void EnsurePauseLauncher(PauseMenuMainPage source)
        {
            if (pauseLauncher && pauseSource == source) return;
            ClearPauseLauncher();
            RectTransform? optionPanel = source.transform.Find("MainPage/Options") as RectTransform;
            Button? sourceButton = optionPanel?
                .Find("UI_MainMenuButton_Resume")?
                .GetComponent<Button>();
            if (sourceButton is null || source.GetComponentInParent<UIPageHandler>() != PageHandler)
                throw new InvalidOperationException("PEAK's pause-page launcher binding is unavailable.");
            RectTransform sourceRect = (RectTransform)sourceButton.transform;
            pauseLauncher = CreateLauncher(
                sourceButton,
                optionPanel!,
                "JALLETIX Pause Launcher",
                source,
                page,
                MenuVersionMark.GetIconSprite());
            RectTransform launcherRect = (RectTransform)pauseLauncher.transform;
            // Width is 70 percent of Resume's. For a 300-unit-wide Resume the launcher is 210
            // units wide.
            launcherRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, sourceRect.rect.width * PauseLauncherScale);
            launcherRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, sourceRect.rect.height);
            // Inserted at Resume's own index, so it comes just before Resume in sibling order.
            launcherRect.SetSiblingIndex(sourceRect.GetSiblingIndex());
            Button jalletixButton = pauseLauncher.GetComponent<Button>();
            // Navigation is a struct, so each edited copy must be assigned back to the selectable.
            // The launcher inherits Resume's links, leads down to Resume, and Resume leads up to
            // the launcher.
            Navigation sourceNavigation = sourceButton.navigation;
            Navigation jalletixNavigation = sourceNavigation;
            jalletixNavigation.selectOnDown = sourceButton;
            jalletixButton.navigation = jalletixNavigation;
            pausePreviousUp = sourceNavigation.selectOnUp;
            sourceNavigation.selectOnUp = jalletixButton;
            sourceButton.navigation = sourceNavigation;
            // The old upper neighbour is retargeted only when its "down" link pointed at Resume.
            // Other explicit or automatic links are left alone.
            if (pausePreviousUp)
            {
                Navigation previous = pausePreviousUp.navigation;
                if (previous.selectOnDown == sourceButton)
                {
                    previous.selectOnDown = jalletixButton;
                    pausePreviousUp.navigation = previous;
                }
            }
            CenterComposition(jalletixButton);
            pauseLauncher.SetActive(true);
            // The launcher is recorded only after it is fully built and linked.
            pauseSource = source;
            pauseSourceButton = sourceButton;
        }

        /// <summary>
        /// Reverses the navigation splice only where links still point at the launcher, so links
        /// changed by other code since then are kept. The fields are then reset, even when the
        /// objects were already destroyed.
        /// </summary>
        private void ClearPauseLauncher()
        {
            if (pauseSourceButton && pauseLauncher)
            {
                Button jalletixButton = pauseLauncher.GetComponent<Button>();
                Navigation sourceNavigation = pauseSourceButton.navigation;
                if (sourceNavigation.selectOnUp == jalletixButton)
                {
                    sourceNavigation.selectOnUp = pausePreviousUp;
                    pauseSourceButton.navigation = sourceNavigation;
                }
                if (pausePreviousUp)
                {
                    Navigation previous = pausePreviousUp.navigation;
                    if (previous.selectOnDown == jalletixButton)
                    {
                        previous.selectOnDown = pauseSourceButton;
                        pausePreviousUp.navigation = previous;
                    }
                }
            }
            if (pauseLauncher) UnityEngine.Object.Destroy(pauseLauncher);
            pauseLauncher = null;
            pauseSource = null;
            pauseSourceButton = null;
            pausePreviousUp = null;
        }

        /// <summary>
        /// Handler for the language-change event subscribed in the constructor.
        /// </summary>
        private void RecenterSettingsLaunchers()
        {
            PurgeStaleLaunchers();
            foreach (SettingsLauncher launcher in settingsLaunchers) launcher.Position();
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip entries. An entry is stale once its native
        /// page or its launcher object is destroyed, and Back is put back if it still exists.
        /// </summary>
        private void PurgeStaleLaunchers()
        {
            for (int index = settingsLaunchers.Count - 1; index >= 0; index--)
                if (!settingsLaunchers[index].Source || !settingsLaunchers[index].Root)
                {
                    settingsLaunchers[index].RestoreSourcePosition();
                    if (settingsLaunchers[index].Root) UnityEngine.Object.Destroy(settingsLaunchers[index].Root);
                    settingsLaunchers.RemoveAt(index);
                }
        }

        /// <summary>
        /// The event is unsubscribed first so a language change cannot reach launchers that are
        /// being destroyed.
        /// </summary>
        internal void Dispose()
        {
            LocalizedText.OnLangugageChanged -= RecenterSettingsLaunchers;
            foreach (SettingsLauncher launcher in settingsLaunchers)
            {
                launcher.RestoreSourcePosition();
                if (launcher.Root) UnityEngine.Object.Destroy(launcher.Root);
            }
            settingsLaunchers.Clear();
            ClearPauseLauncher();
            if (root) UnityEngine.Object.Destroy(root);
        }

        /// <summary>
        /// Pairs one launcher with a native Back button and its header, and lays them out side by
        /// side under the header text.
        /// </summary>
        private sealed class SettingsLauncher
        {
            internal readonly UIPage Source;
            internal readonly GameObject Root;
            private readonly TextMeshProUGUI header;
            private readonly RectTransform back;
            private readonly RectTransform jalletix;
            private readonly Vector2 originalBackPosition;
            /// <summary>
            /// The position this class last wrote to Back. A mismatch means other code has moved
            /// Back since, and both Position and RestoreSourcePosition then leave it untouched.
            /// </summary>
            private Vector2 positionedBackPosition;

            internal SettingsLauncher(UIPage source, GameObject root, TextMeshProUGUI settingsHeader, RectTransform nativeBack, RectTransform jalletixLauncher)
            {
                Source = source;
                Root = root;
                header = settingsHeader;
                back = nativeBack;
                jalletix = jalletixLauncher;
                originalBackPosition = back.anchoredPosition;
                positionedBackPosition = originalBackPosition;
            }

            /// <summary>
            /// Does nothing if any part is destroyed or Back was moved elsewhere.
            /// </summary>
            internal void Position()
            {
                if (!header || !back || !jalletix || back.anchoredPosition != positionedBackPosition) return;
                // Forces a mesh rebuild so textBounds reflect the current, possibly just
                // re-localised, text.
                header.ForceMeshUpdate(true, false);
                // The world-space offset from Back to the header text centre is converted into
                // Back's parent space and added to Back's anchored position. This gives the header
                // centre in anchored coordinates.
                Vector2 center = back.anchoredPosition + (Vector2)back.parent.InverseTransformVector(
                    header.transform.TransformPoint(header.textBounds.center) - back.transform.position);
                // The y value stays at Back's original height, so only the horizontal position
                // follows the header.
                center.y = originalBackPosition.y;
                // Example with Back 200 wide: the gap is 104, so Back sits at centre −104 and the
                // same-width launcher at +104. Their facing edges are then 8 units apart.
                Vector2 gap = Vector2.right * ((back.rect.width + SettingsLauncherGap) * 0.5f);
                jalletix.anchoredPosition = center + gap;
                back.anchoredPosition = center - gap;
                positionedBackPosition = back.anchoredPosition;
            }

            /// <summary>
            /// Back is moved home only if it still sits where Position put it.
            /// </summary>
            internal void RestoreSourcePosition()
            {
                if (back && back.anchoredPosition == positionedBackPosition)
                    back.anchoredPosition = originalBackPosition;
            }
        }
    }

    private const float SettingsLauncherGap = 8f;
    /// <summary>
    /// Reference launcher height. CenterComposition scales the gap and inset by the actual height
    /// divided by this, so a 67-high button uses scale 1.
    /// </summary>
    private const float LauncherHeight = 67f;
    private const float IconEdge = 32f;
    private const float IconGap = 6f;
    private const float HorizontalInset = 8f;
    private const float PauseLauncherScale = 0.7f;
    private const string LauncherText = "JALLETIX";
    /// <summary>
    /// At most one entry per UIPageHandler, enforced by GetOrCreate.
    /// </summary>
    private static readonly List<Surface> Surfaces = [];

    /// <summary>
    /// A failed binding only logs and returns. Exceptions from Surface.Create are not caught here.
    /// </summary>
    private static void AttachSettings(UIPage nativePage)
    {
        if (!TryBind(nativePage, out Binding binding))
        {
            Plugin.JALLETIXLog.LogError("PEAK's Settings page is incomplete. JALLETIX settings could not be added.");
            return;
        }

        GetOrCreate(binding).EnsureSettingsLauncher(binding);
    }

    /// <summary>
    /// Binds through the settings page found under the same handler (inactive ones included), so
    /// the pause launcher opens the surface cloned from it. It also ensures that settings page has
    /// its own launcher.
    /// </summary>
    private static void AttachPause(PauseMenuMainPage pausePage)
    {
        if (!pausePage) return;
        UIPageHandler? handler = pausePage.GetComponentInParent<UIPageHandler>();
        PauseMenuSettingsMenuPage? settingsPage = handler
            ? handler.GetComponentInChildren<PauseMenuSettingsMenuPage>(true)
            : null;
        if (!settingsPage)
        {
            Plugin.JALLETIXLog.LogError("PEAK's Settings page is missing. The JALLETIX pause-menu button could not be added.");
            return;
        }
        if (!TryBind(settingsPage, out Binding binding))
        {
            Plugin.JALLETIXLog.LogError("PEAK's Settings page is incomplete. JALLETIX settings could not be added.");
            return;
        }
        Surface surface = GetOrCreate(binding);
        surface.EnsureSettingsLauncher(binding);
        surface.EnsurePauseLauncher(pausePage);
    }

    /// <summary>
    /// Purges first so a surface whose handler was destroyed is never returned, then matches on the
    /// handler reference.
    /// </summary>
    private static Surface GetOrCreate(Binding binding)
    {
        PurgeStale();
        foreach (Surface surface in Surfaces)
            if (surface.PageHandler == binding.PageHandler)
                return surface;

        Surface created = Surface.Create(binding);
        Surfaces.Add(created);
        return created;
    }

    /// <summary>
    /// Each clause both tests and captures a part, and the method returns false at the first
    /// failure with binding left at default. The native page must be the only UIPage in its own
    /// subtree. The Audio tab is required here even though Create removes it.
    /// </summary>
    private static bool TryBind(UIPage nativePage, out Binding binding)
    {
        binding = default;
        if (!nativePage
            || nativePage.transform is not RectTransform pageRect
            || pageRect.parent is not RectTransform pageParent
            || nativePage.GetComponentInParent<UIPageHandler>() is not UIPageHandler handler
            || nativePage.GetComponentsInChildren<UIPage>(true) is not { Length: 1 } pages
            || pages[0] != nativePage
            || nativePage.GetComponentInChildren<SharedSettingsMenu>(true) is not SharedSettingsMenu shared
            || shared.transform.Find("UI_MainMenuButton_LeaveGame (2)")?.GetComponent<Button>() is not Button backButton
            || shared.transform.Find("Header")?.GetComponentInChildren<TextMeshProUGUI>(true) is not TextMeshProUGUI header
            || shared.transform.Find("Content/Parent") is null
            || shared.transform.Find("Content/TABS") is not Transform tabs
            || !tabs.Find("General")?.GetComponent<Button>()
            || !tabs.Find("Accessibility")?.GetComponent<Button>()
            || !tabs.Find("Graphics")?.GetComponent<Button>()
            || !tabs.Find("Audio")?.GetComponent<Button>())
            return false;

        binding = new Binding(nativePage, handler, pageRect, pageParent, backButton, header);
        return true;
    }

    /// <summary>
    /// Backwards iteration for the same reason as PurgeStaleLaunchers. A surface is disposed once
    /// Unity reports its handler destroyed.
    /// </summary>
    private static void PurgeStale()
    {
        for (int index = Surfaces.Count - 1; index >= 0; index--)
            if (!Surfaces[index].PageHandler)
            {
                Surfaces[index].Dispose();
                Surfaces.RemoveAt(index);
            }
    }

    /// <summary>
    /// Disposes every surface whether or not its handler is still alive.
    /// </summary>
    internal static void Shutdown()
    {
        foreach (Surface surface in Surfaces) surface.Dispose();
        Surfaces.Clear();
    }

    /// <summary>
    /// Clones the template button under the parent, kept inactive, and leaves activation to the
    /// caller after layout. If any step throws, the clone is destroyed.
    /// </summary>
    private static GameObject CreateLauncher(
        Button template,
        Transform parent,
        string name,
        UIPage source,
        JalletixSettingsPage page,
        Sprite icon)
    {
        GameObject launcher = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
        launcher.name = name;
        launcher.SetActive(false);
        bool completed = false;
        try
        {
            if (launcher.GetComponent<Button>() is not Button button)
                throw new InvalidOperationException("PEAK's cloned settings launcher is not a button.");
            // The replaced event drops the template's native action, so the click only opens the
            // JALLETIX page, passing the originating page.
            button.onClick = new();
            button.onClick.AddListener(() => page.OpenFrom(source));
            SetLiteralText(launcher.transform, "JALLETIX");
            MakePink(launcher);
            CreateIcon((RectTransform)launcher.transform, icon);
            completed = true;
            return launcher;
        }
        finally
        {
            if (!completed) UnityEngine.Object.Destroy(launcher);
        }
    }

    /// <summary>
    /// The name given here is the one CenterComposition looks up, so the two must stay equal.
    /// </summary>
    private static void CreateIcon(RectTransform parent, Sprite sprite)
    {
        GameObject iconObject = new(
            "JALLETIX Package Icon",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image));
        iconObject.layer = parent.gameObject.layer;
        iconObject.transform.SetParent(parent, false);
        Image icon = iconObject.GetComponent<Image>();
        icon.sprite = sprite;
        icon.preserveAspect = true;
        // Raycasts are disabled so clicks on the icon reach the button beneath it.
        icon.raycastTarget = false;
    }

    /// <summary>
    /// Centres icon plus label as one group inside the button and throws if either part is missing.
    /// Example: height 67 gives scale 1 and icon_edge min(32, 28.14) = 28.14. With width 300 and a
    /// preferred label width of 120, the label stays 120, the group is 154.14 wide, and the icon
    /// lands at x −63.0 and the label at x 17.07.
    /// </summary>
    private static void CenterComposition(Button button)
    {
        RectTransform launcher = (RectTransform)button.transform;
        TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        Image? icon = launcher.Find("JALLETIX Package Icon")?.GetComponent<Image>();
        if (!label || !icon) throw new InvalidOperationException("JALLETIX's settings launcher composition is incomplete.");

        float scale = launcher.rect.height / LauncherHeight;
        float icon_edge = Math.Min(IconEdge, launcher.rect.height * 0.42f);
        Sprite sprite = icon.sprite!;
        // GetPadding returns the sprite's transparent margins in sprite pixels as left, bottom,
        // right, top.
        Vector4 padding = DataUtility.GetPadding(sprite);
        float visible_icon_height = (padding.w - padding.y) * icon_edge;
        // The icon is shifted by half the top-minus-bottom padding, scaled to its shown size. Top
        // padding 4, bottom 0, sprite height 64 and edge 28 give 4·28/128 = 0.875 upward.
        float visual_offset = visible_icon_height / (2f * sprite.rect.height);
        float gap = IconGap * scale;
        Vector2 preferred = label.GetPreferredValues(LauncherText);
        // The label is clamped to the width left after the icon, the gap and a scaled inset.
        float desired_label_width = Math.Min(preferred.x, launcher.rect.width - icon_edge - gap - HorizontalInset * scale);
        float composition_width = icon_edge + gap + desired_label_width;

        RectTransform icon_rect = icon.rectTransform;
        icon_rect.anchorMax = icon_rect.anchorMin = new(0.5f, 0.5f);
        icon_rect.pivot = new(0.5f, 0.5f);
        icon_rect.anchoredPosition = new(
            -composition_width * 0.5f + icon_edge * 0.5f,
            visual_offset);
        icon_rect.sizeDelta = new(icon_edge, icon_edge);

        RectTransform label_rect = label.rectTransform;
        label_rect.anchorMax = label_rect.anchorMin = new(0.5f, 0.5f);
        label_rect.pivot = new(0.5f, 0.5f);
        label_rect.anchoredPosition = new(composition_width * 0.5f - desired_label_width * 0.5f, 0f);
        label_rect.sizeDelta = new(
            desired_label_width,
            Math.Min(preferred.y, launcher.rect.height));
        // NoWrap and Overflow keep "JALLETIX" on one line even when the clamped width is smaller than
        // its preferred width.
        label.alignment = TextAlignmentOptions.Midline;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Overflow;
    }

    /// <summary>
    /// LocalizedText components are removed first so localisation cannot replace the literal. Every
    /// TextMeshProUGUI in the subtree, inactive ones included, receives the value, and the method
    /// throws when none exists.
    /// </summary>
    private static void SetLiteralText(Transform root, string value)
    {
        foreach (LocalizedText localized in root.GetComponentsInChildren<LocalizedText>(true))
            UnityEngine.Object.DestroyImmediate(localized);

        TextMeshProUGUI[] labels = root.GetComponentsInChildren<TextMeshProUGUI>(true);
        if (labels.Length == 0) throw new InvalidOperationException("PEAK's " + root.name + " UI has no text.");
        foreach (TextMeshProUGUI label in labels) label.text = value;
    }

    /// <summary>
    /// Colours every Image in the subtree by its object name: "Shadow", "Border"/"Glow", and
    /// everything else.
    /// </summary>
    private static void MakePink(GameObject root)
    {
        foreach (Image image in root.GetComponentsInChildren<Image>(true))
            image.color = image.name switch
            {
                "Shadow" => TerminalPalette.PinkShadow,
                "Border" or "Glow" => TerminalPalette.NoteLight,
                _ => TerminalPalette.NoteDark
            };
    }

    /// <summary>
    /// Includes inactive children and removes the components immediately, not at end of frame.
    /// </summary>
    private static void DestroyComponents<T>(GameObject root) where T : Component
    {
        foreach (T component in root.GetComponentsInChildren<T>(true))
            UnityEngine.Object.DestroyImmediate(component);
    }

    /// <summary>
    /// A missing child is silently ignored.
    /// </summary>
    private static void DestroyChild(Transform parent, string name)
    {
        Transform? child = parent.Find(name);
        if (child is not null) UnityEngine.Object.DestroyImmediate(child.gameObject);
    }

    /// <summary>
    /// Postfixes run after Start, and Priority.Last orders them after other postfixes on the same
    /// method.
    /// </summary>
    [HarmonyPatch(typeof(PauseMenuMainPage), "Start")]
    private static class PauseMenuMainPageStartPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PauseMenuMainPage __instance) => AttachPause(__instance);
    }

    /// <summary>
    /// Binds the pause menu's settings page.
    /// </summary>
    [HarmonyPatch(typeof(PauseMenuSettingsMenuPage), "Start")]
    private static class PauseMenuSettingsPageStartPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PauseMenuSettingsMenuPage __instance) => AttachSettings(__instance);
    }

    /// <summary>
    /// Binds the main menu's settings page, which gets only a Back-side launcher.
    /// </summary>
    [HarmonyPatch(typeof(MainMenuSettingsPage), "Start")]
    private static class MainMenuSettingsPageStartPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(MainMenuSettingsPage __instance) => AttachSettings(__instance);
    }
}
