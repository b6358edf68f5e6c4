/*
 * Drives the visual and audio effects of an injected character model through four components.
 * DeadlightsEffect is a single-instance screen effect: Trigger starts a countdown, and a shared
 * fade-in/fade-out envelope shapes both a low-pass sweep on the scene's AudioListener in Update
 * and a pulsing orange overlay in OnGUI. PennywiseAnimator runs in LateUpdate, after the game's
 * animator has posed the body. It either layers noise-driven jitter on the head, arms, teeth, jaw
 * and face, scaled by a 0–1 intensity, or it aims ten bone segments through a timed dance cycle.
 * It also creates a DeadlightsOrbs component, which keeps three glowing spheres at the mouth while
 * active, and PennywiseAppearance tints hair renderers once on Awake.
 */
using UnityEngine;

namespace FenraLin
{
    public class DeadlightsEffect : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it points at the most recently awakened component and lets other
        /// code call Trigger without holding a reference.
        /// </summary>
        internal static DeadlightsEffect Instance;
        /// <summary>
        /// _total is the clamped duration and _left counts it down; _left &gt; 0 is the "running"
        /// state that both Update and OnGUI test, and the listener and filter are cached across
        /// frames.
        /// </summary>
        bool _tint = true; float _total, _left; AudioListener _listener; AudioLowPassFilter _lowPass;

