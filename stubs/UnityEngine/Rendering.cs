// Stand-in for the Unity engine (UnityEngine): renderers with world bounds, materials, shaders,
// property blocks, lights, the animator's parameters and immediate-mode GUI. Nothing is drawn: what
// the plug-in asks for is kept, and GUI.DrawTexture keeps a record of the frame's draws. Not Unity's
// code.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType { Directional, Point }
    public enum EventType { Repaint }

    public class Shader : Object
    {
        static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_EmissionColor" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
        };
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        internal string[] properties;
        public static Shader Find(string name) => Known.TryGetValue(name, out var p) ? new Shader { name = name, properties = p } : null;
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        public Shader shader { get; }
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) : this(source.shader)
        {
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => shader != null && System.Array.IndexOf(shader.properties, name) >= 0;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : Color.white;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(int id, Color value) => colors[id] = value;
        public Color GetColor(int id) => colors.TryGetValue(id, out var c) ? c : default;
        public void Clear() => colors.Clear();
    }

    public class Renderer : Component
    {
        Material _material;
        MaterialPropertyBlock _block = new MaterialPropertyBlock();
        public Vector3 meshSize = Vector3.one;
        public Material sharedMaterial { get; set; } = new Material(Shader.Find("Standard"));
        // The first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get => _material ??= new Material(sharedMaterial);
            set => _material = value;
        }
        /// <summary>
        /// The bounds here are centred on the transform's position and scaled by meshSize, ignoring
        /// rotation and the mesh's own offset, unlike Unity's Renderer.bounds, which encloses the
        /// rotated mesh in world space.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.Scale(meshSize, transform.lossyScale));
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (var kv in _block.colors) dest.colors[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock src)
        {
            _block = new MaterialPropertyBlock();
            foreach (var kv in src.colors) _block.colors[kv.Key] = kv.Value;
        }
        internal override Component CloneTo(GameObject owner)
        {
            var r = (Renderer)base.CloneTo(owner);
            r._material = null;
            r.SetPropertyBlock(_block);
            return r;
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public class Animator : Behaviour
    {
        Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        /// <summary>
        /// Any parameter name is stored here without a check, unlike Unity's Animator, which logs a
        /// warning when the controller has no parameter of that name.
        /// </summary>
        public void SetBool(string name, bool value) => _bools[name] = value;
        internal override Component CloneTo(GameObject owner)
        {
            var a = (Animator)base.CloneTo(owner);
            a._bools = new Dictionary<string, bool>(_bools);
            return a;
        }
    }

    public class Texture : Object { }
    public class Texture2D : Texture { public static Texture2D whiteTexture { get; } = new Texture2D { name = "white" }; }

    public sealed class Event
    {
        /// <summary>
        /// This stub always returns the same event, and its type stays Repaint unless it is set by
        /// hand, unlike Unity, where Event.current changes with each input and layout event.
        /// </summary>
        public static Event current { get; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
    }

    /// <summary>One DrawTexture call of the frame: where, in what colour, at what depth.</summary>
    public sealed class GuiDraw { public Rect Rect; public Color Color; public int Depth; }

    public static class GUI
    {
        public static readonly List<GuiDraw> draws = new List<GuiDraw>();
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static void DrawTexture(Rect position, Texture image) =>
            draws.Add(new GuiDraw { Rect = position, Color = color, Depth = depth });
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 in this stub, unlike Unity, which gives the
        /// real size of the window or display.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}
