/*
 * Runs a room twice through the Game base class. The first Stage acts as the master, and a later
 * Stage in the same room plays actor 2, which receives what the master sent. Tests compare what
 * each side showed, so timing and object positions in the master run matter to the client run that
 * follows.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using FenraLin;
using Photon.Pun;
using PennywiseExample;
using UnityEngine;
using Xunit;

namespace Pennywise.Tests
{
    // J12: a host run, then a client run in the same room replaying what the host sent.
    public class MultiplayerTests : Game
    {
        /// <summary>
        /// Gives these tests a room name, which the two-run checks depend on.
        /// </summary>
        protected override string Room => "room";

        [Fact]
        public void ClientBuildsTheMastersMonstersAndFollowsThem()
        {
            string[] settings = { "BalloonRelocateInterval = 0", "StalkingDuration = 15", "EnableSeenDespawn = false" };
            Stage(settings);
            var seen = new List<(float time, PennywiseController.EnemyType type, Vector3 at)>();
            // Note advances time, records the time, type and position of the monster or else the
            // decoy, then steps one more frame.
            void Note(float seconds) { Host.Frames(seconds); var m = Monster ?? Decoy.GetComponent<PennywiseController>(); seen.Add((Time.time, m.Type, m.transform.position)); Host.Frames(Host.FrameTime); }
            PennywiseEventRouter.BroadcastSpawnBalloon(Spot + new Vector3(0f, 0.6f, 12f), Quaternion.identity, 1001);
            Note(1f); Note(1f);
            PennywiseEventRouter.BroadcastStalk(Spot + new Vector3(0f, 0f, 15f), Quaternion.identity, 1001, 0, 0);
            Note(1f);
            PennywiseEventRouter.BroadcastAttack(Spot + new Vector3(0f, 0f, 12f), Quaternion.identity, 1001, 0);
            Note(2.3f); Note(0.3f);
            Host.Frames(3f);
            Assert.False(Enemy);
            PennywiseEventRouter.BroadcastDecoySpawn(Spot + new Vector3(5f, 1f, 5f), false);
            Note(1f);
            PhotonNetwork.LeaveRoom();
            // The balloon moved between its two samples and the attacker between its two, so the
            // replay must follow moving objects and not only spawn points.
            Assert.NotEqual(seen[0].at, seen[1].at);
            Assert.NotEqual(seen[3].at, seen[4].at);

            int mark = Log.Length;
            // SpawnChance = 1 on the client still must not start a haunt, because the haunt runs
            // only on the host.
            Stage(settings.Prepend("SpawnChance = 1").ToArray());
            Assert.Equal(2, PhotonNetwork.LocalPlayer.ActorNumber);
            foreach (var (time, type, at) in seen)
            {
                // Steps to each recorded time and requires the same type within 1.5 metres of the
                // host's position.
                Host.Frames(time - Time.time);
                var m = Monster ?? Decoy.GetComponent<PennywiseController>();
                Assert.Equal(type, m.Type);
                Assert.True(Vector3.Distance(at, m.transform.position) < 1.5f, $"{type} at {m.transform.position}, host {at}");
            }
            Assert.Contains("Haunt check: not the host - the host runs the haunt.", Log.Substring(mark));
            Assert.DoesNotContain("Pennywise chosen", Log.Substring(mark));
        }

        [Fact]
        public void DeadlightsAndVoicesShowOnlyOnTheTargetsOwnGame()
        {
            Stage();
            // On the master (ViewID 1001) only the Child voice aimed at 1001 plays. The Deadlights
            // and the whisper aimed at 2001 show up only in the second player's run.
            PennywiseEventRouter.BroadcastDeadlights(2001, 3f, true);
            PennywiseEventRouter.BroadcastVoice(2001, PennywiseVoice.Whisper, 0, 1f);
            PennywiseEventRouter.BroadcastVoice(1001, PennywiseVoice.Child, 0, 1f);
            Host.Frames(0.5f);
            Assert.Equal(new[] { "child1.ogg" }, Sounds);
            Assert.DoesNotContain("Deadlights started", Log);
            PhotonNetwork.LeaveRoom();

            Stage();
            Host.Frames(0.5f);
            Assert.Equal(new[] { "whisper1.ogg" }, Sounds);
            Assert.Contains("Deadlights started for local player (3.0s).", Log);
            Assert.Equal(3f, PlayerController.instance.InputDisabledFor);
        }

        [Fact]
        public void EventsFromAnyoneButTheMasterAreIgnored()
        {
            Stage();
            var router = Object.FindObjectOfType<PennywiseEventRouter>();
            object[] stalk = { Spot + new Vector3(0f, 0f, 15f), Quaternion.identity, 1001, 0, 0 };
            // Sender 2 is not the master, so the same stalk data is ignored; from sender 1 it
            // builds the monster.
            router.OnEvent(new EventData { Code = PennywiseEventRouter.EvStalk, Sender = 2, CustomData = stalk });
            Assert.False(Enemy);
            router.OnEvent(new EventData { Code = PennywiseEventRouter.EvStalk, Sender = 1, CustomData = stalk });
            Assert.True(Enemy);
        }

        [Fact]
        public void MasterSwitchAndLeavingRemoveTheMonsterAndTheDecoy()
        {
            Stage("StalkingDuration = 15", "EnableSeenDespawn = false");
            PennywiseEventRouter.BroadcastStalk(Spot + new Vector3(0f, 0f, 15f), Quaternion.identity, 1001, 0, 0);
            PennywiseEventRouter.BroadcastDecoySpawn(Spot + new Vector3(5f, 1f, 5f), false);
            Host.Frames(1f);
            // left records when the master left. The client run checks 0.2 seconds before that,
            // while both objects exist, and then again after the switch.
            float left = Time.time;
            PhotonNetwork.LeaveRoom();
            Host.Frames(0.1f);
            Assert.False(Enemy || Decoy);

            Stage("StalkingDuration = 15", "EnableSeenDespawn = false");
            Host.Frames(left - Time.time - 0.2f);
            Assert.True(Enemy && Decoy);
            Host.Frames(0.5f);
            // Within 0.5 seconds of the master switch both objects are removed and this client
            // becomes master.
            Assert.False(Enemy || Decoy);
            Assert.Contains("Master client switched: active Pennywise removed.", Log);
            Assert.True(PhotonNetwork.IsMasterClient);
        }

        [Fact]
        public void MasterAppliesNoneOfItsOwnEventsTwice()
        {
            Stage("StalkingDuration = 15", "EnableSeenDespawn = false");
            PennywiseEventRouter.BroadcastStalk(Spot + new Vector3(0f, 0f, 15f), Quaternion.identity, 1001, 0, 0);
            var stalker = Enemy;
            PennywiseEventRouter.BroadcastVoice(1001, PennywiseVoice.Child, 0, 1f);
            PennywiseEventRouter.BroadcastDecoySpawn(Spot + new Vector3(5f, 1f, 5f), false);
            PennywiseEventRouter.BroadcastDecoyDespawn(true, Spot);
            Host.Frames(1f);
            // Each broadcast acts only once on the master: the same single stalker remains, and
            // the sounds come in send order.
            Assert.True(stalker && Enemy == stalker);
            Assert.Single(Log.Split('\n'), l => l.Contains("Spawned Stalker"));
            Assert.Equal(new[] { "child1.ogg", "balloon.ogg", "penny1.ogg" }, Sounds);
            Assert.False(Decoy);
        }
    }
}
