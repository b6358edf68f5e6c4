/*
 * Tests single monster behaviours without the haunt timer. Stage sets up a level with the given
 * settings. Each test then broadcasts one stalk, attack or Deadlights event through
 * PennywiseEventRouter at target ViewID 1001 and watches the result. The checks read the spawned
 * Enemy, its bones and renderers found by name through Part, the log, the sounds, and state such
 * as PlayerController.instance, GameDirector.instance and GUI.draws.
 */
using System.Linq;
using FenraLin;
using PennywiseExample;
using UnityEngine;
using Xunit;

namespace Pennywise.Tests
{
    // J6 stalking, J7 dance, J8 Deadlights, J9 attack, J13 the monster's look.
    public class MonsterTests : Game
    {
        /// <summary>
        /// Includes inactive children, so hidden parts are found too; First throws if no part has
        /// the name.
        /// </summary>
        static Transform Part(string name) => Enemy.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        [Fact]
        public void StalkerFacesItsTargetPlaysAStalkSoundAndVanishesWhenSeen()
        {
            Stage("StalkingDuration = 10");
            PennywiseEventRouter.BroadcastStalk(Spot + new Vector3(0f, 0f, 15f), Quaternion.identity, 1001, 0, 0);
            var stalker = Enemy;
            Host.Frames(0.5f);
            Assert.Contains("penny1.ogg", Sounds);
            // Facing Vector3.back means the stalker, placed 15 metres along +z, has turned toward
            // the player.
            Assert.True(Vector3.Angle(stalker.transform.forward, Vector3.back) < 1f);
            // The player's default facing sees the stalker, which vanishes within 1.5 seconds.
            Assert.True(Until(() => !stalker, 1.5f));
            Assert.Contains("Pennywise vanished: seen by target.", Log);
            Assert.Contains("Spawned Stalker", Log);
        }

        [Theory]
        [InlineData(true, 180f)]
        [InlineData(false, 0f)]
        public void StalkerNotSeenStaysItsFullDuration(bool seenDespawn, float lookYaw)
        {
            Stage("StalkingDuration = 3", "EnableSeenDespawn = " + seenDespawn);
            // A yaw of 180 turns the player away, so the stalker is never seen. With a yaw of 0
            // the player sees it, but EnableSeenDespawn = false keeps it in place.
            Players[0].transform.rotation = Quaternion.Euler(0f, lookYaw, 0f);
            PennywiseEventRouter.BroadcastStalk(Spot + new Vector3(0f, 0f, 15f), Quaternion.identity, 1001, 0, 0);
            var stalker = Enemy;
            // The stalker is still there at 2.8 seconds and gone by 3.3, which matches its
            // 3-second duration.
            Host.Frames(2.8f);
            Assert.True(stalker);
            Assert.True(Until(() => !stalker, 0.5f));
            Assert.DoesNotContain("vanished", Log);
        }

