// Stand-in for TextMeshPro (TMPro): text components hold their text, font and layout settings;
// preferred sizes are measured from the visible characters, with no glyph rendering.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4610, Justified = 520,
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum FontWeight { Regular = 400, Bold = 700 }

    public static class ShaderUtilities
    {
        public static int ID_FaceColor => Shader.PropertyToID("_FaceColor");
        public static int ID_OutlineColor => Shader.PropertyToID("_OutlineColor");
        public static int ID_OutlineWidth => Shader.PropertyToID("_OutlineWidth");
    }

    public class TMP_Asset : ScriptableObject { public Material material; }

    public class TMP_FontAsset : TMP_Asset { }

    public class TMP_SpriteCharacter { public string name; public uint unicode; }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public List<TMP_SpriteCharacter> spriteCharacterTable = new List<TMP_SpriteCharacter>();
        public List<TMP_SpriteAsset> fallbackSpriteAssets = new List<TMP_SpriteAsset>();
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; } = new TMP_FontAsset { name = "Default SDF", material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
    }

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
        public VertexGradient(Color tl, Color tr, Color bl, Color br) { topLeft = tl; topRight = tr; bottomLeft = bl; bottomRight = br; }
    }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        private string content = "";
        private TMP_FontAsset fontAsset;
        private Material shared;
        public virtual string text { get => content; set => content = value ?? ""; }
        public void SetText(string value) => text = value;
        public TMP_FontAsset font { get => fontAsset; set { fontAsset = value; if (value != null) shared = value.material; } }
        public Material fontSharedMaterial { get => shared; set => shared = value; }
        public Material fontMaterial { get => shared ??= new Material(Shader.Find("TextMeshPro/Distance Field")); set => shared = value; }
        public override Material material { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping
        {
            get => textWrappingMode != TextWrappingModes.NoWrap;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);
        public bool enableVertexGradient { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public bool isOverlay { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        private static readonly Regex Tags = new Regex("<[^>]*>");
        private string Visible => richText ? Tags.Replace(content, "") : content;
        public Vector2 GetPreferredValues()
        {
            var lines = Visible.Split('\n');
            float w = 0f;
            // Width is a fixed 0.55 × fontSize for each visible character, plus spacing, with no
            // glyph metrics and no wrapping. For example, "Hello" at size 36 gives 5 × 36 × 0.55 =
            // 99 wide and 36 × 1.2 = 43.2 high.
            foreach (var l in lines) w = Mathf.Max(w, l.Length * fontSize * 0.55f + Mathf.Max(0, l.Length - 1) * characterSpacing * fontSize / 100f);
            return new Vector2(w, lines.Length * fontSize * 1.2f);
        }
        public Vector2 GetPreferredValues(string s) { var keep = content; content = s ?? ""; var v = GetPreferredValues(); content = keep; return v; }
        /// <summary>
        /// Width and height are ignored here, so no wrapping is measured.
        /// </summary>
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues();
        public override float preferredWidth => GetPreferredValues().x;
        public override float preferredHeight => GetPreferredValues().y;
        public Bounds textBounds { get { var v = GetPreferredValues(); return new Bounds(Vector3.zero, new Vector3(v.x, v.y, 0)); } }
        /// <summary>
        /// Both overloads do nothing here, while TextMeshPro rebuilds the mesh and text info.
        /// </summary>
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