        void Awake() { Instance = this; }
        internal void Trigger(float duration, bool tint)
        {
            _tint = tint;
            // The duration floors at one second, so Trigger(0, …) still runs for 1 s; resetting
            // _left means a second Trigger restarts the envelope rather than extending it.
            _total = Mathf.Max(1f, duration); _left = _total;
            // Each game call has its own try block, so a failure here still lets the camera shake
            // and the start log run; exceptions are only logged as warnings.
            try { if (PlayerController.instance != null) PlayerController.instance.InputDisable(_total); }
            catch (System.Exception e) { PennywisePlugin.Log.LogWarning("Deadlights: InputDisable failed: " + e.Message); }
            try { if (GameDirector.instance != null && GameDirector.instance.CameraShake != null) GameDirector.instance.CameraShake.Shake(2f, _total); }
            catch (System.Exception e) { PennywisePlugin.Log.LogWarning("Deadlights: CameraShake failed: " + e.Message); }
            PennywisePlugin.Log.LogInfo(string.Format("Deadlights started for local player ({0:F1}s).", _total));
        }
        /// <summary>
        /// Rises from 0 to 1 over the first 0.5 s, falls back to 0 over the last 0.8 s, and is 1 in
        /// between. With a total of 3 and 2.8 left, the result is 0.2/0.5 = 0.4. With a total of 1
        /// the two ramps meet near 0.77, so very short effects never reach full strength.
        /// </summary>
        float Envelope() { return Mathf.Clamp01(Mathf.Min((_total - _left) / 0.5f, _left / 0.8f)); }
        void Update()
        {
            if (_left > 0f)
            {
                _left -= Time.deltaTime;
                // The search runs only while no listener is cached, for example after the cached
                // one was destroyed.
                if (_listener == null) _listener = FindObjectOfType<AudioListener>();
                if (_listener != null)
                {
                    if (_lowPass == null)
                    {
                        _lowPass = _listener.GetComponent<AudioLowPassFilter>();
                        // An existing filter on the listener is reused; otherwise one is added,
                        // and it stays on the listener afterwards, only disabled.
                        if (_lowPass == null) _lowPass = _listener.gameObject.AddComponent<AudioLowPassFilter>();
                    }
                    _lowPass.enabled = true;
                    // The cutoff goes from 22000 Hz at envelope 0, which is practically
                    // unfiltered, to 450 Hz at full strength, so the sound muffles in and out with
                    // the envelope.
                    _lowPass.cutoffFrequency = Mathf.Lerp(22000f, 450f, Envelope());
                }
            }
            else if (_lowPass != null && _lowPass.enabled) _lowPass.enabled = false;
        }
        void OnGUI()
        {
            // OnGUI fires several times per frame, so drawing only on Repaint paints the overlay
            // once; a false tint flag skips the overlay while the audio effect still runs.
            if (_left <= 0f || Event.current.type != EventType.Repaint || !_tint) return;
            // pulse swings between 0 and 1 at 6 rad/s (about once per second), which gives an
            // alpha of envelope × 0.3 to 0.45.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 6f); float a = Envelope();
            // A depth of −1000 puts this overlay in front of OnGUI layers with higher depth
            // values.
            GUI.depth = -1000; GUI.color = new Color(1f, 0.55f + 0.1f * pulse, 0.1f, a * (0.3f + 0.15f * pulse));
            // GUI.color is reset after the draw so later GUI drawing is not tinted.
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture); GUI.color = Color.white;
        }
    }

    // Procedural jitter on the injected model: intensity 0 = peaceful, 1 = monster.
    public class PennywiseAnimator : MonoBehaviour
    {
        /// <summary>
        /// Rest rotations and scales are captured in Awake, and each jitter frame is rebuilt from
        /// them, so offsets never accumulate across frames.
        /// </summary>
        Transform _head, _armL, _armR, _teeth, _face; Quaternion _headQ, _armLQ, _armRQ; Vector3 _teethS, _faceS, _rootS; bool _monster, _deadlights;
        Transform _jaw; Quaternion _jawQ; DeadlightsOrbs _orbs;
        /// <summary>
        /// _intensity eases toward 1 in monster mode and toward 0 otherwise. _seed offsets noise
        /// time so several models don't move in step, and the twitch fields schedule brief head
        /// snaps.
        /// </summary>
        float _intensity, _seed, _twitchTimer, _twitchLeft; Vector3 _twitch;

        // --- Dance (rigid-body skeleton) ---
        // Ten independent segments, each with a remembered smoothed aim direction.
        struct Seg { public Transform Bone, Child; public Vector3 Cur; }
        /// <summary>
        /// Each Seg.Cur is a model-space bone-to-child direction that Aim smooths toward a pose
        /// target.
        /// </summary>
        Seg _spine, _chest, _upA, _foreA, _upB, _foreB, _thA, _shA, _thB, _shB;
        /// <summary>
        /// Grounding shifts _dRoot every dance frame, and _dRootBase is what SetDance restores when
        /// the dance ends.
        /// </summary>
        Transform _dRoot, _dHead; Quaternion _dHeadBase; Vector3 _dRootBase;
        float _sUpA, _sUpB, _sThA, _sThB; // which side each limb is on (+1 = model +X)
        /// <summary>
        /// _restAnkleY stays 0 until InitDance measures it.
        /// </summary>
        float _restAnkleY = 0f; bool _danceReady, _dance; float _danceT;
        bool _dBonesTried; // InitDance is attempted only once

        /// <summary>
        /// Searches depth-first, includes inactive objects and the root itself, and returns the
        /// first exact name match.
        /// </summary>
        static Transform Find(Transform root, string n)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) if (t.name == n) return t;
            return null;
        }
        // Best-effort: a missing bone just disables that part of the jitter.
        void Awake()
        {
            // Monster growth scales relative to this rest scale, not the current one.
            _seed = Random.Range(0f, 100f); _rootS = transform.localScale;
            _head = Find(transform, "Bone.004"); _armL = Find(transform, "Bone.005"); _armR = Find(transform, "Bone.026");
            _teeth = Find(transform, "FINAL Teeth"); _face = Find(transform, "FINAL Head");
            if (_head) _headQ = _head.localRotation; if (_armL) _armLQ = _armL.localRotation; if (_armR) _armRQ = _armR.localRotation;
            if (_teeth) _teethS = _teeth.localScale; if (_face) _faceS = _face.localScale;
            _jaw = Find(transform, "Bone.003"); if (_jaw) _jawQ = _jaw.localRotation;
            // The orbs live on the same GameObject and receive the model root so they can locate
            // the mouth; they start hidden.
            _orbs = gameObject.AddComponent<DeadlightsOrbs>(); _orbs.Initialize(transform);
            if (!_head) PennywisePlugin.Log.LogWarning("PennywiseAnimator: bone 'Bone.004' (head) not found.");
            // The first head twitch comes 1–3 s after spawn.
            _twitchTimer = Random.Range(1f, 3f);
        }
        public void SetMonster(bool on) { _monster = on; }
        /// <summary>
        /// Deadlights mode shows the orbs here and also opens the jaw 25° in LateUpdate.
        /// </summary>
        public void SetDeadlights(bool on) { _deadlights = on; if (_orbs) _orbs.SetActive(on); }

        // --- Dance helpers ---
        static Vector3 Dir(float x, float y, float z) { return new Vector3(x, y, z).normalized; }
        // x<0 is model-left; the sign is measured per limb.
        float Side(Transform t) { return transform.InverseTransformPoint(t.position).x >= 0f ? 1f : -1f; }
        /// <summary>
        /// This is height in the model's local space, so it is unaffected by where the model stands
        /// or how it is turned.
        /// </summary>
        float ModelY(Transform t) { return transform.InverseTransformPoint(t.position).y; }
        /// <summary>
        /// Cur starts at the bone's current direction, so the first Aim eases from the real pose
        /// instead of snapping.
        /// </summary>
        bool MakeSeg(string bone, string child, out Seg s)
        {
            s = new Seg { Bone = Find(transform, bone), Child = Find(transform, child) };
            if (!s.Bone || !s.Child) { PennywisePlugin.Log.LogWarning("Dance: bones '" + bone + "'/'" + child + "' not found."); return false; }
            s.Cur = transform.InverseTransformDirection((s.Child.position - s.Bone.position).normalized).normalized;
            return true;
        }
        /// <summary>
        /// Setup is attempted only once. Switching off removes the root offset that grounding
        /// added, and resetting _danceT makes every start begin with the standing lead-in.
        /// </summary>
        public void SetDance(bool on, int seed)
        {
            if (on && !_danceReady && !_dBonesTried) InitDance();
            if (!on && _danceReady && _dRoot) _dRoot.localPosition = _dRootBase;
            _dance = on; _danceT = 0f;
        }
        void InitDance()
        {
            _dBonesTried = true;
            // &= does not short-circuit, so every segment is still attempted and each missing bone
            // is logged.
            bool ok = MakeSeg("Bone.001", "Bone.002", out _spine);
            ok &= MakeSeg("Bone.002", "Bone.003", out _chest);
            ok &= MakeSeg("Bone.005", "Bone.006", out _upA);
            ok &= MakeSeg("Bone.006", "Bone.007", out _foreA);
            ok &= MakeSeg("Bone.026", "Bone.027", out _upB);
            ok &= MakeSeg("Bone.027", "Bone.028", out _foreB);
            ok &= MakeSeg("Bone.008", "Bone.009", out _thA);
            ok &= MakeSeg("Bone.009", "Bone.010", out _shA);
            ok &= MakeSeg("Bone.029", "Bone.030", out _thB);
            ok &= MakeSeg("Bone.030", "Bone.031", out _shB);
            _dRoot = Find(transform, "Bone"); _dHead = Find(transform, "Bone.004");
            if (!_dRoot || !_dHead) ok = false;
            // After a failure _danceReady stays false, and because _dBonesTried is already set,
            // SetDance never retries; the dance stays off for this model.
            if (!ok) { PennywisePlugin.Log.LogWarning("Dance disabled: skeleton does not match expected bone names."); return; }
            _dHeadBase = _dHead.localRotation; _dRootBase = _dRoot.localPosition;
            // The A/B names don't tell which side a limb is on, so each sign (±1) is measured from
            // the rest pose, and the pose functions mirror x by it.
            _sUpA = Side(_upA.Bone); _sUpB = Side(_upB.Bone); _sThA = Side(_thA.Bone); _sThB = Side(_thB.Bone);
            // Standing floor: the lowest ankle's height at rest.
            _restAnkleY = Mathf.Min(ModelY(_shA.Child), ModelY(_shB.Child));
            _danceReady = true;
            PennywisePlugin.Log.LogInfo(string.Format("Dance ready. Sides: arms A={0}/B={1}, legs A={2}/B={3}; rest ankle Y={4:F3}", _sUpA, _sUpB, _sThA, _sThB, _restAnkleY));
        }
        // --- Poses: model-space target directions, s = limb side ---
        static void ArmStand(float s, out Vector3 up, out Vector3 fore)
        {
            up = Dir(-s * 0.12f, -0.97f, 0.20f);                  // arm down, slightly out, cocked back
            fore = Dir(-s * 0.55f, -0.35f, 0.75f);
        }
        /// <summary>
        /// liftedSide wins over squat; the caller passes liftedSide as false during squats.
        /// </summary>
        static void ArmPump(float s, bool liftedSide, bool squat, float wob, out Vector3 up, out Vector3 fore)
        {
            if (liftedSide)                                       // arm on the stepping side points out
            { up = Dir(s * 0.85f, -0.45f + 0.2f * wob, 0.05f); fore = Dir(-s * 0.40f, -0.05f + 0.35f * wob, 0.9f); }
            else if (squat)                                       // arms framed near the body
            { up = Dir(s * (0.6f + 0.2f * wob), -0.75f, 0.1f); fore = Dir(-s * 0.3f, -0.1f + 0.35f * wob, 0.95f); }
            else                                                  // other arm: low and out
            { up = Dir(s * 0.30f, -0.92f, -0.05f); fore = Dir(-s * 0.50f, -0.35f - 0.25f * wob, 0.75f); }
        }
        static void LegStand(float s, out Vector3 th, out Vector3 sh) { th = Dir(s * 0.04f, -1f, 0.02f); sh = Dir(0f, -1f, 0f); }
        static void LegSquat(float s, out Vector3 th, out Vector3 sh)
        {
            th = Dir(s * 0.38f, -0.82f, 0.35f);                   // thigh angled out, leaning forward
            sh = Dir(-s * 0.05f, -0.93f, -0.30f);                 // shin back, keeping the ankle as the low point
        }
        static void LegLift(float s, out Vector3 th, out Vector3 sh)
        { th = Dir(s * 0.92f, -0.18f, 0.30f); sh = Dir(s * 0.55f, -0.72f, -0.25f); } // thigh out, shin angled back
        static void LegPlant(float s, out Vector3 th, out Vector3 sh) { th = Dir(-s * 0.05f, -1f, 0.03f); sh = Dir(0f, -1f, 0f); }
        /// <summary>
        /// Slerps the remembered direction toward the target by k, then rotates the bone in world
        /// space by the smallest rotation that takes its current bone-to-child vector onto that
        /// direction. Because it reads live child positions, parents must be aimed before their
        /// children.
        /// </summary>
        void Aim(ref Seg s, Vector3 target, float k)
        {
            s.Cur = Vector3.Slerp(s.Cur, target, k).normalized;
            Vector3 tWorld = transform.TransformDirection(s.Cur);
            Vector3 cWorld = (s.Child.position - s.Bone.position).normalized;
            s.Bone.rotation = Quaternion.FromToRotation(cWorld, tWorld) * s.Bone.rotation;
        }

        void UpdateDance() // late, after the animator has written the body posture
        {
            // Speed is clamped to 0.5–3 whatever the config holds, and it scales both cycle time
            // and smoothing.
            float spd = Mathf.Clamp(PennywiseConfig.DanceSpeed.Value, 0.5f, 3f);
            _danceT += Time.deltaTime * spd;
            const float grind = 0.90f;                 // seconds per move cycle
            int move = -1;
            // For the first 0.6 scaled seconds move stays −1, which holds the standing pose.
            if (_danceT >= 0.6f)
            {
                float phase = (_danceT - 0.6f) % grind;
                // In each 0.90 s cycle, step A lasts 0.28, the squat 0.17, step B 0.28 and the
                // second squat 0.17. For example, phase 0.5 selects move 2 and phase 0.8 selects
                // move 3.
                move = phase < 0.28f ? 0 : phase < 0.45f ? 1 : phase < 0.73f ? 2 : 3; // step A / squat / step B / squat
            }
            Vector3 spTrg = Dir(0f, 1f, 0f), chTrg = Dir(0f, 1f, 0f), uaT, faT, ubT, fbT, thaT, shaT, thbT, shbT;
            // Outside move 0 this is leg B's side; it matters only for the step-B arm choice and
            // the torso lean.
            float tapSide = move == 0 ? _sThA : _sThB; // the leg that steps out

            if (move < 0)
            {
                ArmStand(_sUpA, out uaT, out faT); ArmStand(_sUpB, out ubT, out fbT);
                LegStand(_sThA, out thaT, out shaT); LegStand(_sThB, out thbT, out shbT);
            }
            else
            {
                bool squat = move == 1 || move == 3;
                // 6.2832 is 2π, so the elbows wobble at 3.3 cycles per scaled second.
                float wob = Mathf.Sin(_danceT * 6.2832f * 3.3f);    // elbows keep bending through the pose
                // An arm counts as raised when its side sign equals the stepping leg's; exact
                // float comparison works because Side returns exactly ±1.
                ArmPump(_sUpA, !squat && _sUpA == tapSide, squat, wob, out uaT, out faT);
                ArmPump(_sUpB, !squat && _sUpB == tapSide, squat, wob, out ubT, out fbT);
                if (squat) { LegSquat(_sThA, out thaT, out shaT); LegSquat(_sThB, out thbT, out shbT); spTrg = Dir(0f, 1f, 0.14f); chTrg = Dir(0f, 1f, 0.05f); }
                else
                {
                    if (move == 0) { LegLift(_sThA, out thaT, out shaT); LegPlant(_sThB, out thbT, out shbT); }
                    else { LegPlant(_sThA, out thaT, out shaT); LegLift(_sThB, out thbT, out shbT); }
                    spTrg = Dir(-tapSide * 0.14f, 1f, 0.05f);  // torso leans under the step
                    chTrg = Dir(tapSide * 0.07f, 1f, 0.03f);   // twist into it
                }
            }

            // Frame-rate-independent smoothing. At 60 fps and speed 1, k = 1 − e^(−22 × 0.0167) ≈
            // 0.31 of the remaining gap per frame.
            float kSeg = 1f - Mathf.Exp(-22f * spd * Time.deltaTime);
            // Calls go parent first (spine before chest, upper arm before forearm, thigh before
            // shin), because Aim measures each child after its parent has moved.
            Aim(ref _spine, spTrg, kSeg); Aim(ref _chest, chTrg, kSeg);
            Aim(ref _upA, uaT, kSeg); Aim(ref _foreA, faT, kSeg);
            Aim(ref _upB, ubT, kSeg); Aim(ref _foreB, fbT, kSeg);
            Aim(ref _thA, thaT, kSeg); Aim(ref _shA, shaT, kSeg);
            Aim(ref _thB, thbT, kSeg); Aim(ref _shB, shbT, kSeg);
            // Head rocks while dancing, still during the lead-in.
            _dHead.localRotation = _dHeadBase * Quaternion.Euler(0f, 0f, move < 0 ? 0f : Mathf.Sin(_danceT * 7f) * 6f);
            // Grounding: keep the lowest ankle at its rest height each frame.
            float dy = _restAnkleY - Mathf.Min(ModelY(_shA.Child), ModelY(_shB.Child));
            // dy is positive when the lowest ankle rose above its rest height, as in a squat.
            // Moving the root by dy, converted to world through the model's transform, drops the
            // whole body so that ankle lands back at rest height.
            _dRoot.position += transform.TransformVector(new Vector3(0f, dy, 0f));
        }

        /// <summary>
        /// Three Perlin samples at offset times give independent axes, mapped from about 0..1 to
        /// about −1..1; the seed picks a different noise row for the head and each arm.
        /// </summary>
        static Vector3 Noise(float t, float seed)
        { return new Vector3(Mathf.PerlinNoise(t, seed) - 0.5f, Mathf.PerlinNoise(t + 17.3f, seed) - 0.5f, Mathf.PerlinNoise(t + 41.7f, seed) - 0.5f) * 2f; }

        void LateUpdate() // after the game's character animator has written this frame's pose
        {
            // The dance replaces all jitter. _intensity is frozen while dancing, so the monster scale
            // stays where it was.
            if (_dance && _danceReady) { UpdateDance(); return; }
            // At 1.5 per second, a full calm-to-monster change takes about 0.67 s.
            _intensity = Mathf.MoveTowards(_intensity, _monster ? 1f : 0f, Time.deltaTime * 1.5f);
            float t = Time.time + _seed;
            // Noise speed rises from 0.7 at calm to 2.4 at full intensity.
            float freq = Mathf.Lerp(0.7f, 2.4f, _intensity);
            // Head: rarely twitch far, otherwise constant creepy wobble.
            _twitchTimer -= Time.deltaTime;
            if (_twitchTimer <= 0f)
            {
                _twitch = new Vector3(Random.Range(-40f, 40f), Random.Range(-60f, 60f), Random.Range(-40f, 40f));
                _twitchLeft = 0.12f;
                // The next twitch comes in 1.5–4 s when calm or 0.4–1.2 s as a monster, blended by
                // intensity; each twitch adds its random offset for 0.12 s.
                _twitchTimer = Mathf.Lerp(Random.Range(1.5f, 4f), Random.Range(0.4f, 1.2f), _intensity);
            }
            _twitchLeft -= Time.deltaTime;
            if (_head)
            {
                // Wobble amplitude goes from 12° when calm to 55° at full intensity.
                Vector3 wob = Noise(t * freq, 1.1f) * Mathf.Lerp(12f, 55f, _intensity);
                if (_twitchLeft > 0f) wob += _twitch;
                _head.localRotation = _headQ * Quaternion.Euler(wob);
            }
            // Arm swing amplitude goes from 8° to 48°.
            float armAmp = 8f + 40f * _intensity;
            if (_armL) _armL.localRotation = _armLQ * Quaternion.Euler(Noise(t * freq, 7.7f) * armAmp);
            if (_armR) _armR.localRotation = _armRQ * Quaternion.Euler(Noise(t * freq, 13.3f) * armAmp);
            // Teeth and mouth open wider as it gets angry.
            if (_teeth)
            {
                // The vertical scale rises from 1 to 1.5 with ±0.15 chatter at 18 rad/s, and the
                // depth scale grows to 1.4.
                float open = 1f + 0.5f * _intensity + 0.15f * _intensity * Mathf.Sin(t * 18f);
                _teeth.localScale = Vector3.Scale(_teethS, new Vector3(1f, open, 1f + 0.4f * _intensity));
            }
            // Deadlights mode opens the jaw 25°, and intensity adds up to ±5° of flutter.
            if (_jaw) _jaw.localRotation = _jawQ * Quaternion.Euler((_deadlights ? 25f : 0f) + 5f * _intensity * Mathf.Sin(t * 5f), 0f, 0f);
            // The face scale pulses up to +12% at full intensity.
            if (_face) _face.localScale = _faceS * (1f + 0.12f * _intensity * (0.5f + 0.5f * Mathf.Sin(t * 9f)));
            // Monster form is bigger.
            transform.localScale = _rootS * (1f + 0.3f * _intensity);
        }
    }

    internal sealed class DeadlightsOrbs : MonoBehaviour
    {
        /// <summary>
        /// These three arrays run in parallel, indexed by orb.
        /// </summary>
        readonly Transform[] _orbs = new Transform[3];
        readonly Light[] _lights = new Light[3];
        readonly Material[] _materials = new Material[3];
        Transform _root, _anchor;
        Renderer _mouthRenderer;
        Vector3 _mouthWorld, _mouthForward, _mouthRight, _mouthUp;
        bool _active;
        float _seed;

        internal void Initialize(Transform root)
        {
            _root = root; _seed = Random.Range(0f, 100f);
            // Names are tried in this order; the first match becomes the anchor, whose axes orient
            // the mouth placement in LateUpdate.
            _anchor = FindNamed(root, "FINAL Teeth") ?? FindNamed(root, "VTeethF") ?? FindNamed(root, "Pennywise Face") ?? FindNamed(root, "FINAL Head");
            if (_anchor != null) _mouthRenderer = _anchor.GetComponentInChildren<Renderer>(true);
            // Without a teeth renderer, fall back to the head/face object.
            if (_mouthRenderer == null)
            {
                Transform faceFallback = FindNamed(root, "FINAL Head") ?? FindNamed(root, "Pennywise Face");
                if (faceFallback != null) _mouthRenderer = faceFallback.GetComponentInChildren<Renderer>(true);
            }

            // Uses the first shader that exists; if none does, no material is created and the
            // sphere keeps its default one.
            var shader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
            for (int i = 0; i < _orbs.Length; i++)
            {
                var orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                orb.name = "Pennywise_Deadlight_" + (i + 1);
                // Parenting to the model root while keeping world position makes the orbs follow
                // the model; the world-diameter helper then compensates for the root's scale.
                orb.transform.SetParent(root, true);
                // Removing the primitive's collider keeps the orbs out of physics.
                var collider = orb.GetComponent<Collider>(); if (collider != null) Destroy(collider);
                SetWorldDiameter(orb.transform, 0.05f);
                var renderer = orb.GetComponent<Renderer>();
                if (shader != null)
                {
                    var material = new Material(shader);
                    var paleYellow = new Color(1f, 0.78f, 0.015f, 1f);
                    // Both color property names are set when present, so the tint works with
                    // either shader convention.
                    if (material.HasProperty("_Color")) material.SetColor("_Color", paleYellow);
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", paleYellow);
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", new Color(1f, 0.62f, 0.005f) * 1.15f);
                    }
                    // Materials created at runtime are kept so OnDestroy can free them.
                    renderer.material = material; _materials[i] = material;
                }
                var light = orb.AddComponent<Light>(); light.type = LightType.Point; light.color = new Color(1f, 0.72f, 0.015f);
                light.range = 3f; light.intensity = 1.5f; _lights[i] = light; _orbs[i] = orb.transform;
                // Orbs stay hidden until SetActive(true).
                orb.SetActive(false);
            }
            if (_mouthRenderer == null) PennywisePlugin.Log.LogWarning("Deadlights: no face/teeth renderer found; using a conservative head-relative mouth position.");
        }
        /// <summary>
        /// Divides the wanted size by the parent's lossy scale on each axis, with a 0.001 floor
        /// against division by zero. For example, a parent scale of 2 gives a local scale of 0.025
        /// for a 0.05 diameter.
        /// </summary>
        static void SetWorldDiameter(Transform t, float diameter)
        {
            Vector3 parentScale = t.parent != null ? t.parent.lossyScale : Vector3.one;
            t.localScale = new Vector3(diameter / Mathf.Max(0.001f, Mathf.Abs(parentScale.x)), diameter / Mathf.Max(0.001f, Mathf.Abs(parentScale.y)), diameter / Mathf.Max(0.001f, Mathf.Abs(parentScale.z)));
        }
        internal void SetActive(bool value)
        {
            _active = value;
            // The null check skips orbs that have been destroyed.
            for (int i = 0; i < _orbs.Length; i++) if (_orbs[i] != null) _orbs[i].gameObject.SetActive(value);
        }

        void LateUpdate()
        {
            // Placement runs only while the orbs are shown and the root still exists.
            if (!_active || _root == null) return;
            Bounds b;
            if (_mouthRenderer != null) b = _mouthRenderer.bounds;
            else
            {
                // Without a renderer, an assumed 0.18-unit box 1.45 units up the root's up axis
                // stands in for the mouth.
                b = new Bounds(_root.position + _root.up * 1.45f, Vector3.one * 0.18f);
            }
            Transform basis = _anchor != null ? _anchor : _root;
            Vector3 forward = basis.forward, right = basis.right, up = basis.up;
            // Moves down by 30% of the bounds' half-height and forward by 45% of the half-depth,
            // along the basis axes.
            Vector3 mouth = b.center - up * (b.extents.y * 0.30f) + forward * (b.extents.z * 0.45f);
            // Spacing is 28% of the half-width clamped to 1.8–3.5 cm; a half-width of 0.1 gives
            // 0.028.
            float spacing = Mathf.Clamp(b.extents.x * 0.28f, 0.018f, 0.035f);
            for (int i = 0; i < _orbs.Length; i++)
            {
                if (_orbs[i] == null) continue;
                // (i − 1) gives −1, 0 and 1, so the middle orb sits on the mouth point with one
                // orb on each side.
                _orbs[i].position = mouth + right * ((i - 1) * spacing);
                _orbs[i].rotation = Quaternion.identity;
                // pulse ranges from 0.64 to 1.0, with a different frequency and phase per orb; it
                // drives a diameter of about 0.051–0.055 and a light intensity of about 1.52–1.7.
                float pulse = 0.82f + 0.18f * Mathf.Sin(Time.time * (5f + i * 1.1f) + _seed + i);
                SetWorldDiameter(_orbs[i], 0.045f + 0.010f * pulse);
                if (_lights[i] != null) _lights[i].intensity = 1.2f + 0.5f * pulse;
            }
        }

        static Transform FindNamed(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
            return null;
        }
        void OnDestroy()
        {
            // Runtime-created materials are not freed along with their GameObjects, so they are
            // destroyed here.
            for (int i = 0; i < _materials.Length; i++) if (_materials[i] != null) Destroy(_materials[i]);
        }
    }

    // Tints the hair renderers of the injected model through property blocks;
    // meshes and textures stay untouched.
    internal sealed class PennywiseAppearance : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are resolved once and shared by all instances.
        /// </summary>
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        Renderer[] _renderers;
        MaterialPropertyBlock _block;
        void Awake()
        {
            // Includes renderers on inactive children.
            _renderers = GetComponentsInChildren<Renderer>(true);
            _block = new MaterialPropertyBlock();
            int tinted = 0;
            foreach (var r in _renderers)
            {
                if (r == null) continue;
                // Matching on the full lowercased path tints every renderer whose own name or any
                // ancestor's name contains "hair".
                string path = HierarchyPath(r.transform).ToLowerInvariant();
                bool hair = path.Contains("hair") || path.Contains("sculpt hair");
                if (!hair) continue;
                // Reading the existing block first keeps other per-renderer overrides; the single
                // block is reused for each renderer.
                r.GetPropertyBlock(_block);
                // Both color properties are set, so the tint applies whichever one the material's
                // shader uses.
                _block.SetColor(ColorId, new Color(1f, 0.78f, 0.66f, 1f)); _block.SetColor(BaseColorId, new Color(1f, 0.78f, 0.66f, 1f)); r.SetPropertyBlock(_block);
                tinted++;
            }
            // The ?. lets Awake run even before the plugin logger exists.
            PennywisePlugin.Log?.LogInfo("Appearance pass: " + tinted + " hair renderer(s) tinted; original mesh/textures preserved.");
        }

        static string HierarchyPath(Transform t)
        {
            // Builds "Root/…/Name" by prepending each parent's name up to the top of the
            // hierarchy; a null transform gives an empty string.
            string path = t != null ? t.name : string.Empty;
            while (t != null && t.parent != null) { t = t.parent; path = t.name + "/" + path; }
            return path;
        }
    }
}
