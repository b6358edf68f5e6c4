// Stand-in for the Unity engine (UnityEngine.SceneManagement and AssetBundle): loading a scene by
// name, and reading the stand-in bundle format, a text file of prefab objects. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.AI;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene _active = new Scene { name = "" };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => _active;

        /// <summary>Destroys every root object not kept by DontDestroyOnLoad, clears the NavMesh, then raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName)
        {
            // The scene is swapped within this call, so sceneLoaded fires before LoadScene returns
            // and no objects are created for the new scene, unlike Unity, which finishes loading
            // in the next frame.
            foreach (var go in Engine.SceneObjects().Where(g => g.transform.parent == null && !g.keep).ToList()) Engine.DestroyNow(go);
            NavMesh.Clear();
            _active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// The stand-in bundle: a first line "standin-assetbundle 1", then one object a line:
    /// path | local position x,y,z | components separated by ';', each Name or Name(args).
    /// Colliders take (size x,y,z or radius, then "trigger"); renderers take their mesh size.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        public const string Format = "standin-assetbundle 1";
        readonly Dictionary<string, GameObject> _roots = new Dictionary<string, GameObject>();

        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path);
            // A missing or unreadable file throws here, unlike Unity's AssetBundle.LoadFromFile,
            // which logs an error and returns null.
            string[] lines = File.ReadAllLines(full);
            if (lines.Length == 0 || lines[0].Trim() != Format) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(full) };
            var byPath = new Dictionary<string, GameObject>();
            Engine.LoadingAssets = true;
            try
            {
                foreach (string line in lines.Skip(1).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
                {
                    string[] f = line.Split('|').Select(s => s.Trim()).ToArray();
                    string objPath = f[0];
                    int slash = objPath.LastIndexOf('/');
                    var go = new GameObject(objPath.Substring(slash + 1));
                    if (slash >= 0) go.transform.SetParent(byPath[objPath.Substring(0, slash)].transform, false);
                    else bundle._roots[go.name] = go;
                    byPath[objPath] = go;
                    if (f.Length > 1 && f[1].Length > 0) go.transform.localPosition = Vec(f[1].Split(','));
                    if (f.Length > 2)
                        foreach (string comp in f[2].Split(';').Select(s => s.Trim()).Where(s => s.Length > 0)) AddPart(go, comp);
                }
            }
            finally { Engine.LoadingAssets = false; }
            return bundle;
        }

        static Vector3 Vec(string[] p) => new Vector3(Num(p[0]), Num(p[1]), Num(p[2]));
        static float Num(string s) => float.Parse(s.Trim(), CultureInfo.InvariantCulture);

        static void AddPart(GameObject go, string spec)
        {
            int open = spec.IndexOf('(');
            string typeName = open < 0 ? spec : spec.Substring(0, open).Trim();
            string[] args = open < 0 ? new string[0] : spec.Substring(open + 1).TrimEnd(')').Split(',').Select(s => s.Trim()).ToArray();
            Type type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                .FirstOrDefault(t => t.Name == typeName && typeof(Component).IsAssignableFrom(t))
                ?? throw new InvalidDataException("Unknown component '" + typeName + "' in bundle.");
            Component c = go.AddComponent(type);
            bool trigger = args.Contains("trigger");
            string[] nums = args.Where(a => a != "trigger").ToArray();
            switch (c)
            {
                case BoxCollider box: box.isTrigger = trigger; if (nums.Length == 3) box.size = Vec(nums); break;
                case SphereCollider sphere: sphere.isTrigger = trigger; if (nums.Length == 1) sphere.radius = Num(nums[0]); break;
                case Renderer r: if (nums.Length == 3) r.meshSize = Vec(nums); break;
            }
        }

        public T LoadAsset<T>(string name) where T : Object =>
            _roots.TryGetValue(name, out var go) ? (go as T ?? go.GetComponent<T>()) : null;
    }
}
