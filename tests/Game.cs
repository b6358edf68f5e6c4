using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FenraLin;
using PennywiseExample;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pennywise.Tests
{
    /// <summary>
    /// One game world a process: each test starts the host afresh in a new folder (its own settings
    /// file), as a new process of the game would, and reads the printed log.
    /// </summary>
    public abstract class Game : IDisposable
    {
        readonly TextWriter _console = Console.Out;
        readonly StringWriter _log = new StringWriter();
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "pennywise-" + Guid.NewGuid().ToString("N"));
        protected static readonly string PluginFolder = Path.GetDirectoryName(typeof(PennywisePlugin).Assembly.Location);
        protected string ConfigPath => Path.Combine(Folder, "BepInEx", "config", PennywisePlugin.PluginGuid + ".cfg");

        protected Game()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(_log);
        }

        protected string Log => _log.ToString();

        /// <summary>Writes a settings file of defaults with the given "Key = Value" lines in place.</summary>
        protected void Settings(params string[] lines)
        {
            if (!File.Exists(ConfigPath)) PennywiseConfig.Bind(new BepInEx.Configuration.ConfigFile(ConfigPath, true));
            string text = File.ReadAllText(ConfigPath);
            foreach (string line in lines)
                text = Regex.Replace(text, "(?m)^" + line.Split(' ')[0] + " = .*$", line);
            File.WriteAllText(ConfigPath, text);
        }

        /// <summary>Boots the host with the plug-in loaded as in a new process: its static state is as new.</summary>
        protected PennywisePlugin Boot(int seed = 1)
        {
            Unload();
            return Host.Boot(seed);
        }

        /// <summary>Sets the plug-in's static state as in a new process.</summary>
        protected static void Unload()
        {
            foreach (var f in typeof(PennywisePlugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                if (f.FieldType == typeof(List<UnityEngine.AudioClip>)) ((List<UnityEngine.AudioClip>)f.GetValue(null)).Clear();
                else if (!f.IsLiteral && !f.IsInitOnly && !f.FieldType.IsValueType && f.Name != "Log") f.SetValue(null, null);
            ClearVoiceClips();
        }

        protected static void ClearVoiceClips()
        {
            foreach (var list in new[] { PennywiseVoice.WhisperClips, PennywiseVoice.ChildClips, PennywiseVoice.LaughClips, PennywiseVoice.AmbientClips }) list.Clear();
        }

        protected List<PlayerAvatar> Players;
        // A crossing of walkways in the level: clear sight along them.
        protected static readonly UnityEngine.Vector3 Spot = new UnityEngine.Vector3(30f, 0f, 30f);

        /// <summary>The room a test class plays in; none is offline.</summary>
        protected virtual string Room => null;

        /// <summary>Boots with these settings, joins the Room if there is one, enters a level and waits until it is
        /// generated; the players stand still unless walking.</summary>
        protected void Level(int players, bool walking, params string[] settings)
        {
            Settings(settings);
            Boot();
            if (Room != null) Photon.Pun.PhotonNetwork.JoinRoom(Room);
            Players = Host.EnterLevel("Manor", players, 1);
            foreach (var w in UnityEngine.Object.FindObjectsOfType<PlayerWalk>()) w.Paused = !walking;
            Host.Frames(2.5f);
        }

        /// <summary>A level not chosen for the haunt: player 1 stands at Spot facing +z (a clear walkway ahead), player 2 far away.</summary>
        protected void Stage(params string[] settings)
        {
            Level(2, false, settings.Prepend("SpawnChance = 0").ToArray());
            Players[0].transform.position = Spot;
            Players[0].transform.rotation = UnityEngine.Quaternion.identity;
            Players[1].transform.position = new UnityEngine.Vector3(60f, 0f, 0f);
        }

        /// <summary>Runs frames until the condition holds, at most the given game seconds.</summary>
        protected bool Until(Func<bool> condition, float seconds)
        {
            for (float end = UnityEngine.Time.time + seconds; UnityEngine.Time.time < end; UnityEngine.Engine.Step(Host.FrameTime))
                if (condition()) return true;
            return condition();
        }

        /// <summary>The game time of the first log line containing the text after the given time.</summary>
        protected float At(string text, float after = -1f) => Log.Split('\n').Where(l => l.Contains(text))
            .Select(l => float.Parse(l.Substring(0, 8), System.Globalization.CultureInfo.InvariantCulture)).First(t => t > after);

        protected static object Get(object target, string field) =>
            (target as Type ?? target.GetType()).GetField(field, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .GetValue(target is Type ? null : target);

        protected static UnityEngine.GameObject Enemy => (UnityEngine.GameObject)Get(typeof(PennywiseEventRouter), "_activeEnemy");
        protected static UnityEngine.GameObject Decoy => (UnityEngine.GameObject)Get(typeof(PennywiseEventRouter), "_decoy");
        protected static PennywiseController Monster => Enemy ? Enemy.GetComponent<PennywiseController>() : null;
        protected static IEnumerable<string> Sounds => UnityEngine.AudioSource.Played.Select(p => p.Clip.name);

        public virtual void Dispose()
        {
            Photon.Pun.PhotonNetwork.LeaveRoom();
            UnityEngine.Engine.Reset();
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(PluginFolder);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
