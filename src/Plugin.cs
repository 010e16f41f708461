/*
 * Runs an upgrade-choice layer on top of the Endless scene. Internal hooks such as Begin,
 * WaveStarted, CheckWave, BeforeDamage/AfterDamage, BeforeHurt and ModifyHealing feed game events
 * into the shared RunState, which decides when a finished wave earns a choice. When it does,
 * HoldChoice registers an input-locking game state and freezes time. Update and OnGUI then accept
 * keyboard or mouse picks, and ReleaseChoice restores time two frames after the offer closes.
 * Every way out of a run, whether death, scene change, a UI error or the plugin being disabled,
 * goes through ResetRun, which snapshots a summary and clears all per-run fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CyberSurvivors {
    [BepInPlugin(Id, "Cyber Survivors", "0.3.2")]
    [BepInProcess("ULTRAKILL.exe")]
    [DefaultExecutionOrder(10000)]
    public sealed class Plugin : BaseUnityPlugin {
        public const string Id = "local.cybersurvivors";
        /// <summary>
        /// GameState key for the choice modal, registered in HoldChoice and popped in
        /// ReleaseChoice; it is prefixed with Id so it cannot collide with other states.
        /// </summary>
        private const string ChoiceState = Id + ".choice";
        /// <summary>
        /// Set in Awake and cleared in OnDisable only while it still points at this object.
        /// </summary>
        internal static Plugin Instance;
        private Harmony harmony;
        private EndlessGrid grid;
        private NewMovement player;
        private GunControl guns;
        /// <summary>
        /// previousWeapon lets WeaponChanged ignore repeated events for the same weapon;
        /// rhythmWeapon is the one weapon that receives the Rhythm bonus.
        /// </summary>
        private GameObject previousWeapon, rhythmWeapon;
        /// <summary>
        /// Both are Time.time values: rhythmUntil ends the bonus window and nextRhythm ends the
        /// cooldown.
        /// </summary>
        private float rhythmUntil, nextRhythm;
        /// <summary>
        /// True from HoldChoice until ReleaseChoice; it keeps the modal from being registered
        /// twice.
        /// </summary>
        private bool modalHeld;
        /// <summary>
        /// Fallback time scale for ReleaseChoice when no TimeController exists.
        /// </summary>
        private float savedTimeScale;
        private GameStateManager stateManager;
        /// <summary>
        /// Frame number from which Update may release the modal; a pick or skip sets it two frames
        /// ahead, and ResetRun sets it to 0 so release is immediate.
        /// </summary>
        private int releaseFrame;
        /// <summary>
        /// Unscaled time before which input cannot arm: 0.25 s after the modal opens, 0.15 s after
        /// a reroll or banish.
        /// </summary>
        private float earliestChoice;
        /// <summary>
        /// Picks, rerolls, banishes and skips are accepted only while this is true; it arms only
        /// after earliestChoice with no choice key or mouse button held.
        /// </summary>
        private bool inputArmed;
        /// <summary>
        /// False when patching failed in Awake or after OnDisable; every public path checks it, so
        /// the plugin stays inert.
        /// </summary>
        private bool healthy;
        /// <summary>
        /// Count of open BeginWaveRestore scopes; any value above zero tells the healing budget
        /// that the current heal is a wave restore.
        /// </summary>
        private int waveRestoreDepth;
        /// <summary>
        /// True only inside Heal for the Bloodlust heal, so ModifyHealing can treat that heal as
        /// melee healing.
        /// </summary>
        private bool meleeHealing;
        private readonly System.Random random = new System.Random();
        internal readonly RunState Run = new RunState();
        /// <summary>
        /// Instance IDs of enemies already rewarded; this makes several damage events on one corpse
        /// pay out once, and EnemyEnabled clears an ID when that object is enabled again.
        /// </summary>
        private readonly HashSet<int> rewardedDeaths = new HashSet<int>();
        private NativeTheme theme;
        private bool showHud = true;
        private readonly EffectFeed feedback = new EffectFeed();
        private readonly HealingBudget healingBudget = new HealingBudget();
        /// <summary>
        /// While set, picking a card banishes it instead of taking it.
        /// </summary>
        private bool banishMode;
        private RunSummary lastSummary;
        private bool showSummary;
        private Vector2 buildScroll, summaryScroll;

        /// <summary>
        /// Draws exactly one screen: the choice modal, the run summary, the pause build list or the
        /// combat HUD. All global GUI state is saved first and restored in finally, so other IMGUI
        /// drawing is unaffected. Any exception ends the run.
        /// </summary>
        private void OnGUI() {
            bool inRun = InRun;
            // The summary exists only after ResetRun has snapshotted an active run, and it is
            // shown only in the Endless scene.
            bool summaryVisible = healthy && showSummary && lastSummary != null && SceneHelper.CurrentScene == "Endless";
            if (!inRun && !summaryVisible) {
                return;
            }
            Matrix4x4 oldMatrix = UnityEngine.GUI.matrix;
            Color oldColor = UnityEngine.GUI.color;
            GUISkin oldSkin = UnityEngine.GUI.skin;
            Color oldBackground = UnityEngine.GUI.backgroundColor;
            Color oldContent = UnityEngine.GUI.contentColor;
            bool oldEnabled = UnityEngine.GUI.enabled;
            int oldDepth = UnityEngine.GUI.depth;
            try {
                if (theme == null) {
                    theme = new NativeTheme();
                }
                theme.RefreshFont();
                UnityEngine.GUI.skin = theme.Skin;

                UnityEngine.GUI.depth = -2000;
                UnityEngine.GUI.enabled = true;
                UnityEngine.GUI.contentColor = UnityEngine.GUI.backgroundColor = UnityEngine.GUI.color = Color.white;

                // Lays out on a virtual 1280×720 canvas, scaled uniformly and centred. For
                // 1920×1200: scale = min(1.5, 1.667) = 1.5, offsetX = 0, offsetY = (1200 − 1080)/2
                // = 60.
                float scale = Mathf.Min(Screen.width / 1280f, Screen.height / 720f);
                float offsetX = (Screen.width - 1280f * scale) / 2f;
                float offsetY = (Screen.height - 720f * scale) / 2f;
                UnityEngine.GUI.matrix = Matrix4x4.TRS(new Vector3(offsetX, offsetY, 0f), Quaternion.identity, Vector3.one * scale);

                // The modal hides while the pause menu is open, even though the choice stays held.
                if (inRun && Run.Choosing && modalHeld && !Paused) {
                    // Undoes the offset and scale so the dimming covers the whole real screen,
                    // including the letterbox bars.
                    Fill(new Rect(-offsetX / scale, -offsetY / scale, Screen.width / scale, Screen.height / scale), new Color(0f, 0f, 0f, 0.35f));
                    DrawChoice();
                } else if (summaryVisible) {
                    DrawSummary();
                } else if (inRun && showHud) {
                    if (Paused) {
                        DrawBuildDetails();
                    } else {
                        // Shifts the combat HUD 240 virtual pixels down; coordinates inside
                        // DrawCombatHud are relative to this group.
                        UnityEngine.GUI.BeginGroup(new Rect(0f, 240f, 1280f, 480f));
                        try {
                            DrawCombatHud();
                        } finally {
                            UnityEngine.GUI.EndGroup();
                        }
                    }
                }
            } catch (Exception e) {
                // ResetRun also calls ReleaseChoice, so a failing UI cannot leave time frozen and
                // input locked.
                Logger.LogError("Cyber Survivors UI failed; releasing run state: " + e);
                showSummary = false;
                if (inRun) {
                    ResetRun("UI error");
                }
            } finally {
                UnityEngine.GUI.matrix = oldMatrix;
                UnityEngine.GUI.color = oldColor;
                UnityEngine.GUI.skin = oldSkin;
                UnityEngine.GUI.backgroundColor = oldBackground;
                UnityEngine.GUI.contentColor = oldContent;
                UnityEngine.GUI.enabled = oldEnabled;
                UnityEngine.GUI.depth = oldDepth;
            }
        }

        /// <summary>
        /// Tints Unity's white texture through GUI.color and then puts the previous colour back.
        /// </summary>
        private static void Fill(Rect rect, Color tint) {
            Color c = UnityEngine.GUI.color;
            UnityEngine.GUI.color = tint;
            UnityEngine.GUI.DrawTexture(rect, Texture2D.whiteTexture);
            UnityEngine.GUI.color = c;
        }

        private void DrawChoice() {
            UnityEngine.GUI.Box(new Rect(20f, 16f, 1240f, 688f), GUIContent.none, theme.Panel);
            UnityEngine.GUI.Label(new Rect(52f, 30f, 1176f, 48f), Run.ChestOffer ? "-- СУНДУК ЭВОЛЮЦИЙ --" : "-- ВЫБОР УЛУЧШЕНИЯ --", theme.Title);
            UnityEngine.GUI.Label(new Rect(52f, 84f, 1176f, 28f), "CYBER SURVIVORS / ВОЛНА " + Run.LastCompletedWave + " ЗАВЕРШЕНА / ОСНОВА " + Run.BasicCount + "/6 / ПРОКЛЯТИЯ " + Run.CurseCount + "/2", theme.Text);
            UnityEngine.GUI.Label(new Rect(52f, 123f, 1176f, 26f), Run.LastChallengeResult, theme.Footer);

            // Generation and token are captured before any button is drawn, so an action taken
            // this frame carries the offer that was on screen into the Run.Try calls.
            int generation = Run.Generation, token = Run.OfferToken;
            UpgradeId[] offer = Run.Choices.ToArray();
            for (int i = 0; i < offer.Length; i++) {
                Upgrade u = Upgrades.Get(offer[i]);
                int level = Run.Level(u.Id);
                // Cards sit 398 apart at x = 52, 450 and 848; each is 380 wide, so the last ends
                // at 1228, in line with the 1176-wide header starting at 52.
                float x = 52 + i * 398;
                // Label precedence: cursed, then evolution, then tactical, then a new slot at
                // level 0, otherwise the step from the current level to the next.
                string rarity = u.Cursed ? "[!] ПРОКЛЯТИЕ / БОНУС И ЦЕНА" : u.Evolution ? "ЭВОЛЮЦИЯ / ПОСТОЯННО" : u.Tactical ? "ВРЕМЕННЫЙ БОНУС / 1 ВОЛНА" : level == 0 ? "НОВЫЙ СЛОТ / УРОВЕНЬ I" : "УСИЛЕНИЕ / " + Upgrades.LevelName(level) + " → " + Upgrades.LevelName(level + 1);
                Section(new Rect(x, 158f, 380f, 29f), rarity, theme.Badge);
                // Tactical cards cannot be banished, so they are greyed out in banish mode.
                UnityEngine.GUI.enabled = inputArmed && Application.isFocused && !(banishMode && u.Tactical);
                bool clicked = UnityEngine.GUI.Button(new Rect(x, 197f, 380f, 281f), string.Format("<size=23>[{0}] {1}{2}</size>\n\n{3}", i + 1, banishMode ? "ИЗГНАТЬ\n" : "", u.Name.ToUpperInvariant(), u.Description(level)), theme.Card);
                UnityEngine.GUI.enabled = true;
                if (clicked) {
                    Choose(i, generation, token);
                    // Stops drawing after an action so the rest of this frame does not show
                    // buttons for an offer that has already changed.
                    return;
                }
            }
            UnityEngine.GUI.enabled = inputArmed && Application.isFocused && Run.Rerolls > 0;
            if (UnityEngine.GUI.Button(new Rect(52f, 493f, 310f, 44f), "[R] ПЕРЕБРОС / " + Run.Rerolls, theme.Button)) { Reroll(generation, token); return; }
            // Stays enabled in banish mode even with zero banishes left, so the mode can always be
            // cancelled.
            UnityEngine.GUI.enabled = inputArmed && Application.isFocused && (Run.Banishes > 0 || banishMode);
            if (UnityEngine.GUI.Button(new Rect(380f, 493f, 400f, 44f), banishMode ? "[B] ОТМЕНИТЬ ИЗГНАНИЕ" : "[B] ИЗГНАНИЕ / " + Run.Banishes, banishMode ? theme.SelectedButton : theme.Button)) { banishMode = !banishMode; }
            UnityEngine.GUI.enabled = inputArmed && Application.isFocused && Run.Skips > 0;
            if (UnityEngine.GUI.Button(new Rect(798f, 493f, 430f, 44f), "ПРОПУСТИТЬ ВЫБОР / " + Run.Skips, theme.Button)) { Skip(generation, token); return; }
            UnityEngine.GUI.enabled = true;
            UnityEngine.GUI.Label(new Rect(52f, 549f, 1176f, 42f), banishMode ? "РЕЖИМ ИЗГНАНИЯ: нажмите карточку или 1–3. Полученные уровни сохранятся, но дальнейшее развитие может закрыться." : "[1–3 / МЫШЬ] ВЫБРАТЬ     [ESC] ПАУЗА\nПереброс меняет предложение. Изгнание убирает карточку до конца забега. Пропуск продолжает бой.", theme.Footer);
            Section(new Rect(52f, 595f, 1176f, 25f), "РЕЦЕПТЫ ЭВОЛЮЦИЙ / СУНДУК КАЖДЫЕ 10 ВОЛН", theme.Badge);
            int n = 0;
            foreach (Upgrade evo in Upgrades.All.Where(u => u.Evolution)) {
                // The first parent is shown against level III and the second against level I,
                // using the player's current levels.
                string recipe = Upgrades.Get(evo.Parents[0]).Name + " " + Upgrades.LevelName(Run.Level(evo.Parents[0])) + "/III + " + Upgrades.Get(evo.Parents[1]).Name + " " + Upgrades.LevelName(Run.Level(evo.Parents[1])) + "/I";
                // State precedence: already owned, then banished, then recipe ready, otherwise the
                // recipe text.
                string state = Run.Has(evo.Id) ? "ПОЛУЧЕНА" : Run.IsBanished(evo.Id) ? "ИЗГНАНА" : Run.RecipeReady(evo.Id) ? "РЕЦЕПТ ГОТОВ / СУНДУК" : recipe;
                UnityEngine.GUI.Label(new Rect(52f, 628f + n++ * 20f, 1176f, 20f), evo.Name.ToUpperInvariant() + " / " + state, theme.Footer);
            }
        }

        /// <summary>
        /// A label with a 1-pixel, 40%-white rule drawn 2 pixels above its bottom edge.
        /// </summary>
        private static void Section(Rect rect, string caption, GUIStyle style) {
            UnityEngine.GUI.Label(rect, caption, style);
            Fill(new Rect(rect.x, rect.yMax - 2f, rect.width, 1f), new Color(1f, 1f, 1f, .4f));
        }

        /// <summary>
        /// Stacks panels downward, with panelEnd tracking the next free y. Order: badges and
        /// challenge, then active states, then timed notices.
        /// </summary>
        private void DrawCombatHud() {
            // Tactical upgrades are left out here and shown in the state line below.
            string badges = string.Join("  ", Upgrades.All.Where(u => !u.Tactical && Run.Has(u.Id)).Select(u => u.Badge + (u.Evolution ? " [Э]" : " " + Upgrades.LevelName(Run.Level(u.Id))))); if (badges.Length == 0) { badges = "ОСНОВА 0/6 / ПРОКЛЯТИЯ 0/2\nСУНДУК КАЖДЫЕ 10 ВОЛН"; }
            string challenge = Run.Challenge.Name.ToUpperInvariant() + ": " + Run.Challenge.Progress + "/" + Run.Challenge.Goal + " / ЕЩЁ " + Run.Challenge.WavesLeft + " ВОЛН\n" + Run.Challenge.Description + " → +1 переброс";
            float badgesHeight = TextHeight(badges, 450f, 36f), challengeHeight = TextHeight(challenge, 450f, 36f);
            // If badges and challenge are both 36 tall, challengeTop = 99 and panelEnd = 151. The
            // box spans 16 to panelEnd − 8, leaving an 8-pixel gap before the next panel.
            float challengeTop = 55f + badgesHeight + 8f, panelEnd = challengeTop + challengeHeight + 16f;
            UnityEngine.GUI.Box(new Rect(18f, 16f, 475f, panelEnd - 24f), GUIContent.none, theme.HudPanel);
            Section(new Rect(30f, 23f, 450f, 25f), "CYBER SURVIVORS / ДО ВЫБОРА " + Run.WavesUntilChoice + " / F6", theme.Hud);
            UnityEngine.GUI.Label(new Rect(30f, 55f, 450f, badgesHeight), badges, theme.Detail);
            UnityEngine.GUI.Label(new Rect(30f, challengeTop, 450f, challengeHeight), challenge, theme.Detail);

            string state = "";
            if (Run.Has(UpgradeId.Rhythm)) {
                // Rhythm counts as active only while the weapon in hand is the one that triggered
                // it.
                if (Time.time < rhythmUntil && guns && guns.currentWeapon == rhythmWeapon) { state += "РИТМ: " + (rhythmUntil - Time.time).ToString("0.0") + " с   "; }
                else if (Time.time < nextRhythm) { state += "РИТМ / откат: " + (nextRhythm - Time.time).ToString("0.0") + " с   "; }
                else { state += "РИТМ ГОТОВ   "; }
            }
            // The 30 HP threshold matches the onEdge test in BeforeDamage.
            if (Run.Has(UpgradeId.OnEdge) && player.hp <= 30) { state += "НА ГРАНИ   "; }
            if (Run.Has(UpgradeId.AirAce) && player.gc && !player.gc.onGround) { state += "ВОЗДУХ   "; }
            if (Run.Tactical.HasValue) { state += Upgrades.Get(Run.Tactical.Value).Badge + (Run.Tactical.Value == UpgradeId.DashReserve ? " ×" + Run.ReserveCharges : " / 1 ВОЛНА"); }
            if (state.Length > 0) {
                float stateHeight = TextHeight(state, 450f, 20f) + 16f;
                UnityEngine.GUI.Box(new Rect(18f, panelEnd, 475f, stateHeight), GUIContent.none, theme.HudPanel);
                UnityEngine.GUI.Label(new Rect(30f, panelEnd + 8f, 450f, stateHeight - 16f), state, theme.Detail);
                panelEnd += stateHeight + 8f;
            }
            // Expired notices are trimmed before the list is drawn.
            feedback.Trim(Time.time);
            foreach (var n in feedback.Items) {
                float noticeHeight = TextHeight(n.Text, 450f, 20f) + 12f;
                UnityEngine.GUI.Box(new Rect(18f, panelEnd, 475f, noticeHeight), GUIContent.none, theme.HudPanel);
                UnityEngine.GUI.Label(new Rect(30f, panelEnd + 6f, 450f, noticeHeight - 12f), n.Text, theme.Detail);
                panelEnd += noticeHeight + 6f;
            }
        }

        /// <summary>
        /// Always measures with theme.Detail, rounds up to whole pixels and never returns less than
        /// minimum.
        /// </summary>
        private float TextHeight(string text, float width, float minimum = 20f) { return Mathf.Max(minimum, Mathf.Ceil(theme.Detail.CalcHeight(new GUIContent(text), width))); }

        /// <summary>
        /// Shown while paused. The scroll content height is computed with the same per-item formula
        /// as the loop, plus 260 for the trailing challenge and banished sections (42 + 50 + 32 +
        /// 120 = 244).
        /// </summary>
        private void DrawBuildDetails() {
            UnityEngine.GUI.Box(new Rect(790f, 16f, 470f, 688f), GUIContent.none, theme.Panel);
            Section(new Rect(808f, 30f, 434f, 30f), "-- СБОРКА -- / F6 / F7 ИТОГИ", theme.Hud);
            UnityEngine.GUI.Label(new Rect(808f, 73f, 434f, 58f), "ОСНОВА " + Run.BasicCount + "/6 / ПРОКЛЯТИЯ " + Run.CurseCount + "/2\nПеребросы " + Run.Rerolls + "/5 / изгнания " + Run.Banishes + " / пропуски " + Run.Skips + "\nДо выбора " + Run.WavesUntilChoice + " волн / до сундука " + Run.WavesUntilChest, theme.Detail);
            Upgrade[] owned = Upgrades.All.Where(u => !u.Tactical && Run.Has(u.Id)).ToArray();
            // Indexes Effects by level − 1, so it relies on every owned upgrade having level 1 or
            // more and an Effects entry for that level.
            float detailsHeight = owned.Sum(u => TextHeight(u.Effects[Run.Level(u.Id) - 1], 399f, 20f) + 44f) + 260f;
            buildScroll = UnityEngine.GUI.BeginScrollView(new Rect(808f, 145f, 434f, 538f), buildScroll, new Rect(0f, 0f, 405f, detailsHeight));
            try {
                float top = 0f;
                foreach (Upgrade u in owned) {
                    string kind = u.Cursed ? "ПРОКЛЯТИЕ" : u.Evolution ? "ЭВОЛЮЦИЯ" : Upgrades.LevelName(Run.Level(u.Id)) + "/III";
                    Section(new Rect(0f, top, 399f, 25f), u.Name.ToUpperInvariant() + " / " + kind, theme.Hud);
                    float height = TextHeight(u.Effects[Run.Level(u.Id) - 1], 399f, 20f) + 44f;
                    UnityEngine.GUI.Label(new Rect(0f, top + 30f, 399f, height - 44f), u.Effects[Run.Level(u.Id) - 1], theme.Detail);
                    top += height;
                }
                UnityEngine.GUI.Label(new Rect(0f, top, 399f, 40f), "ИСПЫТАНИЕ: " + Run.Challenge.Name.ToUpperInvariant() + " " + Run.Challenge.Progress + "/" + Run.Challenge.Goal, theme.Hud); top += 42f;
                UnityEngine.GUI.Label(new Rect(0f, top, 399f, 45f), Run.Challenge.Description + ". Осталось волн: " + Run.Challenge.WavesLeft, theme.Detail); top += 50f;
                Section(new Rect(0f, top, 399f, 25f), "ИЗГНАНО ДО КОНЦА ЗАБЕГА", theme.Hud); top += 32f;
                string banished = string.Join(", ", Upgrades.All.Where(u => Run.IsBanished(u.Id)).Select(u => u.Name)); UnityEngine.GUI.Label(new Rect(0f, top, 399f, 120f), banished.Length == 0 ? "Ничего" : banished, theme.Detail);
            } finally {
                // EndScrollView sits in finally so the Begin/End pair stays matched even if a
                // label throws.
                UnityEngine.GUI.EndScrollView();
            }
        }

        private void DrawSummary() {
            RunSummary summary = lastSummary;
            UnityEngine.GUI.Box(new Rect(790f, 16f, 470f, 688f), GUIContent.none, theme.Panel);
            Section(new Rect(808f, 30f, 434f, 30f), "-- ИТОГИ ЗАБЕГА -- / F7 СКРЫТЬ", theme.Hud);
            // TimeSpan's mm is the minutes component only, so 3725 s shows as 02:05.
            string time = TimeSpan.FromSeconds(summary.Seconds).ToString("mm\\:ss");
            string overview = "Завершено волн: " + summary.Waves + " / боевое время: " + time
                + "\nВаших убийств: " + summary.Kills + " / кулаком: " + summary.MeleeKills + " / в воздухе: " + summary.AirKills
                + "\nУлучшения восстановили: " + summary.Healing + " HP и " + summary.Stamina.ToString("0") + " выносливости"
                + "\nВыбрано наград: " + summary.Choices + " / эволюций: " + summary.Evolutions
                + "\nПеребросов: " + summary.Rerolls + " / изгнаний: " + summary.Banishes + " / пропусков: " + summary.Skips
                + "\nИспытаний выполнено: " + summary.Challenges + "\nОбычные рекорды Cyber Grind отключены для этого режима.";
            float overviewHeight = TextHeight(overview, 434f, 20f);
            float listTop = 75f + overviewHeight + 18f;
            UnityEngine.GUI.Label(new Rect(808f, 75f, 434f, overviewHeight), overview, theme.Detail);

            // The 85 covers two 34-pixel headers plus slack. Each item is measured with a 28-pixel
            // minimum plus a 6-pixel gap, exactly as the loops below place them.
            float detailHeight = 85f + summary.Build.Concat(summary.Banished).Sum(item => TextHeight(item, 399f, 28f) + 6f);
            // The viewport runs from listTop down to 683, inside the panel that ends at 704.
            summaryScroll = UnityEngine.GUI.BeginScrollView(new Rect(808f, listTop, 434f, 683f - listTop), summaryScroll, new Rect(0f, 0f, 405f, detailHeight));
            try {
                float top = 0f;
                Section(new Rect(0f, top, 399f, 25f), "СБОРКА ЗАБЕГА", theme.Hud); top += 34f;
                foreach (string item in summary.Build) {
                    float height = TextHeight(item, 399f, 28f);
                    UnityEngine.GUI.Label(new Rect(0f, top, 399f, height), item, theme.Detail);
                    top += height + 6f;
                }
                Section(new Rect(0f, top, 399f, 25f), "ИЗГНАНО", theme.Hud); top += 34f;
                foreach (string item in summary.Banished) {
                    float height = TextHeight(item, 399f, 28f);
                    UnityEngine.GUI.Label(new Rect(0f, top, 399f, height), item, theme.Detail);
                    top += height + 6f;
                }
            } finally {
                UnityEngine.GUI.EndScrollView();
            }
        }

        internal bool HoldingChoice { get { return healthy && modalHeld; } }
        /// <summary>
        /// True only when an OptionsManager exists and reports paused.
        /// </summary>
        private bool Paused { get { return MonoSingleton<OptionsManager>.Instance && MonoSingleton<OptionsManager>.Instance.paused; } }
        /// <summary>
        /// Every hook checks this. Any failing condition during an active run makes Update call
        /// ResetRun on the next frame.
        /// </summary>
        internal bool InRun { get { return healthy && Run.Active && grid && grid.isActiveAndEnabled && player && !player.dead && player.hp > 0 && !player.levelOver && SceneHelper.CurrentScene == "Endless"; } }

        /// <summary>
        /// Patches every Harmony patch in this assembly. On any failure the patches are removed and
        /// healthy stays false, leaving all hooks inert.
        /// </summary>
        private void Awake() {
            Instance = this;
            try {
                harmony = new Harmony(Id);
                harmony.PatchAll(typeof(Plugin).Assembly);
                SceneManager.sceneUnloaded += SceneUnloaded;
                SceneManager.activeSceneChanged += ActiveSceneChanged;
                healthy = true;
                Logger.LogInfo("Cyber Survivors 0.3.2 loaded; translucent native-style UI, six build slots, chests, curses and trials.");
            } catch (Exception e) {
                harmony?.UnpatchSelf();
                Logger.LogError("Cyber Survivors disabled: game API/patch initialization failed. " + e);
            }
        }

        /// <summary>
        /// Resets first, so the previous run's summary is snapshotted and its weapon subscription
        /// dropped. If no living player exists, it returns with the run not begun, so InRun stays
        /// false.
        /// </summary>
        internal void Begin(EndlessGrid instance) {
            if (!healthy || SceneHelper.CurrentScene != "Endless") { return; }
            ResetRun("new run");
            grid = instance;
            player = MonoSingleton<NewMovement>.Instance;
            if (!player || player.dead || player.hp <= 0) { return; }
            Run.Begin(random);
            showSummary = false;
            buildScroll = summaryScroll = Vector2.zero;
            guns = MonoSingleton<GunControl>.Instance;
            if (guns) {
                previousWeapon = guns.currentWeapon;
                // This subscription is removed in ResetRun through the guns reference.
                guns.OnWeaponChange += WeaponChanged;
            }
            StatsManager stats = MonoSingleton<StatsManager>.Instance;
            // Marks the run as using major assists; the following log line ties this to disabling
            // vanilla scores.
            if (stats) { stats.majorUsed = true; }
            Logger.LogInfo("Run started; vanilla scores disabled for this run.");
        }

        /// <summary>
        /// Ignores events from any grid other than the one this run tracks.
        /// </summary>
        internal void WaveStarted(EndlessGrid instance) { if (InRun && grid == instance) { Run.WaveStarted(instance.currentWave); } }

        /// <summary>
        /// A wave counts as cleared once deadEnemies reaches enemyAmount; grids with no enemies,
        /// test mode and foreign grids are ignored. Run.CompleteWave decides whether this wave
        /// opens a choice.
        /// </summary>
        internal void CheckWave(EndlessGrid instance, ActivateNextWave counter, bool testMode) {
            if (!InRun || grid != instance || testMode || !counter || instance.enemyAmount <= 0) { return; }
            if (counter.deadEnemies < instance.enemyAmount) { return; }
            if (!Run.CompleteWave(instance.currentWave, random)) { return; }
            try {
                HoldChoice();
            } catch (Exception e) {
                Logger.LogError("Could not open upgrade choice; mod disabled safely for this run: " + e);
                ResetRun("choice error");
            }
        }

        private void HoldChoice() {
            // Guards against registering the modal state twice.
            if (modalHeld) { return; }
            stateManager = GameStateManager.Instance;
            if (!stateManager) { throw new InvalidOperationException("GameStateManager is unavailable."); }
            savedTimeScale = Time.timeScale;
            // Set before the state is registered, so FreezeChoice sees HoldingChoice as true.
            modalHeld = true;
            // Locks player and camera input, frees the cursor and sets the timer modifier to 0
            // while the offer is open.
            stateManager.RegisterState(new GameState(ChoiceState, gameObject) {
                playerInputLock = LockMode.Lock,
                cameraInputLock = LockMode.Lock,
                cursorLock = LockMode.Unlock,
                timerModifier = 0f,
                priority = -100
            });
            // Disarms input and clears old notices; input can only arm 0.25 s from now and after
            // all choice keys are released.
            inputArmed = false;
            feedback.Clear();
            earliestChoice = Time.unscaledTime + .25f;
            FreezeChoice();
            Logger.LogInfo("Choice opened after wave " + Run.LastCompletedWave + " (completed this run: " + Run.CompletedCount + ").");
        }

        /// <summary>
        /// Re-applied from Update and LateUpdate, so any time-scale change made elsewhere during a
        /// frame is overridden while the modal is held.
        /// </summary>
        internal void FreezeChoice() { if (HoldingChoice) { Time.timeScale = 0f; } }

        private void ReleaseChoice() {
            if (!modalHeld) { return; }
            modalHeld = false;
            // Pops only when the state is still active.
            if (stateManager && stateManager.IsStateActive(ChoiceState)) { stateManager.PopState(ChoiceState); }
            stateManager = null;
            // While paused, the time scale is left to the pause menu.
            if (!Paused) {
                TimeController tc = MonoSingleton<TimeController>.Instance;
                // Prefers the TimeController's scale × modifier; otherwise uses the saved scale,
                // or 1 if that was 0 or less.
                Time.timeScale = tc ? tc.timeScale * tc.timeScaleModifier : savedTimeScale > 0f ? savedTimeScale : 1f;
            }
        }

        /// <summary>
        /// Safe to call at any time. It snapshots a summary only for an active run, then clears all
        /// per-run state and releases the modal.
        /// </summary>
        internal void ResetRun(string reason) {
            if (Run.Active) {
                lastSummary = Run.Snapshot(reason);
                // Update's reset reason contains "death", so that path opens the summary
                // automatically; a scene change or UI error does not.
                showSummary = reason == "game over" || reason.Contains("death");
                Logger.LogInfo("Run summary: " + lastSummary.LogLine());
                Logger.LogInfo("Run reset: " + reason);
            }
            Run.Reset(); ReleaseChoice();
            if (guns) { guns.OnWeaponChange -= WeaponChanged; }
            // Unsubscribes through the old guns reference before nulling it.
            rewardedDeaths.Clear(); grid = null; player = null; guns = null; previousWeapon = rhythmWeapon = null; rhythmUntil = nextRhythm = 0f; releaseFrame = 0; inputArmed = false; feedback.Clear();
            healingBudget.Reset(); waveRestoreDepth = 0; meleeHealing = banishMode = false;
        }

        /// <summary>
        /// Steps run in order: F7 summary toggle, invalidation of a broken run, F6 HUD toggle, the
        /// run tick (skipped while choosing or paused), and finally modal input.
        /// </summary>
        private void Update() {
            if (healthy && lastSummary != null && !Run.Choosing && Input.GetKeyDown(KeyCode.F7)) { showSummary = !showSummary; }
            if (Run.Active && !InRun) { ResetRun("death, level end or missing run objects"); return; }
            if (InRun && !Run.Choosing && Input.GetKeyDown(KeyCode.F6)) { showHud = !showHud; }
            if (InRun && !HoldingChoice && !Paused) { Run.Tick(Time.deltaTime); }
            if (!modalHeld) { return; }
            // After a pick or skip, Run stops choosing and the modal is released once releaseFrame
            // is reached.
            if (!Run.Choosing && Time.frameCount >= releaseFrame) { ReleaseChoice(); return; }
            FreezeChoice();
            // Pausing or losing focus disarms input, so arming again requires the release delay
            // and no held keys.
            if (Paused || !Application.isFocused) { inputArmed = false; return; }
            // Arms only after earliestChoice and once no choice key or mouse button is held, so a
            // key or button already held cannot make a pick.
            if (!inputArmed && Time.unscaledTime >= earliestChoice && !ChoiceInputHeld()) { inputArmed = true; }
            if (!Run.Choosing || !inputArmed) { return; }
            if (Input.GetKeyDown(KeyCode.R)) { Reroll(Run.Generation, Run.OfferToken); return; }
            if (Input.GetKeyDown(KeyCode.B) && Run.Banishes > 0) { banishMode = !banishMode; return; }
            // The number row and the keypad both map to card indexes 0–2.
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) { Choose(0, Run.Generation, Run.OfferToken); return; }
            if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) { Choose(1, Run.Generation, Run.OfferToken); return; }
            if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) { Choose(2, Run.Generation, Run.OfferToken); }
        }

        /// <summary>
        /// Reapplies the freeze late in the frame, after other scripts' Update calls.
        /// </summary>
        private void LateUpdate() { FreezeChoice(); }

        /// <summary>
        /// Covers every input that can act on the modal, both mouse buttons included.
        /// </summary>
        private static bool ChoiceInputHeld() {
            return Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetKey(KeyCode.Alpha1) || Input.GetKey(KeyCode.Alpha2) || Input.GetKey(KeyCode.Alpha3) || Input.GetKey(KeyCode.R) || Input.GetKey(KeyCode.B)
                || Input.GetKey(KeyCode.Keypad1) || Input.GetKey(KeyCode.Keypad2) || Input.GetKey(KeyCode.Keypad3);
        }

        /// <summary>
        /// Ignores the call unless the run is live, unpaused, focused and armed. In banish mode it
        /// banishes the card instead.
        /// </summary>
        private void Choose(int index, int generation, int offerToken) {
            if (!InRun || Paused || !Application.isFocused || !inputArmed) { return; }
            if (banishMode) { Banish(index, generation, offerToken); return; }
            // Evolutions whose recipe was not ready before the pick; any that are ready afterwards
            // get a one-time unlock notice.
            Upgrade[] notReadyBefore = Upgrades.All.Where(u => u.Evolution && !Run.RecipeReady(u.Id) && !Run.Has(u.Id)).ToArray();
            if (!Run.TryChoose(index, generation, offerToken, out UpgradeId id)) { return; }
            // Disarms input so one pick cannot be applied twice; the modal closes two frames later
            // through Update.
            inputArmed = false; releaseFrame = Time.frameCount + 2;
            Upgrade u = Upgrades.Get(id); string name = u.Tactical ? "НА СЛЕДУЮЩУЮ ВОЛНУ" : Upgrades.LevelName(Run.Level(id));
            Notify("selected", u.Name.ToUpperInvariant() + " / " + name, 4f);
            foreach (Upgrade evo in notReadyBefore.Where(e => Run.RecipeReady(e.Id))) { Notify("unlock_" + evo.Id, "РЕЦЕПТ ГОТОВ / СУНДУК: " + evo.Name, 5f); }
            Logger.LogInfo("Selected: " + id + " / " + name);
        }

        private bool CanEditChoice { get { return InRun && !Paused && Application.isFocused && inputArmed; } }
        /// <summary>
        /// After a reroll or banish the offer stays open, so input is disarmed, banish mode is
        /// cleared and arming waits another 0.15 s.
        /// </summary>
        private void RearmChoice() { inputArmed = banishMode = false; earliestChoice = Time.unscaledTime + .15f; }
        private void Reroll(int generation, int token) { if (CanEditChoice && Run.TryReroll(generation, token, random)) { RearmChoice(); Logger.LogInfo("Offer rerolled; remaining=" + Run.Rerolls); } }
        private void Banish(int index, int generation, int token) { if (CanEditChoice && Run.TryBanish(index, generation, token, random)) { RearmChoice(); Logger.LogInfo("Card banished; remaining=" + Run.Banishes); } }
        private void Skip(int generation, int token) {
            if (!CanEditChoice || !Run.TrySkip(generation, token)) { return; }
            inputArmed = banishMode = false; releaseFrame = Time.frameCount + 2;
            Notify("skip", "ВЫБОР ПРОПУЩЕН", 2.5f);
        }

        /// <summary>
        /// While the choice is held, returns true for every action except Pause, so only pausing
        /// gets through; returns false when there is no InputManager.
        /// </summary>
        internal bool MaskInput(InputActionState action) {
            if (!HoldingChoice) { return false; }
            InputManager input = MonoSingleton<InputManager>.Instance;
            return input && action != input.InputSource.Pause;
        }

        /// <summary>
        /// Triggers Rhythm on a real weapon switch outside the modal, once the cooldown is over.
        /// The 5 s cooldown starts at the trigger, not at the end of the bonus.
        /// </summary>
        private void WeaponChanged(GameObject weapon) {
            if (weapon == previousWeapon) { return; }
            previousWeapon = weapon;
            if (!InRun || HoldingChoice || !weapon || !Run.Has(UpgradeId.Rhythm) || Time.time < nextRhythm) { return; }
            rhythmWeapon = weapon;
            rhythmUntil = Time.time + UpgradeMath.RhythmDuration(Run.Level(UpgradeId.Rhythm));
            nextRhythm = Time.time + 5f;
            Notify("rhythm", "СМЕНА РИТМА / +" + Mathf.RoundToInt(UpgradeMath.RhythmBonus(Run.Level(UpgradeId.Rhythm)) * 100f) + "%");
        }

        /// <summary>
        /// A weapon counts as the player's if it sits under the player's transform or in
        /// GunControl's weapon list.
        /// </summary>
        private bool PlayerWeapon(GameObject weapon) { return weapon && guns && (weapon.transform.IsChildOf(player.transform) || guns.allWeapons.Contains(weapon)); }

        /// <summary>
        /// Scales damage for player melee or player-weapon hits and returns a snapshot that
        /// AfterDamage uses once the hit resolves. Any other hit returns a default snapshot with
        /// Eligible false.
        /// </summary>
        internal DamageSnapshot BeforeDamage(EnemyIdentifier enemy, GameObject weapon, bool explosion, ref float damage) {
            if (!InRun || HoldingChoice || !enemy || enemy.dead || damage <= 0f) { return default; }
            bool melee = !explosion && (enemy.hitter == "punch" || enemy.hitter == "heavypunch");
            bool playerWeapon = PlayerWeapon(weapon);
            if (!melee && !playerWeapon) { return default; }
            bool airborne = player.gc && !player.gc.onGround;
            bool onEdge = player.hp <= 30;
            // Close means within 8 units (64 squared); the last argument marks hits from more than
            // 20 units (400 squared).
            bool close = (enemy.transform.position - player.transform.position).sqrMagnitude <= 64f;
            damage *= UpgradeMath.DamageFactor(Run, Run.Has(UpgradeId.Rhythm) && playerWeapon && weapon == rhythmWeapon && Time.time < rhythmUntil, airborne, explosion, onEdge, close, (enemy.transform.position - player.transform.position).sqrMagnitude > 400f);
            return new DamageSnapshot {
                Eligible = true, Melee = melee, Generation = Run.Generation,
                Angel = airborne && onEdge && Run.Has(UpgradeId.FallenAngel),
                Epicenter = explosion && close && Run.Has(UpgradeId.Epicenter),
                HealthBefore = enemy.health, Airborne = airborne
            };
        }

        internal void AfterDamage(EnemyIdentifier enemy, DamageSnapshot snapshot) {
            // A snapshot from an earlier generation, or one that was never eligible, is ignored.
            if (!snapshot.Eligible || snapshot.Generation != Run.Generation || !InRun || !enemy) { return; }
            // Counts a hit or a kill; the 0.8 s cooldown limits how often the notice repeats.
            if (snapshot.Epicenter && (enemy.dead || enemy.health < snapshot.HealthBefore)) { Notify("epicenter", "ЭПИЦЕНТР / +35%", 2.5f, .8f); }
            if (!enemy.dead) { return; }
            // Only the first lethal event per enemy instance pays out.
            if (!rewardedDeaths.Add(enemy.GetInstanceID())) { return; }
            Run.RecordKill(snapshot.Melee, snapshot.Airborne);
            if (snapshot.Melee) {
                Heal(UpgradeMath.BloodHeal(Run.Level(UpgradeId.Bloodlust)), "blood", "КРОВАВЫЙ АЗАРТ");
                if (Run.Has(UpgradeId.BloodEngine)) { RestoreStamina(30f, "engine", "КРОВАВЫЙ ДВИГАТЕЛЬ"); }
            }
            if (snapshot.Angel) { Heal(8, "angel", "ПАДШИЙ АНГЕЛ"); }
            // Rolls once per kill; the chance comes from the SpareDash level.
            if (random.NextDouble() < UpgradeMath.DashChance(Run.Level(UpgradeId.SpareDash))) { RestoreStamina(100f, "dash", "РЫВОК ВОССТАНОВЛЕН"); }
            // A reserve charge is spent only when stamina is below 300.
            if (player.boostCharge < 300f && Run.ConsumeReserve()) { RestoreStamina(100f, "reserve", "РЕЗЕРВ РЫВКА"); }
        }

        /// <summary>
        /// meleeHealing is set only for the Bloodlust heal and restored in finally, so
        /// ModifyHealing can classify nested heal calls. The gain is measured from hp, so clamping
        /// or budget cuts record the real amount.
        /// </summary>
        private void Heal(int amount, string key, string label) {
            if (amount <= 0) { return; }
            int before = player.hp;
            bool oldMelee = meleeHealing;
            meleeHealing = key == "blood";
            try {
                player.GetHealth(amount, true, false, true);
            } finally {
                meleeHealing = oldMelee;
            }
            int gained = player.hp - before;
            Run.RecordHealing(gained);
            if (gained > 0) { Notify(key, label + " / +" + gained + " HP"); }
        }

        /// <summary>
        /// Overdrive halves every restore, for example 100 becomes 50. The unrounded gain is
        /// recorded, and the rounded gain is shown.
        /// </summary>
        private void RestoreStamina(float amount, string key, string label) {
            if (Run.Has(UpgradeId.Overdrive)) { amount *= .5f; }
            float before = player.boostCharge; player.boostCharge = UpgradeMath.RestoreDash(before, amount);
            int gained = Mathf.RoundToInt(player.boostCharge - before); Run.RecordStamina(player.boostCharge - before);
            if (gained > 0) { Notify(key, label + " / +" + gained); }
        }

        /// <summary>
        /// Key and cooldown go to EffectFeed, which stores the notice with its start time and
        /// duration.
        /// </summary>
        private void Notify(string key, string text, float duration = 2.5f, float cooldown = 0f) {
            feedback.Push(key, text, Time.time, duration, cooldown);
        }
        /// <summary>
        /// An enemy object that is enabled again can be rewarded again.
        /// </summary>
        internal void EnemyEnabled(EnemyIdentifier enemy) { if (Run.Active && enemy) { rewardedDeaths.Remove(enemy.GetInstanceID()); } }
        /// <summary>
        /// Passes one flag for attacks that bypass invincibility, along with the armour, shield and
        /// GlassCannon state, into UpgradeMath.ArmourDamage.
        /// </summary>
        internal void BeforeHurt(NewMovement instance, ref int damage, bool instablack, bool ignoreInvincibility) { if (InRun && instance == player) { damage = UpgradeMath.ArmourDamage(damage, instablack || ignoreInvincibility, Run.Level(UpgradeId.Armour), Run.TacticalActive(UpgradeId.FieldShield), Run.Has(UpgradeId.GlassCannon)); } }
        internal void AfterHurt(NewMovement instance, int hpBefore) { if (InRun && instance == player) { Run.RecordHurt(hpBefore - player.hp); } }
        /// <summary>
        /// Returns whether a scope was opened; the caller passes that back to EndWaveRestore, which
        /// never lets the depth go below 0.
        /// </summary>
        internal bool BeginWaveRestore() { if (!InRun) { return false; } waveRestoreDepth++; return true; }
        internal void EndWaveRestore(bool ownsScope) { if (ownsScope && waveRestoreDepth > 0) { waveRestoreDepth--; } }
        /// <summary>
        /// Outside a run, for other players, for non-positive amounts, or for explosion heals after
        /// the player has exploded, the heal passes through unchanged. Otherwise the budget may cut
        /// it, and the return value says whether anything is left.
        /// </summary>
        internal bool ModifyHealing(NewMovement instance, ref int amount, bool fromExplosion) {
            if (!InRun || instance != player || amount <= 0 || player.exploded && fromExplosion) { return true; }
            amount = healingBudget.Apply(amount, Run.Has(UpgradeId.Thirst), meleeHealing, waveRestoreDepth > 0);
            return amount > 0;
        }

        /// <summary>
        /// Resets only when the unloaded scene is the one holding the tracked grid.
        /// </summary>
        private void SceneUnloaded(Scene scene) { if (grid && grid.gameObject.scene == scene) { ResetRun("scene unloaded"); } }
        private void ActiveSceneChanged(Scene previous, Scene next) { ResetRun("scene changed"); }
        /// <summary>
        /// Ends the run, removes patches and scene handlers, and marks the plugin unhealthy so no
        /// hook runs afterwards.
        /// </summary>
        private void OnDisable() {
            ResetRun("plugin disabled"); harmony?.UnpatchSelf(); healthy = false; theme?.Dispose(); theme = null; SceneManager.sceneUnloaded -= SceneUnloaded; SceneManager.activeSceneChanged -= ActiveSceneChanged; if (Instance == this) { Instance = null; }
        }
    }
}
