// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): offline play, and a
// room that is a log file named by the room. The first run to join is actor 1 and master and writes
// each raised event to the log; a later run joins as the next actor and delivers each event of
// another actor to its callback targets when its own game time reaches the event's. When the master
// leaves, the log says so, and a client passing that point becomes master. Not Photon's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable, SendUnreliable;
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others }

    public class RaiseEventOptions { public ReceiverGroup Receivers { get; set; } }

    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }

    public class Player
    {
        public int ActorNumber { get; }
        public Player(int actorNumber) { ActorNumber = actorNumber; }
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        // PUN numbers a player's views from actor * 1000.
        public bool IsMine => !PhotonNetwork.InRoom || ViewID / 1000 == PhotonNetwork.LocalPlayer.ActorNumber;
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }

    public static class PhotonNetwork
    {
        static readonly List<object> Targets = new List<object>();
        static readonly List<string> _lines = new List<string>();
        static int _next;
        static long _offset;
        static string _path;
        static int _master;
        static float _masterLeftAt = -1f;
        static GameObject _handler;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool InRoom => _path != null;
        public static bool IsConnected => InRoom;
        public static Player LocalPlayer { get; private set; } = new Player(-1);
        public static Player MasterClient => InRoom ? new Player(_master) : null;
        public static bool IsMasterClient => InRoom && _master == LocalPlayer.ActorNumber;

        public static void AddCallbackTarget(object target) { if (!Targets.Contains(target)) Targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);

        /// <summary>Host call: joins the room (its log file in the current folder) as the next actor.</summary>
        public static void JoinRoom(string roomName)
        {
            _path = Path.GetFullPath(roomName + ".room");
            int actors = File.Exists(_path) ? File.ReadLines(_path).Count(l => l.StartsWith("J ")) : 0;
            LocalPlayer = new Player(actors + 1);
            _master = 1;
            _masterLeftAt = -1f;
            Append($"J {Time.time.ToString("R", Inv)} {LocalPlayer.ActorNumber}");
            _lines.Clear(); _next = 0; _offset = 0;
            _handler = new GameObject("PhotonMono");
            UnityEngine.Object.DontDestroyOnLoad(_handler);
            _handler.AddComponent<PhotonHandler>();
            foreach (var t in Targets.OfType<MonoBehaviourPunCallbacks>().ToList()) t.OnJoinedRoom();
        }

        /// <summary>Host call: leaves the room; the log records it.</summary>
        public static void LeaveRoom()
        {
            if (!InRoom) return;
            Append($"L {Time.time.ToString("R", Inv)} {LocalPlayer.ActorNumber}");
            _path = null;
            UnityEngine.Object.Destroy(_handler);
            LocalPlayer = new Player(-1);
            foreach (var t in Targets.OfType<MonoBehaviourPunCallbacks>().ToList()) t.OnLeftRoom();
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Append($"E {Time.time.ToString("R", Inv)} {LocalPlayer.ActorNumber} {eventCode} {Payload.Write(eventContent)}");
            return true;
        }

        static void Append(string line) => File.AppendAllText(_path, line + "\n");

        // Once a frame: the log's lines up to this game time, each event to the other actors only.
        internal static void Service()
        {
            while (InRoom)
            {
                if (_masterLeftAt >= 0f && Time.time >= _masterLeftAt && _master != LocalPlayer.ActorNumber)
                {
                    _master = LocalPlayer.ActorNumber;
                    foreach (var t in Targets.OfType<MonoBehaviourPunCallbacks>().ToList()) t.OnMasterClientSwitched(MasterClient);
                }
                if (_next == _lines.Count && !ReadNew()) return;
                string[] f = _lines[_next].Split(' ', 5);
                float time = float.Parse(f[1], Inv);
                int actor = int.Parse(f[2], Inv);
                if (time > Time.time) return;
                _next++;
                if (actor == LocalPlayer.ActorNumber) continue;
                if (f[0] == "L" && actor == _master) _masterLeftAt = time;
                if (f[0] == "E") Deliver(new EventData { Code = byte.Parse(f[3], Inv), Sender = actor, CustomData = Payload.Read(f[4]) });
            }
        }

        // Reads the complete lines written to the log since the last read.
        static bool ReadNew()
        {
            using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { Position = _offset };
            var bytes = new byte[fs.Length - _offset];
            int n = fs.Read(bytes, 0, bytes.Length), end = Array.LastIndexOf(bytes, (byte)'\n', n - 1);
            if (end < 0) return false;
            _lines.AddRange(System.Text.Encoding.UTF8.GetString(bytes, 0, end).Split('\n'));
            _offset += end + 1;
            return true;
        }

        static void Deliver(EventData e)
        {
            foreach (var t in Targets.OfType<IOnEventCallback>().ToList()) t.OnEvent(e);
        }
    }

    internal sealed class PhotonHandler : MonoBehaviour
    {
        void Update() => PhotonNetwork.Service();
    }

    // The payload of a logged event: null, or an array of ints, floats, bools, Vector3, Quaternion or null.
    internal static class Payload
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        internal static string Write(object data)
        {
            if (data == null) return "-";
            var items = data is object[] a ? a : new[] { data };
            return "[" + string.Join(";", items.Select(Item)) + "]";
        }
        static string Item(object o) => o switch
        {
            null => "n",
            int i => "i" + i.ToString(Inv),
            float f => "f" + f.ToString("R", Inv),
            bool b => b ? "b1" : "b0",
            Vector3 v => "v" + string.Join(",", new[] { v.x, v.y, v.z }.Select(x => x.ToString("R", Inv))),
            Quaternion q => "q" + string.Join(",", new[] { q.x, q.y, q.z, q.w }.Select(x => x.ToString("R", Inv))),
            _ => throw new ArgumentException("Payload type not supported: " + o.GetType()),
        };
        internal static object Read(string text)
        {
            if (text == "-") return null;
            return text.Trim('[', ']').Split(';').Where(s => s.Length > 0).Select(ReadItem).ToArray();
        }
        static object ReadItem(string s)
        {
            float[] n = s.Length > 1 && (s[0] == 'v' || s[0] == 'q') ? s.Substring(1).Split(',').Select(x => float.Parse(x, Inv)).ToArray() : null;
            switch (s[0])
            {
                case 'i': return int.Parse(s.Substring(1), Inv);
                case 'f': return float.Parse(s.Substring(1), Inv);
                case 'b': return s[1] == '1';
                case 'v': return new Vector3(n[0], n[1], n[2]);
                case 'q': return new Quaternion(n[0], n[1], n[2], n[3]);
                default: return null;
            }
        }
    }
}
