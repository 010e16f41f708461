// The host's part, played on the stand-ins: builds the game's "Endless" scene, loads the plugin on its own
// GameObject as the loader does, and runs each command followed by one frame: Update on the game's objects,
// then the plugin's, LateUpdate likewise, then the plugin's OnGUI.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyberSurvivors;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Builds the game objects the plugin expects and keeps them in its own list, so a scene change or
/// Dispose can destroy them. Each text command becomes a call on those objects followed by exactly
/// one frame.
/// </summary>
public sealed class Host : IDisposable
{
    /// <summary>
    /// Holds every object made through Make. Frame sends Update and LateUpdate to these, and
    /// Rebuild and Dispose destroy them. The loader is never in this list.
    /// </summary>
    private readonly List<GameObject> world = new List<GameObject>();
    private readonly List<EnemyIdentifier> enemies = new List<EnemyIdentifier>();
    private readonly GameObject loader;

    public Host()
    {
        // The scene is loaded before Build because a GameObject takes the active scene when
        // constructed, so everything built belongs to Endless. Rebuild is subscribed only
        // afterwards, so this first load builds once.
        SceneManager.LoadScene("Endless");
        Build();
        SceneManager.activeSceneChanged += Rebuild;
        loader = new GameObject("BepInEx_Manager");
        // The plugin comes last, so its Awake and OnEnable, which AddComponent runs, find the
        // world already built. Any scene handler it adds there runs after Rebuild, because event
        // handlers run in the order they were added.
        Plugin = loader.AddComponent<Plugin>();
    }

    public Plugin Plugin { get; }
    public NewMovement Player { get; private set; }
    public GunControl Guns { get; private set; }
    public EndlessGrid Grid { get; private set; }
    public IReadOnlyList<EnemyIdentifier> Enemies => enemies;

    private void Build()
    {
        var player = Make("Player");
        player.tag = "Player";
        player.AddComponent<Collider>();
        Player = player.AddComponent<NewMovement>();
        Guns = player.AddComponent<GunControl>();
        foreach (var name in new[] { "Revolver", "Shotgun", "Nailgun" })
        {
            var weapon = Make(name);
            weapon.transform.parent = player.transform;
            Guns.allWeapons.Add(weapon);
        }
        Guns.currentWeapon = Guns.allWeapons[0];
        var arena = Make("EndlessGrid");
        arena.AddComponent<Collider>();
        Grid = arena.AddComponent<EndlessGrid>();
        var managers = Make("Managers");
        managers.AddComponent<OptionsManager>();
        managers.AddComponent<TimeController>();
        managers.AddComponent<StatsManager>();
        managers.AddComponent<FinalCyberRank>();
        managers.AddComponent<GameStateManager>();
        managers.AddComponent<InputManager>();
    }

    private GameObject Make(string name)
    {
        var made = new GameObject(name);
        world.Add(made);
        return made;
    }

    // A scene load destroys the old scene's objects; the loader's object stays.
    private void Rebuild(Scene previous, Scene next)
    {
        // Enemies go with the old objects, so their list is emptied too. The new objects take the
        // next scene, which is already active when the event fires.
        foreach (var made in world) UnityEngine.Object.Destroy(made);
        world.Clear();
        enemies.Clear();
        Build();
    }

    public void Run(string line)
    {
        // Runs of spaces collapse, so "hit  0 5" parses. An empty line leaves no words, and
        // words[0] then throws.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words[0])
        {
            case "enter": Grid.gameObject.SendMessage("OnTriggerEnter", Player.GetComponent<Collider>()); break;
            case "wave": StartWave(int.Parse(words[1])); break;
            case "hit": Hit(words); break;
            case "hurt": Player.GetHurt(int.Parse(words[1]), words.Length > 2 && words[2] == "instakill"); break;
            case "heal": Player.GetHealth(int.Parse(words[1]), false); break;
            case "air": Player.gc.onGround = false; break;
            case "ground": Player.gc.onGround = true; break;
            case "weapon": Guns.SwitchWeapon(int.Parse(words[1])); break;
            case "dash": Player.boostCharge = Math.Max(0f, Player.boostCharge - 100f); break;
            // Key names match case-insensitively, so "key escape" works. An unknown name throws.
            case "key": Input.Press(Enum.Parse<KeyCode>(words[1], true)); break;
            case "click": Input.Click(new Vector2(Number(words[1]), Number(words[2]))); break;
            // Runs one frame fewer than asked, because the command's own frame after the switch
            // makes up the count. "frames 1", 0 and negative numbers all give just that one frame.
            case "frames": for (var i = int.Parse(words[1]); i > 1; i--) { Frame(); Input.EndFrame(); } break;
            case "pause": MonoSingleton<OptionsManager>.Instance.Pause(); break;
            case "unpause": MonoSingleton<OptionsManager>.Instance.UnPause(); break;
            case "gameover": MonoSingleton<FinalCyberRank>.Instance.GameOver(); break;
            case "respawn": Player.Respawn(); break;
            case "restart": MonoSingleton<StatsManager>.Instance.Restart(); break;
            case "scene": SceneManager.LoadScene(words[1]); break;
            case "disable": Plugin.enabled = false; break;
            case "screen": PrintScreen(); break;
            case "status": PrintStatus(); break;
            default: throw new FormatException("unknown command: " + words[0]);
        }
        // Every command ends with a frame, screen included. Screen runs before that frame, so it
        // prints what the previous command's frame drew.
        Frame();
        // Checked after the frame and before EndFrame, while the key still counts as pressed, so
        // it reports what the game's input saw this frame.
        if (words[0] == "key")
        {
            var input = MonoSingleton<InputManager>.Instance.InputSource;
            var performed = new[] { ("Pause", input.Pause), ("Jump", input.Jump) }.Where(a => a.Item2.WasPerformedThisFrame).Select(a => a.Item1);
            Console.WriteLine("performed: " + (performed.Any() ? string.Join(", ", performed) : "none"));
        }
        Input.EndFrame();
    }

