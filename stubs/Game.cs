// Stand-in for the host game's classes that the plugin names (global namespace), written from the plugin's
// calls and comments: the endless arena and its enemies, the player, weapons, stats, time, pause, game
// states and input actions. The methods that the plugin patches are kept from inlining, so a call from
// code compiled before the patch still runs it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T Instance { get; private set; }
    protected virtual void Awake() { Instance = (T)this; }
}

public sealed class EndlessGrid : MonoBehaviour
{
    public int currentWave;
    public int enemyAmount;
    private ActivateNextWave anw;
    private bool testMode = false;

    private void Awake() { anw = gameObject.AddComponent<ActivateNextWave>(); }

    private void OnTriggerEnter(Collider other)
    {
        // The arena starts once: the trigger that the player walked into closes behind them.
        if (other.CompareTag("Player")) GetComponent<Collider>().enabled = false;
    }

    /// <summary>
    /// Starts the next wave: counts it up, clears the wave's dead count and restores the player's health.
    /// The host then spawns its enemyAmount enemies.
    /// </summary>
    private void NextWave()
    {
        currentWave++;
        anw.deadEnemies = 0;
        var player = MonoSingleton<NewMovement>.Instance;
        if (player) player.GetHealth(100, true, false, false);
    }

    // The host starts each wave when it is told to; the plugin's patch reads a wave's end here.
    private void Update() { }
}

public sealed class ActivateNextWave : MonoBehaviour
{
    public int deadEnemies;
}

public sealed class EnemyIdentifier : MonoBehaviour
{
    public float health = 10f;
    public bool dead;
    public string hitter = "";

    /// <summary>
    /// Health falls by the multiplier; at 0 the enemy dies and counts in the arena's ActivateNextWave.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeliverDamage(float multiplier, GameObject sourceWeapon = null, bool fromExplosion = false)
    {
        if (dead) return;
        health = Math.Max(0f, health - multiplier);
        if (health > 0f) return;
        dead = true;
        var counter = FindObjectOfType<ActivateNextWave>();
        if (counter) counter.deadEnemies++;
    }

    // The plugin's patch forgets a re-enabled enemy's reward here.
    private void OnEnable() { }
}

public sealed class GroundCheckGroup : MonoBehaviour
{
    public bool onGround = true;
}

public sealed class NewMovement : MonoSingleton<NewMovement>
{
    public int hp = 100;
    public bool dead, levelOver, exploded;
    public float boostCharge = 300f;
    public GroundCheckGroup gc;

    protected override void Awake()
    {
        base.Awake();
        gc = gameObject.AddComponent<GroundCheckGroup>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHurt(int damage, bool instablack = false, bool ignoreInvincibility = false)
    {
        if (dead || damage <= 0) return;
        hp = Math.Max(0, hp - damage);
        dead = hp == 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHealth(int health, bool silent, bool fromExplosion = false, bool bloodsplatter = true)
    {
        if (!dead && health > 0) hp = Math.Min(100, hp + health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Respawn()
    {
        hp = 100;
        dead = false;
        boostCharge = 300f;
    }
}

public sealed class GunControl : MonoSingleton<GunControl>
{
    public GameObject currentWeapon;
    public List<GameObject> allWeapons = new List<GameObject>();
    public event Action<GameObject> OnWeaponChange;

    public void SwitchWeapon(int index)
    {
        currentWeapon = allWeapons[index];
        OnWeaponChange?.Invoke(currentWeapon);
    }
}

public sealed class StatsManager : MonoSingleton<StatsManager>
{
    public bool majorUsed;

    /// <summary>
    /// Restarts the level: the active scene is loaded anew.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Restart() { SceneManager.LoadScene(SceneManager.GetActiveScene().name); }
}

public sealed class FinalCyberRank : MonoSingleton<FinalCyberRank>
{
    /// <summary>
    /// The final rank screen: the player's level is over.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameOver()
    {
        var player = MonoSingleton<NewMovement>.Instance;
        if (player) player.levelOver = true;
    }
}

/// <summary>
/// The game's own time handling: each of its methods sets Time.timeScale back from its values, unless the
/// game is paused.
/// </summary>
public sealed class TimeController : MonoSingleton<TimeController>
{
    public float timeScale = 1f;
    public float timeScaleModifier = 1f;

    protected override void Awake()
    {
        base.Awake();
        InitializeValues();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeValues()
    {
        timeScale = timeScaleModifier = 1f;
        ContinueTime();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueTime() { Apply(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestoreTime() { Apply(); }

    private void Update() { Apply(); }

    private void Apply()
    {
        var options = MonoSingleton<OptionsManager>.Instance;
        if (!options || !options.paused) Time.timeScale = timeScale * timeScaleModifier;
    }
}

public sealed class OptionsManager : MonoSingleton<OptionsManager>
{
    public bool paused;

    public void Pause()
    {
        paused = true;
        Time.timeScale = 0f;
    }

    public void UnPause()
    {
        paused = false;
        MonoSingleton<TimeController>.Instance.ContinueTime();
    }
}

public enum LockMode { None, Lock, Unlock }

public sealed class GameState
{
    public readonly string key;
    public readonly GameObject trackedObject;
    public LockMode playerInputLock, cameraInputLock, cursorLock;
    public float timerModifier = 1f;
    public int priority;

    public GameState(string key, GameObject trackedObject)
    {
        this.key = key;
        this.trackedObject = trackedObject;
    }
}

public sealed class GameStateManager : MonoSingleton<GameStateManager>
{
    private readonly List<GameState> states = new List<GameState>();

    public IReadOnlyList<GameState> States => states;
    public void RegisterState(GameState state) { PopState(state.key); states.Add(state); }
    public bool IsStateActive(string key) => states.Exists(s => s.key == key);
    public void PopState(string key) { states.RemoveAll(s => s.key == key); }
}

public static class SceneHelper
{
    public static string CurrentScene => SceneManager.GetActiveScene().name;
}

public sealed class InputManager : MonoSingleton<InputManager>
{
    public PlayerInput InputSource { get; } = new PlayerInput();
}

public sealed class PlayerInput
{
    public readonly InputActionState Pause = new InputActionState(KeyCode.Escape);
    public readonly InputActionState Jump = new InputActionState(KeyCode.Space);
}

/// <summary>
/// One input action, read from Input for its key.
/// </summary>
public sealed class InputActionState
{
    private readonly KeyCode key;

    public InputActionState(KeyCode key) { this.key = key; }

    public bool IsPressed { [MethodImpl(MethodImplOptions.NoInlining)] get => Input.GetKey(key); }
    public bool WasPerformedThisFrame { [MethodImpl(MethodImplOptions.NoInlining)] get => Input.GetKeyDown(key); }
    public bool WasCanceledThisFrame { [MethodImpl(MethodImplOptions.NoInlining)] get => Input.GetKeyUp(key); }
}
