/*
 * Picks and plays short, spooky voice clips aimed at one player. On the host, HostPlayOne picks a
 * clip category by weighted chance, picks a clip index that differs from the last one used for
 * that category, and picks a random player. It then broadcasts the player's view ID, category,
 * index and pitch through the event router. PlayLocal acts only on the client that owns that
 * player. It places a temporary 3D audio source behind the player and destroys it once the clip
 * ends.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
#nullable enable

namespace FenraLin
{
    internal static class PennywiseVoice
    {
        internal const int Whisper = 0,
            Child = 1,
            Laugh = 2,
            LaughPitched = 3, // stalk audio, re-pitched
            Ambient = 4;

        internal static readonly List<AudioClip> WhisperClips = new List<AudioClip>();
        internal static readonly List<AudioClip> ChildClips = new List<AudioClip>();
        internal static readonly List<AudioClip> LaughClips = new List<AudioClip>();
        internal static readonly List<AudioClip> AmbientClips = new List<AudioClip>();

        /// <summary>
        /// LaughPitched, or any other number outside the four named categories, falls back to the
        /// plugin's stalk clips.
        /// </summary>
        private static List<AudioClip> ListFor(int cat)
        {
            switch (cat)
            {
                case Whisper: return WhisperClips;
                case Child: return ChildClips;
                case Laugh: return LaughClips;
                case Ambient: return AmbientClips;
                default: return PennywisePlugin.StalkClips;
            }
        }

        // no back-to-back repeats for the same category
        private static readonly Dictionary<int, int> LastIndex = new Dictionary<int, int>();

        internal static void HostPlayOne()
        {
            if (!PennywiseConfig.EnableVoiceProvocations.Value || !PennywisePlugin.IsHost()) return;
            var players = PennywisePlugin.GetPlayers();
            if (players.Count == 0) return;

            // Each category with clips gets a fixed number of pool entries. With all four filled,
            // the pool holds 3+1+4+2=10 entries, so Ambient wins 40%, Whisper 30%, Laugh 20% and
            // Child 10%. LaughPitched is used only when all four lists are empty.
            var pool = new List<int>();
            if (WhisperClips.Count > 0) for (int i = 0; i < 3; i++) pool.Add(Whisper); // whispers are the staple
            if (ChildClips.Count > 0) pool.Add(Child);
            if (AmbientClips.Count > 0) for (int i = 0; i < 4; i++) pool.Add(Ambient); // more frequent
            if (LaughClips.Count > 0) for (int i = 0; i < 2; i++) pool.Add(Laugh);
            if (pool.Count == 0 && PennywisePlugin.StalkClips.Count > 0) pool.Add(LaughPitched);
            if (pool.Count == 0) return;

            int cat = pool[UnityEngine.Random.Range(0, pool.Count)];
            var list = ListFor(cat);
            int idx = UnityEngine.Random.Range(0, list.Count);
            // The integer Range(0, n-1) gives 0..n-2, so the shift is 1..n-1 and never wraps back
            // to the last index. For example, with n=4, last=2 and an offset of 3, the result is
            // (2+3)%4=1.
            if (list.Count > 1 && LastIndex.TryGetValue(cat, out var last) && idx == last)
                idx = (idx + 1 + UnityEngine.Random.Range(0, list.Count - 1)) % list.Count; // shift, no immediate repeat
            LastIndex[cat] = idx;
            var targetPlayer = players[UnityEngine.Random.Range(0, players.Count)];

            // Stalk audio is pitched well down; other clips get only slight variation.
            float pitch = cat == LaughPitched ? UnityEngine.Random.Range(0.55f, 0.8f) : UnityEngine.Random.Range(0.95f, 1.05f);
            PennywiseEventRouter.BroadcastVoice(targetPlayer.photonView.ViewID, cat, idx, pitch);
        }

        // Plays on the targeted player's own game: positioned 2-5m behind them, only they hear it.
        internal static void PlayLocal(int targetViewId, int cat, int idx, float pitch)
        {
            var player = PennywisePlugin.GetPlayers().FirstOrDefault(x => x.photonView.ViewID == targetViewId);
            if (player == null || !player.photonView.IsMine) return;

            var list = ListFor(cat);
            if (list.Count == 0) return;
            // Abs and modulo keep any received index inside this client's list, even if its size
            // differs.
            var clip = list[Mathf.Abs(idx) % list.Count];
            if (clip == null) return;

            // Turns the facing direction by 180±70 degrees about the vertical axis, which gives a
            // 140-degree arc behind the player.
            Vector3 back = Quaternion.Euler(0f, 180f + UnityEngine.Random.Range(-70f, 70f), 0f) * player.transform.forward;
            Vector3 pos = player.transform.position + back.normalized * UnityEngine.Random.Range(2f, 5f) + Vector3.up * 1.3f;

            var go = new GameObject("Pennywise_Voice") { transform = { position = pos } };
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.minDistance = 1f;
            source.maxDistance = 15f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.volume = PennywiseConfig.Volume.Value;
            source.pitch = pitch;
            source.Play();
            // Lower pitch plays slower, so the lifetime is length divided by pitch. For example, a
            // 2 s clip at pitch 0.5 gives 4 s plus 0.5 s. The 0.1 floor prevents division by zero.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, Mathf.Abs(pitch)) + 0.5f);

            PennywisePlugin.Log.LogInfo($"Voice provocation: category {cat}, clip '{clip.name}', pitch {pitch:F2}");
        }
    }
}
