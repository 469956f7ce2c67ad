// Stand-in for the Unity engine's text: Font (name, material), TextMesh (3D text settings),
// GUIText (screen text settings) and their enums. Nothing is rasterised.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        public Material material { get; set; }
        public bool dynamic { get; set; }
    }

    /// <summary>
    /// Setting text or font here builds no mesh, whereas Unity's TextMesh regenerates the mesh that
    /// its MeshRenderer draws.
    /// </summary>
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public float tabSize { get; set; } = 4f;
        public bool richText { get; set; } = true;
        public float offsetZ { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class GUIText : Behaviour
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public TextAnchor anchor { get; set; }
    }
}
