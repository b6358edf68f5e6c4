/*
 * Keeps one enemy object and one decoy balloon in step across a Photon room. Each Broadcast method
 * builds the object or effect on the calling client, then raises an event to the other clients.
 * OnEvent drops codes 60 to 69 unless the master client sent them, and feeds the payload to the
 * same local helpers. The two static GameObject fields are shared by every instance and are
 * destroyed on scene load, room exit and master switch. The event callback is registered once per
 * join or scene load and removed on disable or leave.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine.SceneManagement;

namespace FenraLin;

public class PennywiseEventRouter : MonoBehaviourPunCallbacks, IOnEventCallback
{
/// <summary>
/// OnEvent's master check covers codes from EvSpawnBalloon to EvDecoyDespawn, so these values must
/// stay contiguous; a code outside 60 to 69 would skip that check.
/// </summary>
internal const byte EvSpawnBalloon = 60;
internal const byte EvAttack = 61;
internal const byte EvDespawn = 62;
internal const byte EvNewTarget = 63;
internal const byte EvStalk = 64;
internal const byte EvTransform = 65;
internal const byte EvDeadlights = 66;
internal const byte EvVoice = 67;
internal const byte EvDecoy = 68;
internal const byte EvDecoyDespawn = 69;

/// <summary>
/// Static, so AddCallbackTarget runs at most once however many instances call EnsureCallbackHooked,
/// until OnDisable or OnLeftRoom clears it.
/// </summary>
static bool _callbackHooked;

/// <summary>
/// Each client holds at most one enemy; CreateLocal and the despawn paths destroy the old one
/// before anything else.
/// </summary>
static GameObject _activeEnemy;
static GameObject _decoy;
internal static bool HasActiveEnemy => _activeEnemy != null;
internal static bool HasActiveDecoy => _decoy != null;

void OnEnable()
{
    SceneManager.sceneLoaded += OnSceneLoaded;
}

void OnDisable()
{
    SceneManager.sceneLoaded -= OnSceneLoaded;
    if (_callbackHooked) PhotonNetwork.RemoveCallbackTarget(this);
    _callbackHooked = false;
}

public override void OnJoinedRoom()
{
    EnsureCallbackHooked();
}

/// <summary>
/// Later events are only accepted from the new master, so objects built from the previous master's
/// events are removed.
/// </summary>
public override void OnMasterClientSwitched(Player newMasterClient)
{
    if (_activeEnemy) Destroy(_activeEnemy);
    if (_decoy) Destroy(_decoy);
    PennywisePlugin.Log.LogInfo("Master client switched: active Pennywise removed.");
}

public override void OnLeftRoom()
{
    if (_callbackHooked) { PhotonNetwork.RemoveCallbackTarget(this); _callbackHooked = false; }
    if (_activeEnemy) Destroy(_activeEnemy);
    if (_decoy) Destroy(_decoy);
}

void OnSceneLoaded(Scene s, LoadSceneMode m)
{
    if (_activeEnemy) Destroy(_activeEnemy);
    if (_decoy) Destroy(_decoy);
    // Re-registers the callback after a scene change while still in a room; the flag makes a
    // repeat call harmless.
    if (PhotonNetwork.InRoom) EnsureCallbackHooked();
}

void EnsureCallbackHooked()
{
    if (_callbackHooked) return;
    PhotonNetwork.AddCallbackTarget(this);
    _callbackHooked = true;
}

/// <summary>
/// Receivers is Others because the caller has already built the result locally. Outside a room
/// nothing is sent, but the local call before Raise still runs.
/// </summary>
static void Raise(byte code, object data, bool reliable = true)
{
    if (!PhotonNetwork.InRoom) return;
    PhotonNetwork.RaiseEvent(code, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others },
        reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
}

internal static void BroadcastSpawnBalloon(Vector3 pos, Quaternion rot, int targetID)
{
    CreateLocal(pos, rot, targetID, PennywiseController.EnemyType.Balloon, 0, 0);
    // The payload order must match the indices OnEvent reads for this code.
    Raise(EvSpawnBalloon, new object[] { pos, rot, targetID });
}

internal static void BroadcastStalk(Vector3 pos, Quaternion rot, int targetID, int count, int mode = 0)
{
    CreateLocal(pos, rot, targetID, PennywiseController.EnemyType.Stalker, count, mode);
    Raise(EvStalk, new object[] { pos, rot, targetID, count, mode });
}

internal static void BroadcastAttack(Vector3 pos, Quaternion rot, int targetID, int mode = 0)
{
    CreateLocal(pos, rot, targetID, PennywiseController.EnemyType.Clown, 0, mode);
    Raise(EvAttack, new object[] { pos, rot, targetID, mode });
}

internal static void BroadcastDecoySpawn(Vector3 pos, bool trap)
{
    CreateDecoyLocal(pos, trap);
    // The trap flag is not sent, so remote clients always build the decoy with trap false.
    Raise(EvDecoy, new object[] { pos });
}

internal static void BroadcastDecoyDespawn(bool popped, Vector3 pos)
{
    HandleDecoyDespawn(popped, pos);
    Raise(EvDecoyDespawn, new object[] { popped, pos });
}

internal static void ClearDecoy()
{
    // Broadcasts a non-popped despawn at the decoy's current position; does nothing when no decoy
    // exists.
    if (_decoy) BroadcastDecoyDespawn(false, _decoy.transform.position);
}

static void HandleDecoyDespawn(bool popped, Vector3 pos)
{
    if (popped) PennywisePlugin.PlayPopAt(pos);
    if (_decoy) Destroy(_decoy);
}

static void CreateDecoyLocal(Vector3 pos, bool trap)
{
    if (_decoy) Destroy(_decoy);
    if (!PennywisePlugin.BalloonPrefab)
    {
        PennywisePlugin.Log.LogWarning("CreateDecoyLocal: balloon prefab missing.");
        return;
    }
    _decoy = Instantiate(PennywisePlugin.BalloonPrefab, pos, Quaternion.identity);
    var c = _decoy.GetComponent<PennywiseController>();
    if (c) c.SetupDecoy(trap);
}

internal static void BroadcastTransform(Vector3 pos, float yaw)
{
    // Sent unreliably and not applied locally; receivers pass it to the active enemy's
    // ReceiveTransform and drop it if they have no enemy.
    Raise(EvTransform, new object[] { pos, yaw }, false);
}

internal static void BroadcastDeadlights(int targetViewId, float duration, bool tint)
{
    HandleDeadlights(targetViewId, duration, tint);
    Raise(EvDeadlights, new object[] { targetViewId, duration, tint }, true);
}

internal static void BroadcastVoice(int targetViewId, int cat, int idx, float pitch)
{
    PennywiseVoice.PlayLocal(targetViewId, cat, idx, pitch);
    Raise(EvVoice, new object[] { targetViewId, cat, idx, pitch }, true);
}

static void HandleDeadlights(int targetViewId, float duration, bool tint)
{
    // Every client runs this, but only the client whose own view matches targetViewId triggers the
    // effect.
    var av = PennywisePlugin.GetPlayers()
        .FirstOrDefault(x => x.photonView.ViewID == targetViewId);
    if (av != null && av.photonView.IsMine && DeadlightsEffect.Instance != null)
        DeadlightsEffect.Instance.Trigger(duration, tint);
}

internal static void BroadcastDespawn()
{
    if (_activeEnemy) Destroy(_activeEnemy);
    Raise(EvDespawn, null, true);
}

internal static void BroadcastNewTarget(int enemyPhotonID, int newTargetID)
{
    // Only the second payload element is read by receivers; enemyPhotonID travels but is not used
    // there.
    if (_activeEnemy)
        _activeEnemy.GetComponent<PennywiseController>()?.SetNewTargetClient(newTargetID);
    Raise(EvNewTarget, new object[] { enemyPhotonID, newTargetID });
}

static void CreateLocal(Vector3 pos, Quaternion rot, int targetID,
    PennywiseController.EnemyType type, int stalkCount, int mode)
{
    // The old enemy is destroyed even if the scene check or prefab check below then stops
    // creation.
    if (_activeEnemy) Destroy(_activeEnemy);

    var sceneName = SceneManager.GetActiveScene().name.ToLower();
    // The scene name is lowercased first, so "MainMenu" matches "menu" and no enemy is built.
    if (sceneName.Contains("menu") || sceneName.Contains("loader") || sceneName.Contains("intro")) return;

    var prefab = (type == PennywiseController.EnemyType.Balloon)
        ? PennywisePlugin.BalloonPrefab
        : PennywisePlugin.PennywisePrefab;
    if (!prefab)
    {
        PennywisePlugin.Log.LogWarning($"CreateLocal({type}): prefab missing.");
        return;
    }

    // Snaps the spawn point to the nearest NavMesh point within 5 units; if none is found, the raw
    // position is kept.
    if (NavMesh.SamplePosition(pos, out var hit, 5.0f, NavMesh.AllAreas)) pos = hit.position;

    _activeEnemy = Instantiate(prefab, pos, rot);

    var agent = _activeEnemy.GetComponent<NavMeshAgent>();
    if (agent)
    {
        agent.enabled = true;
        // If Warp fails, the agent is placed 3 units behind the target player. A player at (0,0,0)
        // facing +Z gives (0,0,-3), which is then sampled within 5 units; with no NavMesh there,
        // the player's own position is used. If the target player is not found, the agent is left
        // where it was instantiated.
        if (!agent.Warp(pos))
        {
            var player = PennywisePlugin.GetPlayers()
                .FirstOrDefault(p => p.photonView.ViewID == targetID);
            if (player)
            {
                var fallback = player.transform.position - player.transform.forward * 3f;
                agent.Warp(NavMesh.SamplePosition(fallback, out var h, 5.0f, NavMesh.AllAreas)
                    ? h.position : player.transform.position);
            }
        }
    }

    var controller = _activeEnemy.GetComponent<PennywiseController>();
    // Setup runs after placement, so the controller starts from the warped position.
    if (controller) controller.Setup(targetID, type, stalkCount, mode);
}

static bool SentByMaster(EventData e)
{
    var master = PhotonNetwork.MasterClient;
    // A null master client means the event is rejected.
    return master != null && e.Sender == master.ActorNumber;
}

public void OnEvent(EventData e)
{
    try
    {
        // Codes outside this range pass through to the switch and, matching no case, do nothing.
        if (e.Code >= EvSpawnBalloon && e.Code <= EvDecoyDespawn && !SentByMaster(e)) return;

        switch (e.Code)
        {
            case EvSpawnBalloon:
            {
                var d = (object[])e.CustomData;
                CreateLocal((Vector3)d[0], (Quaternion)d[1], (int)d[2],
                    PennywiseController.EnemyType.Balloon, 0, 0);
            }
            break;
            case EvStalk:
            {
                var d = (object[])e.CustomData;
                CreateLocal((Vector3)d[0], (Quaternion)d[1], (int)d[2],
                    PennywiseController.EnemyType.Stalker, (int)d[3], d.Length > 4 ? (int)d[4] : 0);
            }
            break;
            case EvAttack:
            {
                var d = (object[])e.CustomData;
                CreateLocal((Vector3)d[0], (Quaternion)d[1], (int)d[2],
                    PennywiseController.EnemyType.Clown, 0, d.Length > 3 ? (int)d[3] : 0);
            }
            break;
            case EvTransform:
            {
                var d = (object[])e.CustomData;
                if (_activeEnemy)
                    _activeEnemy.GetComponent<PennywiseController>()
                        ?.ReceiveTransform((Vector3)d[0], (float)d[1]);
            }
            break;
            case EvDeadlights:
            {
                var d = (object[])e.CustomData;
                // A payload without a third element keeps the tint on.
                HandleDeadlights((int)d[0], (float)d[1], d.Length > 2 ? (bool)d[2] : true);
            }
            break;
            case EvVoice:
            {
                var d = (object[])e.CustomData;
                PennywiseVoice.PlayLocal((int)d[0], (int)d[1], (int)d[2], (float)d[3]);
            }
            break;
            case EvDecoy:
            {
                var d = (object[])e.CustomData;
                // The decoy is always built with trap false here, because the sender does not
                // include the flag.
                CreateDecoyLocal((Vector3)d[0], false);
            }
            break;
            case EvDecoyDespawn:
            {
                var d = (object[])e.CustomData;
                HandleDecoyDespawn((bool)d[0], (Vector3)d[1]);
            }
            break;
            case EvDespawn:
                if (_activeEnemy) Destroy(_activeEnemy);
                break;
            case EvNewTarget:
            {
                var d = (object[])e.CustomData;
                if (_activeEnemy)
                    _activeEnemy.GetComponent<PennywiseController>()
                        ?.SetNewTargetClient((int)d[1]);
            }
            break;
        }
    }
    catch (System.Exception ex)
    {
        PennywisePlugin.Log.LogError($"OnEvent({e.Code}) failed: {ex}");
    }
}
}
