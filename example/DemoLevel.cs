using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using FenraLin;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace PennywiseExample
{
    /// <summary>
    /// The host's part, as the game and its loader do it: the main menu, the plug-in added as the
    /// loader adds it, then a level with its players. The start and the tests both go through here.
    /// </summary>
    public static class Host
    {
        public const float FrameTime = 1f / 30f;
        public static RunManager Run { get; private set; }

        /// <summary>A new game world on the main menu with the plug-in loaded and its clips read.</summary>
        public static PennywisePlugin Boot(int seed)
        {
            Engine.Reset();
            _shown = false;
            UnityEngine.Random.InitState(seed);
            SceneManager.LoadScene("Main Menu");
            var runObject = new GameObject("Run Manager");
            UnityEngine.Object.DontDestroyOnLoad(runObject);
            Run = runObject.AddComponent<RunManager>();
            Run.levelShop = new Level { NarrativeName = "Shop" };
            var loader = new GameObject("BepInEx_Manager");
            var plugin = loader.AddComponent<PennywisePlugin>();
            Frames(1f);
            return plugin;
        }

        /// <summary>Loads the level scene NAME ("Shop" and "Lobby" give those) and builds it.</summary>
        public static List<PlayerAvatar> EnterLevel(string name, int players, int seed)
        {
            Run.levelCurrent = name == "Shop" ? Run.levelShop : new Level { NarrativeName = name };
            SceneManager.LoadScene("Level - " + name);
            return DemoLevel.Build(players, seed);
        }

        /// <summary>Runs frames until the game clock has gone on by the given seconds.</summary>
        public static void Frames(float seconds)
        {
            float end = Time.time + seconds - FrameTime / 2f;
            while (Time.time < end) { Engine.Step(FrameTime); Report(); }
        }

        static bool _shown;

        // Once a second, where each monster and decoy of this game is; once when none is left.
        static void Report()
        {
            var monsters = UnityEngine.Object.FindObjectsOfType<PennywiseController>();
            bool tick = (int)Time.time != (int)(Time.time - FrameTime);
            if (monsters.Length > 0 ? tick : _shown)
                Engine.Print("Scene", monsters.Length == 0 ? "no monster" : string.Join(", ", monsters.Select(m => $"{m.Type} at {m.transform.position}")));
            _shown = monsters.Length > 0;
        }
    }

    /// <summary>
    /// The level: a floor for the NavMesh, path points 6 m apart over 60 x 60 m, pillars between them,
    /// lights, valuables and items, and the players walking between path points. It is marked
    /// generated after two seconds.
    /// </summary>
    public static class DemoLevel
    {
        public const int Cells = 10;
        public const float Spacing = 6f;

        public static List<PlayerAvatar> Build(int players, int seed)
        {
            var rng = new System.Random(seed);
            var level = new GameObject("Level");
            var generator = level.AddComponent<LevelGenerator>();
            var director = new GameObject("Game Director");
            director.AddComponent<GameDirector>();
            NavMesh.AddRect(new Vector3(-2f, 0f, -2f), new Vector3(Cells * Spacing + 2f, 0f, Cells * Spacing + 2f));

            for (int i = 0; i <= Cells; i++)
                for (int j = 0; j <= Cells; j++)
                    generator.LevelPathPoints.Add(Place(level, $"Path Point {i},{j}", Grid(i, j)).AddComponent<LevelPoint>());

            // Pillars stand in the cells, clear of the walkways along the grid lines.
            for (int i = 0; i < Cells; i++)
                for (int j = 0; j < Cells; j++)
                    if (rng.NextDouble() < 0.35) Prop<BoxCollider>(level, "Wall", Grid(i, j) + new Vector3(3f, 1.5f, 3f), new Vector3(3.5f, 3f, 3.5f));

            for (int n = 0; n < 8; n++)
                Place(level, "Lamp", Grid(rng.Next(Cells + 1), rng.Next(Cells + 1)) + Vector3.up * 2.5f).AddComponent<Light>().range = 8f;
            for (int n = 0; n < 14; n++)
            {
                Vector3 at = Grid(rng.Next(Cells), rng.Next(Cells)) + new Vector3(1.5f + 3f * (float)rng.NextDouble(), 0.25f, 0.6f);
                var prop = Prop<BoxCollider>(level, n % 2 == 0 ? "Valuable" : "Item", at, Vector3.one * 0.5f);
                if (n % 2 == 0) prop.AddComponent<ValuableObject>(); else prop.AddComponent<Item>();
            }

            var avatars = new List<PlayerAvatar>();
            int local = PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 1;
            for (int p = 1; p <= players; p++)
            {
                var body = new GameObject("Player " + p);
                var walk = new System.Random(seed * 31 + p);
                body.transform.position = Grid(walk.Next(Cells + 1), walk.Next(Cells + 1));
                var collider = body.AddComponent<BoxCollider>();
                collider.size = new Vector3(0.6f, 1.8f, 0.6f);
                collider.center = new Vector3(0f, 0.9f, 0f);
                var view = body.AddComponent<PhotonView>();
                view.ViewID = p * 1000 + 1;
                var avatar = body.AddComponent<PlayerAvatar>();
                avatar.photonView = view;
                if (p == local)
                {
                    body.AddComponent<PlayerController>();
                    body.AddComponent<AudioListener>();
                }
                // Each player carries an item in front, at hand height.
                Prop<BoxCollider>(body, "Carried Item", body.transform.position + new Vector3(0f, 1.2f, 0.6f), Vector3.one * 0.4f).AddComponent<Item>();
                body.AddComponent<PlayerWalk>().Route = walk;
                avatars.Add(avatar);
            }
            level.AddComponent<LevelReady>();
            return avatars;
        }

        public static Vector3 Grid(int i, int j) => new Vector3(i * Spacing, 0f, j * Spacing);

        static GameObject Place(GameObject level, string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(level.transform, false);
            go.transform.position = at;
            return go;
        }

        static GameObject Prop<T>(GameObject level, string name, Vector3 at, Vector3 size) where T : BoxCollider
        {
            var go = Place(level, name, at);
            go.AddComponent<T>().size = size;
            go.AddComponent<MeshRenderer>().meshSize = size;
            return go;
        }
    }

    /// <summary>Marks the level generated two seconds after it is built.</summary>
    public sealed class LevelReady : MonoBehaviour
    {
        float _age;
        void Update()
        {
            _age += Time.deltaTime;
            if (_age >= 2f) GetComponent<LevelGenerator>().Generated = true;
        }
    }

    /// <summary>Walks a player from path point to neighbouring path point on its own route, until it dies.</summary>
    public sealed class PlayerWalk : MonoBehaviour
    {
        public System.Random Route;
        public float Speed = 1.8f;
        public bool Paused;
        Vector3 _next, _last;
        PlayerAvatar _avatar;

        void Start() { _avatar = GetComponent<PlayerAvatar>(); _last = _next = transform.position; }

        void Update()
        {
            if (Paused || _avatar.Dead) return;
            Vector3 to = _next - transform.position;
            if (to.magnitude < 0.05f)
            {
                var options = new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right }
                    .Select(d => _next + d * DemoLevel.Spacing)
                    .Where(p => p.x >= 0f && p.z >= 0f && p.x <= DemoLevel.Cells * DemoLevel.Spacing && p.z <= DemoLevel.Cells * DemoLevel.Spacing)
                    .ToList();
                if (options.Count > 1) options.RemoveAll(p => (p - _last).sqrMagnitude < 0.01f);
                _last = _next;
                _next = options[Route.Next(options.Count)];
                return;
            }
            transform.rotation = Quaternion.LookRotation(to);
            transform.position += to.normalized * Math.Min(Speed * Time.deltaTime, to.magnitude);
        }
    }
}
