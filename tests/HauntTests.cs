/*
 * Drives whole haunt levels through the Game base class. Each test builds a level from a list of
 * settings, advances time, and checks the log text, the sounds played and the Enemy and Decoy
 * objects. The Quick settings make every encounter spawn at the highest difficulty with balloons,
 * Deadlights, dance, decoys and voices off, so encounters follow one short path. Timing checks
 * read the times of log lines through At, so they depend on the exact log wording. Hit acts as a
 * thrown item by resting an Item collider on a balloon for 0.2 seconds.
 */
using System.Linq;
using FenraLin;
using PennywiseExample;
using UnityEngine;
using Xunit;

namespace Pennywise.Tests
{
    // J4 haunt cycle, J5 red balloon, J10 decoy balloons, J11 voice provocations.
    public class HauntTests : Game
    {
        /// <summary>
        /// Shared settings for the haunt-cycle tests. Tests that need another value append a line,
        /// such as LethalAttacks = false, through LINQ into a new array, so this shared array is
        /// never changed.
        /// </summary>
        static readonly string[] Quick = { "SpawnChance = 1", "DifficultyMultiplier = 4", "BalloonSpawnChance = 0", "DeadlightsChance = 0",
            "DanceChance = 0", "StalkingDuration = 0.5", "ReattackDelayMinutes = 1", "DecoyBalloonInterval = 0", "VoicesPerQuietPeriod = 0" };

        // An item thrown through the balloon: it touches it for a moment, then lies far away.
        static void Hit(GameObject balloon)
        {
            var item = new GameObject("Thrown");
            item.AddComponent<BoxCollider>();
            item.AddComponent<Item>();
            // Putting the item exactly on the balloon makes their colliders overlap, and the 0.2
            // seconds of frames let the balloon register the touch.
            item.transform.position = balloon.transform.position;
            Host.Frames(0.2f);
            // Moving the item to the origin ends the contact, so a later Hit counts as a fresh
            // touch.
            item.transform.position = Vector3.zero;
        }

        [Fact]
        public void EncountersRepeatAfterAQuietPhaseAndTheNextLevelStartsAfresh()
        {
            // With LethalAttacks off the first attack cannot kill, so the haunt goes on to a
            // second encounter instead of finishing for the level.
            Level(2, false, Quick.Append("LethalAttacks = false").ToArray());
            Assert.True(Until(() => Log.Contains("encounter #2 started"), 150f));
            float chosen = At("Pennywise chosen"), first = At("encounter #1 started");
            // The first encounter must start between 5 and about 30 seconds after the level is
            // chosen; the extra 0.1 allows for frame timing.
            Assert.InRange(first - chosen, 5f, 30.1f);
            // The quiet phase between the two encounters lasts at least 30 seconds.
            Assert.True(At("encounter #2 started") - At("encounter #1 ended") >= 30f);
            // The first encounter ends more than 1.5 seconds after the bluff is logged, not in the
            // same moment.
            Assert.True(At("encounter #1 ended") > At("Attack ended as a bluff") + 1.5f);

            // Entering a new level must roll the haunt again. Splitting the log on the phrase
            // gives 3 parts once it appears twice.
            Host.EnterLevel("Manor", 2, 1);
            Assert.True(Until(() => Log.Split("Pennywise chosen").Length == 3, 5f));
        }

        [Fact]
        public void AKillEndsTheHauntForTheLevel()
        {
            // BluffChance = 0 makes the first attack a real one, which kills Player 1.
            Level(1, false, Quick.Append("BluffChance = 0").ToArray());
            Assert.True(Until(() => Log.Contains("Haunt: finished for this level."), 120f));
            Assert.Contains("Player 'Player 1' died.", Log);
            Assert.True(PennywisePlugin.KilledThisLevel);
            Assert.DoesNotContain("encounter #2", Log);
        }

        [Fact]
        public void HauntGivesUpAfter21FailedSpawns()
        {
            // Here every spawn attempt fails. The finish must come at least 600 seconds after the
            // choice, and the 700-second limit leaves room beyond that.
            Level(0, false, Quick);
            Assert.True(Until(() => Log.Contains("Haunt: finished for this level."), 700f));
            Assert.True(At("Haunt: finished") - At("Pennywise chosen") >= 600f);
            Assert.DoesNotContain("encounter #1", Log);
        }

