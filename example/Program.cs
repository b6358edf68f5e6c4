/*
 * Runs the demo from the command line: it reads option pairs, boots the host with the plug-in,
 * joins the named room if one is given, then builds the level and runs frames until the game clock
 * reaches --seconds before leaving the room. It returns 2 for an unknown option or an odd argument
 * count, else 0.
 */
using System;
using System.Globalization;
using Photon.Pun;

namespace PennywiseExample
{
    /// <summary>
    /// dotnet run --project example -- [--seconds N] [--players N] [--seed N] [--level NAME] [--room NAME]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            float seconds = 300f; int players = 2, seed = 1;
            string level = "Manor", room = null;
            // Arguments are read in pairs, so with an odd count the last one is skipped here and
            // then rejected below; for example, "--seed 3 --level" exits with 2.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--seconds": seconds = float.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--players": players = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--seed": seed = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--level": level = value; break;
                    case "--room": room = value; break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
                }
            }
            if (args.Length % 2 != 0) { Console.Error.WriteLine("Usage: [--seconds N] [--players N] [--seed N] [--level NAME] [--room NAME]"); return 2; }

            Host.Boot(seed);
            if (room != null)
            {
                PhotonNetwork.JoinRoom(room);
                Console.WriteLine($"Joined room '{room}' as actor {PhotonNetwork.LocalPlayer.ActorNumber}{(PhotonNetwork.IsMasterClient ? " (master)" : "")}.");
            }
            Host.EnterLevel(level, players, seed);
            // Boot has already run one second of frames, so --seconds 300 leaves about 299 s in
            // the level.
            Host.Frames(seconds - UnityEngine.Time.time);
            if (room != null) PhotonNetwork.LeaveRoom();
            return 0;
        }
    }
}
