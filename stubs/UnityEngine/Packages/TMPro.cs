// Stand-in for TextMesh Pro (namespace TMPro): UI text with its font, style, alignment, wrapping
// and overflow settings, a plain measure of the size text needs, input fields and dropdowns.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Horizontal flags 1 (left), 2 (centre), 4 (right) with vertical flags 256 (top), 512 (middle), 1024 (bottom), 4096 (midline).</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
        PreserveWhitespace = 2,
        PreserveWhitespaceNoWrap = 3
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3,
        ScrollRect = 4,
        Page = 5,
        Linked = 6
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
        Superscript = 128,
        Subscript = 256,
        Highlight = 512
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    /// <summary>
    /// Text drawn with a font asset. Changing the text marks its layout dirty. Sizes are measured
    /// plainly: each visible character is half the font size wide (plus the character spacing,
    /// in hundredths of an em) and each line 1.2 font sizes high.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex RichTextTag = new Regex("<[^<>]*>", RegexOptions.CultureInvariant);

        internal string m_text = string.Empty;

        public virtual string text
        {
            get => m_text;
            set
            {
                value ??= string.Empty;
                if (m_text == value)
                    return;
                m_text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float characterSpacing { get; set; }

        /// <summary>The box the current text fills inside the rect, placed by the alignment.</summary>
        public Bounds textBounds
        {
            get
            {
                Rect rect = rectTransform ? rectTransform.rect : default;
                Vector2 size = GetPreferredValues(m_text, rect.width, 0f);
                int options = (int)alignment;
                float x = (options & 1) != 0 ? rect.xMin + size.x * 0.5f
                    : (options & 4) != 0 ? rect.xMax - size.x * 0.5f
                    : rect.center.x;
                float y = (options & 256) != 0 ? rect.yMax - size.y * 0.5f
                    : (options & 1024) != 0 ? rect.yMin + size.y * 0.5f
                    : rect.center.y;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        /// <summary>Rebuilds the text's vertices now.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            SetVerticesDirty();
        }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        /// <summary>The size the current text needs within width and height.</summary>
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);

        /// <summary>The width and height text needs when wrapped at width (no wrapping at width 0 or with wrapping off).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = richText ? RichTextTag.Replace(text ?? string.Empty, string.Empty) : text ?? string.Empty;
            float characterWidth = fontSize * 0.5f + fontSize * characterSpacing / 100f;
            float lineHeight = fontSize * 1.2f;
            bool wrap = width > 0f && !float.IsPositiveInfinity(width) && textWrappingMode != TextWrappingModes.NoWrap &&
                        textWrappingMode != TextWrappingModes.PreserveWhitespaceNoWrap;
            int maxColumns = wrap && characterWidth > 0f ? Math.Max(1, (int)(width / characterWidth)) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (string paragraph in plain.Split('\n'))
            {
                foreach (int columns in WrapLine(paragraph, maxColumns))
                {
                    lines++;
                    widest = Math.Max(widest, columns);
                }
            }
            return new Vector2(widest * characterWidth, lines * lineHeight);
        }

        /// <summary>The column count of each line a paragraph breaks into, breaking at spaces where it can.</summary>
        private static IEnumerable<int> WrapLine(string paragraph, int maxColumns)
        {
            if (paragraph.Length <= maxColumns)
            {
                yield return paragraph.Length;
                yield break;
            }
            int start = 0;
            while (start < paragraph.Length)
            {
                int remaining = paragraph.Length - start;
                if (remaining <= maxColumns)
                {
                    yield return remaining;
                    yield break;
                }
                int breakAt = paragraph.LastIndexOf(' ', start + maxColumns, maxColumns + 1);
                if (breakAt <= start)
                {
                    yield return maxColumns;
                    start += maxColumns;
                }
                else
                {
                    yield return breakAt - start;
                    start = breakAt + 1;
                }
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            Autocorrected = 1,
            IntegerNumber = 2,
            DecimalNumber = 3,
            Alphanumeric = 4,
            Name = 5,
            EmailAddress = 6,
            Password = 7,
            Pin = 8,
            Custom = 9
        }

        public enum CharacterValidation
        {
            None = 0,
            Digit = 1,
            Integer = 2,
            Decimal = 3,
            Alphanumeric = 4,
            Name = 5,
            Regex = 6,
            EmailAddress = 7,
            CustomValidator = 8
        }

        public enum LineType
        {
            SingleLine = 0,
            MultiLineSubmit = 1,
            MultiLineNewline = 2
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        internal string m_Text = string.Empty;

        /// <summary>What the field holds; typing sets it, and leaving the field calls onEndEdit with it.</summary>
        public string text { get => m_Text; set => SetTextWithoutNotify(value); }

        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        [field: NotCloned]
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        /// <summary>Sets the text (cut to the character limit, when there is one) and shows it, without calling listeners.</summary>
        public void SetTextWithoutNotify(string input)
        {
            input ??= string.Empty;
            if (characterLimit > 0 && input.Length > characterLimit)
                input = input.Substring(0, characterLimit);
            m_Text = input;
            if (textComponent)
                textComponent.text = input;
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text) => this.text = text;

            public string text { get; set; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        private int m_Value;

        public List<OptionData> options { get; set; } = new List<OptionData>();

        /// <summary>The index of the option shown, kept within the options; a change calls the listeners, as picking from the list does.</summary>
        public int value
        {
            get => m_Value;
            set
            {
                value = Mathf.Clamp(value, 0, options.Count - 1);
                if (m_Value == value)
                    return;
                m_Value = value;
                onValueChanged.Invoke(value);
            }
        }

        [field: NotCloned]
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
    }
}