        [Fact]
        public void BalloonFloatsFollowsAndPopsIntoTheNextStalk()
        {
            // SpawnChance = 0 keeps the haunt from spawning anything itself, so only the broadcast
            // balloon exists. A relocate interval of 0 keeps the balloon from jumping to a new
            // place.
            Level(2, false, "SpawnChance = 0", "BalloonRelocateInterval = 0", "DanceChance = 0");
            Players[0].transform.position = Spot;
            PennywiseEventRouter.BroadcastSpawnBalloon(new Vector3(30f, 0.6f, 45f), Quaternion.identity, 1001);
            Host.Frames(2f);
            var balloon = Enemy;
            Assert.Equal(0.6f, balloon.transform.position.y, 3);
            // After 2 seconds the balloon is still at height 0.6 but has moved more than 3 metres
            // toward lower z from 45, so it floats at a fixed height while it follows.
            Assert.True(balloon.transform.position.z < 42f);
            Assert.True(Until(() => Log.Contains("Spawned Stalker"), 15f));
            // Unity treats a destroyed object as false, so this checks that the balloon was
            // removed when the stalker spawned.
            Assert.False(balloon);
            Assert.Contains("balloon.ogg", Sounds);
            // The private flag, read by reflection, stays false: a balloon that pops into a stalk
            // keeps the haunt going, unlike a balloon hit by an item.
            Assert.False((bool)Get(typeof(PennywisePlugin), "_hauntCancelled"));
        }

        [Fact]
        public void BalloonRelocatesAndRetargets()
        {
            Level(2, false, "SpawnChance = 0", "BalloonRelocateInterval = 2");
            // SwitchTargetTime is static, so the finally block restores it for later tests.
            // Setting it to 3 seconds lets the retarget happen within the 5-second wait.
            PennywisePlugin.SwitchTargetTime = 3f;
            try
            {
                PennywiseEventRouter.BroadcastSpawnBalloon(Players[0].transform.position + new Vector3(30f, 0f, 0f), Quaternion.identity, 1001);
                Assert.True(Until(() => Log.Contains("Balloon relocated."), 30f));
                // The balloon was sent after ViewID 1001 and must switch to 2001.
                Assert.True(Until(() => (int)Get(Monster, "_targetViewId") == 2001, 5f));
            }
            finally { PennywisePlugin.SwitchTargetTime = 180f; }
        }

        [Fact]
        public void AnItemHittingTheEncounterBalloonPopsItAndEndsTheHunt()
        {
            Level(2, false, "SpawnChance = 1", "DifficultyMultiplier = 4", "BalloonRelocateInterval = 0", "DecoyBalloonInterval = 10");
            Players[0].transform.position = Players[1].transform.position = Spot;
            Assert.True(Until(() => Enemy, 40f));
            // One touch is not enough; the balloon survives the first hit.
            Hit(Enemy);
            Assert.True(Enemy);
            Host.Frames(5f);
            // A second hit 5 seconds later pops it, and the haunt finishes within 3 seconds.
            Hit(Enemy);
            Assert.False(Enemy);
            Assert.Contains("balloon.ogg", Sounds);
            Assert.True(Until(() => Log.Contains("Haunt: finished for this level."), 3f));
            // DecoyBalloonInterval = 10 would bring decoys, but none appear in 30 seconds once the
            // haunt has finished.
            Assert.False(Until(() => Decoy, 30f));
        }