        [Theory]
        [InlineData("1", "0", "0", "behind")]
        [InlineData("0", "1", "0", "corridor")]
        [InlineData("0", "0", "1", "dark")]
        [InlineData("0", "0", "0", "far")]
        public void NextStalkIsPlacedByTheChanceThresholds(string jump, string corridor, string dark, string where)
        {
            // Each row sets one placement chance to 1, or none, so a single rule decides where the
            // next stalk appears.
            Stage("JumpscareChance = " + jump, "CorridorAppearanceChance = " + corridor, "DarkAppearanceChance = " + dark,
                "DanceChance = 0", "StalkingDuration = 0.5", "EnableSeenDespawn = false", "DifficultyMultiplier = 0.25");
            PennywiseEventRouter.BroadcastStalk(Spot + new Vector3(0f, 0f, 20f), Quaternion.identity, 1001, 0, 0);
            var first = Enemy;
            // Waits for a second stalker that is not the first; with seen despawn off, the first
            // leaves after its 0.5 seconds.
            Assert.True(Until(() => Enemy && Enemy != first, 1f));
            Vector3 at = Enemy.transform.position, eye = Spot + Vector3.up * 1.5f;
            float d = Vector3.Distance(at, Spot);
            switch (where)
            {
                // Behind means lower z than the player and no more than 8 metres away.
                case "behind": Assert.True(at.z < Spot.z && d <= 8f); break;
                case "corridor":
                    Assert.InRange(Vector3.Distance(at, eye), 15f, 35f);
                    // Corridor means 15 to 35 metres from eye height, with a clear line from just
                    // in front of the eyes to the stalker's chest; hitting the stalker's own
                    // collider still counts as clear.
                    Assert.True(!Physics.Linecast(eye + Vector3.forward * 0.4f, at + Vector3.up * 1.2f, out var hit, Physics.AllLayers, QueryTriggerInteraction.Ignore)
                        || hit.transform.IsChildOf(Enemy.transform));
                    break;
                case "dark":
                    Assert.InRange(d, 8f, 30f);
                    // Dark means 8 to 30 metres away, with no light further than 2 metres from the
                    // eyes reaching within the smaller of its range and 12 metres of the stalker's
                    // head.
                    Assert.DoesNotContain(Object.FindObjectsOfType<Light>(), l => (l.transform.position - eye).magnitude >= 2f
                        && (l.transform.position - at - Vector3.up * 1.5f).magnitude < Mathf.Min(l.range, 12f));
                    break;
                // Far, when no chance is set, means at least 15 metres away.
                default: Assert.True(d >= 15f); break;
            }
        }

        [Fact]
        public void StalksBeforeTheAttackShrinkWithDifficulty()
        {
            Stage("DifficultyMultiplier = 4", "StalkingDuration = 0.5", "DanceChance = 0", "DeadlightsChance = 0", "EnableSeenDespawn = false");
            PennywiseEventRouter.BroadcastStalk(Spot + new Vector3(0f, 0f, 20f), Quaternion.identity, 1001, 0, 0);
            Assert.True(Until(() => Log.Contains("Spawned Clown"), 10f));
            // At difficulty 4 only one stalk comes before the clown; splitting on the phrase gives
            // 2 parts for one occurrence.
            Assert.Equal(1, Log.Split("Spawned Stalker").Length - 1);
        }

        [Fact]
        public void DanceMovesTheSkeletonToMusicAndCountsAsOneStalk()
        {
            Stage("DanceChance = 1", "StalkingDuration = 0.5", "DanceDuration = 4", "DeadlightsChance = 0");
            PennywiseEventRouter.BroadcastStalk(Spot + new Vector3(0f, 0f, 12f), Quaternion.identity, 1001, 1, 0);
            Assert.True(Until(() => Log.Contains("Pennywise dance started (seed 31070)"), 1f));
            Assert.Equal("dance1.ogg", Sounds.Last());
            Transform thigh = Part("Bone.008"), knee = Part("Bone.009");
            // A knee more than 45 degrees from straight below the thigh, in the monster's local
            // space, shows that the legs move during the dance.
            Assert.True(Until(() => Vector3.Angle(Vector3.down, Enemy.transform.InverseTransformDirection(knee.position - thigh.position)) > 45f, 2f));
            Assert.True(Until(() => Log.Contains("Spawned Clown"), 4.5f));

            // With no dance clips, the same kind of stalk plays child1.ogg instead.
            PennywisePlugin.DanceClips.Clear();
            PennywiseEventRouter.BroadcastStalk(Spot + new Vector3(0f, 0f, 12f), Quaternion.identity, 1001, 0, 2);
            Host.Frames(0.1f);
            Assert.Equal("child1.ogg", Sounds.Last());
        }

