/*
 * Drives a networked haunting entity that takes one of four forms: a floating balloon that trails
 * a player, a stalker that appears and then vanishes, a charging clown attack, or a bobbing decoy.
 * Setup or SetupDecoy must set the type, the target's Photon ViewID and a mode bitmask before
 * Start, because Start reads them once to configure the NavMeshAgent and launch the per-type
 * coroutines. The host runs movement, timers, collisions and phase changes, and announces each
 * step through PennywiseEventRouter. Other peers only play sounds and animations, and they apply
 * host poses received through ReceiveTransform. Balloon and stalker phases end in SpawnNextPhase,
 * which chooses the next appearance, counting stalks until an attack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace FenraLin;

/// <summary>
/// Unity adds a NavMeshAgent automatically, so Awake's GetComponent always finds one.
/// </summary>
[RequireComponent(typeof(NavMeshAgent))]
public class PennywiseController : MonoBehaviour
{
    public enum EnemyType { Balloon, Stalker, Clown, Decoy }
    /// <summary>
    /// Start branches on this once, so changing it afterwards does not reconfigure the agent or
    /// start a different lifecycle.
    /// </summary>
    public EnemyType Type = EnemyType.Balloon;

    private NavMeshAgent? _agent;
    private PlayerAvatar? _targetPlayer;
    /// <summary>
    /// Photon ViewID of the target player; RefreshTargetRef resolves it to _targetPlayer, so the
    /// reference can be rebuilt whenever the avatar is missing.
    /// </summary>
    private int _targetViewId;
    /// <summary>
    /// Counts stalk appearances so far; it is passed to every next phase and compared with
    /// StalksBeforeAttack, and it also picks the stalk clip.
    /// </summary>
    private int _stalkCount;
    /// <summary>
    /// Bitmask whose meaning depends on Type: for a stalker 1 = deadlights, 2 = dance, 4 =
    /// deadlights orbs, 8 = dance pose, 16 = flag forwarded with the deadlights broadcast; for a
    /// clown 1 = monster look, 2 = lethal, 4 = no wind-up delay.
    /// </summary>
    private int _mode;
    /// <summary>
    /// Set in Awake and used for the 90 s lifetime, the pop grace periods and the decoy bob phase;
    /// the balloon resets it on every target switch.
    /// </summary>
    private float _spawnTime;
    private Animator? _anim;
    private PennywiseAnimator? _procAnim;
    private AudioSource? _audioSrc;

    /// <summary>
    /// True once the clown's attack starts; while set, Update stops turning it toward the target
    /// and the host steers it with ChaseUpdate instead.
    /// </summary>
    private bool _charging;
    /// <summary>
    /// Latches true when the balloon first comes within 3 m; from then it only follows, and
    /// _balloonFollowTimer counts toward the 5 s pop.
    /// </summary>
    private bool _balloonFollowing;
    private float _balloonFollowTimer;

    // Synca de transform pentru non-host (monstru Host-only).
    private float _netSendTimer;
    /// <summary>
    /// Stays false until the first ReceiveTransform, so a non-host instance does not move before
    /// the host has sent a pose.
    /// </summary>
    private bool _hasNet;
    private Vector3 _netPos;
    private float _netYaw;
    private bool _wasHost;

    // Balonul alternează între stat pe loc și mers hotărât.
    private float _bTimer;
    private bool _bIdle;

    // Decoy.
    private bool _trap;
    /// <summary>
    /// Centre of the decoy's bobbing motion, captured in Start.
    /// </summary>
    private Vector3 _basePos;

    // Transport-friendly Setup methods
    public void Setup(int targetViewID, EnemyType type, int stalkCount, int mode)
    {
        _targetViewId = targetViewID;
        Type = type;
        _stalkCount = stalkCount;
        _mode = mode;
        RefreshTargetRef();
    }

    /// <summary>
    /// A trap decoy calls TriggerAmbush at its position when popped.
    /// </summary>
    public void SetupDecoy(bool trap)
    {
        Type = EnemyType.Decoy;
        _trap = trap;
    }

    /// <summary>
    /// Only stores the host's latest pose; SyncTransform blends toward it each frame on non-host
    /// peers.
    /// </summary>
    public void ReceiveTransform(Vector3 pos, float yaw)
    {
        _netPos = pos;
        _netYaw = yaw;
        _hasNet = true;
    }

    /// <summary>
    /// Builds a 3D AudioSource audible from 2 m to 25 m when none exists. Turning the hurt
    /// colliders off here keeps the entity harmless until AttackSequence enables them for a lethal
    /// attack.
    /// </summary>
    private void Awake()
    {
        _spawnTime = Time.time;
        _agent = GetComponent<NavMeshAgent>();
        _anim = GetComponent<Animator>();
        _audioSrc = GetComponent<AudioSource>();
        if (!_audioSrc)
        {
            _audioSrc = gameObject.AddComponent<AudioSource>();
            _audioSrc.spatialBlend = 1f;
            _audioSrc.minDistance = 2f;
            _audioSrc.maxDistance = 25f;
        }

        _audioSrc.volume = PennywiseConfig.Volume.Value;
        SetKillEnabled(false);
    }

    private void Start()
    {
        RefreshTargetRef();
        _wasHost = PennywisePlugin.IsHost();
        _netPos = transform.position;
        // Starts at 50–100% of the relocate interval, so an interval of 10 s gives a first switch
        // after 5–10 s.
        _bTimer = UnityEngine.Random.Range(0.5f, 1f) * PennywiseConfig.BalloonRelocateInterval.Value;
        if (_targetPlayer) PennywisePlugin.Log.LogInfo($"Spawned {Type} (mode {_mode}). Target: {_targetPlayer.name} (ViewID {_targetViewId})");

        // Facing is set by hand with LookAt or from velocity; only the balloon hands rotation back
        // to the agent.
        if (_agent) _agent.updateRotation = false;

        if (Type == EnemyType.Stalker || Type == EnemyType.Clown)
        {
            _procAnim = gameObject.AddComponent<PennywiseAnimator>();
        }

        switch (Type)
        {
            case EnemyType.Balloon:
                // The balloon needs the host and a NavMesh position. The host destroys a balloon
                // that has neither, and non-hosts disable the agent and rely on transform sync.
                if (_agent && PennywisePlugin.IsHost() && _agent.isOnNavMesh)
                {
                    _agent.enabled = true;
                    _agent.speed = PennywisePlugin.BalloonSpeed;
                    _agent.stoppingDistance = 2f;
                    _agent.baseOffset = 0.6f;
                    _agent.updateRotation = true;
                }
                else
                {
                    // Pe NavMesh e obligatoriu: fara pozitie de pe mesh nu exista balon.
                    if (PennywisePlugin.IsHost()) Destroy(gameObject);
                    else if (_agent) _agent.enabled = false;
                }
                break;
            case EnemyType.Decoy:
                if (_agent) _agent.enabled = false;
                _basePos = transform.position;
                // Each decoy expires after a random 25–50 s unless popped sooner.
                _decoyLifetime = UnityEngine.Random.Range(25f, 50f);
                break;
            case EnemyType.Stalker:
                // Dance takes priority over the stalk clip. The clip index wraps, so with 5 clips
                // the 7th stalk (_stalkCount 7) plays clip 2.
                if ((_mode & 2) != 0)
                {
                    StartDance();
                }
                else if (PennywisePlugin.StalkClips.Count > 0)
                {
                    _audioSrc.PlayOneShot(PennywisePlugin.StalkClips[_stalkCount % PennywisePlugin.StalkClips.Count]);
                }

                if (_agent)
                {
                    _agent.enabled = true;
                    // Speed 0 keeps the stalker standing where it spawned.
                    _agent.speed = 0f;
                    _agent.baseOffset = 0f;
                }

                if ((_mode & 1) != 0)
                {
                    GlowEyes();
                    if ((_mode & 4) != 0 && _procAnim)
                    {
                        _procAnim.SetDeadlights(true);
                    }
                    if ((_mode & 8) != 0 && _procAnim)
                    {
                        _procAnim.SetDance(true, 0);
                    }
                }

                // Only the host times the stalk and spawns the next phase, so exactly one
                // transition is broadcast.
                if (PennywisePlugin.IsHost())
                {
                    StartCoroutine(StalkLifeCycle());
                }
                break;
            case EnemyType.Clown:
                if (_agent)
                {
                    // Only the host moves the clown through the agent; other peers see it through
                    // SyncTransform.
                    _agent.enabled = PennywisePlugin.IsHost();
                    _agent.baseOffset = 0f;
                    if (_agent.enabled) _agent.speed = 0f;
                }
                // Runs on every peer so the sound, animation and kill colliders happen locally;
                // the chase loop inside runs only on the host.
                StartCoroutine(AttackSequence());
                break;
        }
    }

    private void Update()
    {
        // Read every frame rather than cached, because the host role can change during play.
        bool host = PennywisePlugin.IsHost();
        if (host && !_wasHost)
        {
            _wasHost = true;
        }

        // Decoys skip targeting, the 90 s limit and sync; each peer bobs its own copy around
        // _basePos.
        if (Type == EnemyType.Decoy) { DecoyUpdate(host); return; }

        // Retries the ViewID lookup each frame while the avatar is missing.
        if (!_targetPlayer) RefreshTargetRef();

        // The host retargets everything but a clown. With _targetPlayer null every player is a
        // candidate, so an empty player list ends the haunt through the despawn broadcast.
        if (!_targetPlayer && host && Type != EnemyType.Clown)
        {
            PickNewTarget();
            if (!_targetPlayer) { PennywiseEventRouter.BroadcastDespawn(); return; }
        }

        // Hard 90 s lifetime for everything but balloons; a balloon's _spawnTime is reset on each
        // target switch.
        if (Type != EnemyType.Balloon && Time.time - _spawnTime > 90f) { Destroy(gameObject); return; }

        if (_targetPlayer)
        {
            // The stalker always faces the target, the clown only before charging, and the balloon
            // only on the host, since other peers get its rotation from sync. The Y flattening
            // keeps the turn to yaw only.
            if (Type == EnemyType.Stalker || (Type == EnemyType.Clown && !_charging) || (Type == EnemyType.Balloon && host))
            {
                Vector3 dir = _targetPlayer.transform.position; dir.y = transform.position.y;
                // Skips turning within 0.1 m horizontally (0.01 squared), where LookAt would get a
                // near-zero direction.
                if ((dir - transform.position).sqrMagnitude > 0.01f) transform.LookAt(dir);
            }
        }

        if (Type == EnemyType.Balloon && host) BalloonLogic();

        // Host-only chase while charging; with updateRotation off, facing follows the agent's
        // velocity once it exceeds about 0.32 m/s.
        if (host && Type == EnemyType.Clown && _charging && _agent && _agent.enabled && _agent.isOnNavMesh && _targetPlayer)
        {
            ChaseUpdate();
            if (_agent.velocity.sqrMagnitude > 0.1f) transform.rotation = Quaternion.LookRotation(_agent.velocity);
        }

        // Stalkers are not synced because they do not move after spawning.
        if (Type != EnemyType.Stalker) SyncTransform(host);
    }

    /// <summary>
    /// Search state for the clown chase; _gaveUp is set by AttackSequence once searching the last
    /// known spot fails.
    /// </summary>
    private Vector3 _lastKnown;
    private float _unseen;
    private bool _searching;
    private bool _gaveUp;

    /// <summary>
    /// Urmărire care pierde ţinta dacă nu o mai vede mai mult de LoseTrackSeconds
    /// şi caută atunci ultima poziţie cunoscută.
    /// Imediat ce ţinta e din nou văzută, vânătoarea se reia.
    /// </summary>
    private void ChaseUpdate()
    {
        // The target counts as tracked when within 6 m, when CanSee passes, or always if
        // LoseTrackSeconds is 0 or less. With 3 s, after more than 3 s unseen the agent heads to
        // _lastKnown until the target is tracked again.
        Vector3 tp = _targetPlayer!.transform.position;
        float lose = PennywiseConfig.LoseTrackSeconds.Value;
        if (lose <= 0f || Vector3.Distance(transform.position, tp) < 6f || CanSee(tp))
        {
            _lastKnown = tp; _unseen = 0f; _searching = false;
        }
        else
        {
            _unseen += Time.deltaTime;
            if (_unseen > lose && !_searching)
            {
                _searching = true;
                PennywisePlugin.Log.LogInfo("Chase: lost track of the target, searching last known position.");
            }
        }
        _agent.SetDestination(_searching ? _lastKnown : tp);
    }

    /// <summary>
    /// Rays from eye height 1.4 m to the target's chest at 1.2 m, starting 0.6 m out to skip the
    /// entity's own colliders. A hit blocks only if it is more than 1.2 m short of the target, so
    /// the target's own body doesn't count: at dist 10 a hit at 7 m (7.6 &lt; 8.8) blocks, while
    /// one at 8.5 m (9.1) does not.
    /// </summary>
    private bool CanSee(Vector3 tp)
    {
        Vector3 o = transform.position + Vector3.up * 1.4f, t = tp + Vector3.up * 1.2f;
        Vector3 d = t - o; float dist = d.magnitude;
        if (dist < 1f) return true;
        if (Physics.Linecast(o + d.normalized * 0.6f, t, out RaycastHit h, ~0, QueryTriggerInteraction.Ignore)
            && 0.6f + h.distance < dist - 1.2f)
            return false; // ceva solid intre el si tinta
        return true;
    }

    private float _decoyLifetime;
    private bool _decoyPopped;
    /// <summary>
    /// Bobs ±0.15 m and spins 20°/s. Adding _spawnTime to the sine phase keeps several decoys out
    /// of step. The host expires the decoy once, as an unpopped despawn.
    /// </summary>
    private void DecoyUpdate(bool host)
    {
        transform.position = _basePos + Vector3.up * (Mathf.Sin(Time.time * 1.3f + _spawnTime) * 0.15f);
        transform.Rotate(0f, 20f * Time.deltaTime, 0f);
        if (host && !_decoyPopped && Time.time - _spawnTime > _decoyLifetime)
        {
            _decoyPopped = true;
            PennywiseEventRouter.BroadcastDecoyDespawn(false, transform.position);
        }
    }

    /// <summary>
    /// _decoyPopped makes collisions and expiry broadcast a single despawn; a trap also starts an
    /// ambush at the same spot.
    /// </summary>
    private void PopDecoy()
    {
        if (_decoyPopped) return;
        _decoyPopped = true;
        Vector3 at = transform.position;
        PennywiseEventRouter.BroadcastDecoyDespawn(true, at);
        if (_trap) PennywisePlugin.TriggerAmbush(at);
    }

    /// <summary>
    /// The host sends the pose every 0.1 s. Peers snap when more than 6 m off (36 is 6 squared),
    /// otherwise they blend: at 60 fps the position factor is 0.2 per frame.
    /// </summary>
    private void SyncTransform(bool host)
    {
        if (host)
        {
            _netSendTimer += Time.deltaTime;
            if (_netSendTimer >= 0.1f)
            {
                _netSendTimer = 0f;
                PennywiseEventRouter.BroadcastTransform(transform.position, transform.eulerAngles.y);
            }
        }
        else if (_hasNet)
        {
            if ((transform.position - _netPos).sqrMagnitude > 36f) transform.position = _netPos; // snap peste 6 m
            transform.position = Vector3.Lerp(transform.position, _netPos, Mathf.Clamp01(12f * Time.deltaTime));
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, _netYaw, 0f), Mathf.Clamp01(10f * Time.deltaTime));
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Host-only pop by items or valuables, after a 2 s grace for decoys and 5 s for balloons.
        if (PennywisePlugin.IsHost() && Type == EnemyType.Decoy
            && Time.time >= _spawnTime + 2f && IsValidPopObject(collision.gameObject))
            PopDecoy();
        if (PennywisePlugin.IsHost() && Type == EnemyType.Balloon && Time.time >= _spawnTime + 5f && IsValidPopObject(collision.gameObject))
        {
            PopBalloon();
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // Same rules for trigger contacts, so both solid and trigger colliders can pop.
        if (PennywisePlugin.IsHost() && Type == EnemyType.Decoy
            && Time.time >= _spawnTime + 2f && IsValidPopObject(other.gameObject))
            PopDecoy();
        if (PennywisePlugin.IsHost() && Type == EnemyType.Balloon && Time.time >= _spawnTime + 5f && IsValidPopObject(other.gameObject))
        {
            PopBalloon();
        }
    }

    private bool IsValidPopObject(GameObject obj)
    {
        // Searches parents, so touching any child collider of an item or valuable counts.
        return obj.GetComponentInParent<Item>() != null || obj.GetComponentInParent<ValuableObject>() != null;
    }

    /// <summary>
    /// Popping ends the whole haunt, unlike the follow timeout, which moves on to a stalk phase.
    /// </summary>
    private void PopBalloon()
    {
        PlayPopSound();
        PennywiseEventRouter.BroadcastDespawn();
        PennywisePlugin.CancelHaunt();
        Destroy(gameObject);
    }

    /// <summary>
    /// After coming within 3 m the balloon keeps following for 5 s, then pops and spawns the first
    /// non-attack phase. Every SwitchTargetTime seconds it retargets, and resetting _spawnTime also
    /// restarts the 5 s pop grace.
    /// </summary>
    private void BalloonLogic()
    {
        if (!_agent || !_agent.enabled || !_agent.isOnNavMesh || !_targetPlayer) return;

        BalloonMovement();
        if (_balloonFollowing)
        {
            _balloonFollowTimer += Time.deltaTime;
            if (_balloonFollowTimer > 5f)
            {
                PlayPopSound();
                SpawnNextPhase(false);
                Destroy(gameObject);
            }
        }
        else if (Vector3.Distance(transform.position, _targetPlayer.transform.position) < 3f)
        {
            _balloonFollowing = true;
            _balloonFollowTimer = 0f;
        }

        if (Time.time - _spawnTime > PennywisePlugin.SwitchTargetTime)
        {
            PickNewTarget();
            _spawnTime = Time.time; // Reset timer
        }
    }

    private void FollowTarget()
    {
        // Aims 1.5 m to the player's right rather than at the player, so the balloon trails beside
        // them.
        _agent.SetDestination(_targetPlayer.transform.position + _targetPlayer.transform.right * 1.5f);
    }

    private void BalloonMovement()
    {
        float interval = PennywiseConfig.BalloonRelocateInterval.Value;
        // An interval of 0 or less, or an active follow, disables the idle cycle.
        if (_balloonFollowing || interval <= 0f)
        {
            FollowTarget();
            return;
        }

        _bTimer -= Time.deltaTime;
        // Each expiry flips between idle and moving for a new 50–100% of the interval: an interval
        // of 8 gives 4–8 s phases. Entering idle teleports the balloon 60% of the time.
        if (_bTimer <= 0f)
        {
            _bIdle = !_bIdle;
            _bTimer = UnityEngine.Random.Range(0.5f, 1f) * interval;
            if (_bIdle && UnityEngine.Random.value < 0.6f) RelocateBalloon();
        }

        if (_bIdle)
        {
            if (_agent.hasPath) _agent.ResetPath();
        }
        else FollowTarget();
    }

    private void RelocateBalloon()
    {
        // Prefers a point 10–25 m away in the target's sight, then any valid far point; Warp
        // returns false on failure, so only real moves are logged.
        Vector3? pt = PennywisePlugin.GetSightPoint(_targetPlayer!, 10f, 25f)
                      ?? PennywisePlugin.GetValidFarPoint(_targetPlayer!.transform.position, 10f, 25f);
        if (pt.HasValue && _agent!.Warp(pt.Value))
            PennywisePlugin.Log.LogInfo("Balloon relocated.");
    }

    private void PlayPopSound()
    {
        if (PennywisePlugin.BalloonPopClip != null)
        {
            // PlayClipAtPoint uses its own temporary source, so the pop stays audible after this
            // object is destroyed.
            AudioSource.PlayClipAtPoint(PennywisePlugin.BalloonPopClip, transform.position, PennywiseConfig.Volume.Value);
        }
    }

    private void StartDance()
    {
        // The seed depends only on the target ViewID and stalk count, so every peer picks the same
        // dance and clip without extra messages: ViewID 1001 and stalk 2 give 31070, which picks
        // clip 2 of 4. Mathf.Abs keeps the index non-negative.
        int seed = _targetViewId * 31 + _stalkCount * 17 + 5;
        if (_procAnim) _procAnim.SetDance(true, seed);
        List<AudioClip> src = PennywisePlugin.DanceClips.Count > 0
            ? PennywisePlugin.DanceClips : PennywiseVoice.ChildClips;
        if (src.Count > 0) _audioSrc.PlayOneShot(src[Mathf.Abs(seed) % src.Count]);
        PennywisePlugin.Log.LogInfo($"Pennywise dance started (seed {seed}).");
    }

    private IEnumerator DanceLifeCycle()
    {
        yield return new WaitForSeconds(PennywiseConfig.DanceDuration.Value);
        _stalkCount++;
        SpawnNextPhase(_stalkCount >= PennywisePlugin.StalksBeforeAttack);
        Destroy(gameObject);
    }

    private void GlowEyes()
    {
        // Only renderers named exactly "FINAL Eyes" are changed. Emission values above 1 give HDR
        // glow, and each renderer's failure is logged separately so the rest still glow.
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            if (r.name != "FINAL Eyes")
                continue;
            try
            {
                var m = r.material;
                m.color = new Color(1f, 0.55f, 0.05f);
                if (m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", new Color(3f, 1.5f, 0.2f));
                }
            }
            catch (Exception e) { PennywisePlugin.Log.LogWarning($"GlowEyes failed: {e.Message}"); }
        }
    }

    /// <summary>
    /// Adevărat dacă ţinta priveşte spre Pennywise (sub 30°, până la 45 m) şi nimic nu blochează vederea.
    /// </summary>
    private bool IsSeenByTarget()
    {
        if (!_targetPlayer) return false;
        // Uses the player's transform forward from head height 1.5 m. If the ray hits something,
        // it counts as seen only when that hit belongs to this entity's hierarchy.
        Vector3 origin = _targetPlayer.transform.position + Vector3.up * 1.5f;
        Vector3 to = transform.position + Vector3.up * 1.2f;
        Vector3 dir = to - origin;
        if (dir.magnitude > 45f) return false;
        if (Vector3.Angle(_targetPlayer.transform.forward, dir) > 30f) return false;
        if (Physics.Linecast(origin + dir.normalized * 0.4f, to, out RaycastHit h, ~0, QueryTriggerInteraction.Ignore))
            return h.transform.IsChildOf(transform);
        return true;
    }

    private IEnumerator StalkLifeCycle()
    {
        // Dance mode wins over deadlights, and both replace the plain stalk timer.
        if ((_mode & 2) != 0)
        {
            yield return DanceLifeCycle();
            yield break;
        }

        if ((_mode & 1) != 0)
        {
            yield return DeadlightsLifeCycle();
            yield break;
        }

        float timer = 0f;
        float seenTimer = 0f;
        float duration = PennywiseConfig.StalkingDuration.Value;
        while (timer < duration)
        {
            timer += Time.deltaTime;
            // Seen time builds while watched and drains while not, so 1 s seen and then 0.5 s
            // unseen leaves 0.5 s. Vanishing needs more than 1.2 s of net watching.
            if (PennywiseConfig.EnableSeenDespawn.Value && IsSeenByTarget()) seenTimer += Time.deltaTime;
            else seenTimer = Mathf.Max(0f, seenTimer - Time.deltaTime);
            if (seenTimer > 1.2f) { PennywisePlugin.Log.LogInfo("Pennywise vanished: seen by target."); break; }
            yield return null;
        }

        _stalkCount++;
        SpawnNextPhase(_stalkCount >= PennywisePlugin.StalksBeforeAttack);
        Destroy(gameObject);
    }

    private IEnumerator DeadlightsLifeCycle()
    {
        // Bit 16 of the mode is forwarded with the broadcast. After the wait, an ally within 12 m
        // ends the haunt; otherwise a monster attack is forced, skipping the deadlights roll.
        float deadlightsDuration = PennywiseConfig.DeadlightsDuration.Value;
        PennywiseEventRouter.BroadcastDeadlights(_targetViewId, deadlightsDuration, (_mode & 16) != 0);
        yield return new WaitForSeconds(deadlightsDuration);

        if (_targetPlayer && PennywisePlugin.HasAllyNear(_targetPlayer, 12f))
        {
            PennywisePlugin.Log.LogInfo("Deadlights ended: target survived (ally nearby).");
            PennywiseEventRouter.BroadcastDespawn();
            yield break;
        }

        PennywisePlugin.Log.LogInfo("Deadlights ended: attack.");
        SpawnNextPhase(true, true);
        Destroy(gameObject);
    }

    private IEnumerator AttackSequence()
    {
        // Bit 4 skips the 2 s wind-up.
        if ((_mode & 4) == 0)
        {
            yield return new WaitForSeconds(2f);
        }
        if (PennywisePlugin.AttackClip != null) _audioSrc.PlayOneShot(PennywisePlugin.AttackClip);
        _charging = true;
        if (_anim) _anim.SetBool("attack", true);
        bool willKill = (_mode & 2) != 0;
        if ((_mode & 1) != 0 && _procAnim) _procAnim.SetMonster(true);
        if (willKill) SetKillEnabled(true);

        // Monstrul e Host-only: agentul/cursa de kill ruleaza doar pe Host,
        // celelalte parti il vad prin synca de transform.
        bool host = PennywisePlugin.IsHost();
        // High acceleration, no braking and zero stopping distance make the host's agent charge
        // straight through to the player.
        if (host && _agent && _agent.enabled && _agent.isOnNavMesh)
        {
            _agent.isStopped = false;
            _agent.speed = PennywisePlugin.AttackSpeedValue;
            _agent.acceleration = 200f;
            _agent.angularSpeed = 720f;
            _agent.stoppingDistance = 0f;
            _agent.autoBraking = false;
            _agent.updateRotation = false;
        }
        else if (host && _targetPlayer)
        {
            // Without a usable agent the host places the clown on the player at once.
            transform.position = _targetPlayer.transform.position;
        }

        if (host)
        {
            float timer = 0f;
            float atLast = 0f;
            float chase = PennywiseConfig.ChaseDuration.Value; // urmărire finită
            float stopDst = willKill ? 1.5f : 4f;   // când e jumpscare fără sânge, se oprește în fața jucătorului
            _lastKnown = _targetPlayer ? _targetPlayer.transform.position : transform.position;

            // The loop ends when the chase time runs out, the target is gone, or the clown is
            // within 1.5 m (lethal) or 4 m (bluff). While searching, 2 s spent within 2 m of the
            // last known spot ends the chase as given up.
            while (timer < chase && _targetPlayer && Vector3.Distance(transform.position, _targetPlayer.transform.position) >= stopDst)
            {
                timer += Time.deltaTime;
                if (_searching && Vector3.Distance(transform.position, _lastKnown) < 2f)
                {
                    atLast += Time.deltaTime;
                    if (atLast > 2f) { _gaveUp = true; break; } // a căutat degeaba: renunţă liniştit
                }
                yield return null;
            }

            // Bluf sau ţintă pierdută: Pennywise se opreşte, iar apoi dispare.
            if (!willKill || _gaveUp) StopChase();

            yield return new WaitForSeconds(1f);

            // Counts a kill only for a lethal attack whose target is dead after that wait.
            if (willKill && PennywisePlugin.IsDead(_targetPlayer))
            {
                PennywisePlugin.MarkKillAchieved();
            }

            // The attack always ends with a despawn, whether it was a kill, a bluff or a lost
            // target.
            PennywiseEventRouter.BroadcastDespawn();
        }
    }

    /// <summary>
    /// Blufa terminată: monstrul se opreşte pe loc, iar hitbox-ul mortal se dezactivează.
    /// </summary>
    private void StopChase()
    {
        // Clearing _charging stops ChaseUpdate in Update and lets the clown face the target again.
        _charging = false;
        SetKillEnabled(false);
        if (_agent && _agent.enabled && _agent.isOnNavMesh)
        {
            _agent.isStopped = true;
            _agent.ResetPath();
            _agent.velocity = Vector3.zero;
        }
        PennywisePlugin.Log.LogInfo("Attack ended as a bluff: Pennywise stopped, kill collider off.");
    }

    private void SetKillEnabled(bool on)
    {
        // Includes inactive children and every collider on each HurtCollider's object.
        foreach (HurtCollider c in GetComponentsInChildren<HurtCollider>(true))
        {
            c.enabled = on;
            foreach (Collider f in c.GetComponents<Collider>()) f.enabled = on;
        }
    }

    private void SpawnNextPhase(bool isAttack, bool forceMonster = false)
    {
        // Picks the next appearance and where it happens, then broadcasts it; it does nothing
        // without a target.
        if (!_targetPlayer) return;
        Vector3 targetPos = _targetPlayer.transform.position;

        if (isAttack)
        {
            // Attacks may first become a deadlights stalk 5–12 m away with randomly added orb,
            // dance and tint bits; if no point is found they fall through to a monster attack.
            if (!forceMonster && UnityEngine.Random.value < PennywiseConfig.DeadlightsChance.Value)
            {
                // Deadlights apare aproape, în câmpul vizual al ţintei.
                Vector3? pt = PennywisePlugin.GetSightPoint(_targetPlayer, 5f, 10f)
                              ?? PennywisePlugin.GetValidFarPoint(targetPos, 5f, 12f);
                if (pt.HasValue)
                {
                    int modeFlags = 1;
                    if (UnityEngine.Random.value < PennywiseConfig.DeadlightsOrbsChance.Value) modeFlags |= 4;
                    if (UnityEngine.Random.value < PennywiseConfig.DeadlightsDanceChance.Value) modeFlags |= 8;
                    if (UnityEngine.Random.value < PennywiseConfig.DeadlightsScreenTintChance.Value) modeFlags |= 16;

                    PennywiseEventRouter.BroadcastStalk(pt.Value, Quaternion.identity, _targetViewId, _stalkCount, modeFlags);
                    return;
                }
            }
            Vector3 farPoint = PennywisePlugin.GetValidFarPoint(targetPos, 8f, 999f) ?? targetPos; // Aparition point must be strictly >8m
            // A forced monster always gets bit 1. Bit 2 makes the attack lethal: with BluffChance
            // 0.3, about 70% of attacks are lethal.
            int mode = (forceMonster || UnityEngine.Random.value < PennywiseConfig.TransformationChance.Value) ? 1 : 0;
            if (PennywiseConfig.LethalAttacks.Value && UnityEngine.Random.value > PennywiseConfig.BluffChance.Value) mode |= 2;

            PennywiseEventRouter.BroadcastAttack(farPoint, Quaternion.identity, _targetViewId, mode);
        }
        else
        {
            Vector3? dancePt = null;
            // A successful dance roll spawns a mode-2 stalk 10–25 m away if a point exists;
            // otherwise the plain stalk roll follows.
            if (UnityEngine.Random.value < PennywiseConfig.DanceChance.Value)
            {
                dancePt = PennywisePlugin.GetSightPoint(_targetPlayer, 10f, 25f) ?? PennywisePlugin.GetValidFarPoint(targetPos, 12f, 25f);
                if (dancePt.HasValue)
                {
                    PennywiseEventRouter.BroadcastStalk(dancePt.Value, Quaternion.identity, _targetViewId, _stalkCount, 2);
                    return;
                }
            }

            Vector3? p = null;
            float r = UnityEngine.Random.value;
            float cJump = PennywiseConfig.JumpscareChance.Value;
            float cCorr = PennywiseConfig.CorridorAppearanceChance.Value;
            float cDark = PennywiseConfig.DarkAppearanceChance.Value;

            // One roll against cumulative bands: with chances 0.2, 0.3 and 0.2, r < 0.2 appears
            // behind the player, r < 0.5 in view 15–35 m away, r < 0.7 in a dark spot, and
            // anything else uses the fallback.
            if (r < cJump)
            {
                p = PennywisePlugin.GetBehindPoint(_targetPlayer, 4f, 8f);
            }
            else if (r < cJump + cCorr)
            {
                p = PennywisePlugin.GetSightPoint(_targetPlayer, 15f, 35f);
            }
            else if (r < cJump + cCorr + cDark)
            {
                p = PennywisePlugin.GetDarkPoint(_targetPlayer, 8f, 30f);
            }

            // When a band finds no point, or none matched, any valid point at least 15 m away is
            // used, with the target's own position as the last fallback.
            if (!p.HasValue) p = PennywisePlugin.GetValidFarPoint(targetPos, 15f, 999f);

            PennywiseEventRouter.BroadcastStalk(p ?? targetPos, Quaternion.identity, _targetViewId, _stalkCount, 0);
        }
    }

    private void PickNewTarget()
    {
        // Excludes the current target, so with only one player the target is kept.
        List<PlayerAvatar> candidates = PennywisePlugin.GetPlayers()
                                                       .Where(p => p != _targetPlayer)
                                                       .ToList();

        if (candidates.Count == 0) return; // No other players

        _targetPlayer = candidates[UnityEngine.Random.Range(0, candidates.Count)];
        _targetViewId = _targetPlayer.photonView.ViewID;
        
        PhotonView monsterView = GetComponent<PhotonView>();
        // Sends 0 as the monster id when this object has no PhotonView.
        PennywiseEventRouter.BroadcastNewTarget(monsterView ? monsterView.ViewID : 0, _targetViewId);
    }

    public void SetNewTargetClient(int newTargetID)
    {
        _targetViewId = newTargetID;
        RefreshTargetRef();
    }

    private void RefreshTargetRef()
    {
        // Linear search by ViewID; null when that avatar isn't present, which Update retries.
        _targetPlayer = PennywisePlugin.GetPlayers().FirstOrDefault(p => p.photonView.ViewID == _targetViewId);
    }
}
