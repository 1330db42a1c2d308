/*
 * Stand-in for the Unity engine's textures, sprites, fonts, renderers and UI components
 * (UnityEngine and UnityEngine.UI) so that the add-on runs without Unity. They keep the values
 * that they are given; nothing is drawn. A Texture2D keeps its pixels for the host to read.
 */
using System;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public enum TextAnchor
    {
        MiddleCenter = 4
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color32[] pixels;
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }

        public void SetPixels32(Color32[] colors)
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        /// <summary>For the host: the pixels row by row from the bottom, as Unity keeps them.</summary>
        public Color32[] GetPixels32()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            return (Color32[])pixels.Clone();
        }

        // There is no GPU here to upload to; only the CPU copy's readability changes.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            readable = !makeNoLongerReadable;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public class Font : Object
    {
    }

    public static class Resources
    {
        /// <summary>Only the legacy runtime font is built in; any other name throws.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font) && path == "LegacyRuntime.ttf") return (T)(Object)new Font { name = "LegacyRuntime" };
            throw new ArgumentException("The resource " + path + " could not be loaded from the resource file!");
        }
    }

    public class MeshRenderer : Component
    {
        /// <summary>World bounds; the host sets them.</summary>
        public Bounds bounds { get; set; }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class RectMask2D : MonoBehaviour
    {
    }

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public string text { get; set; } = "";
    }
}