        [Theory]
        [InlineData(5f, "Deadlights ended: target survived (ally nearby).")]
        [InlineData(40f, "Deadlights ended: attack.")]
        public void DeadlightsHoldTheTargetThenAttackUnlessAnAllyIsNear(float ally, string outcome)
        {
            // Every Deadlights chance is 1, so orbs, dance and screen tint all appear.
            // LethalAttacks = false keeps the follow-up attack from killing.
            Stage("DeadlightsDuration = 3", "TransformationChance = 0", "LethalAttacks = false", "StalkingDuration = 0.5", "DeadlightsChance = 1",
                "DeadlightsOrbsChance = 1", "DeadlightsDanceChance = 1", "DeadlightsScreenTintChance = 1");
            // The second player stands either 5 or 40 metres to the side of the target.
            Players[1].transform.position = Spot + new Vector3(ally, 0f, 0f);
            PennywiseEventRouter.BroadcastStalk(Spot + new Vector3(0f, 0f, 6f), Quaternion.identity, 1001, 2, 0);
            Host.Frames(1.5f);
            // Input lock and camera shake both last the 3-second duration, and the listener's
            // low-pass cutoff drops below 1000.
            Assert.Equal(3f, PlayerController.instance.InputDisabledFor);
            Assert.Equal(3f, GameDirector.instance.CameraShake.Duration);
            var filter = Object.FindObjectOfType<AudioListener>().GetComponent<AudioLowPassFilter>();
            Assert.True(filter.enabled && filter.cutoffFrequency < 1000f);
            // A red overlay 1920 wide is drawn at GUI depth -1000, and the eyes' green channel is
            // 0.55.
            Assert.Contains(GUI.draws, d => d.Depth == -1000 && d.Color.r == 1f && d.Color.b == 0.1f && d.Rect.width == 1920f);
            Assert.Equal(0.55f, Part("FINAL Eyes").GetComponent<Renderer>().material.color.g);
            var orbs = Enemy.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("Pennywise_Deadlight_")).ToList();
            Assert.Equal(3, orbs.Count);
            Bounds mouth = Part("FINAL Teeth").GetComponent<Renderer>().bounds;
            // Three orbs sit within 0.1 metres of the centre of the teeth bounds.
            Assert.All(orbs, o => Assert.True(Vector3.Distance(o.position, mouth.center) < 0.1f));

            Assert.True(Until(() => Log.Contains(outcome), 2.5f));
            Host.Frames(1f);
            Assert.False(filter.enabled);
            // Only the row with the ally 40 metres away ends in an attack that spawns a mode 1
            // clown; the 12 is just a threshold between the two rows.
            Assert.Equal(ally > 12f, Log.Contains("Spawned Clown (mode 1)."));
        }

        [Fact]
        public void LethalChargeWaitsThenKillsOnContact()
        {
            // AttackSpeed 9 times difficulty 1.5 gives the 13.5 metres per second the agent
            // reaches.
            Stage("AttackSpeed = 9", "DifficultyMultiplier = 1.5");
            PennywiseEventRouter.BroadcastAttack(Spot + new Vector3(0f, 0f, 12f), Quaternion.identity, 1001, 2);
            // For about 2 seconds the clown holds still with no charge sound; the sound has played
            // by 2.2 seconds.
            Host.Frames(1.9f);
            Assert.DoesNotContain("attack.ogg", Sounds);
            Assert.Equal(Spot + new Vector3(0f, 0f, 12f), Enemy.transform.position);
            Host.Frames(0.3f);
            Assert.Contains("attack.ogg", Sounds);
            Assert.Equal(13.5f, Enemy.GetComponent<UnityEngine.AI.NavMeshAgent>().velocity.magnitude, 2);
            Assert.True(Until(() => Players[0].Dead, 2f));
            Assert.True(Until(() => !Enemy, 2f));
            Assert.True(PennywisePlugin.KilledThisLevel);
        }

        [Fact]
        public void BluffStopsShortAndVanishes()
        {
            Stage();
            PennywiseEventRouter.BroadcastAttack(Spot + new Vector3(0f, 0f, 12f), Quaternion.identity, 1001, 0);
            Assert.True(Until(() => Log.Contains("Attack ended as a bluff"), 5f));
            // A bluff stops 3.5 to 4.5 metres from the player, and the clown is gone within 1.5
            // seconds.
            Assert.InRange(Vector3.Distance(Enemy.transform.position, Spot), 3.5f, 4.5f);
            Assert.True(Until(() => !Enemy, 1.5f));
            Assert.False(Players[0].Dead || PennywisePlugin.KilledThisLevel);
        }

