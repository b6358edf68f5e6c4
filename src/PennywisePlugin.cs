/*
 * Runs a haunting mod: on the host, each real level may be picked for a haunt, and the haunt then
 * repeats encounters with quiet phases between them. Awake binds the config, applies the Harmony
 * patches, loads the "scary" bundle and prepares its prefabs, then starts audio loading on a
 * separate persistent router host. Each scene load resets the per-level flags and this component's
 * coroutines; WaitLevelThenSpawn waits for a generated level with a NavMesh, checks host and
 * prefabs, rolls SpawnChance and starts HauntLoop, which runs DecoyLoop beside it. The static
 * flags _hasKilledThisLevel and _hauntCancelled are shared by every loop and are set from outside
 * through MarkKillAchieved and CancelHaunt. Static helpers pick NavMesh points from the level's
 * path points and list living players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace FenraLin
{
    /// <summary>
    /// Instance and Log are assigned in Awake, so the static helpers that log or start coroutines
    /// rely on Awake having run first.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class PennywisePlugin : BaseUnityPlugin
    {
        public const string PluginGuid    = "enhanced.repo.pennywise";
        public const string PluginName    = "Pennywise Enhanced";
        public const string PluginVersion = "2.0.2";

        internal static ManualLogSource Log;
        internal static PennywisePlugin Instance;

        private Harmony _harmony;
        /// <summary>
        /// Static so that LoadBundle returns early if the bundle is already loaded.
        /// </summary>
        private static AssetBundle _bundle;

        /// <summary>
        /// These stay null if the bundle or an asset is missing, and WaitLevelThenSpawn then skips
        /// the level.
        /// </summary>
        internal static GameObject  BalloonPrefab;
        internal static GameObject  PennywisePrefab;
        internal static AudioClip   AttackClip;
        internal static AudioClip   BalloonPopClip;
        /// <summary>
        /// Filled asynchronously by LoadCustomAudio, so a list can still be empty or partly filled
        /// when the first level starts.
        /// </summary>
        internal static List<AudioClip> StalkClips = new List<AudioClip>();
        internal static List<AudioClip> DanceClips = new List<AudioClip>();

        public static float BalloonSpeed = 3.0f;
        public static float SwitchTargetTime = 180f;

        /// <summary>
        /// Rounded count with a floor of 1: Difficulty 1 gives 3, Difficulty 0.5 gives 6, and
        /// Difficulty 4 gives 0.75, which rounds to 1.
        /// </summary>
        internal static int   StalksBeforeAttack => Mathf.Max(1, Mathf.RoundToInt(3f / PennywiseConfig.Difficulty));
        /// <summary>
        /// Scales the configured speed linearly, e.g. AttackSpeed 2 at Difficulty 1.5 gives 3.
        /// </summary>
        internal static float AttackSpeedValue   => PennywiseConfig.AttackSpeed.Value * PennywiseConfig.Difficulty;

        // Cached once instead of looking the field up on every call.
        private static readonly FieldInfo DeadSetField =
            AccessTools.Field(typeof(PlayerAvatar), "deadSet");

        /// <summary>
        /// Instance guard against running WaitLevelThenSpawn twice in one level; each early exit
        /// clears it, HauntLoop clears it when it ends, and OnSceneLoaded clears it after stopping
        /// the coroutines.
        /// </summary>
        private bool _spawnRoutineRunning;
        /// <summary>
        /// Read by HauntLoop, DecoyLoop and QuietPhase to stop; only OnSceneLoaded sets it back to
        /// false.
        /// </summary>
        private static bool _hauntCancelled;   // set when the encounter's balloon is popped

        // Once a level's encounter is over (kill, escape, or sanity burn ending
        // the haunt for good), nothing re-arms a fresh 20–120 s cycle mid-level.
        private static bool _hasKilledThisLevel;

        internal static bool KilledThisLevel => _hasKilledThisLevel;
        
        private void Awake()
        {
            // Unity only keeps root objects across loads, so the object is detached before
            // DontDestroyOnLoad.
            transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(gameObject);
            
            Log = Logger;
            Instance = this;

            // Must run before anything reads PennywiseConfig, including the log line at the end of
            // Awake and the difficulty-based properties.
            PennywiseConfig.Bind(Config);

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(PennywisePlugin).Assembly);

            // Fills BalloonPrefab and PennywisePrefab synchronously, before any level can start a
            // haunt.
            LoadBundle();

            // Event router is independent from the plugin object — it survives plugin respawn
            var host = new GameObject("Pennywise_RouterHost");
            DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideInHierarchy | HideFlags.DontSaveInEditor | HideFlags.NotEditable;
            // Clips load on the router host, so a level's StopAllCoroutines here cannot cut them off.
            host.AddComponent<PennywiseEventRouter>().StartCoroutine(LoadCustomAudio());
            // Lives on the persistent router host, so it also survives scene loads and is not
            // stopped by this component's StopAllCoroutines.
            host.AddComponent<DeadlightsEffect>();

            // Removed again in OnDestroy, together with the Harmony patches.
            SceneManager.sceneLoaded += OnSceneLoaded;

            Log.LogInfo($"{PluginName} {PluginVersion} loaded. SpawnChance={PennywiseConfig.SpawnChance.Value}, Difficulty={PennywiseConfig.Difficulty}");
        }

        /// <summary>
        /// Loads the clips one after another: each yield waits for the previous file, so attack and
        /// balloon come first, then each prefix group in path order. Files are taken from the
        /// plugin DLL's folder, or from the BepInEx plugin path when that folder cannot be found.
        /// </summary>
        private IEnumerator LoadCustomAudio()
        {
            string dir = Path.GetDirectoryName(Info.Location);
            if (string.IsNullOrEmpty(dir)) dir = BepInEx.Paths.PluginPath;

            string atk = Path.Combine(dir, "attack.ogg");
            if (File.Exists(atk))
                yield return LoadClip(atk, c => { AttackClip = c; Log.LogInfo("Loaded attack.ogg"); });
            else Log.LogWarning("attack.ogg not found");

            string bal = Path.Combine(dir, "balloon.ogg");
            if (File.Exists(bal))
                yield return LoadClip(bal, c => { BalloonPopClip = c; Log.LogInfo("Loaded balloon.ogg"); });
            else Log.LogWarning("balloon.ogg not found");

            // Each prefix feeds one list; the lists are appended to, not cleared.
            foreach (string f in Directory.GetFiles(dir, "penny*.ogg").OrderBy(x => x))
                yield return LoadClip(f, c => StalkClips.Add(c));

            foreach (string f in Directory.GetFiles(dir, "whisper*.ogg").OrderBy(x => x))
                yield return LoadClip(f, c => PennywiseVoice.WhisperClips.Add(c));
            foreach (string f in Directory.GetFiles(dir, "child*.ogg").OrderBy(x => x))
                yield return LoadClip(f, c => PennywiseVoice.ChildClips.Add(c));
            foreach (string f in Directory.GetFiles(dir, "dance*.ogg").OrderBy(x => x))
                yield return LoadClip(f, c => DanceClips.Add(c));
            foreach (string f in Directory.GetFiles(dir, "ambient*.ogg").OrderBy(x => x))
                yield return LoadClip(f, c => PennywiseVoice.AmbientClips.Add(c));
            foreach (string f in Directory.GetFiles(dir, "laugh*.ogg").OrderBy(x => x))
                yield return LoadClip(f, c => PennywiseVoice.LaughClips.Add(c));

            Log.LogInfo($"Loaded {StalkClips.Count} stalk sounds, voice clips: whisper={PennywiseVoice.WhisperClips.Count}, child={PennywiseVoice.ChildClips.Count}, laugh={PennywiseVoice.LaughClips.Count}, ambient={PennywiseVoice.AmbientClips.Count}, dance={DanceClips.Count}.");
        }

        private IEnumerator LoadClip(string path, Action<AudioClip> onLoaded)
        {
            using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                clip.name = Path.GetFileName(path);
                onLoaded(clip);
            }
            else Log.LogWarning($"Failed to load audio '{path}': {req.error}");
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Resets the per-level state and stops this component's coroutines (HauntLoop, DecoyLoop,
        /// QuietPhase) before the new level is checked.
        /// </summary>
        private void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            _spawnRoutineRunning = false;
            _hasKilledThisLevel  = false;
            _hauntCancelled      = false;
            StopAllCoroutines();

            // Starts the check when in a room or fully offline; when connected but not yet in a
            // room, no check starts for this scene.
            if (PhotonNetwork.InRoom || !PhotonNetwork.IsConnected)
                StartCoroutine(WaitLevelThenSpawn());
        }

        // SemiFunc.RunIsShop() == true when this is the shop
        private static bool IsShopLevel()
        {
            try { return SemiFunc.RunIsShop(); }
            catch { return false; }
        }

        /// <summary>
        /// Returns true for the shop (unless allowed by config), for scenes whose name contains
        /// "menu", "loader" or "intro", and for levels whose narrative name contains "lobby" or
        /// "menu"; e.g. a scene named "Main Menu" becomes "main menu" and is blocked.
        /// </summary>
        private static bool BlockedMenuOrHub()
        {
            try
            {
                if (!PennywiseConfig.AllowInShop.Value && IsShopLevel()) return true;
                string activeScene = SafeLower(SceneManager.GetActiveScene().name);
                if (activeScene.Contains("menu") || activeScene.Contains("loader") || activeScene.Contains("intro")) return true;

                if (RunManager.instance != null && RunManager.instance.levelCurrent != null)
                {
                    string narrative = SafeLower(RunManager.instance.levelCurrent.NarrativeName);
                    if (narrative.Contains("lobby") || narrative.Contains("menu")) return true;
                }
                return false;
            }
            catch { return true; } // error from RunManager → definitely in a menu/lobby
        }

        private static string SafeLower(string s) => (s ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// Counts as ready once the baked NavMesh has at least one vertex; a thrown exception
        /// counts as not ready.
        /// </summary>
        private static bool NavMeshReady()
        {
            try { return NavMesh.CalculateTriangulation().vertices.Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Runs once per scene load; it ends with either no haunt for this level or a started
        /// HauntLoop that owns _spawnRoutineRunning from then on.
        /// </summary>
        private IEnumerator WaitLevelThenSpawn()
        {
            if (_spawnRoutineRunning || _hasKilledThisLevel) yield break;
            _spawnRoutineRunning = true;

            Log.LogInfo($"Haunt check: scene '{SceneManager.GetActiveScene().name}', shop={IsShopLevel()}, host={IsHost()}, SpawnChance={PennywiseConfig.SpawnChance.Value:F2}, AllowInShop={PennywiseConfig.AllowInShop.Value}");

            // Wait for a REAL level: generated + NavMesh triangulated, AND not the menu / lobby / shop.
            float waited = 0f;
            // Polled every frame; unscaled time keeps the 30 s limit counting even when the time
            // scale is zero.
            while (BlockedMenuOrHub() || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || !NavMeshReady())
            {
                if (waited >= 30f) { Log.LogInfo("Haunt check: gave up waiting (menu, lobby or shop, or the level / NavMesh was not ready within 30 s)."); _spawnRoutineRunning = false; yield break; }
                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            // Only the host decides spawns; other clients just receive the router's broadcasts.
            if (!IsHost()) { Log.LogInfo("Haunt check: not the host - the host runs the haunt."); _spawnRoutineRunning = false; yield break; }

            if (BalloonPrefab == null || PennywisePrefab == null)
            {
                Log.LogWarning("Prefabs missing (bundle 'scary' not loaded) - Pennywise disabled this level.");
                _spawnRoutineRunning = false; yield break;
            }

            // Roll once per level whether Pennywise appears at all
            float roll = UnityEngine.Random.value;
            // Clamping makes a SpawnChance above 1 act as 1; e.g. SpawnChance 0.3 and a roll of
            // 0.42 skip this level.
            if (roll > Mathf.Clamp01(PennywiseConfig.SpawnChance.Value))
            {
                Log.LogInfo($"Haunt check: not chosen on this level (roll {roll:F2} > SpawnChance {PennywiseConfig.SpawnChance.Value:F2}).");
                _spawnRoutineRunning = false;
                yield break;
            }
            Log.LogInfo($"Pennywise chosen for this level (roll {roll:F2}). First encounter in 20-120 s.");

            StartCoroutine(HauntLoop());
        }

        // Cycle: random 20-120 s in (shortened with difficulty) → encounter lasts as long as he lives → a configurable quiet period with creepy voices → the next one.
        private bool TrySpawnEncounter()
        {
            // Returns false when there is no living player or no reachable point, which HauntLoop
            // counts as a failed attempt. The target is a random living player, and the point is
            // any path point 15 to 999 m away from them, falling back to any path point at all.
            List<PlayerAvatar> players = GetPlayers();
            if (players.Count == 0) return false;

            PlayerAvatar target = players[UnityEngine.Random.Range(0, players.Count)];
            int viewId = target.photonView.ViewID;

            Vector3? pos = GetValidFarPoint(target.transform.position, 15f, 999f);
            if (pos == null) return false;

            // Sometimes a balloon drifts in first; otherwise he starts stalking right away.
            bool useBalloonLead = PennywiseConfig.EnableBalloon.Value &&
                                  UnityEngine.Random.value <= PennywiseConfig.BalloonSpawnChance.Value;
            // The balloon is lifted 0.6 m above the sampled NavMesh point.
            if (useBalloonLead) PennywiseEventRouter.BroadcastSpawnBalloon(pos.Value + Vector3.up * 0.6f, Quaternion.identity, viewId);
            else PennywiseEventRouter.BroadcastStalk(pos.Value, Quaternion.identity, viewId, 0, 0);
            return true;
        }

        /// <summary>
        /// DecoyLoop starts first and keeps running in parallel for the whole haunt. The first wait
        /// is divided by Difficulty: at Difficulty 2 it is 10 to 60 s.
        /// </summary>
        private IEnumerator HauntLoop()
        {
            StartCoroutine(DecoyLoop());

            yield return new WaitForSeconds(UnityEngine.Random.Range(20f, 120f) / PennywiseConfig.Difficulty);

            int failed = 0;
            int encounter = 0;
            while (!_hasKilledThisLevel && !_hauntCancelled)
            {
                PennywiseEventRouter.ClearDecoy();
                // A failed spawn waits 30 s and retries; the 21st failure in a row ends the haunt,
                // after about 600 s of retries.
                if (!TrySpawnEncounter()) { if (++failed > 20) break; yield return new WaitForSeconds(30f); continue; }
                failed = 0;
                encounter++;
                Log.LogInfo($"Haunt: encounter #{encounter} started.");

                // The encounter lasts as long as there is at least one enemy in the world
                float elapsed = 0f, gone = 0f;
                // The encounter ends once no active enemy has been seen for more than 1.5 s in a
                // row, or after 900 s of scaled time; seeing an enemy again resets the 1.5 s
                // counter.
                while (elapsed < 900f)
                {
                    elapsed += Time.deltaTime;
                    if (PennywiseEventRouter.HasActiveEnemy) gone = 0f;
                    else { gone += Time.deltaTime; if (gone > 1.5f) break; }
                    yield return null;
                }
                if (_hasKilledThisLevel || _hauntCancelled) break;

                // Example: 5 minutes × 60 × 0.8 / Difficulty 2 gives 120 s; anything below 30 s is
                // raised to 30 s.
                float intervalSec = Mathf.Max(30f, PennywiseConfig.ReattackDelayMinutes.Value * 60f
                                                    * UnityEngine.Random.Range(0.8f, 1.2f) / PennywiseConfig.Difficulty);
                Log.LogInfo($"Haunt: encounter #{encounter} ended, next attempt in {intervalSec / 60f:F1} min.");

                // Nested yield: the next encounter waits until the whole quiet phase has finished
                // or returned early.
                yield return QuietPhase(intervalSec);
            }
            Log.LogInfo("Haunt: finished for this level.");
            _spawnRoutineRunning = false;
        }

        // Decoy balloons: harmless, or a trap (+sanity and an ambush when popped).
        private IEnumerator DecoyLoop()
        {
            // An interval of zero or less turns decoys off for the level.
            float interval = PennywiseConfig.DecoyBalloonInterval.Value;
            if (interval <= 0f) yield break;
            while (!_hasKilledThisLevel && !_hauntCancelled)
            {
                // Example: interval 60 at Difficulty 1 waits 30 to 90 s between attempts.
                yield return new WaitForSeconds(UnityEngine.Random.Range(0.5f, 1.5f) * interval / PennywiseConfig.Difficulty);
                if (_hasKilledThisLevel || _hauntCancelled) yield break;
                // No decoy while an enemy or another decoy is active; the loop just waits for the
                // next turn.
                if (PennywiseEventRouter.HasActiveEnemy || PennywiseEventRouter.HasActiveDecoy) continue;
                List<PlayerAvatar> players = GetPlayers();
                if (players.Count == 0) continue;
                PlayerAvatar p = players[UnityEngine.Random.Range(0, players.Count)];
                // Prefers a point in the player's view 8 to 20 m away; the fallback can end up
                // anywhere on the level, because GetValidFarPoint ignores the range when nothing
                // lies inside it.
                Vector3? pos = GetSightPoint(p, 8f, 20f) ?? GetValidFarPoint(p.transform.position, 8f, 20f);
                if (pos == null) continue;
                bool trap = UnityEngine.Random.value < PennywiseConfig.DecoyTrapChance.Value;
                Log.LogInfo($"Decoy balloon spawned (trap={trap}).");
                PennywiseEventRouter.BroadcastDecoySpawn(pos.Value + Vector3.up, trap);
            }
        }

        /// <summary>
        /// Targets the living player nearest to the popped balloon and spawns 1.8 to 2.6 m behind
        /// them, or 2 m in front when no NavMesh point is found behind. Mode is a bit set: 4
        /// always, 2 when lethal attacks are on, and 1 by chance, so lethal plus transformation
        /// gives 7.
        /// </summary>
        internal static void TriggerAmbush(Vector3 balloonPos)
        {
            PlayerAvatar target = GetPlayers().OrderBy(p => Vector3.Distance(p.transform.position, balloonPos)).FirstOrDefault();
            if (target == null) return;
            Vector3 spot = GetBehindPoint(target, 1.8f, 2.6f) ?? target.transform.position + target.transform.forward * 2f;
            // A balloon trap: scary appearance; "LethalAttacks" adds the dangerous flag, a chance adds the transformation
            int mode = 4;
            if (PennywiseConfig.LethalAttacks.Value) mode |= 2;
            if (UnityEngine.Random.value < PennywiseConfig.TransformationChance.Value) mode |= 1;
            Log.LogInfo($"Trap balloon popped: ambush on ViewID {target.photonView.ViewID} (mode {mode}).");
            PennywiseEventRouter.BroadcastAttack(spot, Quaternion.identity, target.photonView.ViewID, mode);
        }

        internal static void PlayPopAt(Vector3 pos)
        {
            // Does nothing until balloon.ogg has loaded; the clip plays from a temporary source at
            // the position.
            if (BalloonPopClip != null) AudioSource.PlayClipAtPoint(BalloonPopClip, pos, PennywiseConfig.Volume.Value);
        }

        /// <summary>
        /// Plays voice lines at random times inside the phase, then waits out the rest, so the
        /// phase lasts about `duration` unless the haunt ends.
        /// </summary>
        private IEnumerator QuietPhase(float duration)
        {
            // Creepy hints scattered until the next attempt
            int count = PennywiseConfig.EnableVoiceProvocations.Value ? PennywiseConfig.VoicesPerQuietPeriod.Value : 0;
            // The square root of a uniform value puts more times late in the phase, all within its
            // first 95%. Example: duration 300 and draws 0.04, 0.25, 0.81 give 57, 142.5 and 256.5
            // s.
            var times = Enumerable.Range(0, Mathf.Max(0, count))
                .Select(_ => duration * 0.95f * Mathf.Sqrt(UnityEngine.Random.value)).OrderBy(x => x).ToList();
            // Spaces the sorted times at least 20 s apart, e.g. 100 and 105 become 100 and 120; a
            // time pushed to or past `duration` stops the loop below.
            for (int i = 1; i < times.Count; i++) times[i] = Mathf.Max(times[i], times[i - 1] + 20f);

            float passed = 0f;
            foreach (float t in times)
            {
                if (t >= duration) break;
                // Each wait is measured from the previous time, because `times` holds absolute
                // offsets into the phase.
                yield return new WaitForSeconds(Mathf.Max(0f, t - passed));
                passed = Mathf.Max(passed, t);
                if (_hasKilledThisLevel || _hauntCancelled) yield break;
                PennywiseVoice.HostPlayOne();
            }
            yield return new WaitForSeconds(Mathf.Max(0f, duration - passed));
        }

        /// <summary>
        /// Returns null until the level is generated. Takes path points within the distance range,
        /// or every path point if none is in range, then tries up to 10 random picks, snapping each
        /// to the NavMesh within 5 m. The same point can be picked more than once, and null comes
        /// back after 10 misses.
        /// </summary>
        public static Vector3? GetValidFarPoint(Vector3 center, float minDst, float maxDst)
        {
            LevelGenerator lg = LevelGenerator.Instance;
            if (lg == null || !lg.Generated || lg.LevelPathPoints == null) return null;
            var candidates = lg.LevelPathPoints.Where(p => p != null).Select(p => p.transform)
                .Where(t => { float d = Vector3.Distance(t.position, center); return d >= minDst && d <= maxDst; }).ToList();
            // too strict a distance range: take any points instead
            if (candidates.Count == 0)
            {
                candidates = lg.LevelPathPoints.Where(p => p != null).Select(p => p.transform).ToList();
                if (candidates.Count == 0) return null;
            }
            for (int i = 0; i < 10; i++)
            {
                Transform t = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                if (NavMesh.SamplePosition(t.position, out NavMeshHit hit, 5f, NavMesh.AllAreas))
                    return hit.position;
            }
            return null;
        }

        // NavMesh position behind the player (never in front) - he watches from behind
        internal static Vector3? GetBehindPoint(PlayerAvatar p, float minDst, float maxDst)
        {
            if (p == null) return null;
            Vector3 back = -p.transform.forward; back.y = 0;
            if (back.sqrMagnitude < 0.01f) back = Vector3.back;
            for (int i = 0; i < 10; i++)
            {
                Vector3 dir = Quaternion.Euler(0, UnityEngine.Random.Range(-40f, 40f), 0) * back.normalized;
                float dst = UnityEngine.Random.Range(minDst, maxDst);
                if (NavMesh.SamplePosition(p.transform.position + dir * dst, out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
                    return hit.position;
            }
            return null;
        }

        // NavMesh position in front of the player, in clear line of sight (no level geometry
        // or big prop in between) - a stalker must be seen, not appear from thin air.
        internal static Vector3? GetSightPoint(PlayerAvatar p, float minDst, float maxDst)
        {
            LevelGenerator lg = LevelGenerator.Instance;
            if (p == null || lg == null || !lg.Generated || lg.LevelPathPoints == null) return null;
            Vector3 eye = p.transform.position + Vector3.up * 1.5f;
            Vector3 fwd = p.transform.forward; fwd.y = 0;
            var cands = lg.LevelPathPoints.Where(x => x != null).Select(x => x.transform.position)
                .Where(pos =>
                {
                    Vector3 to = pos - eye; float d = to.magnitude;
                    if (d < minDst || d > maxDst) return false;
                    to.y = 0;
                    if (Vector3.Angle(fwd, to) > 55f) return false;
                    // raycast to the upper body so small props / floor traps don't block the check
                    return !Physics.Linecast(eye + fwd.normalized * 0.4f, pos + Vector3.up * 1.2f,
                                             Physics.AllLayers, QueryTriggerInteraction.Ignore);
                }).ToList();
            for (int i = 0; i < 8 && cands.Count > 0; i++)
                if (NavMesh.SamplePosition(cands[UnityEngine.Random.Range(0, cands.Count)], out NavMeshHit hit, 3f, NavMesh.AllAreas))
                    return hit.position;
            return null;
        }

        // Light model: non-directional scene lights, refreshed every 20 s; lights right next
        // to the player (his own flashlight) are ignored.
        private static List<Light> _lightCache;
        private static float _lightCacheTime = -999f;

        /// <summary>
        /// A point counts as dark when no cached light lies within its range, capped at 12 m; e.g.
        /// a light with range 20 that is 10 m away makes the point lit. Lights within 2 m of
        /// ignoreNear are skipped. Intensity is only checked when the cache refreshes, but the
        /// enabled state is checked on every call.
        /// </summary>
        private static bool IsDark(Vector3 pos, Vector3 ignoreNear)
        {
            if (_lightCache == null || Time.time - _lightCacheTime > 20f)
            {
                _lightCache = UnityEngine.Object.FindObjectsOfType<Light>()
                    .Where(l => l != null && l.enabled && l.type != LightType.Directional && l.intensity > 0.2f).ToList();
                _lightCacheTime = Time.time;
            }
            foreach (var l in _lightCache)
            {
                if (l == null || !l.isActiveAndEnabled) continue;
                Vector3 lp = l.transform.position;
                if ((lp - ignoreNear).sqrMagnitude < 4f) continue;          // skip the player's own flashlight
                float r = Mathf.Min(l.range, 12f);
                if ((lp - pos).sqrMagnitude < r * r) return false;          // too close to a light source
            }
            return true;
        }

        // A dark NavMesh point around the player (for the sanity attack and haunt effects)
        internal static Vector3? GetDarkPoint(PlayerAvatar p, float minDst, float maxDst)
        {
            LevelGenerator lg = LevelGenerator.Instance;
            if (p == null || lg == null || !lg.Generated || lg.LevelPathPoints == null) return null;
            Vector3 origin = p.transform.position;
            var cands = lg.LevelPathPoints.Where(x => x != null).Select(x => x.transform.position)
                .Where(pos => { float dd = Vector3.Distance(pos, origin); return dd >= minDst && dd <= maxDst
                                && IsDark(pos + Vector3.up * 1.5f, origin + Vector3.up * 1.5f); }).ToList();
            for (int i = 0; i < 8 && cands.Count > 0; i++)
                if (NavMesh.SamplePosition(cands[UnityEngine.Random.Range(0, cands.Count)], out NavMeshHit hit, 3f, NavMesh.AllAreas))
                    return hit.position;
            return null;
        }

        // Is another player close to the target? The stalker is shy around a group.
        internal static bool HasAllyNear(PlayerAvatar target, float radius)
        {
            if (target == null) return false;
            return GetPlayers().Any(p => p != target && Vector3.Distance(p.transform.position, target.transform.position) <= radius);
        }

        /// <summary>
        /// Searches the plugin folder and its subfolders for a file named exactly "scary" and uses
        /// the first match. Failures are logged and leave the prefabs null instead of throwing.
        /// </summary>
        private void LoadBundle()
        {
            if (_bundle != null) return;
            try
            {
                string dir = Path.GetDirectoryName(Info.Location);
                if (string.IsNullOrEmpty(dir)) dir = BepInEx.Paths.PluginPath;
                string path = Directory.GetFiles(dir, "scary", SearchOption.AllDirectories).FirstOrDefault();
                if (string.IsNullOrEmpty(path)) { Log.LogError("AssetBundle 'scary' not found next to the plugin DLL."); return; }

                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle == null) { Log.LogError("AssetBundle.LoadFromFile returned null."); return; }

                BalloonPrefab    = _bundle.LoadAsset<GameObject>("Balloon");
                PennywisePrefab  = _bundle.LoadAsset<GameObject>("Pennywise");

                if (BalloonPrefab == null)   Log.LogError("Prefab 'Balloon' not found in bundle.");
                if (PennywisePrefab == null) Log.LogError("Prefab 'Pennywise' not found in bundle.");

                // Changes the loaded prefab assets themselves, so every instance made from them
                // already has these components.
                SetupPrefab(BalloonPrefab);
                SetupPrefab(PennywisePrefab);

                // The controller variant expects the appearance toggle to live on the same GameObject
                if (PennywisePrefab != null && PennywisePrefab.GetComponent<PennywiseAppearance>() == null)
                    PennywisePrefab.AddComponent<PennywiseAppearance>();

                Log.LogInfo("Loaded 'scary' bundle.");
            }
            catch (Exception ex) { Log.LogError($"LoadBundle failed: {ex}"); }
        }

        /// <summary>
        /// Loops notice this at their next check; only the next scene load clears it.
        /// </summary>
        internal static void CancelHaunt() => _hauntCancelled = true;

        public static void MarkKillAchieved()
        {
            _hasKilledThisLevel = true;
        }

        /// <summary>
        /// Offline play counts as host.
        /// </summary>
        public static bool IsHost() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
        /// <summary>
        /// Null counts as dead. The private deadSet flag is read by reflection; if the field is
        /// missing or not a bool, the player counts as alive.
        /// </summary>
        public static bool IsDead(PlayerAvatar p)
        {
            if (p == null) return true;
            object v = DeadSetField?.GetValue(p);
            return v is bool b && b;
        }

        /// <summary>
        /// Scans the scene on every call, so its cost grows with each caller in a loop.
        /// </summary>
        public static List<PlayerAvatar> GetPlayers()
        {
            return UnityEngine.Object.FindObjectsOfType<PlayerAvatar>().Where(p => p != null && !IsDead(p)).ToList();
        }

        /// <summary>
        /// The agent is stored disabled on the prefab, so each instance starts with it off. Every
        /// child AudioSource becomes fully 3D and looping; with linear rolloff it fades to silence
        /// at 15 m.
        /// </summary>
        private void SetupPrefab(GameObject go)
        {
            if (go == null) return;

            NavMeshAgent agent = go.GetComponent<NavMeshAgent>();
            if (agent == null) agent = go.AddComponent<NavMeshAgent>();

            if (go.GetComponent<PennywiseController>() == null) go.AddComponent<PennywiseController>();

            agent.radius = 0.25f;
            agent.height = 1.8f;
            agent.enabled = false;

            // AudioSource settings for 3D spatial sound
            foreach (AudioSource src in go.GetComponentsInChildren<AudioSource>())
            {
                src.spatialBlend = 1f;
                src.minDistance  = 2f;
                src.maxDistance  = 15f;
                src.rolloffMode  = AudioRolloffMode.Linear;
                src.loop         = true;
            }
        }
    }
}
