/*
 * Runs the plugin end to end through the example Host: each test feeds it the text commands a
 * player's actions turn into. It then checks the plugin's run state, the logged output, the GUI
 * elements drawn in the last frame, or the methods Harmony reports as patched under the plugin's
 * id. The GUI record, Time, Input, the scene events and Harmony's patches are static and outlive
 * one host, so tests that add patches, fonts or folders undo them in finally blocks. Numeric
 * checks trace one hit, heal or dash through the upgrade under test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using CyberSurvivors;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// One test a job, played through the example host as a user plays it.
/// </summary>
public sealed class JobTests : HostTest
{
    /// <summary>
    /// A system font file with Cyrillic glyphs, which the font tests copy or load; those tests fail
    /// where it isn't installed.
    /// </summary>
    private const string DejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    /// <summary>
    /// Only methods whose patch owners include the plugin's id count, so patches from another
    /// Harmony instance are left out.
    /// </summary>
    private static string[] Patched() => Harmony.GetAllPatchedMethods()
        .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id)).Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();

    private double[] Health() => Host.Enemies.Select(e => Math.Round(e.health, 3)).ToArray();

    [Fact]
    public void LoadingPatchesTheGameAndLogs()
    {
        Assert.Contains("[Info   :Cyber Survivors] Cyber Survivors 0.3.2 loaded", Output);
        var patched = Patched();
        Assert.Equal(17, patched.Length);
        Assert.Contains("EndlessGrid.OnTriggerEnter", patched);
        Assert.Contains("InputActionState.get_IsPressed", patched);
    }

    private static bool breaking;

    /// <summary>
    /// A transpiler that throws only while breaking is set, so it can be installed harmlessly first
    /// and made to fail later.
    /// </summary>
    private static IEnumerable<CodeInstruction> Break(IEnumerable<CodeInstruction> code) => breaking ? throw new InvalidOperationException("broken game") : code;

    [Fact]
    public void AFailedPatchLeavesThePluginDisabledAndLogged()
    {
        // The fixture's host is disposed first so the plugin starts afresh in a new host while
        // Respawn carries the breaking transpiler. Harmony reruns every transpiler of a method
        // when that method is patched again.
        Host.Dispose();
        var other = new Harmony("test.other");
        other.Patch(AccessTools.Method(typeof(NewMovement), nameof(NewMovement.Respawn)), transpiler: new HarmonyMethod(typeof(JobTests), nameof(Break)));
        breaking = true;
        try
        {
            using var host = new Host();
            Assert.Contains("[Error  :Cyber Survivors] Cyber Survivors disabled: game API/patch initialization failed.", Output);
            // A failed start leaves none of the plugin's patches in place, not just a run that
            // never becomes active.
            Assert.Empty(Patched());
            host.Run("enter");
            Assert.False(host.Plugin.Run.Active);
        }
        finally
        {
            breaking = false;
            other.UnpatchAll(other.Id);
        }
    }

    [Fact]
    public void EnteringTheEndlessArenaStartsARun()
    {
        Play("scene Menu", "enter");
        Assert.False(Run.Active);
        Play("scene Endless", "enter");
        Assert.True(Run.Active);
        // The starting stock: three rerolls, two banishes, two skips, and five waves for the first
        // trial.
        Assert.Equal((3, 2, 2, 5), (Run.Rerolls, Run.Banishes, Run.Skips, Run.Challenge.WavesLeft));
        Assert.True(MonoSingleton<StatsManager>.Instance.majorUsed);
        Assert.Contains("Run started; vanilla scores disabled for this run.", Output);
    }

    [Fact]
    public void EveryFifthWaveOpensAFrozenChoiceAndEveryTenthAChest()
    {
        Play("enter");
        ClearWaves(4);
        Assert.False(Run.Choosing);
        ClearWaves(1);
        Assert.Contains("Choice opened after wave 5 (completed this run: 5).", Output);
        Play("frames 3");
        // The three card buttons are told apart by the <size=23> prefix on their text.
        Assert.Equal(3, GUI.Drawn.Count(e => e.Kind == "Button" && e.Text.StartsWith("<size=23>")));
        // This is the game's own call to resume time. The scale stays at 0, so the open choice
        // keeps the game frozen.
        MonoSingleton<TimeController>.Instance.ContinueTime();
        Assert.Equal(0f, Time.timeScale);
        var state = MonoSingleton<GameStateManager>.Instance.States.Single();
        Assert.Equal((LockMode.Lock, LockMode.Lock), (state.playerInputLock, state.cameraInputLock));
        // While a choice is open, Jump is swallowed but Pause still reaches the game's input.
        Assert.Contains("performed: none", Play("key Space"));
        Assert.Contains("performed: Pause", Play("key Escape"));
        // Twenty frames let the input arm before Alpha1 takes a card, and two frames lift the
        // freeze. Five more waves then reach wave 10, which opens the chest.
        Play("frames 20", "key Alpha1", "frames 2");
        ClearWaves(5);
        Assert.Contains("-- СУНДУК ЭВОЛЮЦИЙ --", Play("screen"));
    }

    [Fact]
    public void AKeyTakesACardOnceTheInputArmsAndTheFreezeLiftsTwoFramesLater()
    {
        Play("enter");
        ClearWaves(5);
        var card = Upgrades.Get(Run.Choices[0]);
        // Pressed straight after the choice opens, before the input arms, the key takes nothing.
        Play("key Alpha1");
        Assert.True(Run.Choosing);
        Play("frames 20", "key Alpha1");
        Assert.Equal(1, Run.Level(card.Id));
        // The card is taken, but time stays frozen until two frames later.
        Assert.Equal(0f, Time.timeScale);
        Play("frames 2");
        Assert.Equal(1f, Time.timeScale);
        Assert.Empty(MonoSingleton<GameStateManager>.Instance.States);
        Assert.Contains(card.Name.ToUpperInvariant() + " / I", Play("screen"));
    }

    [Fact]
    public void RerollsGiveUnseenCardsUntilNoneAreLeft()
    {
        OpenChoice();
        var rerolls = Run.Rerolls;
        var first = Run.Choices.ToArray();
        Play("key R");
        var second = Run.Choices.ToArray();
        Assert.Empty(first.Intersect(second));
        Assert.Equal(rerolls - 1, Run.Rerolls);
        // The click at 100,510 rerolls as well, as the second decrement shows.
        Play("frames 12", "click 100 510");
        Assert.Equal(rerolls - 2, Run.Rerolls);
        // Eight basics: the two not yet seen come before any seen again.
        Assert.Equal(2, Run.Choices.Count(id => !first.Contains(id) && !second.Contains(id)));
        while (Run.Rerolls > 0) Play("frames 12", "key R");
        var last = Run.Choices.ToArray();
        // With no rerolls left, neither the key nor the click changes the offer, and the button is
        // drawn disabled.
        Play("frames 12", "key R", "click 100 510");
        Assert.Equal(last, Run.Choices);
        Assert.Contains("(disabled) [R] ПЕРЕБРОС / 0", Play("screen"));
        Play("gameover");
        Assert.Contains("rerolls=" + rerolls + ";", Output);
    }

    [Fact]
    public void BanishModeTakesTheClickedCardOutOfTheRun()
    {
        OpenChoice();
        Play("key B");
        Assert.Equal(3, GUI.Drawn.Count(e => e.Text.Contains("ИЗГНАТЬ\n")));
        var card = Run.Choices[0];
        var token = Run.OfferToken;
        // The click lands on the first card, which is the one that gets banished.
        Play("click 200 300");
        Assert.True(Run.IsBanished(card));
        Assert.Equal(1, Run.Banishes);
        // A new token marks the changed offer, and the banished card is no longer in it.
        Assert.NotEqual(token, Run.OfferToken);
        Assert.DoesNotContain(card, Run.Choices);
    }

    [Fact]
    public void SkipClosesTheChoice()
    {
        OpenChoice();
        // The click at 1000,510 is the skip button; two frames later, time runs again.
        Play("click 1000 510", "frames 2");
        Assert.False(Run.Choosing);
        Assert.Equal(1, Run.Skips);
        Assert.Equal(1f, Time.timeScale);
        Assert.Contains("ВЫБОР ПРОПУЩЕН", Play("screen"));
    }

    [Fact]
    public void AWonTrialGivesARerollAndALostOneNothing()
    {
        // Airborne fist kills in unhurt waves win any of the three trials.
        Play("enter", "air");
        // Four qualifying waves leave one of the trial's five.
        for (var i = 0; i < 4; i++) Play("wave 2", "hit 0 10 punch", "hit 1 10 punch");
        Assert.Contains(": " + Run.Challenge.Progress + "/" + Run.Challenge.Goal + " / ЕЩЁ 1 ВОЛН", Play("screen"));
        var rerolls = Run.Rerolls;
        Play("wave 2", "hit 0 10 punch", "hit 1 10 punch");
        Assert.Equal(rerolls + 1, Run.Rerolls);
        Assert.Contains("ИСПЫТАНИЕ ВЫПОЛНЕНО / +1 ПЕРЕБРОС", Play("screen"));
        // The choice opened after wave 5 is skipped and the player lands. Five waves then each
        // hurt the player and end on a gun kill, so the trial is lost.
        Play("frames 20", "click 1000 510", "ground");
        for (var i = 0; i < 5; i++) Play("wave 1", "hurt 1", "hit 0 10");
        Assert.Equal(rerolls + 1, Run.Rerolls);
        Assert.StartsWith("Испытание завершено без награды.", Run.LastChallengeResult);
    }

    [Fact]
    public void PlayerHitsAreBoostedAndOthersLeftAlone()
    {
        Play("enter");
        Grant(UpgradeId.AirAce);
        Play("wave 3", "air", "hit 0 5", "hit 1 5 other", "hit 2 5 punch 30");
        // The "other" hit leaves 5 of the starting health, so each player hit dealt 6, a fifth
        // more while airborne. That includes the punch from 30 m.
        Assert.Equal(new[] { 4.0, 5.0, 4.0 }, Health());
    }

    [Fact]
    public void AFistKillHealsByBloodlust()
    {
        Play("enter");
        Grant(UpgradeId.Bloodlust);
        Play("wave 1", "hurt 50", "hit 0 10 punch");
        // The hurt leaves 50; Bloodlust then adds 5 for the fist kill.
        Assert.Equal(55, Host.Player.hp);
        Assert.Contains("КРОВАВЫЙ АЗАРТ / +5 HP", Play("screen"));
    }

    [Fact]
    public void DashReserveRestoresHalvedDashesThreeTimesInItsWave()
    {
        Play("enter");
        Steer(Run, r => r.Has(UpgradeId.Overdrive) && !r.Has(UpgradeId.SpareDash) && r.Choices.Contains(UpgradeId.DashReserve), (r, id) => id != UpgradeId.SpareDash);
        // Picks DashReserve by its index in the current offer, passing the offer's generation and
        // token.
        Assert.True(Run.TryChoose(Run.Choices.ToList().IndexOf(UpgradeId.DashReserve), Run.Generation, Run.OfferToken, out _));
        Play("wave 6", "hit 0 10");
        // No dash has been spent yet, so this kill restores nothing.
        Assert.DoesNotContain("РЕЗЕРВ РЫВКА / +", Play("screen"));
        Play("dash", "dash");
        var stamina = new List<float>();
        for (var i = 1; i <= 4; i++)
        {
            Play("hit " + i + " 10");
            stamina.Add(Host.Player.boostCharge);
        }
        // Each kill restores 50, half of the 100 a dash takes here, giving 150, 200 and 250. The
        // fourth kill in the same wave restores nothing.
        Assert.Equal(new[] { 150f, 200f, 250f, 250f }, stamina);
        Assert.Contains("РЕЗЕРВ РЫВКА / +50", Play("screen"));
    }

    [Fact]
    public void ArmourCutsIncomingDamageButNotInstakills()
    {
        Play("enter");
        Grant(UpgradeId.Armour);
        Play("wave 1", "hurt 20");
        Assert.Equal(83, Host.Player.hp);
        Play("hurt 10 instakill");
        // Twenty damage became 17 (100 to 83), but the instakill's 10 came through in full (83 to
        // 73).
        Assert.Equal(73, Host.Player.hp);
    }

    [Fact]
    public void ThirstScalesHealsButNotTheWaveRestore()
    {
        Play("enter");
        Grant(UpgradeId.Bloodlust, UpgradeId.Thirst);
        Play("wave 1", "hurt 90", "heal 4", "hit 0 10 punch");
        // The 90 damage leaves 10. With Thirst, the heal of 4 comes out as 3 and Bloodlust's 5 as
        // 7.
        Assert.Equal(10 + 3 + 7, Host.Player.hp);
        Play("wave 1");
        Assert.Equal(100, Host.Player.hp);
    }

    [Fact]
    public void AWeaponSwitchOpensTheRhythmWindowOnceInFiveSeconds()
    {
        Play("enter");
        Grant(UpgradeId.Rhythm);
        Play("wave 2", "weapon 1", "hit 0 4");
        Assert.Contains("СМЕНА РИТМА / +25%", Play("screen"));
        Play("weapon 2", "hit 1 4");
        // From a starting health of 10, the hit just after the first switch dealt 5 rather than 4.
        // The second switch, inside five seconds, opened no window, so its hit dealt 4.
        Assert.Equal(new[] { 5.0, 6.0 }, Health());
    }

    [Fact]
    public void TheHudHidesOnF6AndPauseShowsTheBuild()
    {
        Play("enter");
        Grant(UpgradeId.Armour);
        var hud = Play("frames 1", "screen");
        Assert.Contains("CYBER SURVIVORS / ДО ВЫБОРА", hud);
        Assert.Contains("БРОНЯ I", hud);
        Play("key F6");
        Assert.Empty(GUI.Drawn);
        Play("key F6", "pause");
        var build = Play("screen");
        Assert.Contains("-- СБОРКА -- / F6 / F7 ИТОГИ", build);
        Assert.Contains("БРОНЕПЛАСТИНЫ / I/III", build);
    }

    [Theory]
    [InlineData("gameover", "game over", true)]
    [InlineData("hurt 200", "death, level end or missing run objects", true)]
    [InlineData("respawn", "respawn", false)]
    [InlineData("restart", "restart requested", false)]
    [InlineData("scene Menu", "scene unloaded", false)]
    public void EveryRunEndLogsItsSummary(string command, string reason, bool panel)
    {
        Play("enter", command);
        Assert.Contains("Run summary: waves=0;", Output);
        Assert.Contains("Run reset: " + reason, Output);
        // Only game over and death show the summary panel; F7 then hides it.
        Assert.Equal(panel, Play("screen").Contains("-- ИТОГИ ЗАБЕГА -- / F7 СКРЫТЬ"));
        if (!panel) return;
        Play("key F7");
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void TheThemeCopiesTheSkinAndTakesTheFontFileWithCyrillic()
    {
        var gameSkin = GUI.skin;
        var folder = Directory.CreateTempSubdirectory().FullName;
        var home = Directory.GetCurrentDirectory();
        var latin = new UnityEngine.Font("/nowhere/vcr.ttf");
        try
        {
            Directory.SetCurrentDirectory(folder);
            Play("enter");
            // The plugin copies the game's skin rather than changing it: the game's scrollbar
            // keeps width 0, while a copy among the live skins has 14.
            Assert.Same(gameSkin, GUI.skin);
            Assert.Equal(0f, gameSkin.verticalScrollbar.fixedWidth);
            Assert.Contains(Resources.FindObjectsOfTypeAll<GUISkin>(), s => s.verticalScrollbar.fixedWidth == 14f);
            // A font named vcr but with no characters loaded is passed over, so the skin's Arial
            // stays.
            Assert.Equal("Arial", GUI.Drawn.Last().Font);
            var fonts = Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, "ultrakull", "fonts", "ru-RU")).FullName;
            File.Copy(DejaVu, Path.Combine(fonts, "VCR_OSD_MONO.ttf"));
            // The font file appears only after the run has started, and within 320 frames the
            // theme switches to it.
            Play("frames 320");
            Assert.Equal("VCR_OSD_MONO", GUI.Drawn.Last().Font);
        }
        finally
        {
            Directory.SetCurrentDirectory(home);
            UnityEngine.Object.Destroy(latin);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ALoadedGameFontWithCyrillicComesFirst()
    {
        var other = new UnityEngine.Font(DejaVu);
        var game = new UnityEngine.Font(DejaVu) { name = "VCR Game" };
        try
        {
            Play("enter");
            // Both loaded fonts have Cyrillic, and the one named VCR Game is chosen over the one
            // named after the file.
            Assert.Equal("VCR Game", GUI.Drawn.Last().Font);
        }
        finally
        {
            UnityEngine.Object.Destroy(other);
            UnityEngine.Object.Destroy(game);
        }
    }

    [Fact]
    public void DisablingEndsTheRunUnpatchesFreesTheThemeAndUnhooksScenes()
    {
        var skins = Resources.FindObjectsOfTypeAll<GUISkin>().Length;
        Play("enter");
        Assert.Equal(skins + 1, Resources.FindObjectsOfTypeAll<GUISkin>().Length);
        Play("disable");
        Assert.False(Run.Active);
        Assert.Contains("Run reset: plugin disabled", Output);
        Assert.Empty(Patched());
        Assert.Equal(skins, Resources.FindObjectsOfTypeAll<GUISkin>().Length);
        foreach (var name in new[] { "sceneUnloaded", "activeSceneChanged" })
        {
            // Reads the private field behind each event, which holds its handlers; a null field
            // means there are none.
            var handlers = (Delegate)typeof(SceneManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.DoesNotContain(handlers?.GetInvocationList() ?? Array.Empty<Delegate>(), d => d.Target is Plugin);
        }
    }
}
