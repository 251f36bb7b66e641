// Stands in for Unity's uGUI (UnityEngine.UI, EventSystems, Canvas, RectTransform, UnityEvent), TMPro, and textures, sprites, materials, shaders, line renderers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    /// <summary>
    /// A UI element's rectangle, placed inside its parent's rectangle by anchors, pivot, size and position.
    /// Under a screen-space canvas the world space is screen pixels from the bottom-left, as in Unity.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Mul(sizeDelta, pivot); }
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Mul(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Mul(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Mul(d, pivot);
            }
        }

        private static Vector2 Mul(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }

        /// <summary>The rectangle in its own space: the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                Rect w = WorldRect();
                float s = ScaleFactor();
                return new Rect(-pivot.x * w.width / s, -pivot.y * w.height / s, w.width / s, w.height / s);
            }
        }

        private float ScaleFactor()
        {
            Canvas c = GetComponentInParent<Canvas>();
            return c != null ? c.rootCanvas.scaleFactor : 1f;
        }

        /// <summary>The rectangle in screen pixels (bottom-left origin). A root canvas fills the screen.</summary>
        internal Rect WorldRect()
        {
            var parentRt = parentRef as RectTransform;
            // Any root canvas fills the screen, whatever its renderMode, unlike Unity, where a
            // world-space canvas takes its own size and place.
            bool rootCanvas = GetComponent<Canvas>() != null && (parentRt == null || parentRt.GetComponentInParent<Canvas>() == null);
            if (parentRt == null || rootCanvas) return new Rect(0f, 0f, Screen.width, Screen.height);
            Rect p = parentRt.WorldRect();
            float s = ScaleFactor();
            Vector2 aMin = new Vector2(p.x + p.width * anchorMin.x, p.y + p.height * anchorMin.y);
            Vector2 aMax = new Vector2(p.x + p.width * anchorMax.x, p.y + p.height * anchorMax.y);
            Vector2 min = aMin + offsetMin * s, max = aMax + offsetMax * s;
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // Corners come from the anchored rectangle alone, so the object's rotation, scale and
            // z are left out, unlike Unity, where they are applied.
            Rect r = WorldRect();
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>Gives a GameObject a RectTransform in place of its Transform, keeping its place in the hierarchy.</summary>
        internal static RectTransform Replace(GameObject go)
        {
            if (go.transform is RectTransform rt) return rt;
            Transform old = go.transform;
            rt = new RectTransform { gameObjectRef = go };
            rt.localPosition = old.localPosition; rt.localRotation = old.localRotation; rt.localScale = old.localScale;
            rt.parentRef = old.parentRef;
            if (old.parentRef != null) old.parentRef.children[old.parentRef.children.IndexOf(old)] = rt;
            foreach (Transform c in old.children) { c.parentRef = rt; rt.children.Add(c); }
            go.components[0] = rt;
            old.destroyed = true;
            return rt;
        }
    }

    /// <summary>Only named here: a screen-space overlay canvas is hit-tested without a camera.</summary>
    public class Camera : Behaviour { }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            return rect != null && rect.WorldRect().Contains(screenPoint);
        }
        /// <summary>
        /// The camera is ignored, unlike Unity, which uses it for camera-space and world-space
        /// canvases.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return RectangleContainsScreenPoint(rect, screenPoint);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public bool overrideSorting;
        public bool pixelPerfect;
        private float _scaleFactor = 1f;

        public bool isRootCanvas { get { Transform p = transform.parent; return p == null || p.GetComponentInParent<Canvas>() == null; } }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>Canvas units to screen pixels: set by a CanvasScaler beside it, else by hand.</summary>
        public float scaleFactor
        {
            get
            {
                var scaler = GetComponent<UI.CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.Factor() : _scaleFactor;
            }
            set { _scaleFactor = value; }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        private int _w, _h;
        public TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Reinitialize(width, height);
        }

        public override int width { get { return _w; } set { } }
        public override int height { get { return _h; } set { } }

        private static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return _white;
            }
        }

        public bool Reinitialize(int width, int height)
        {
            _w = Math.Max(1, width); _h = Math.Max(1, height);
            _pixels = new Color[_w * _h];
            return true;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < _w && y < _h) _pixels[y * _w + x] = color;
        }
        public Color GetPixel(int x, int y)
        {
            // Out-of-range coordinates are always clamped, unlike Unity, which clamps or repeats
            // them by wrapMode.
            x = Mathf.Clamp(x, 0, _w - 1); y = Mathf.Clamp(y, 0, _h - 1);
            return _pixels[y * _w + x];
        }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data of the texture.");
            Array.Copy(colors, _pixels, _pixels.Length);
        }
        public Color[] GetPixels() { return (Color[])_pixels.Clone(); }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    /// <summary>Decodes images into textures (Unity keeps it in UnityEngine.ImageConversionModule).</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }

        /// <summary>Takes the image's size from its PNG header; the pixels start clear.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only PNG is read, unlike Unity, which also decodes JPG; a JPG gives false here and
            // leaves the texture as it was.
            if (tex == null || data == null || data.Length < 24 || !sig.SequenceEqual(data.Take(8))
                || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
                return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Reinitialize(w, h);
            return true;
        }

        // Unity's modules are separate assemblies (TextureLoader asks for "UnityEngine.ImageConversionModule"
        // by name); here they all resolve to this one.
        [ModuleInitializer]
        internal static void ResolveUnityModules()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                new AssemblyName(e.Name).Name.StartsWith("UnityEngine", StringComparison.Ordinal) ? typeof(Texture2D).Assembly : null;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get { return rect; } }
        /// <summary>In pixels from the rect's bottom-left.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default(Vector4))
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture.name
            };
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any non-empty name gives a new Shader, unlike Unity, which gives null for a shader it
        /// cannot find; two calls with one name give two objects.
        /// </summary>
        public static Shader Find(string name) { return string.IsNullOrEmpty(name) ? null : new Shader { name = name }; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var p in source._props) _props[p.Key] = p.Value; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return _props.TryGetValue("_MainTex", out object t) ? t as Texture : null; } set { _props["_MainTex"] = value; } }
        /// <summary>
        /// True only for a property set on this material, unlike Unity, where the properties the
        /// shader declares count.
        /// </summary>
        public bool HasProperty(string name) { return _props.ContainsKey(name); }
        public void SetColor(string name, Color value) { _props[name] = value; }
        public Color GetColor(string name) { return _props.TryGetValue(name, out object v) && v is Color c ? c : Color.white; }
        public void SetFloat(string name, float value) { _props[name] = value; }
        public float GetFloat(string name) { return _props.TryGetValue(name, out object v) && v is float f ? f : 0f; }
    }

    /// <summary>A line through positions (009's stay-put rings); it only holds what is set.</summary>
    public class LineRenderer : Behaviour
    {
        private Vector3[] _positions = new Vector3[0];
        public Material material;
        public bool useWorldSpace = true, loop;
        public float startWidth, endWidth;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount { get { return _positions.Length; } set { Array.Resize(ref _positions, Math.Max(0, value)); } }
        public void SetPosition(int index, Vector3 position) { _positions[index] = position; }
        public Vector3 GetPosition(int index) { return _positions[index]; }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public static class Resources
    {
        /// <summary>Every object of the type, the inactive ones and the loaded fonts included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var all = new List<T>(Stubs.Engine.Find(typeof(T), true).Cast<T>());
            all.AddRange(TMPro.TMP_FontAsset.Loaded.OfType<T>());
            return all.ToArray();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { _calls.Add(call); }
        public void RemoveListener(UnityAction call) { _calls.Remove(call); }
        public void RemoveAllListeners() { _calls.Clear(); }
        public void Invoke() { foreach (UnityAction c in _calls.ToArray()) c(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { _calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { _calls.Remove(call); }
        public void RemoveAllListeners() { _calls.Clear(); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in _calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }

        public Sprite sprite;
        public Sprite overrideSprite { get { return _override != null ? _override : sprite; } set { _override = value; } }
        private Sprite _override;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true;
        public bool preserveAspect;
        private float _fill = 1f;
        public float fillAmount { get { return _fill; } set { _fill = Mathf.Clamp01(value); } }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool supportRichText = true;
        public Text() { color = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f); }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public Image image { get { return targetGraphic as Image; } set { targetGraphic = value; } }
        public bool IsInteractable() { return interactable; }
        /// <summary>
        /// Does nothing, unlike Unity, where it makes this the EventSystem's selected object.
        /// </summary>
        public virtual void Select() { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>
        /// Nothing in this Button reacts to the pointer, so onClick runs only when something calls
        /// Invoke, unlike Unity, where a click on an interactable button fires it.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public float scaleFactor = 1f;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;

        /// <summary>Unity's "match width or height" blend, done in log space.</summary>
        internal float Factor()
        {
            // Only ScaleWithScreenSize is worked out, and always as the width-or-height match,
            // without Unity's Expand and Shrink modes; ConstantPhysicalSize gives scaleFactor
            // here, unlike Unity, which uses the screen's DPI.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float lw = Mathf.Log(Screen.width / referenceResolution.x, 2f), lh = Mathf.Log(Screen.height / referenceResolution.y, 2f);
            return Mathf.Pow(2f, Mathf.Lerp(lw, lh, matchWidthOrHeight));
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CenterGeoAligned = 546
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : UnityEngine.Object
    {
        internal static readonly List<TMP_FontAsset> Loaded = new List<TMP_FontAsset>();
        /// <summary>TMP's default font (its settings' default font asset), given to every new text.</summary>
        internal static readonly TMP_FontAsset Default = new TMP_FontAsset("LiberationSans SDF");
        public UnityEngine.Material material;
        public TMP_FontAsset(string name)
        {
            this.name = name;
            material = new UnityEngine.Material(UnityEngine.Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
            Loaded.Add(this);
        }
    }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        private string _text = "";
        public virtual string text { get { return _text; } set { _text = value ?? ""; } }
        public void SetText(string sourceText) { text = sourceText; }
        public TMP_FontAsset font = TMP_FontAsset.Default;
        public UnityEngine.Material fontSharedMaterial;
        public float fontSize = 36f;
        public float fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public bool richText = true;
        public TextOverflowModes overflowMode;
        public float outlineWidth;
        public UnityEngine.Color32 outlineColor = new UnityEngine.Color32(0, 0, 0, 255);
        public float lineSpacing, characterSpacing;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