    private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

    private void StartWave(int count)
    {
        // The old wave's enemies also leave world, so Frame stops messaging them and the list
        // doesn't grow from wave to wave.
        foreach (var enemy in enemies) { world.Remove(enemy.gameObject); UnityEngine.Object.Destroy(enemy.gameObject); }
        enemies.Clear();
        // The count is set before NextWave so the grid's handler sees it. The enemies themselves
        // are made only after the message, 5 m along x from the player.
        Grid.enemyAmount = count;
        Grid.gameObject.SendMessage("NextWave");
        for (var i = 0; i < count; i++)
        {
            var enemy = Make("Enemy " + i);
            enemy.transform.position = Player.transform.position + new Vector3(5f, 0f, 0f);
            enemies.Add(enemy.AddComponent<EnemyIdentifier>());
        }
    }

    // hit I DAMAGE [punch|explosion|gun|other] [METRES]
    private void Hit(string[] words)
    {
        var enemy = enemies[int.Parse(words[1])];
        var kind = words.Length > 3 ? words[3] : "gun";
        // An optional fifth word moves the enemy that far along x from the player, e.g. "hit 2 5
        // punch 30" puts it 30 m away. Without it, the enemy stays where it was.
        if (words.Length > 4) enemy.transform.position = Player.transform.position + new Vector3(Number(words[4]), 0f, 0f);
        // "other" is recorded as an enemy hit. An unknown kind throws before any damage is dealt.
        enemy.hitter = kind switch
        {
            "punch" => "punch", "explosion" => "explosion", "gun" => "gun", "other" => "enemy",
            _ => throw new FormatException("a hit is punch, explosion, gun or other"),
        };
        // Only gun and explosion hits carry the current weapon, and the last argument is true only
        // for an explosion.
        enemy.DeliverDamage(Number(words[2]), kind == "gun" || kind == "explosion" ? Guns.currentWeapon : null, kind == "explosion");
    }

    private void Frame()
    {
        // Each frame is a fixed 1/60 s of real time. Advance scales it by timeScale, so frames and
        // unscaled time still move while time is frozen at 0.
        Time.Advance(1f / 60f);
        foreach (var message in new[] { "Update", "LateUpdate" })
        {
            // Iterates a snapshot because handlers may add or destroy objects mid-loop. The bool
            // test skips objects destroyed earlier in the frame.
            foreach (var made in world.ToArray()) if (made) made.SendMessage(message);
            loader.SendMessage(message);
        }
        GUI.BeginFrame();
        loader.SendMessage("OnGUI");
    }

    private static void PrintScreen()
    {
        var drawn = GUI.Drawn.Where(e => e.Text.Length > 0).ToList();
        Console.WriteLine(drawn.Count == 0 ? "screen: nothing drawn" : "screen (font " + drawn[0].Font + "):");
        foreach (var e in drawn) Console.WriteLine("  " + e.Kind + " [" + e.Rect + "]" + (e.Enabled ? " " : " (disabled) ") + e.Text.Replace("\n", " | "));
    }

    private void PrintStatus()
    {
        var health = enemies.Select((e, i) => i + ":" + (e.dead ? "dead" : e.health.ToString("0.##", CultureInfo.InvariantCulture)));
        var states = MonoSingleton<GameStateManager>.Instance.States.Select(s => s.key + " (player " + s.playerInputLock + ", camera " + s.cameraInputLock + ")");
        Console.WriteLine("HP " + Player.hp + (Player.dead ? " dead" : "") + " / stamina " + Player.boostCharge.ToString("0", CultureInfo.InvariantCulture)
            + " / time scale " + Time.timeScale.ToString("0.##", CultureInfo.InvariantCulture) + " / wave " + Grid.currentWave
            + " / enemies " + (enemies.Count == 0 ? "none" : string.Join(" ", health)) + " / states " + (states.Any() ? string.Join(", ", states) : "none"));
    }

    public void Dispose()
    {
        // Unhooking first keeps a later host's scene load from rebuilding this host's world.
        // Destroying the loader calls the plugin's OnDisable while the game objects still exist.
        SceneManager.activeSceneChanged -= Rebuild;
        UnityEngine.Object.Destroy(loader);
        foreach (var made in world) UnityEngine.Object.Destroy(made);
    }
}
