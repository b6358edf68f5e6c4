// Stand-in for the host game's own classes (global namespace): the players, the player's input and
// camera shake, the level generator and its path points, the run's levels, and the markers and hurt
// zone that the plug-in uses. What the plug-in asks of them is kept and printed as one line. Not the
// game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    private bool deadSet;
    public bool Dead => deadSet;

    internal void Die()
    {
        if (deadSet) return;
        deadSet = true;
        Engine.Print("Game", $"Player '{name}' died.");
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float InputDisabledFor;
    void Awake() { instance = this; }
    public void InputDisable(float time)
    {
        InputDisabledFor = time;
        Engine.Print("Game", FormattableString.Invariant($"Input disabled for {time:F1} s."));
    }
}

public class CameraShake : MonoBehaviour
{
    public float Strength, Duration;
    public void Shake(float strength, float time)
    {
        Strength = strength; Duration = time;
        Engine.Print("Game", FormattableString.Invariant($"Camera shake {strength:F1} for {time:F1} s."));
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShake CameraShake;
    void Awake() { instance = this; CameraShake = GetComponent<CameraShake>() ?? gameObject.AddComponent<CameraShake>(); }
}

public class LevelPoint : MonoBehaviour { }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    void Awake() { Instance = this; }
}

public class Level
{
    public string NarrativeName;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public Level levelShop;
    void Awake() { instance = this; }
}

public static class SemiFunc
{
    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelCurrent != null
        && RunManager.instance.levelCurrent == RunManager.instance.levelShop;
}

public class Item : MonoBehaviour { }
public class ValuableObject : MonoBehaviour { }

/// <summary>While enabled, kills a living player whose collider overlaps one of this object's colliders.</summary>
public class HurtCollider : MonoBehaviour
{
    void Update()
    {
        var zones = GetComponents<Collider>().Where(c => c.enabled).Select(c => c.bounds).ToList();
        foreach (var p in FindObjectsOfType<PlayerAvatar>())
            if (p.GetComponentsInChildren<Collider>().Any(c => c.enabled && zones.Any(z => z.Intersects(c.bounds)))) p.Die();
    }
}