        [Fact]
        public void DecoyAppearsInSightBobsAndLeaves()
        {
            Level(2, false, "SpawnChance = 1", "DifficultyMultiplier = 0.25", "DecoyBalloonInterval = 10");
            Assert.True(Until(() => Decoy, 70f));
            float born = Time.time;
            Vector3 at = Decoy.transform.position;
            // The decoy's height lies between 0.84 and 1.16, within its bob range.
            Assert.InRange(at.y, 0.84f, 1.16f);
            // Subtracting one unit up compares points at ground level. At least one player must be
            // 8 to 20.5 metres from the decoy.
            Assert.Contains(Players, p => Vector3.Distance(p.transform.position, at - Vector3.up) is >= 8f and <= 20.5f);
            Assert.True(Until(() => !Decoy, 55f));
            // The decoy lives between 25 and 51 seconds and leaves on its own, without a pop
            // sound.
            Assert.InRange(Time.time - born, 25f, 51f);
            Assert.DoesNotContain("balloon.ogg", Sounds);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PoppedDecoyAmbushesOnlyWhenItIsATrap(bool trap)
        {
            // SpawnChance = 0 means any Enemy after the pop can only come from the trap.
            Level(2, false, "SpawnChance = 0", "TransformationChance = 0");
            // The decoy is placed 10 metres along z and 1 metre up from Player 1.
            Vector3 at = Players[0].transform.position + new Vector3(0f, 1f, 10f);
            PennywiseEventRouter.BroadcastDecoySpawn(at, trap);
            Hit(Decoy);
            Assert.True(Decoy);
            Host.Frames(2f);
            Hit(Decoy);
            Assert.False(Decoy);
            Assert.Contains("balloon.ogg", Sounds);
            // Only a trap logs an ambush on ViewID 1001, leaves a monster and kills the player
            // within 2 seconds; a plain decoy only pops.
            Assert.Equal(trap, Log.Contains("Trap balloon popped: ambush on ViewID 1001 (mode 6)."));
            Assert.Equal(trap, (bool)Enemy);
            Assert.Equal(trap, Until(() => Players[0].Dead, 2f));
        }

        [Fact]
        public void QuietPhaseWhispersBehindATarget()
        {
            // The test expects at least one voice, so this later line must win over the
            // VoicesPerQuietPeriod = 0 line in Quick.
            Level(2, false, Quick.Append("LethalAttacks = false").Append("VoicesPerQuietPeriod = 3").ToArray());
            Assert.True(Until(() => Log.Contains("encounter #2 started"), 150f));
            // Only voices played strictly between the end of encounter 1 and the start of
            // encounter 2 are counted.
            var voices = AudioSource.Played.Where(s => s.Time > At("encounter #1 ended") && s.Time < At("encounter #2 started")).ToList();
            Assert.InRange(voices.Count, 1, 3);
            foreach (var v in voices)
                Assert.Contains(Players, p =>
                {
                    Vector3 d = v.Position - p.transform.position;
                    // Each voice must be 1.3 metres above some player, 2 to 5 metres away on the
                    // ground plane, and at least 109 degrees from the player's facing. Example: a
                    // player facing +z with a voice at (0, 1.3, -3) relative to them gives 3
                    // metres at 180 degrees, which passes.
                    return d.y > 1.29f && d.y < 1.31f && new Vector3(d.x, 0f, d.z).magnitude is >= 2f and <= 5.01f
                        && Vector3.Angle(p.transform.forward, new Vector3(d.x, 0f, d.z)) >= 109f;
                });
        }

        [Fact]
        public void VoicesNeverRepeatAClipAndFallBackToPitchedStalkClips()
        {
            // With SpawnChance = 0 the haunt makes no sound, so every clip played comes from the
            // calls below.
            Level(2, false, "SpawnChance = 0");
            for (int i = 0; i < 40; i++) PennywiseVoice.HostPlayOne();
            var whispers = AudioSource.Played.Select(s => s.Clip.name).Where(n => n.StartsWith("whisper")).ToList();
            Assert.True(whispers.Count > 3);
            // Zipping the list with itself shifted by one pairs each whisper with the one before
            // it, so no whisper clip plays twice in a row.
            Assert.All(whispers.Skip(1).Zip(whispers), pair => Assert.NotEqual(pair.First, pair.Second));
            // Across 40 plays, every loaded voice clip is used at least once; the names are
            // compared in sorted order.
            Assert.Equal(new[] { "ambient1.ogg", "child1.ogg", "laugh1.ogg", "whisper1.ogg", "whisper2.ogg" },
                AudioSource.Played.Select(s => s.Clip.name).Distinct().OrderBy(n => n));

            AudioSource.Played.Clear();
            ClearVoiceClips();
            for (int i = 0; i < 10; i++) PennywiseVoice.HostPlayOne();
            Assert.Equal(10, AudioSource.Played.Count);
            // With the voice clips cleared, each of the 10 calls still plays a sound, using a
            // penny stalk clip with its pitch between 0.55 and 0.8.
            Assert.All(AudioSource.Played, s => { Assert.StartsWith("penny", s.Clip.name); Assert.InRange(s.Pitch, 0.55f, 0.8f); });
        }
    }
}