        [Theory]
        [InlineData("0", "true", "0", 2)]
        [InlineData("1", "true", "1", 1)]
        [InlineData("1", "false", "0", 1)]
        [InlineData("0", "false", "0", 0)]
        public void AttackModeFollowsTransformationLethalAndBluffSettings(string transform, string lethal, string bluff, int mode)
        {
            // The rows map settings to the logged mode: no transformation with lethal and no bluff
            // gives 2; transformation gives 1 whether or not the attack is lethal; neither gives
            // 0.
            Stage("TransformationChance = " + transform, "LethalAttacks = " + lethal, "BluffChance = " + bluff,
                "DifficultyMultiplier = 4", "StalkingDuration = 0.5", "DanceChance = 0", "DeadlightsChance = 0");
            PennywiseEventRouter.BroadcastStalk(Spot + new Vector3(0f, 0f, 20f), Quaternion.identity, 1001, 0, 0);
            Assert.True(Until(() => Log.Contains("Spawned Clown"), 3f));
            Assert.Contains($"Spawned Clown (mode {mode}).", Log);
            // The clown spawns at least 8 metres from the player.
            Assert.True(Vector3.Distance(Enemy.transform.position, Spot) >= 8f);
        }

        [Fact]
        public void ChaseLosesTrackBehindAWallSearchesAndGivesUp()
        {
            Stage("AttackSpeed = 2", "LoseTrackSeconds = 1", "ChaseDuration = 60");
            // Two walls, 8 metres wide, stand at z 36 and z 20 on the line x = 30.
            foreach (float z in new[] { 36f, 20f })
            {
                var wall = new GameObject("Wall");
                wall.AddComponent<BoxCollider>().size = new Vector3(8f, 3f, 1f);
                wall.transform.position = new Vector3(30f, 1.5f, z);
            }
            PennywiseEventRouter.BroadcastAttack(Spot + new Vector3(0f, 0f, 15f), Quaternion.identity, 1001, 0);
            Assert.True(Until(() => Log.Contains("Chase: lost track of the target"), 4f));
            // After the clown loses track, the player is moved away; the search ends as a bluff
            // within 2 metres of where the player stood.
            Players[0].transform.position = new Vector3(30f, 0f, 10f);
            Assert.True(Until(() => Log.Contains("Attack ended as a bluff"), 12f));
            Assert.True(Vector3.Distance(Enemy.transform.position, Spot) < 2f);
            Assert.True(Until(() => !Enemy, 1.5f));
        }

        [Fact]
        public void HairIsTintedAndTheMonsterFormJittersLarger()
        {
            Stage();
            PennywiseEventRouter.BroadcastAttack(Spot + new Vector3(0f, 0f, 30f), Quaternion.identity, 1001, 1);
            var block = new MaterialPropertyBlock();
            Part("Sculpt Hair").GetComponent<Renderer>().GetPropertyBlock(block);
            // The hair gets a property-block colour with blue 0.66, while the head's block keeps
            // the default colour.
            Assert.Equal(0.66f, block.GetColor(Shader.PropertyToID("_Color")).b);
            Part("FINAL Head").GetComponent<Renderer>().GetPropertyBlock(block);
            Assert.Equal(default, block.GetColor(Shader.PropertyToID("_Color")));

            Host.Frames(1f);
            // The mode 1 form has scale 1 after 1 second and 1.3 after 3. Its Bone.004 head
            // rotation changes by more than half a degree between the two samples.
            Assert.Equal(1f, Enemy.transform.localScale.x, 3);
            Quaternion head = Part("Bone.004").localRotation;
            Host.Frames(2f);
            Assert.Equal(1.3f, Enemy.transform.localScale.x, 3);
            Quaternion now = Part("Bone.004").localRotation;
            Assert.True(Vector3.Angle(head * Vector3.forward, now * Vector3.forward) + Vector3.Angle(head * Vector3.up, now * Vector3.up) > 0.5f);
        }
    }
}
