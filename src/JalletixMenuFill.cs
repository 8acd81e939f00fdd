/*
 * Builds JALLETIX's settings tabs inside a copy of PEAK's own settings page. EnsureUi clones the
 * page once, strips its rows and takes the row prefab, font and width; then Rebuild clears the
 * list and refills it for the selected tab from JalletixSettingsData's config entries. Each entry
 * becomes a PEAK setting row through Row and Add, while Header and Note add plain text rows, and
 * every built object is kept in _rows so Clear can remove it. Control callbacks write the entry at
 * once and call Refresh, which only marks the page so LateUpdate rebuilds once per frame. If the
 * page can't be found, _failed leaves the tabs empty instead of breaking the settings menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using DG.Tweening;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Settings;
using Zorro.Settings.UI;

namespace JALLETIX.Library
{
    // Fills JALLETIX's settings page with three tabs (Map, JALLETIX Configuration, FAQ). The rows go into a copy of PEAK's
    // own settings page and are instances of PEAK's setting-row prefab with its stock controls, each bound to one
    // of JALLETIX's config entries.
    internal sealed class JalletixMenuFill : MonoBehaviour
    {
        /// <summary>
        /// Selected tab; any value other than 0 or 1 builds the FAQ tab.
        /// </summary>
        private int _tab;

        /// <summary>
        /// Set on the first EnsureUi call whether or not it succeeds, so PEAK's page is copied at
        /// most once.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Set only when EnsureUi fails; once true, Rebuild returns at once for the life of this
        /// component.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// Set by Refresh and consumed in LateUpdate, so several changes in one frame cost one
        /// rebuild.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Whether the Advanced block on the configuration tab is shown; Show turns it off on every
        /// tab switch.
        /// </summary>
        private bool _advanced;

        /// <summary>
        /// After MakeScrollable this is the new "Rows" content object rather than the copied
        /// parent.
        /// </summary>
        private Transform _list;          // the rows' parent in our copy of PEAK's page
        private ScrollRect _scroll;
        private GameObject _cellPrefab;
        private TMP_FontAsset _font;
        private Material _fontMat;
        private Color _textColor = Color.white;
        /// <summary>
        /// Defaults kept when the prefab's label can't be read; a prefab font size of 1 or less
        /// also keeps 28.
        /// </summary>
        private float _fontSize = 28f;
        /// <summary>
        /// Width given to text rows; EnsureUi replaces it with the list's width or the prefab's.
        /// </summary>
        private float _rowW = 1000f;
        /// <summary>
        /// The running FadeIn coroutine, or null once it has finished; Rebuild stops it before
        /// starting another.
        /// </summary>
        private Coroutine _fade;
        /// <summary>
        /// The game's button that WireButton clones, looked up once and reused for every button
        /// row.
        /// </summary>
        private Button _button;

        /// <summary>
        /// Muted is for hints and descriptions, Accent for headers and the scrollbar handle, Good
        /// and Bad for status notes.
        /// </summary>
        private static readonly Color Muted = new Color(0.72f, 0.7f, 0.66f, 1f);
        private static readonly Color Accent = new Color(1f, 0.62f, 0.8f, 1f);
        private static readonly Color Good = new Color(0.62f, 0.9f, 0.6f, 1f);
        private static readonly Color Bad = new Color(1f, 0.55f, 0.45f, 1f);

        /// <summary>
        /// Every GameObject added to the list, text rows included, so Clear can destroy them all;
        /// _cells holds only the setting cells, in order, for FadeIn.
        /// </summary>
        private readonly List<GameObject> _rows = new List<GameObject>();
        private readonly List<SettingsUICell> _cells = new List<SettingsUICell>();

        /// <summary>
        /// Sections shown first on the configuration tab, in this order, each under its own title
        /// instead of the section key.
        /// </summary>
        private static readonly (string Key, string Title)[] ConfigSections =
        {
            ("Behaviors", "Run rules"),
            ("Prerequisites", "Start of the run"),
            ("Optimizations", "Performance"),
            ("JALLETIX", "JALLETIX Library"),
        };

        // Sections that are shown elsewhere on the tabs.
        private static readonly HashSet<string> ElsewhereSections = new HashSet<string>
        {
            "Version", "Map", "Fields", "Variations", "Fog", "Boundaries",
            "Behaviors", "Prerequisites", "Optimizations", "JALLETIX",
        };

        /// <summary>
        /// Shared by all instances and never reset, so every Label call gets a key not used before,
        /// e.g. DEPLL_ROW_1 then DEPLL_ROW_2.
        /// </summary>
        private static int _keyCounter;

        // Shows a tab: 0 Map, 1 JALLETIX Configuration, 2 FAQ.
        public void Show(int tab)
        {
            _tab = tab;
            _advanced = false;
            // If the component is inactive the tab is only stored; OnEnable builds it when the
            // page opens.
            if (isActiveAndEnabled) Rebuild(true);
        }

        /// <summary>
        /// Opening the page always rebuilds as a tab change, so it scrolls to the top and plays the
        /// fade.
        /// </summary>
        private void OnEnable() { Rebuild(true); }

        private void LateUpdate()
        {
            // The flag is cleared before rebuilding; these rebuilds are not tab changes, so the
            // scroll position is kept and no fade plays.
            if (_dirty) { _dirty = false; Rebuild(false); }
        }

        /// <summary>
        /// Only marks the page; the rebuild waits for LateUpdate so a control's change callback
        /// never destroys its own row while that callback is still running.
        /// </summary>
        private void Refresh() { _dirty = true; }

        private void Rebuild(bool tabChange)
        {
            // Nothing here may take the page down: if it can't be filled, Settings still works.
            if (_failed) return;
            try
            {
                // A false result is permanent: _failed stops every later attempt.
                if (!EnsureUi()) { _failed = true; return; }

                // Read before Clear, since removing the rows changes the content height; without a
                // scroll view it defaults to 1, the top.
                float keepScroll = _scroll != null ? _scroll.verticalNormalizedPosition : 1f;
                Clear();
                // A null config gives a single warning note instead of the tab.
                var cfg = JalletixSettingsData.Config;
                try
                {
                    if (cfg == null)
                    {
                        Note("JALLETIX Library's settings aren't loaded yet. Open this page again in a moment.", Bad);
                    }
                    else if (_tab == 0) BuildMap(cfg);
                    else if (_tab == 1) BuildConfig(cfg);
                    else BuildFaq(cfg);
                }
                finally
                {
                    // A tab switch plays PEAK's row fade for the first rows and scrolls to the top; any other
                    // rebuild shows the rows at once and keeps the scroll position.
                    if (_fade != null) StopCoroutine(_fade);
                    // Started from finally so rows built before an exception are still made
                    // visible.
                    _fade = StartCoroutine(FadeIn(tabChange, tabChange ? 1f : keepScroll));
                }
            }
            catch (Exception e) { JalletixMenu.Warn("building the tab failed: " + e); }
        }

        /// <summary>
        /// With sounds true the first cells fade in one after another; otherwise every cell is
        /// shown at once.
        /// </summary>
        private IEnumerator FadeIn(bool sounds, float scrollTo)
        {
            yield return null;   // one frame so the layout has the new rows
            // In ScrollRect's normalized position 1 is the top, so a tab change starts at the top.
            if (_scroll != null) _scroll.verticalNormalizedPosition = scrollTo;
            for (int i = 0; i < _cells.Count; i++)
            {
                var c = _cells[i];
                if (c == null) continue;
                // On a tab change the first ten cells fade 0.04 seconds apart in real time, so a
                // zero timeScale doesn't stall it; e.g. with 25 cells, cells 0-9 fade over about
                // 0.4 seconds and cells 10-24 get full alpha right after.
                if (sounds && i < 10)
                {
                    c.FadeIn();   // PEAK's own row fade
                    yield return new WaitForSecondsRealtime(0.04f);
                }
                else
                {
                    // Without the fade a cell's CanvasGroup alpha is set to 1, so cells that start
                    // transparent are still shown.
                    var cg = c.GetComponent<CanvasGroup>();
                    if (cg != null) cg.alpha = 1f;
                }
            }
            // Marks the fade as finished for the next Rebuild.
            _fade = null;
        }

        private void Clear()
        {
            foreach (var g in _rows)
            {
                // Destroy takes effect only at the end of the frame, so the row is hidden first to
                // keep it out of the layout the new rows are built into.
                if (g != null) { g.SetActive(false); Destroy(g); }
            }
            _rows.Clear();
            // The cells belonged to the row objects just destroyed, so their list is only emptied.
            _cells.Clear();
        }

        // ---- building the controls -------------------------------------------------

        // Copies PEAK's settings page next to ours, empties the copy's list of rows and takes the row prefab,
        // font and row width from PEAK's page.
        private bool EnsureUi()
        {
            // Later calls only report whether the first call produced a rows' parent.
            if (_built) return _list != null;
            _built = true;

            var native = FindNative();
            // The prefab is needed for every row and the content parent to locate PEAK's page.
            if (native == null || native.m_settingsCellPrefab == null || native.m_settingsContentParent == null)
            {
                JalletixMenu.Warn($"PEAK's settings page wasn't found next to JALLETIX's page; the tabs stay empty.");
                return false;
            }

            // The page is the ancestor of the rows' parent that sits directly under the menu's "Content".
            Transform pagesRoot = native.transform.Find("Content");
            // Walks up from the rows' parent; when "Content" exists but isn't an ancestor, the
            // walk passes the top of the hierarchy and ends with null, which is reported below.
            Transform pageInScope = native.m_settingsContentParent;
            while (pageInScope != null && pageInScope.parent != pagesRoot) pageInScope = pageInScope.parent;
            // "TABS" is searched among this page's descendants; the copy is placed beside it under
            // the same parent.
            Transform tabsRoot = FindDeep(transform, "TABS");
            if (pageInScope == null || tabsRoot == null)
            {
                JalletixMenu.Warn("PEAK's settings page layout has changed; the tabs stay empty.");
                return false;
            }

            // E.g. a page whose rows sit under its "Scroll/List" gives "Scroll/List"; when the
            // rows' parent is the page itself the path is empty and the copy itself becomes _list.
            string parentPath = PathFrom(pageInScope, native.m_settingsContentParent);

            // A copy of PEAK's page, so it shows at the game's own size and look.
            var copy = Instantiate(pageInScope.gameObject, tabsRoot.parent, false);
            copy.name = "JALLETIX Settings Content";
            // The copy is activated even if PEAK's page was inactive when cloned; the sibling
            // index below is clamped because the copy's parent may have fewer children than PEAK's
            // page has siblings.
            copy.SetActive(true);
            // Right where PEAK's page it was copied from is.
            copy.transform.SetSiblingIndex(Mathf.Clamp(pageInScope.GetSiblingIndex(), 0, tabsRoot.parent.childCount - 1));
            _list = parentPath.Length == 0 ? copy.transform : copy.transform.Find(parentPath);
            if (_list == null)
            {
                // The copy is removed again so nothing half-built is left beside the tabs.
                Destroy(copy);
                JalletixMenu.Warn("couldn't find the rows' parent in the copied page.");
                return false;
            }
            // The copied rows (PEAK's own) go; our rows are instantiated into the parent below.
            for (int i = _list.childCount - 1; i >= 0; i--) DestroyImmediate(_list.GetChild(i).gameObject);
            // The loop above used DestroyImmediate, not Destroy, so the copied rows are already
            // gone here and never laid out beside ours; the search includes inactive objects.
            _scroll = copy.GetComponentInChildren<ScrollRect>(true);
            // A copy without a ScrollRect gets one, with a draggable scrollbar.
            if (_scroll == null) MakeScrollable(_list as RectTransform);

            // Rows are PEAK's own setting-row prefab instances.
            _cellPrefab = native.m_settingsCellPrefab;
            // Font, material, colour and size are taken from the prefab's label so text rows match
            // the setting rows.
            var prefabCell = _cellPrefab.GetComponent<SettingsUICell>();
            if (prefabCell != null && prefabCell.m_text != null)
            {
                _font = prefabCell.m_text.font;
                _fontMat = prefabCell.m_text.fontSharedMaterial;
                _textColor = prefabCell.m_text.color;
                _fontSize = prefabCell.m_text.fontSize > 1f ? prefabCell.m_text.fontSize : _fontSize;
            }
            // Forces a layout pass so the copied list's rect width is valid before it is measured.
            Canvas.ForceUpdateCanvases();
            float pw = ((RectTransform)_cellPrefab.transform).sizeDelta.x, ll = ((RectTransform)_list).rect.width;
            // E.g. a list width of 40 with a prefab width of 900 gives 900; both at or under 100
            // fall back to 1000.
            _rowW = ll > 100f ? ll : pw > 100f ? pw : 1000f;
            Plugin.JALLETIXLog.LogInfo($"Settings page: filled (row width {_rowW:0}, rows under '{parentPath}').");
            return true;
        }

        // Turns the list into a scroll view: a new "Rows" object takes over the list's vertical layout (the list's
        // own layout group is removed) and sizes to its rows; the list becomes the masked viewport, with a
        // draggable scrollbar at its right edge.
        private void MakeScrollable(RectTransform view)
        {
            // The list's own layout settings are copied to the new content and the original is
            // removed, so only one layout group arranges the rows.
            var listLayout = view.GetComponent<VerticalLayoutGroup>();
            const float scrollbarW = 22f;
            var content = new GameObject("Rows", typeof(RectTransform));
            content.layer = view.gameObject.layer;
            var contentRT = (RectTransform)content.transform;
            contentRT.SetParent(view, false);
            // Anchored to the top edge and stretched across the width with the pivot on top, so
            // added rows extend downward and anchoredPosition.y is the scroll offset.
            contentRT.anchorMin = new Vector2(0f, 1f);
            contentRT.anchorMax = new Vector2(1f, 1f);
            contentRT.pivot = new Vector2(0.5f, 1f);
            // The reserved strip at the right is where the scrollbar lives.
            contentRT.offsetMin = new Vector2(0f, 0f);
            contentRT.offsetMax = new Vector2(-scrollbarW, 0f);
            contentRT.anchoredPosition = Vector2.zero;
            var layout = content.AddComponent<VerticalLayoutGroup>();
            if (listLayout != null)
            {
                layout.padding = listLayout.padding;
                layout.spacing = listLayout.spacing;
                layout.childAlignment = listLayout.childAlignment;
                layout.childControlWidth = listLayout.childControlWidth;
                layout.childControlHeight = listLayout.childControlHeight;
                layout.childForceExpandWidth = listLayout.childForceExpandWidth;
                // Forced off so each row keeps its own height and the ContentSizeFitter can add
                // them up.
                layout.childForceExpandHeight = false;
                layout.childScaleWidth = listLayout.childScaleWidth;
                layout.childScaleHeight = listLayout.childScaleHeight;
                DestroyImmediate(listLayout);
            }
            else
            {
                // Defaults for a list that had no layout group.
                layout.spacing = 8f;
                layout.childControlHeight = true;
                layout.childControlWidth = true;
                layout.childForceExpandHeight = false;
            }
            var fitter = content.AddComponent<ContentSizeFitter>();
            // The content height becomes the rows' preferred heights added up, which gives the
            // ScrollRect its range.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // RectMask2D clips rows outside the list's rect, which now acts as the viewport.
            view.gameObject.AddComponent<RectMask2D>();
            var bg = view.gameObject.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0f);   // invisible - it only gives the scroll a hit area
            bg.raycastTarget = true;
            _scroll = view.gameObject.AddComponent<ScrollRect>();
            _scroll.content = contentRT;
            _scroll.viewport = view;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            // Clamped stops dragging past either end; the sensitivity sets the wheel step and the
            // low deceleration rate keeps the glide after a drag short.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 70f;
            _scroll.inertia = true;
            _scroll.decelerationRate = 0.12f;

            // A thin track at the viewport's right edge, with a handle in the accent colour.
            const float barW = 8f, barMargin = 6f;
            var bar = new GameObject("Scrollbar", typeof(RectTransform));
            bar.layer = view.gameObject.layer;
            var barRT = (RectTransform)bar.transform;
            barRT.SetParent(view, false);
            // Anchored along the right edge over the full height; sizeDelta gives a width of 8 and
            // an inset of 6 at top and bottom.
            barRT.anchorMin = new Vector2(1f, 0f);
            barRT.anchorMax = new Vector2(1f, 1f);
            barRT.pivot = new Vector2(1f, 0.5f);
            barRT.sizeDelta = new Vector2(barW, -2f * barMargin);
            barRT.anchoredPosition = Vector2.zero;
            var track = bar.AddComponent<Image>();
            track.color = new Color(1f, 1f, 1f, 0.1f);
            // The sliding area fills the track; the Scrollbar moves and sizes the handle inside
            // it.
            var area = new GameObject("Sliding Area", typeof(RectTransform));
            area.layer = bar.layer;
            var areaRT = (RectTransform)area.transform;
            areaRT.SetParent(barRT, false);
            areaRT.anchorMin = Vector2.zero; areaRT.anchorMax = Vector2.one;
            areaRT.offsetMin = areaRT.offsetMax = Vector2.zero;
            var handle = new GameObject("Handle", typeof(RectTransform));
            handle.layer = bar.layer;
            var handleRT = (RectTransform)handle.transform;
            handleRT.SetParent(areaRT, false);
            handleRT.offsetMin = handleRT.offsetMax = Vector2.zero;
            var handleImg = handle.AddComponent<Image>();
            handleImg.color = new Color(Accent.r, Accent.g, Accent.b, 0.85f);
            var sb = bar.AddComponent<Scrollbar>();
            sb.handleRect = handleRT;
            sb.targetGraphic = handleImg;
            // BottomToTop matches the ScrollRect's vertical position, where 1 is the top.
            sb.direction = Scrollbar.Direction.BottomToTop;
            // Navigation is off so a gamepad moving between rows never lands on the scrollbar.
            var nav = sb.navigation; nav.mode = Navigation.Mode.None; sb.navigation = nav;
            _scroll.verticalScrollbar = sb;
            // AutoHide hides the bar when all rows fit in the viewport.
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // From here on rows go into the scrolling content, not the viewport.
            _list = contentRT;
        }

        // Keeps the row holding the selected control (e.g. moved to with a gamepad) inside the viewport.
        private GameObject _lastSelected;
        /// <summary>
        /// Acts only when the selection changes, so scrolling away from a selected row with the
        /// mouse isn't pulled back every frame.
        /// </summary>
        private void Update()
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            var sel = es != null ? es.currentSelectedGameObject : null;
            if (sel == _lastSelected || _scroll == null || _list == null) return;
            _lastSelected = sel;
            // Selections outside our rows are recorded but cause no scrolling.
            if (sel == null || !sel.transform.IsChildOf(_list)) return;

            // The row containing the selected control, measured against the viewport.
            var row = sel.transform;
            while (row.parent != null && row.parent != _list) row = row.parent;
            var view = _scroll.viewport;
            var corners = new Vector3[4];
            ((RectTransform)row).GetWorldCorners(corners);
            // World corners 0 and 1 are the row's bottom-left and top-left, converted into
            // viewport space.
            float bottom = view.InverseTransformPoint(corners[0]).y, top = view.InverseTransformPoint(corners[1]).y;
            var view2 = view.rect;
            const float margin = 20f;
            var pos = _scroll.content.anchoredPosition;
            // E.g. viewport yMin -500 and row bottom -510: -510 is below -480, so the content
            // moves up 30 and the row's bottom lands at -480; a row above the top moves the
            // content down the same way.
            if (bottom < view2.yMin + margin) pos.y += (view2.yMin + margin - bottom);
            else if (top > view2.yMax - margin) pos.y -= (top - (view2.yMax - margin));
            _scroll.content.anchoredPosition = pos;
        }

        // PEAK's settings page: the sibling just before ours if it holds one, failing that any sibling that does.
        private SharedSettingsMenu FindNative()
        {
            // Only this page's siblings are searched, inactive ones included; in the fallback the
            // first match in sibling order wins.
            var group = transform.parent;
            if (group == null) return null;
            int index = transform.GetSiblingIndex();
            if (index > 0)
            {
                var prev = group.GetChild(index - 1).GetComponentInChildren<SharedSettingsMenu>(true);
                if (prev != null) return prev;
            }
            for (int i = 0; i < group.childCount; i++)
            {
                if (group.GetChild(i) == transform) continue;
                var menu = group.GetChild(i).GetComponentInChildren<SharedSettingsMenu>(true);
                if (menu != null) return menu;
            }
            return null;
        }

        // ---- the tabs ---------------------------------------------------------------

        private void BuildMap(ConfigFile cfg)
        {
            Note("Changes save to JALLETIX's config straight away and are used from the next expedition. In a lobby, the host's settings build the map.", Muted);

            // tokens and labels are parallel: the same index gives a choice's display text and the
            // route token it writes, with custom biomes after the native stops.
            var customs = JalletixSettingsData.CustomBiomes();
            var tokens = new List<string>(JalletixSettingsData.NativeStops);   // what each choice writes into the route
            var labels = new List<string>(JalletixSettingsData.NativeStops);
            foreach (var cust in customs) { tokens.Add(cust.Id); labels.Add(cust.Name + "  <size=70%><color=#FF9ECD>custom</color></size>"); }

            Header("Route");
            // Either entry may be missing; each block below checks for null.
            var order = JalletixSettingsData.Entry(cfg, "Map", "LayoutOrder");
            var doOrder = JalletixSettingsData.Entry(cfg, "Map", "DoOrder");
            if (doOrder != null) Row(doOrder, "Use this route", "Off lets JALLETIX pick the order (Generative Map) or use PEAK's own map.", true);
            if (order != null)
            {
                // A freshly parsed list of the current route; one Stop row is built per entry.
                var names = JalletixSettingsData.Stops(order.BoxedValue as string);
                for (int i = 0; i < names.Count; i++)
                {
                    // Copied per iteration so each row's callback keeps its own index and token.
                    int at = i;
                    string tok = names[i];
                    // Each stop gets its own copies because they may gain a "not loaded" choice
                    // and always gain the remove choice.
                    var stopTokens = new List<string>(tokens);   // the tokens the choices write, parallel to the labels
                    var stopLabels = new List<string>(labels);
                    // Case-insensitive, so "beach" in the file still selects the Beach choice.
                    int cur = stopTokens.FindIndex(t => string.Equals(t, tok, StringComparison.OrdinalIgnoreCase));
                    if (cur < 0)
                    {
                        // A custom biome whose id didn't match the loaded one directly (it's the segment that
                        // matched instead): offer it by its own name, keeping the stop as written.
                        int ci = customs.FindIndex(c => c.Matches(tok));
                        if (ci >= 0) { cur = JalletixSettingsData.NativeStops.Length + ci; stopTokens[cur] = tok; }
                    }
                    // An unknown name gets its own choice at the end, so the row can show it
                    // without changing the route.
                    if (cur < 0)
                    {
                        stopTokens.Add(tok);
                        stopLabels.Add(tok + "  <size=70%><color=#FF8C73>not loaded</color></size>");
                        cur = stopTokens.Count - 1;
                    }
                    // The null token means removal and is always the last choice.
                    stopTokens.Add(null); stopLabels.Add("<color=#FF8C73>Remove this stop</color>");
                    // The getter reports the index found when the row was built; the tab is
                    // rebuilt after each change, so it stays current.
                    Add(new ChoiceRow(stopLabels, () => cur, v =>
                    {
                        // Re-reads the route at change time instead of using names, and ignores an
                        // index past its end; e.g. Remove on Stop 2 of "Beach > Tropics > Nadir"
                        // writes "Beach > Nadir".
                        var cur2 = JalletixSettingsData.Stops(order.BoxedValue as string);
                        if (at >= cur2.Count) return;
                        if (stopTokens[v] == null) cur2.RemoveAt(at); else cur2[at] = stopTokens[v];
                        order.BoxedValue = string.Join(" > ", cur2);
                        Refresh();
                    }), $"Stop {i + 1}");
                }
                if (names.Count == 0) Note("The route is empty, so JALLETIX will use PEAK's default order.", Bad);
                Add(new ButtonRow("Add", () =>
                {
                    // After the last stop, but before Nadir.
                    var cur = JalletixSettingsData.Stops(order.BoxedValue as string);
                    // Takes the first choice token not already on the route and not a custom biome
                    // some stop already matches; when none is left it adds Beach again.
                    string add = tokens.FirstOrDefault(t => !cur.Contains(t, StringComparer.OrdinalIgnoreCase) &&
                        !customs.Any(c => c.Id == t && cur.Any(c.Matches))) ?? "Beach";
                    // E.g. "Beach > Nadir" gets the new stop at index 1, before Nadir; a route
                    // that doesn't end in Nadir gets it appended.
                    int at = cur.Count > 0 && string.Equals(cur[cur.Count - 1], "Nadir", StringComparison.OrdinalIgnoreCase)
                        ? cur.Count - 1 : cur.Count;
                    cur.Insert(at, add);
                    order.BoxedValue = string.Join(" > ", cur);
                    Refresh();
                }), "Add a stop");
                Add(new ButtonRow("Reset", () =>
                {
                    // The fixed string is used only when the entry's default isn't a string.
                    order.BoxedValue = order.DefaultValue as string ?? "Beach > Tropics > Roots > Alpine > Mesa > Volcano > Citadel > Nadir";
                    Refresh();
                }), "Reset to PEAK's route");
                // Stops matched to a custom biome show that biome's name instead of the token.
                var display = names.Select(s => { var c = customs.FirstOrDefault(x => x.Matches(s)); return c != null ? c.Name : s; });
                Note("Route:  " + string.Join("  >  ", display) +
                     "\nVolcano brings Caldera below it and Citadel brings Gloom. The Peak comes with Volcano or Citadel, or with \"Peak at end\" (JALLETIX Configuration tab).",
                    Muted);
            }

            Header("Biomes available");
            var sb = new System.Text.StringBuilder();
            sb.Append("<color=#FFE6BF>PEAK's own:</color>  ").Append(string.Join(",  ", JalletixSettingsData.NativeStops));
            sb.Append("\n<color=#FFE6BF>Custom (from biome bundles):</color>  ");
            if (customs.Count == 0) sb.Append("<color=#C8C3B8>none loaded</color>");
            else sb.Append(string.Join(",  ", customs.Select(c => c.Name + " <color=#C8C3B8><size=80%>(" + c.Id + ")</size></color>")));
            Note(sb.ToString(), _textColor);

            Header("Map");
            // These three are already shown under Route and Infinite map.
            var skipped = new HashSet<string> { "LayoutOrder", "DoOrder", "InfiniteMap" };
            foreach (var e in JalletixSettingsData.Section(cfg, "Map"))
            {
                if (!skipped.Contains(e.Definition.Key)) Row(e, null, null, true);
            }

            Header("Infinite map");
            var infinite = JalletixSettingsData.Entry(cfg, "Map", "InfiniteMap");
            // Built with refresh on, so the Fields rows appear or vanish as the toggle changes.
            if (infinite != null) Row(infinite, "Infinite map", null, true, true);
            // Fields are shown when the toggle is on or when the entry doesn't exist.
            if (infinite == null || infinite.BoxedValue is true)
            {
                foreach (var e in JalletixSettingsData.Section(cfg, "Fields"))
                    Row(e, e.Definition.Key.Replace("InfiniteMap: ", ""), null, true);
            }

            var variations = JalletixSettingsData.Section(cfg, "Variations");
            if (variations.Count > 0)
            {
                Header("Biome variations");
                foreach (var e in variations)
                {
                    var key = e.Definition.Key;
                    if (key.EndsWith(" Pattern")) continue;   // shown right under its own choice
                    // Values come from the entry's acceptable values, else from the "# Acceptable
                    // values:" comment in the file; an entry with no list at all is still shown,
                    // as a text box.
                    var values = ListValues(e.Description?.AcceptableValues) ?? FileChoices(e);
                    if (values != null && values.Length <= 2) continue;   // "Normal/HighPoint" and the like
                    // Refresh on change so choosing "Pattern" adds the pattern row below; no
                    // description is shown.
                    Row(e, key, null, false, true);
                    if ((e.BoxedValue as string) == "Pattern")
                    {
                        var pat = JalletixSettingsData.Entry(cfg, "Variations", key + " Pattern");
                        if (pat != null) Row(pat, key + " pattern", null, true);
                    }
                }
                Note("Random lets PEAK pick each time. Biomes with only one look aren't listed.", Muted);
            }

            foreach (var cust in JalletixSettingsData.CustomConfigs())
            {
                // Each custom biome's own config file; a biome without "Generative Map" entries
                // gets no header.
                var s = JalletixSettingsData.Section(cust.File, "Generative Map");
                if (s.Count == 0) continue;
                Header(cust.Name + "  <size=70%><color=#FF9ECD>custom biome</color></size>");
                foreach (var e in s) Row(e, null, null, true);
            }
        }

        private void BuildConfig(ConfigFile cfg)
        {
            Note("Changes save to JALLETIX's config straight away and are used from the next expedition.", Muted);
            foreach (var (key, title) in ConfigSections)
            {
                var entries = JalletixSettingsData.Section(cfg, key);
                if (entries.Count == 0) continue;
                Header(title);
                foreach (var e in entries) Row(e, null, null, true);
            }
            // Sections not named in ElsewhereSections get a header with their raw section name.
            foreach (var key in JalletixSettingsData.Sections(cfg))   // any other JALLETIX Library section
            {
                if (ElsewhereSections.Contains(key)) continue;
                Header(key);
                foreach (var e in JalletixSettingsData.Section(cfg, key)) Row(e, null, null, true);
            }

            Header("Advanced");
            // The toggle changes only this component's state, not the config.
            Add(new ChoiceRow(new List<string> { "Hidden", "Shown" }, () => _advanced ? 1 : 0, v =>
            {
                _advanced = v == 1;
                Refresh();
            }), "Fog cutouts and wall boxes");
            if (_advanced)
            {
                Note("Numbers for biome makers: leave a box empty to keep the biome as it was built.", Muted);
                foreach (var section in new[] { "Fog", "Boundaries" })
                {
                    foreach (var e in JalletixSettingsData.Section(cfg, section)) Row(e, null, null, false);
                }
                foreach (var cust in JalletixSettingsData.CustomConfigs())
                {
                    // Each custom biome's "Spatial" entries, labelled with the biome's name.
                    foreach (var e in JalletixSettingsData.Section(cust.File, "Spatial"))
                        Row(e, cust.Name + ": " + e.Definition.Key, null, false);
                }
            }

            Header("Config file");
            Add(new ButtonRow("Reload", () =>
            {
                // The cached file choices are dropped so drop-downs read the edited file; a custom
                // file that fails to reload is skipped so the others still reload.
                cfg.Reload();
                _fileChoices.Clear();
                foreach (var cust in JalletixSettingsData.CustomConfigs())
                {
                    try { cust.File.Reload(); } catch { }
                }
                Refresh();
            }), "Reload after editing it by hand");
            // Opens the folder that holds the main config file.
            Add(new ButtonRow("Open", () => OpenFolder(Path.GetDirectoryName(cfg.ConfigFilePath))),
                "Open the config folder");
        }

        private void BuildFaq(ConfigFile cfg)
        {
            Header("What's loaded");
            var customs = JalletixSettingsData.CustomBiomes();
            var bundles = JalletixSettingsData.BundleFiles();
            var sb = new System.Text.StringBuilder();
            string version = JalletixSettingsData.Version();
            // A null version shows as "?".
            sb.Append("<color=#FFE6BF>JALLETIX Library</color> ").Append(version ?? "?");
            sb.Append("\n<color=#FFE6BF>Custom biomes:</color> ").Append(customs.Count == 0 ? "none" : string.Join(", ", customs.Select(c => c.Name)));
            sb.Append("\n<color=#FFE6BF>Biome bundles:</color> ").Append(bundles.Count == 0 ? "none" : string.Join(", ", bundles.Select(Path.GetFileName)));
            var order = JalletixSettingsData.Entry(cfg, "Map", "LayoutOrder");
            var doOrder = JalletixSettingsData.Entry(cfg, "Map", "DoOrder");
            var gen = JalletixSettingsData.Entry(cfg, "Map", "Generative Map");
            var inf = JalletixSettingsData.Entry(cfg, "Map", "InfiniteMap");
            // Precedence is infinite map, then the route, then generative, then PEAK's own; e.g.
            // with InfiniteMap and DoOrder both on it reports "infinite map".
            string mode = inf?.BoxedValue is true ? "infinite map" : doOrder?.BoxedValue is true ? "your route" : gen?.BoxedValue is true ? "generative (JALLETIX picks the order)" : "PEAK's own map";
            sb.Append("\n<color=#FFE6BF>Next expedition uses:</color> ").Append(mode);
            // Unloaded stops are listed only when the route is in use; a stop counts as loaded if
            // it names a native stop case-insensitively or matches a custom biome.
            if (order != null && doOrder?.BoxedValue is true)
            {
                var names = JalletixSettingsData.Stops(order.BoxedValue as string);
                var known = new HashSet<string>(JalletixSettingsData.NativeStops, StringComparer.OrdinalIgnoreCase);
                var missing = names.Where(s => !known.Contains(s) && !customs.Any(c => c.Matches(s))).ToList();
                if (missing.Count > 0) sb.Append("\n<color=#FF8C73>The route names biomes that aren't loaded: ").Append(string.Join(", ", missing)).Append("</color>");
            }
            Note(sb.ToString(), _textColor);

            Header("Problems JALLETIX reported this session");
            var issues = JalletixSettingsData.LoggedIssues(12);
            if (issues.Count == 0) Note("None - JALLETIX hasn't logged any warnings or errors.", Good);
            else foreach (var i in issues) Note(Trim(i, 400), i.StartsWith("Warning") ? new Color(1f, 0.82f, 0.5f) : Bad);
            // Rebuilding the tab reads the logged issues again.
            Add(new ButtonRow("Refresh", Refresh), "Check again");
            Add(new ButtonRow("Open", () => OpenFolder(BepInEx.Paths.BepInExRootPath)), "Open the log folder (LogOutput.log)");

            Header("FAQ");
            Faq("How do I change the biomes in a run?", "Map tab: turn on \"Use this route\", then set each stop. Add a stop or remove one with the last choice on its drop-down. It's used from the next expedition you start.");
            Faq("My custom biome isn't on the list.", "Its bundle didn't load. Check that it's in BepInEx\\plugins and that it was made for this JALLETIX version, then look under \"Problems JALLETIX reported\" above.");
            Faq("Friends can't join (\"The host has no compatible JALLETIX Library version\").", "Everyone in the lobby needs the same JALLETIX Library version and the same biome bundles. The host's settings decide the map, so guests don't need to match the route.");
            Faq("I changed a setting and nothing happened.", "Map settings are read when an expedition starts, so changes made mid-run show up on the next one. If you edited the file by hand while the game was open, use Reload on the JALLETIX Configuration tab.");
            Faq("Where are Caldera, Gloom and the Peak?", "Caldera is always the lower part of Volcano and Gloom the lower part of Citadel, so they can't be picked alone. The Peak is the ending: it comes with Volcano or Citadel, or add it with \"Peak at end\".");
            Faq("Loading takes long or stutters.", "Keep \"Lazy Generation\" and \"Remove Old\" on (Performance). \"Display Progress\" (JALLETIX Library) shows loading progress. Lower \"Light Map Minimum\" uses less memory.");
            Faq("Where's the config file?", "BepInEx\\config\\Maker\\PrireVel\\config.cfg, with one file per custom biome under \"Custom Segments\". Use \"Open the config folder\" on the JALLETIX Configuration tab.");
        }

        /// <summary>
        /// Question and answer share one note, the answer in a greyer colour on the next line.
        /// </summary>
        private void Faq(string q, string a) => Note("<color=#FFE6BF>" + q + "</color>\n<color=#C8C3B8>" + a + "</color>", _textColor);

        // ---- rows -------------------------------------------------------------------

        // One JALLETIX setting as PEAK's own row: the setting type is adapted to one of PEAK's setting controls.
        // With describe, a missing description is taken from the entry's own.
        private void Row(ConfigEntryBase e, string label, string desc, bool describe, bool refresh = false)
        {
            // A null entry adds nothing.
            if (e == null) return;
            label = label ?? e.Definition.Key;
            // With describe on and no desc given, the entry's own description becomes the small
            // note under the row; a given desc is kept.
            if (describe && desc == null) desc = e.Description?.Description;
            var t = e.SettingType;
            Setting setting;
            // Off is index 0 and On index 1.
            if (t == typeof(bool))
            {
                setting = new ChoiceRow(new List<string> { "Off", "On" }, () => (bool)e.BoxedValue ? 1 : 0, v =>
                {
                    e.BoxedValue = v == 1;
                    if (refresh) Refresh();
                });
            }
            else if (t.IsEnum)
            {
                // Choices are the enum's names in declaration order; the value is matched by its
                // name and written back with Enum.Parse.
                string[] names = Enum.GetNames(t);
                setting = new ChoiceRow(names.ToList(), () => Array.IndexOf(names, e.BoxedValue.ToString()), v =>
                {
                    e.BoxedValue = Enum.Parse(t, names[v]);
                    if (refresh) Refresh();
                });
            }
            else if (t == typeof(string) && (ListValues(e.Description?.AcceptableValues) ?? FileChoices(e)) is string[] values)
            {
                setting = new ChoiceRow(values.Select(Pretty).ToList(), () => Array.IndexOf(values, e.BoxedValue as string), v =>
                {
                    e.BoxedValue = values[v];
                    if (refresh) Refresh();
                });
            }
            else if (t == typeof(int) && e.Description?.AcceptableValues is AcceptableValueRange<int> rs)
            {
                // The slider's float is rounded and written only when it differs, e.g. 3.6 writes
                // 4.
                setting = new RangeRow(rs.MinValue, rs.MaxValue, (int)e.BoxedValue, (int)e.DefaultValue, f =>
                {
                    int v = Mathf.RoundToInt(f);
                    if ((int)e.BoxedValue != v) e.BoxedValue = v;
                });
            }
            else if (t == typeof(float) && e.Description?.AcceptableValues is AcceptableValueRange<float> rf && rf.MaxValue - rf.MinValue >= 10f)
            {
                // Sliders only for wide ranges; a narrow one (like a 0-1 fraction) stays free-typed.
                setting = new RangeRow(rf.MinValue, rf.MaxValue, (float)e.BoxedValue, (float)e.DefaultValue, f =>
                {
                    // Changes of 0.001 or less are ignored, so the entry isn't rewritten with the
                    // same value; e.g. a 0-100 range gets a slider while 0-1 falls through to a
                    // text box.
                    if (Math.Abs((float)e.BoxedValue - f) > 0.001f) e.BoxedValue = f;
                });
            }
            else
            {
                // Anything else is a text box showing the serialised value, which parses what's typed.
                setting = new TextRow(() => e.GetSerializedValue(), str =>
                {
                    // An unchanged text writes nothing and triggers no refresh.
                    if (str == e.GetSerializedValue()) return;
                    e.SetSerializedValue(str);
                    if (refresh) Refresh();
                });
            }
            Add(setting, label);
            // The description is a separate small muted text row under the setting row.
            if (!string.IsNullOrEmpty(desc)) Note(desc, Muted, true);
        }

        // The fixed values of a ConfigEntry's acceptable values, if it has a list of them.
        private static string[] ListValues(AcceptableValueBase acc)
        {
            // Reads an AcceptableValues property by reflection, which finds value lists of any
            // element type; a string result is rejected because a string is itself enumerable.
            if (acc == null) return null;
            try
            {
                var pi = acc.GetType().GetProperty("AcceptableValues", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var v = pi?.GetValue(acc) as System.Collections.IEnumerable;
                if (v is string || v == null) return null;
                // Null items become empty strings; an empty list or any reflection failure gives
                // null.
                var arr = v.Cast<object>().Select(o => o?.ToString() ?? "").ToArray();
                return arr.Length == 0 ? null : arr;
            }
            catch { return null; }
        }

        // For an entry whose line in the config file is preceded by an "# Acceptable values:" comment, the values
        // listed there (read once per file and cached), so it gets a drop-down.
        internal static readonly Dictionary<string, Dictionary<string, string[]>> _fileChoices = new Dictionary<string, Dictionary<string, string[]>>();
        private string[] FileChoices(ConfigEntryBase e)
        {
            try
            {
                // Entries without a file on disk get no list.
                string path = e.ConfigFile?.ConfigFilePath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                // Each file is parsed once and looked up by its path. The cache is emptied by Reload
                // on the JALLETIX Configuration tab and when the island's variation choices are written.
                if (!_fileChoices.TryGetValue(path, out var byEntry))
                {
                    byEntry = new Dictionary<string, string[]>();
                    // section tracks the current [header]; pending holds the values of the last "#
                    // Acceptable values:" line and survives other comment lines until the next key
                    // = value line uses or drops it, and a new header also drops it.
                    string section = "";
                    string pending = null;
                    foreach (var raw in File.ReadAllLines(path))
                    {
                        var line = raw.Trim();
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); pending = null; continue; }
                        if (line.StartsWith("# Acceptable values:")) { pending = line.Substring("# Acceptable values:".Length).Trim(); continue; }
                        if (line.StartsWith("#") || !line.Contains("=")) continue;
                        if (pending != null)
                            byEntry[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = pending.Split(new[] { ", " }, StringSplitOptions.None);
                        pending = null;
                    }
                    _fileChoices[path] = byEntry;
                }
                // Looked up with the same section-newline-key form.
                if (!byEntry.TryGetValue(e.Definition.Section + "\n" + e.Definition.Key, out var values)) return null;
                string cur = e.BoxedValue as string;
                if (cur != null && !values.Contains(cur)) return null;   // a value outside the list keeps the text box
                return values;
            }
            catch { return null; }
        }

        // Values may carry a short "N: " prefix; strip it from the display only.
        private static string Pretty(string v)
        {
            // E.g. "2: High" has ": " at index 1 and shows "High"; a ": " at index 0 or 10 and
            // later is kept; leading dashes and spaces are then trimmed, so "- Normal" shows
            // "Normal".
            int colon = v.IndexOf(": ", StringComparison.Ordinal);
            if (colon > 0 && colon < 10) v = v.Substring(colon + 2);
            return v.TrimStart('-', ' ');
        }

        // A row's label is the text registered under a new key in the localisation table.
        private void Add(Setting s, string label)
        {
            // A setting that isn't IKeyed gets no row.
            if (!(s is IKeyed keyed)) return;
            // The key is set before the cell is set up with the setting.
            keyed.Key = Label(label);

            // PEAK's row: SettingsUICell.Setup builds the setting's control in the cell.
            var go = Instantiate(_cellPrefab, _list, false);
            go.name = "JALLETIX row: " + label;
            // The row is tracked before its cell is checked, so Clear destroys it even when the
            // prefab has no SettingsUICell.
            _rows.Add(go);
            var cell = go.GetComponent<SettingsUICell>();
            if (cell == null) return;
            _cells.Add(cell);
            try
            {
                // A failure is logged for that row and the remaining rows still build.
                cell.Setup(s);
                // Text and button rows get their controls wired here.
                if (s is TextRow tr) WireText(cell, tr);
                if (s is ButtonRow br) WireButton(cell, br);
            }
            catch (Exception e) { JalletixMenu.Warn($"row '{label}': {e.Message}"); }
        }

        // Puts a copy of the game's "Leave Game" button on a ButtonRow's cell, labelled with the row's text and
        // calling its action. Where the cell has a drop-down, the button takes its place.
        private void WireButton(SettingsUICell cell, ButtonRow row)
        {
            // Controls are searched under the cell's content parent, or the whole cell if it has
            // none.
            var controlParent = cell.m_settingsContentParent != null ? cell.m_settingsContentParent : cell.transform;
            if (controlParent.GetComponentInChildren<ButtonSettingUI>(true) != null) return;   // the cell already has a button

            var anchor = controlParent.GetComponentInChildren<TMP_Dropdown>(true);
            // Looked up by name among this page's descendants, inactive ones included, on first
            // use and then cached.
            if (_button == null) _button = FindDeep(transform, "UI_MainMenuButton_LeaveGame (2)")?.GetComponent<Button>();
            if (_button == null)
            {
                if (anchor != null) anchor.interactable = false;
                return;   // the game's button wasn't found: the row stays without one
            }

            var anchorRT = anchor != null ? (RectTransform)anchor.transform : null;
            // Parented into the drop-down when there is one, so it takes the same spot.
            var go = Instantiate(_button.gameObject, anchorRT != null ? anchorRT : controlParent, false);
            go.name = "JALLETIX button";
            // LocalizedText would overwrite our label - take it off.
            foreach (var lt in go.GetComponentsInChildren<LocalizedText>(true)) DestroyImmediate(lt);
            var rt = (RectTransform)go.transform;
            if (anchorRT != null)
            {
                // The drop-down's own children and graphics are hidden and it stops listening; the button fills it.
                for (int i = 0; i < anchorRT.childCount; i++)
                    if (anchorRT.GetChild(i) != rt) anchorRT.GetChild(i).gameObject.SetActive(false);
                var dropGraphics = anchorRT.GetComponents<Graphic>();
                foreach (var g in dropGraphics) g.enabled = false;
                anchor.enabled = false;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.pivot = new Vector2(0.5f, 0.5f);
                // Stretched over the drop-down, reaching 4 units beyond it above and below.
                rt.offsetMin = new Vector2(0f, -4f);
                rt.offsetMax = new Vector2(0f, 4f);
                rt.localScale = Vector3.one;
                rt.localRotation = Quaternion.identity;
            }

            var label = go.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = row.GetButtonText();
            var button = go.GetComponent<Button>();
            // A new event drops the listeners copied with the game's button, so a click runs only
            // the row's action.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(row.Click);
            go.SetActive(true);
        }

        // Wires a TextRow's input box to the entry's serialised value. A slider sharing the box's parent is hidden
        // and the box takes its space. Commits at the end of editing.
        private static void WireText(SettingsUICell cell, TextRow row)
        {
            var controlParent = cell.m_settingsContentParent != null ? cell.m_settingsContentParent : cell.transform;
            // The first input field in the cell; with none, the row keeps what Setup built.
            var input = controlParent.GetComponentInChildren<TMP_InputField>(true);
            if (input == null) return;

            var slider = input.transform.parent != null ? input.transform.parent.GetComponentInChildren<Slider>(true) : null;
            // Only a slider that is a direct sibling of the box is hidden.
            if (slider != null && ReferenceEquals(slider.transform.parent, input.transform.parent))
            {
                var it = (RectTransform)input.transform;
                var parent = (RectTransform)it.parent;
                // Without a layout group, the box is placed over the width the box and slider shared together.
                if (parent.GetComponent<LayoutGroup>() == null)
                {
                    var r1 = LocalRect(it, parent);
                    var r2 = LocalRect((RectTransform)slider.transform, parent);
                    // E.g. a box over x 0-300 and a slider over 320-600 give a box from 0 to 600,
                    // 600 wide, at the box's own height.
                    float x = Mathf.Min(r1.xMin, r2.xMin), right = Mathf.Max(r1.xMax, r2.xMax);
                    it.anchorMin = it.anchorMax = new Vector2(0f, 0f);
                    it.pivot = new Vector2(0f, 0f);
                    // With anchors and pivot at bottom-left, the position is measured from the
                    // parent rect's bottom-left corner.
                    it.anchoredPosition = new Vector2(x - parent.rect.xMin, r1.yMin - parent.rect.yMin);
                    it.sizeDelta = new Vector2(right - x, r1.height);
                }
                else
                {
                    var le = input.GetComponent<LayoutElement>() ?? input.gameObject.AddComponent<LayoutElement>();
                    // Flexible width lets the layout group give the box the slider's space once
                    // the slider is inactive.
                    le.flexibleWidth = 1f;
                }
                slider.gameObject.SetActive(false);
            }

            if (input.textComponent != null) input.textComponent.alignment = TextAlignmentOptions.Left;
            // Any characters are accepted so every serialised form can be typed; the entry parses
            // it when committed.
            input.contentType = TMP_InputField.ContentType.Standard;   // any text
            input.characterValidation = TMP_InputField.CharacterValidation.None;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.characterLimit = 0;
            // Fills the box without firing its change events; a null value shows as empty.
            input.SetTextWithoutNotify(row.Get() ?? "");
            if (input.placeholder is TMP_Text placeholder)
            {
                placeholder.text = "empty";
                placeholder.alignment = TextAlignmentOptions.Left;
                placeholder.color = new Color(0.45f, 0.45f, 0.45f, 0.8f);
            }
            // Only the end of editing commits, so partial typing is never parsed; a null text
            // commits as "".
            input.onEndEdit.AddListener(v => row.Set(v ?? ""));
        }

        private static Rect LocalRect(RectTransform r, RectTransform space)
        {
            var corners = new Vector3[4];
            r.GetWorldCorners(corners);
            var a = space.InverseTransformPoint(corners[0]);   // bottom-left
            var b = space.InverseTransformPoint(corners[2]);   // top-right
            // Taking min and max of the two corners keeps the rect valid even if space is flipped
            // or rotated relative to r.
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        // Registers the text under a new key in the game's localisation table (the same text for every language)
        // and returns the key.
        private static string Label(string text)
        {
            // Math.Max(14, 1) + 2 is 16, so the key maps to 16 copies of the text; a failure
            // reaching the table is ignored and the key is still returned.
            string key = "DEPLL_ROW_" + (++_keyCounter);
            try
            {
                var table = LocalizedText.mainTable;
                if (table != null)
                {
                    int n = Math.Max(14, 1) + 2;
                    var values = new List<string>(n);
                    for (int i = 0; i < n; i++) values.Add(text);
                    // Stored under the upper-case form of the key.
                    table[key.ToUpperInvariant()] = values;
                }
            }
            catch { }
            return key;
        }

        private void Header(string text)
        {
            // Uppercase, letter-spaced and a little larger, in the accent colour.
            var t = Text(text.ToUpperInvariant(), _fontSize * 0.95f, Accent, 22f, 6f);
            t.characterSpacing = 4f;
        }

        private void Note(string text, Color color, bool small = false)
            => Text(text, _fontSize * (small ? 0.6f : 0.72f), color, small ? 0f : 4f, small ? 10f : 6f);

        // Shared by the headers and notes.
        private TextMeshProUGUI Text(string text, float size, Color color, float padTop, float padBottom)
        {
            // An outer object, sized through its LayoutElement, holds the text object inset by 18
            // on each side.
            var go = new GameObject("JALLETIX text", typeof(RectTransform));
            go.layer = _list.gameObject.layer;
            go.transform.SetParent(_list, false);
            _rows.Add(go);
            var rt = (RectTransform)go.transform;

            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.layer = go.layer;
            textGo.transform.SetParent(rt, false);
            var tmp = textGo.AddComponent<TextMeshProUGUI>();
            if (_font != null) tmp.font = _font;
            if (_fontMat != null) tmp.fontSharedMaterial = _fontMat;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.richText = true;
            tmp.textWrappingMode = TextWrappingModes.Normal;
            tmp.alignment = TextAlignmentOptions.TopLeft;
            tmp.raycastTarget = false;   // headers and paragraphs aren't controls
            tmp.text = text;

            const float pad = 18f;
            // Measured by wrapping at the row width minus both insets, e.g. 1000 - 36 = 964, plus
            // the paddings; the LayoutElement fixes this size so the vertical layout gives the
            // text exactly that height.
            float height = tmp.GetPreferredValues(text, _rowW - pad * 2f, 0f).y + padTop + padBottom;
            var trt = (RectTransform)textGo.transform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(pad, padBottom);
            trt.offsetMax = new Vector2(-pad, -padTop);

            rt.sizeDelta = new Vector2(_rowW, height);
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            le.minWidth = _rowW;
            le.preferredWidth = _rowW;
            return tmp;
        }

        // ---- helpers ----------------------------------------------------------------

        private static void OpenFolder(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            // Backslashes become forward slashes for the file URL; an empty or missing folder
            // opens nothing.
            Application.OpenURL("file:///" + dir.Replace('\\', '/'));
        }

        /// <summary>
        /// A cut string gets "..." appended, so the result can be max + 3 characters long.
        /// </summary>
        private static string Trim(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "...";

        // Finds a descendant (inactive ones too) by name.
        private static Transform FindDeep(Transform root, string name)
        {
            // Returns the first match in hierarchy order, the root itself included.
            foreach (var tr in root.GetComponentsInChildren<Transform>(true))
                if (tr.name == name) return tr;
            return null;
        }

        // The "/"-separated path of a descendant below top, for Transform.Find.
        private static string PathFrom(Transform top, Transform target)
        {
            var parts = new List<string>();
            // Built from target up to top; if top is not an ancestor, the walk reaches the root
            // and the whole path from the root is returned.
            for (var tr = target; tr != null && tr != top; tr = tr.parent) parts.Insert(0, tr.name);
            return string.Join("/", parts);
        }
    }
}
