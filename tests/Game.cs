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
            foreach (var f in typeof(PennywisePlugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                if (f.FieldType == typeof(List<UnityEngine.AudioClip>)) ((List<UnityEngine.AudioClip>)f.GetValue(null)).Clear();
                else if (!f.IsLiteral && !f.IsInitOnly && !f.FieldType.IsValueType && f.Name != "Log") f.SetValue(null, null);
            foreach (var list in new[] { PennywiseVoice.WhisperClips, PennywiseVoice.ChildClips, PennywiseVoice.LaughClips, PennywiseVoice.AmbientClips }) list.Clear();
            return Host.Boot(seed);
        }

        public virtual void Dispose()
        {
            UnityEngine.Engine.Reset();
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(PluginFolder);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
