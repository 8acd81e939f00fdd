/*
 * Adds a logo and a note panel to the game's main menu by hooking the menu's Start through a
 * Harmony postfix. Attach resolves the existing developer bar and creator-message panel into a
 * MainMenuBinding, builds the new objects as a MainMenuOwnedContent, and hands both to a
 * MainMenuDeveloperBarControl component on the bar. The static Control field tracks that component
 * so a later menu instance replaces an outdated one and Shutdown can tear it down. Each builder
 * destroys what it created if a later step throws, so a failed attach leaves the menu as it was.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace JALLETIX.Library
{
    internal static class MainMenuDeveloperBar
    {
        /// <summary>
        /// Tracks the live control so it can be disposed on Shutdown or when a new bar replaces it.
        /// </summary>
        private static MainMenuDeveloperBarControl Control;
        private const string LogoResource = "JALLETIX.Library.MainMenu.LorvalorFoundationLogoWhite.png";
        /// <summary>
        /// Offset added to the logo's position after it is moved one button-spacing beyond the
        /// first button.
        /// </summary>
        private static readonly Vector2 LogoOffset = new Vector2(-44f, -19f);

        /// <summary>
        /// Called after each menu Start; a binding failure is logged and the menu is left
        /// unchanged.
        /// </summary>
        private static void Attach(MainMenu Menu)
        {
            if (!MainMenuBinding.TryCreate(Menu, out MainMenuBinding Binding, out string Failure))
            {
                Plugin.JALLETIXLog.LogError(Failure);
                return;
            }

            // A control already on this bar means this bar was set up before, so it is adopted
            // instead of building a second copy.
            MainMenuDeveloperBarControl Initialized = Binding.Bar.GetComponent<MainMenuDeveloperBarControl>();
            // A tracked control on a different bar belongs to an older menu and is disposed and
            // destroyed.
            if (Control && Control != Initialized)
            {
                MainMenuDeveloperBarControl Outdated = Control;
                Outdated.Dispose();
                UnityEngine.Object.Destroy(Outdated);
            }
            if (Initialized)
            {
                Control = Initialized;
                return;
            }

            MainMenuOwnedContent Content = null;
            MainMenuDeveloperBarControl NewControl = null;
            bool Completed = false;
            try
            {
                // The logo starts inactive and is shown only after the control component exists.
                Content = MainMenuOwnedContent.Create(Binding);
                NewControl = Binding.Bar.gameObject.AddComponent<MainMenuDeveloperBarControl>();
                Content.LogoRoot.SetActive(true);
                NewControl.Initialize(Binding, Content);
                Control = NewControl;
                // Nulling Content after Initialize hands ownership to the control, so the finally
                // block does not release it.
                Content = null;
                Completed = true;
            }
            finally
            {
                if (!Completed)
                {
                    // Once the control is added, only its Dispose and destruction run here; the
                    // content is not released separately.
                    if (NewControl)
                    {
                        NewControl.Dispose();
                        UnityEngine.Object.Destroy(NewControl);
                        Content = null;
                    }
                    Content?.Release();
                }
            }
        }

        /// <summary>
        /// Each step runs through CleanupOperations.Capture so a throwing step does not skip the
        /// ones after it, and the note loader is shut down whether or not a control exists.
        /// </summary>
        internal static void Shutdown()
        {
            MainMenuDeveloperBarControl CurrentControl = Control;
            Control = null;
            List<Exception> Failures = null;
            if (CurrentControl)
            {
                CleanupOperations.Capture(ref Failures, CurrentControl.Dispose);
                CleanupOperations.Capture(ref Failures, () => UnityEngine.Object.Destroy(CurrentControl));
            }

            CleanupOperations.Capture(ref Failures, DeveloperNoteLoader.Shutdown);
            // A single failure is rethrown through ExceptionPropagation.Throw, while two or more
            // are wrapped together in an AggregateException.
            if (Failures != null && Failures.Count == 1)
                ExceptionPropagation.Throw(Failures[0]);
            if (Failures != null)
                throw new AggregateException("Main-menu developer content shutdown failed.", Failures);
        }

        /// <summary>
        /// Clears Control only if it is this instance, so an older control cannot clear the
        /// reference to its replacement.
        /// </summary>
        internal static void Unregister(MainMenuDeveloperBarControl Instance)
        {
            if (Control == Instance)
                Control = null;
        }

        /// <summary>
        /// References to the existing menu objects that the new logo and note are copied from and
        /// placed next to.
        /// </summary>
        internal readonly struct MainMenuBinding
        {
            internal readonly RectTransform Bar;
            internal readonly RectTransform LandfallRect;
            internal readonly RectTransform AggroCrabRect;
            internal readonly Image LandfallImage;
            internal readonly Image AggroCrabImage;
            internal readonly RectTransform NoteParent;
            internal readonly RectTransform NormalNote;
            internal readonly RectTransform NormalText;
            internal readonly RectTransform ShillGroup;
            internal readonly RectTransform ShillNormalNote;
            internal readonly RectTransform ShillNormalText;
            internal readonly RectTransform ShillPromoNote;
            internal readonly TMPro.TextMeshProUGUI[] OfficialTexts;

            /// <summary>
            /// Returns false with a message if any link is missing; on success Failure is an empty
            /// string.
            /// </summary>
            internal static bool TryCreate(MainMenu Menu, out MainMenuBinding Binding, out string Failure)
            {
                Binding = default;
                // Both buttons must have RectTransforms under the same parent, which becomes the
                // bar, with Image target graphics, and the bar must have a RectTransform parent.
                if (!Menu || !Menu.landfallButton || !Menu.aggrocrabButton ||
                    !(Menu.landfallButton.transform is RectTransform LandfallRect) ||
                    !(Menu.aggrocrabButton.transform is RectTransform AggroCrabRect) ||
                    !(LandfallRect.parent is RectTransform Bar) ||
                    AggroCrabRect.parent != Bar ||
                    !(Menu.landfallButton.targetGraphic is Image LandfallImage) ||
                    !(Menu.aggrocrabButton.targetGraphic is Image AggroCrabImage) ||
                    !(Bar.parent is RectTransform Stage))
                {
                    Failure = "PEAK's developer bar is missing. The Lorvalor Foundation menu mark could not be added.";
                    return false;
                }

                // The creator-message component is looked up on the bar's parent, and its children
                // are found by exact name.
                DevMessageUI DeveloperMessage = Stage.GetComponent<DevMessageUI>();
                RectTransform NormalNote = DeveloperMessage && DeveloperMessage.parent ? DeveloperMessage.parent.transform as RectTransform : null;
                RectTransform ShillGroup = DeveloperMessage && DeveloperMessage.shillParent ? DeveloperMessage.shillParent.transform as RectTransform : null;
                RectTransform NoteParent = NormalNote ? NormalNote.parent as RectTransform : null;
                RectTransform NormalText = NormalNote ? NormalNote.Find("Text (TMP)") as RectTransform : null;
                RectTransform ShillNormalNote = ShillGroup ? ShillGroup.Find("DevMessage_Normal") as RectTransform : null;
                RectTransform ShillNormalText = ShillNormalNote ? ShillNormalNote.Find("Text (TMP)") as RectTransform : null;
                RectTransform ShillPromoNote = ShillGroup ? ShillGroup.Find("DevMessage_Shill") as RectTransform : null;
                // The group must share a parent with the normal note, because the new note is
                // placed under that same parent.
                if (!DeveloperMessage || !NormalNote || !ShillGroup || !NoteParent || ShillGroup.parent != NoteParent ||
                    !NormalText || !ShillNormalNote || !ShillNormalText || !ShillPromoNote ||
                    DeveloperMessage.texts == null || DeveloperMessage.texts.Length == 0)
                {
                    Failure = "PEAK's creator-message panel is missing. The Lorvalor Foundation note could not be added.";
                    return false;
                }
                // A null entry anywhere in the texts array fails the binding.
                for (int Index = 0; Index < DeveloperMessage.texts.Length; Index++)
                {
                    if (!DeveloperMessage.texts[Index])
                    {
                        Failure = "PEAK's creator-message panel is missing. The Lorvalor Foundation note could not be added.";
                        return false;
                    }
                }

                Binding = new MainMenuBinding(Bar, LandfallRect, AggroCrabRect, LandfallImage, AggroCrabImage,
                    NoteParent, NormalNote, NormalText, ShillGroup, ShillNormalNote,
                    ShillNormalText, ShillPromoNote, DeveloperMessage.texts);
                Failure = string.Empty;
                return true;
            }

            private MainMenuBinding(RectTransform Bar, RectTransform LandfallRect, RectTransform AggroCrabRect,
                Image LandfallImage, Image AggroCrabImage, RectTransform NoteParent,
                RectTransform NormalNote, RectTransform NormalText, RectTransform ShillGroup,
                RectTransform ShillNormalNote, RectTransform ShillNormalText, RectTransform ShillPromoNote,
                TMPro.TextMeshProUGUI[] OfficialTexts)
            {
                this.Bar = Bar;
                this.LandfallRect = LandfallRect;
                this.AggroCrabRect = AggroCrabRect;
                this.LandfallImage = LandfallImage;
                this.AggroCrabImage = AggroCrabImage;
                this.NoteParent = NoteParent;
                this.NormalNote = NormalNote;
                this.NormalText = NormalText;
                this.ShillGroup = ShillGroup;
                this.ShillNormalNote = ShillNormalNote;
                this.ShillNormalText = ShillNormalText;
                this.ShillPromoNote = ShillPromoNote;
                this.OfficialTexts = OfficialTexts;
            }
        }

        /// <summary>
        /// Owns the objects and components added to the menu, so a single Release can remove them.
        /// </summary>
        internal sealed class MainMenuOwnedContent
        {
            /// <summary>
            /// Makes Release idempotent.
            /// </summary>
            private bool Released;
            internal GameObject LogoRoot { get; }
            internal GameObject NoteRoot { get; }
            internal OwnedTerminalImage LogoImage { get; }
            internal MainMenuDeveloperLogoBob LandfallLogo { get; }
            internal MainMenuDeveloperLogoBob AggroCrabLogo { get; }
            internal MainMenuDeveloperLogoBob FoundationLogo { get; }
            internal RectTransform NoteRect { get; }
            internal TMPro.TextMeshProUGUI NoteSizingText { get; }
            internal TMPro.TextMeshProUGUI NoteMessageText { get; }

            private MainMenuOwnedContent(GameObject LogoRoot, GameObject NoteRoot, OwnedTerminalImage LogoImage,
                MainMenuDeveloperLogoBob LandfallLogo, MainMenuDeveloperLogoBob AggroCrabLogo, MainMenuDeveloperLogoBob FoundationLogo,
                RectTransform NoteRect, TMPro.TextMeshProUGUI NoteSizingText, TMPro.TextMeshProUGUI NoteMessageText)
            {
                this.LogoRoot = LogoRoot;
                this.NoteRoot = NoteRoot;
                this.LogoImage = LogoImage;
                this.LandfallLogo = LandfallLogo;
                this.AggroCrabLogo = AggroCrabLogo;
                this.FoundationLogo = FoundationLogo;
                this.NoteRect = NoteRect;
                this.NoteSizingText = NoteSizingText;
                this.NoteMessageText = NoteMessageText;
            }

            /// <summary>
            /// Loads the embedded logo image first, and on any later failure destroys whatever was
            /// created and releases the image.
            /// </summary>
            internal static MainMenuOwnedContent Create(MainMenuBinding Binding)
            {
                OwnedTerminalImage LogoImage = TerminalPresentation.LoadEmbeddedImage(typeof(MainMenuDeveloperBar), LogoResource, "Lorvalor Foundation Logo");
                GameObject LogoRoot = null;
                GameObject NoteRoot = null;
                MainMenuDeveloperLogoBob LandfallLogo = null;
                MainMenuDeveloperLogoBob AggroCrabLogo = null;
                MainMenuDeveloperLogoBob FoundationLogo = null;
                bool Completed = false;
                try
                {
                    // Both roots start inactive, so nothing appears until Attach activates the
                    // logo.
                    LogoRoot = MainMenuDeveloperBar.CreateLogo(Binding, LogoImage.Sprite, out Image LogoGraphic);
                    NoteRoot = MainMenuDeveloperBar.CreateNote(Binding, out RectTransform NoteRect, out TMPro.TextMeshProUGUI NoteSizingText, out TMPro.TextMeshProUGUI NoteMessageText);
                    // Components are added to the existing button images as well as to the new
                    // logo graphic.
                    LandfallLogo = Binding.LandfallImage.gameObject.AddComponent<MainMenuDeveloperLogoBob>();
                    AggroCrabLogo = Binding.AggroCrabImage.gameObject.AddComponent<MainMenuDeveloperLogoBob>();
                    FoundationLogo = LogoGraphic.gameObject.AddComponent<MainMenuDeveloperLogoBob>();
                    MainMenuOwnedContent Created = new MainMenuOwnedContent(LogoRoot, NoteRoot, LogoImage,
                        LandfallLogo, AggroCrabLogo, FoundationLogo,
                        NoteRect, NoteSizingText, NoteMessageText);
                    Completed = true;
                    return Created;
                }
                finally
                {
                    if (!Completed)
                    {
                        if (LogoRoot)
                            UnityEngine.Object.Destroy(LogoRoot);
                        if (NoteRoot)
                            UnityEngine.Object.Destroy(NoteRoot);
                        if (LandfallLogo)
                            UnityEngine.Object.Destroy(LandfallLogo);
                        if (AggroCrabLogo)
                            UnityEngine.Object.Destroy(AggroCrabLogo);
                        if (FoundationLogo)
                            UnityEngine.Object.Destroy(FoundationLogo);
                        LogoImage.Release();
                    }
                }
            }

            internal void Release()
            {
                if (Released)
                    return;
                Released = true;
                // The foundation logo component sits on a child of LogoRoot, so destroying
                // LogoRoot removes it too.
                if (LogoRoot)
                    UnityEngine.Object.Destroy(LogoRoot);
                if (NoteRoot)
                    UnityEngine.Object.Destroy(NoteRoot);
                if (LandfallLogo)
                    UnityEngine.Object.Destroy(LandfallLogo);
                if (AggroCrabLogo)
                    UnityEngine.Object.Destroy(AggroCrabLogo);
                LogoImage.Release();
            }
        }

        /// <summary>
        /// Builds an inactive logo that copies the first button's layout and image settings,
        /// returning its Image through LogoImage.
        /// </summary>
        private static GameObject CreateLogo(MainMenuBinding Binding, Sprite LogoSprite, out Image LogoImage)
        {
            GameObject Logo = new GameObject("Lorvalor Foundation", typeof(RectTransform));
            Logo.SetActive(false);
            bool Completed = false;
            try
            {
                Logo.transform.SetParent(Binding.Bar, false);
                RectTransform Rect = (RectTransform)Logo.transform;
                TerminalPresentation.CopyRect(Rect, Binding.LandfallRect);
                // Adds the first-minus-second button offset plus LogoOffset. Example: with the
                // copied position at (0,0) and the second button at (200,0), the result is
                // (-200,0) + (-44,-19) = (-244,-19).
                Rect.anchoredPosition -= Binding.AggroCrabRect.anchoredPosition - Binding.LandfallRect.anchoredPosition - LogoOffset;

                GameObject LogoImageObject = new GameObject("Image", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                LogoImageObject.transform.SetParent(Rect, false);
                LogoImage = LogoImageObject.GetComponent<Image>();
                TerminalPresentation.CopyRect(LogoImage.rectTransform, Binding.LandfallImage.rectTransform);
                LogoImage.sprite = LogoSprite;
                // Color, material and maskable come from the first button's image so the logo
                // renders like it.
                LogoImage.color = Binding.LandfallImage.color;
                LogoImage.material = Binding.LandfallImage.material;
                LogoImage.preserveAspect = true;
                // Turning off raycasts keeps the logo from catching clicks meant for the buttons.
                LogoImage.raycastTarget = false;
                LogoImage.maskable = Binding.LandfallImage.maskable;

                Completed = true;
                return Logo;
            }
            finally
            {
                // On failure the partly built logo is destroyed, but LogoImage is left unassigned
                // because the exception propagates to the caller.
                if (!Completed)
                    UnityEngine.Object.Destroy(Logo);
            }
        }

        /// <summary>
        /// Builds an inactive note panel from a copy of the existing note's text template; a
        /// template missing any required child throws before completion.
        /// </summary>
        private static GameObject CreateNote(MainMenuBinding Binding, out RectTransform NoteRect, out TMPro.TextMeshProUGUI SizingText, out TMPro.TextMeshProUGUI MessageText)
        {
            GameObject Note = new GameObject("Lorvalor Foundation Note", typeof(RectTransform));
            Note.SetActive(false);
            bool Completed = false;
            try
            {
                Note.transform.SetParent(Binding.NoteParent, false);
                NoteRect = (RectTransform)Note.transform;
                TerminalPresentation.CopyRect(NoteRect, Binding.NormalNote);
                // The panel is tilted 6 degrees and placed last among its siblings, so it draws
                // above them.
                NoteRect.localRotation = Quaternion.Euler(0f, 0f, 6f);
                NoteRect.SetAsLastSibling();

                // The copy keeps the template's child hierarchy, which the Find calls below depend
                // on.
                GameObject TextObject = UnityEngine.Object.Instantiate(Binding.NormalText.gameObject, NoteRect, false);
                TextObject.name = "Text (TMP)";
                RectTransform TextRect = (RectTransform)TextObject.transform;
                TextRect.anchoredPosition = new Vector2(TextRect.anchoredPosition.x, -66f);
                SizingText = TextObject.GetComponent<TMPro.TextMeshProUGUI>();
                MessageText = TextRect.Find("MESSAGE")?.GetComponent<TMPro.TextMeshProUGUI>();
                Image Background = TextRect.Find("Panel")?.GetComponent<Image>();
                Image Foreground = TextRect.Find("Panel (1)")?.GetComponent<Image>();
                RectTransform CaretParent = TextRect.Find("Caret") as RectTransform;
                Image CaretBackground = CaretParent?.Find("Panel (3)")?.GetComponent<Image>();
                Image CaretForeground = CaretParent?.Find("Panel (2)")?.GetComponent<Image>();
                if (!SizingText || !MessageText || !Background || !Foreground || !CaretParent || !CaretBackground || !CaretForeground)
                    throw new InvalidOperationException("PEAK's creator-message text template is incomplete.");

                // With rich text off, markup in downloaded note text is shown literally instead of
                // being interpreted.
                SizingText.richText = false;
                MessageText.richText = false;
                SizingText.text = string.Empty;
                MessageText.text = string.Empty;
                Color SizingColor = SizingText.color;
                // Setting alpha to zero hides the sizing text while it stays in the layout.
                SizingColor.a = 0f;
                SizingText.color = SizingColor;
                MessageText.color = Color.white;
                Background.color = TerminalPalette.NoteDark;
                Foreground.color = TerminalPalette.NoteLight;
                // Sets both anchors to the same point so the caret is pinned to a fixed point
                // instead of stretching.
                CaretParent.anchorMin = new Vector2(0.784f, 0f);
                CaretParent.anchorMax = CaretParent.anchorMin;
                CaretParent.anchoredPosition = new Vector2(0f, 88f);
                CaretParent.localRotation = Quaternion.Euler(0f, 0f, -4.3f);
                CaretBackground.color = TerminalPalette.NoteDark;
                CaretForeground.color = TerminalPalette.NoteLight;
                // The true argument includes inactive children, so no part of the copied template
                // catches clicks.
                foreach (Graphic Element in TextObject.GetComponentsInChildren<Graphic>(true))
                    Element.raycastTarget = false;

                Completed = true;
                return Note;
            }
            finally
            {
                if (!Completed)
                    UnityEngine.Object.Destroy(Note);
            }
        }

        /// <summary>
        /// Harmony runs the postfix after each MainMenu.Start, once the menu's objects exist.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(MainMenu), "Start")]
        private static class MainMenuStartPatch
        {
            [HarmonyLib.HarmonyPostfix]
            private static void Postfix(MainMenu __instance)
            {
                Attach(__instance);
            }
        }
    }
}
