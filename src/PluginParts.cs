using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CyberSurvivors
{
    public sealed class EffectFeed
    {
        /// <summary>
        /// Key identifies a notice for deduplication; ExpiresAt and NextUpdate are times on the
        /// same clock that callers pass to Push and Trim.
        /// </summary>
        public sealed class Notice { public string Key, Text; public float ExpiresAt, NextUpdate; }

        readonly List<Notice> items = new List<Notice>();
        public IReadOnlyList<Notice> Items => items;

        public void Clear() { items.Clear(); }
        public void Trim(float now) { items.RemoveAll(item => item.ExpiresAt <= now); }

        public void Push(string key, string text, float now, float duration = 2.5f, float cooldown = 0f)
        {
            // Expired notices are removed first so they neither block a new notice by key nor
            // count toward the limit of four.
            Trim(now);
            var notice = items.Find(n => n.Key == key);
            // While the cooldown runs, a repeat push with the same key is dropped entirely, and
            // its expiry is not extended either.
            if (notice != null && now < notice.NextUpdate) return;
            if (notice == null)
            {
                // Holds at most four notices; a new key evicts the oldest entry first, and an
                // existing key is updated in place and keeps its slot.
                if (items.Count == 4) items.RemoveAt(0);
                notice = new Notice { Key = key };
                items.Add(notice);
            }
            notice.Text = text;
            notice.ExpiresAt = now + duration;
            notice.NextUpdate = now + cooldown;
        }
    }

    internal sealed class NativeTheme : IDisposable
    {
        internal readonly GUISkin Skin;
        internal readonly GUIStyle Title, Text, Card, Footer, Badge, Hud, Detail, Button, SelectedButton, Panel, HudPanel;
        Font font;
        bool nativeFont;
        float nextFontSearch;
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

        internal NativeTheme()
        {
            // Works on a copy of the current skin, so the game's own skin is never modified; the
            // copy is destroyed in Dispose.
            Skin = UnityEngine.Object.Instantiate(GUI.skin);
            owned.Add(Skin);
            var frame = Frame(new Color(1, 1, 1, .7f), new Color(0, 0, 0, .5f));
            var hover = Frame(Color.white, Color.white);
            var panel = Frame(new Color(1, 1, 1, .45f), new Color(0, 0, 0, .32f));
            var muted = Frame(new Color(1, 1, 1, .35f), new Color(0, 0, 0, .18f), 1);
            var scroll = Frame(Color.white, Color.black, 1);
            Title = Label(32, TextAnchor.MiddleCenter);
            Text = Label(18, TextAnchor.MiddleCenter);
            Footer = Label(15, TextAnchor.UpperLeft, new Color(.72f, .72f, .72f));
            Badge = Label(15, TextAnchor.MiddleLeft);
            Hud = Label(16, TextAnchor.MiddleLeft);
            Detail = Label(14, TextAnchor.UpperLeft);
            Button = Framed(frame, hover, 17);
            // The pressed look is the inverse of Button: filled white at rest and framed on hover,
            // with text colours swapped to match.
            SelectedButton = Framed(hover, frame, 17);
            SelectedButton.normal.textColor = Color.black;
            SelectedButton.hover.textColor = Color.white;
            SelectedButton.active.textColor = Color.white;
            SelectedButton.focused.textColor = Color.black;
            Card = Framed(frame, hover, 19); Card.richText = true; Card.alignment = TextAnchor.UpperLeft;
            Card.padding = new RectOffset(20, 20, 25, 20);
            Panel = Framed(panel, panel, 0);
            HudPanel = Framed(muted, muted, 0);
            Skin.verticalScrollbar = Framed(scroll, scroll, 0);
            Skin.verticalScrollbar.name = "verticalScrollbar";
            Skin.verticalScrollbar.fixedWidth = 14f;
            Skin.verticalScrollbar.padding = new RectOffset(3, 3, 3, 3);
            Skin.verticalScrollbar.margin = new RectOffset(6, 0, 0, 0);
            Skin.verticalScrollbarThumb = Framed(hover, hover, 0);
            Skin.verticalScrollbarThumb.fixedWidth = 8f;
            // A fixed height of 0 together with stretchHeight lets the thumb size follow the
            // scrolled content.
            Skin.verticalScrollbarThumb.fixedHeight = 0f;
            Skin.verticalScrollbarThumb.stretchHeight = true;
            Skin.verticalScrollbarThumb.padding = new RectOffset();
            Skin.verticalScrollbarThumb.border = new RectOffset();
            Skin.verticalScrollbarThumb.normal.background = Skin.verticalScrollbarThumb.hover.background = Skin.verticalScrollbarThumb.active.background = Texture2D.whiteTexture;
            Skin.verticalScrollbarThumb.overflow = new RectOffset();
            // Empty styles hide the arrow buttons, the horizontal scrollbar and the scroll view
            // frame.
            Skin.verticalScrollbarUpButton = Empty();
            Skin.verticalScrollbarDownButton = Empty();
            Skin.horizontalScrollbar = Empty();
            Skin.horizontalScrollbarThumb = Empty();
            Skin.horizontalScrollbarLeftButton = Empty();
            Skin.horizontalScrollbarRightButton = Empty();
            Skin.scrollView = Empty();
            RefreshFont();
        }

        static GUIStyle Empty() { return new GUIStyle { fixedWidth = 0f, fixedHeight = 0f }; }

        static GUIStyle Label(int size, TextAnchor alignment, Color? tint = null)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size, fontStyle = FontStyle.Normal, alignment = alignment, wordWrap = true, richText = false,
                padding = new RectOffset(), margin = new RectOffset(), normal = { textColor = tint ?? Color.white }
            };
        }

        static GUIStyle Framed(Texture2D normal, Texture2D hover, int size)
        {
            var style = new GUIStyle
            {
                fontSize = size, fontStyle = FontStyle.Normal, wordWrap = true, alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(12, 12, 12, 12), padding = new RectOffset(12, 12, 8, 8), margin = new RectOffset()
            };
            style.normal.background = style.onNormal.background = normal;
            style.hover.background = style.onHover.background = hover;
            style.active.background = style.onActive.background = hover;
            style.focused.background = style.onFocused.background = normal;
            style.normal.textColor = style.onNormal.textColor = Color.white;
            style.hover.textColor = style.onHover.textColor = Color.black;
            style.active.textColor = style.onActive.textColor = Color.black;
            style.focused.textColor = style.onFocused.textColor = Color.white;
            return style;
        }

        Texture2D Frame(Color edge, Color fill, int thickness = 2)
        {
            const int size = 40, cut = 10;
            var pixels = new Color[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // Tests pixel centres rather than corners, so the octagon is symmetric on the
                    // 40×40 grid.
                    var px = x + .5f;
                    var py = y + .5f;
                    // Pixels outside the octagon keep the array default, which is fully
                    // transparent, so the corners of the texture stay clear.
                    if (!Inside(px, py, size, cut)) continue;
                    // Pulls the diagonal cut in by thickness·(2−√2), about 0.59 per pixel of
                    // thickness, so the border has the same width on the slanted corners as on the
                    // straight sides; with thickness 2 and cut 10 the inner cut is about 8.83.
                    var innerCut = cut - thickness * (2f - Mathf.Sqrt(2f));
                    pixels[y * size + x] = Inside(px - thickness, py - thickness, size - thickness * 2, innerCut) ? fill : edge;
                }
            }

            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "CyberSurvivorsFrame",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            // Registered before filling so Dispose also destroys it; every texture made here
            // belongs to this theme.
            owned.Add(texture);
            texture.SetPixels(pixels);
            // Passing true as the second argument makes the pixel data non-readable after upload,
            // so SetPixels/GetPixels cannot be used on this texture afterwards.
            texture.Apply(false, true);
            return texture;
        }

        static bool Inside(float x, float y, float size, float cut)
        {
            // An octagon: the square bounds plus four diagonal half-planes that remove a triangle
            // of side cut from each corner.
            return x >= 0 && y >= 0 && x <= size && y <= size
                && x + y >= cut && x + y <= size * 2 - cut && x - y <= size - cut && y - x <= size - cut;
        }

        internal void RefreshFont()
        {
            // Stops searching once a font named like the native one is in use; otherwise retries
            // at most every 5 seconds of unscaled time, because the game's fonts may load after
            // the theme is built.
            if (font && nativeFont || Time.unscaledTime < nextFontSearch) return;
            nextFontSearch = Time.unscaledTime + 5f;
            Font found = null;
            try
            {
                foreach (var candidate in Resources.FindObjectsOfTypeAll<Font>())
                {
                    // The font must contain both Cyrillic test glyphs, since all menu text is
                    // Russian.
                    if (!candidate || !IsNative(candidate) || !candidate.HasCharacter('Ж') || !candidate.HasCharacter('я')) continue;
                    found = candidate;
                    break;
                }
                if (!found)
                {
                    var path = Path.Combine(Paths.ConfigPath, "ultrakull", "fonts", "ru-RU", "VCR_OSD_MONO.ttf");
                    if (File.Exists(path))
                    {
                        var loaded = new Font(path);
                        // A font file that lacks the glyphs is destroyed at once and not kept; one
                        // that passes is owned and destroyed with the theme.
                        if (loaded.HasCharacter('Ж') && loaded.HasCharacter('я')) { found = loaded; owned.Add(loaded); }
                        else UnityEngine.Object.Destroy(loaded);
                    }
                }
            }
            catch (Exception) { }
            // Only a font found by this search counts as native; the fallback below never does, so
            // the search keeps retrying.
            nativeFont = found;
            // Falls back to the font already in use, then to the skin font, then to the default
            // label font, so text always has a font.
            if (!found) found = font ? font : Skin.font ? Skin.font : GUI.skin.label.font;
            font = found;
            Skin.font = font;
            // Panel and HudPanel are left out because they carry no text (font size 0).
            foreach (var style in new[] { Title, Text, Card, Footer, Badge, Hud, Detail, Button, SelectedButton })
                style.font = font;
        }

        static bool IsNative(Font value) { return value.name.IndexOf("vcr", StringComparison.OrdinalIgnoreCase) >= 0; }

        public void Dispose()
        {
            foreach (var value in owned) if (value) UnityEngine.Object.Destroy(value);
            owned.Clear();
        }
    }

    [HarmonyPatch(typeof(EndlessGrid), "OnTriggerEnter")]
    static class BeginPatch
    {
        static void Prefix(EndlessGrid __instance, Collider other)
        {
            var trigger = __instance.GetComponent<Collider>();
            if (other && other.CompareTag("Player") && trigger && trigger.enabled)
                Plugin.Instance?.Begin(__instance);
        }
    }

    [HarmonyPatch(typeof(EndlessGrid), "NextWave")]
    static class WaveStartedPatch
    {
        static void Prefix(out bool __state)
        {
            // Runs before NextWave so wave-start healing is marked as a restore; the flag goes
            // through __state to the finalizer.
            __state = Plugin.Instance && Plugin.Instance.BeginWaveRestore();
        }

        static void Postfix(EndlessGrid __instance)
        {
            Plugin.Instance?.WaveStarted(__instance);
        }

        /// <summary>
        /// The finalizer runs even when NextWave throws, so the restore state is always closed; the
        /// original exception is returned unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception, bool __state)
        {
            Plugin.Instance?.EndWaveRestore(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(EndlessGrid), "Update")]
    static class WaveCompletePatch
    {
        static void Prefix(EndlessGrid __instance, ActivateNextWave ___anw, bool ___testMode)
        {
            Plugin.Instance?.CheckWave(__instance, ___anw, ___testMode);
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.DeliverDamage))]
    static class DamagePatch
    {
        static void Prefix(EnemyIdentifier __instance, GameObject sourceWeapon, bool fromExplosion, ref float multiplier, out DamageSnapshot __state)
        {
            __state = Plugin.Instance
                ? Plugin.Instance.BeforeDamage(__instance, sourceWeapon, fromExplosion, ref multiplier)
                : new DamageSnapshot();
        }

        static void Postfix(EnemyIdentifier __instance, DamageSnapshot __state)
        {
            Plugin.Instance?.AfterDamage(__instance, __state);
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), "OnEnable")]
    static class EnemyEnabledPatch
    {
        static void Postfix(EnemyIdentifier __instance)
        {
            Plugin.Instance?.EnemyEnabled(__instance);
        }
    }

    [HarmonyPatch(typeof(NewMovement), nameof(NewMovement.GetHurt))]
    static class HurtPatch
    {
        static void Prefix(NewMovement __instance, ref int damage, bool instablack, bool ignoreInvincibility, out int __state)
        {
            // Keeps HP from before the hit so the postfix can work out how much was actually lost.
            __state = __instance.hp;
            Plugin.Instance?.BeforeHurt(__instance, ref damage, instablack, ignoreInvincibility);
        }
        static void Postfix(NewMovement __instance, int __state) { Plugin.Instance?.AfterHurt(__instance, __state); }
    }

    [HarmonyPatch(typeof(NewMovement), nameof(NewMovement.GetHealth))]
    static class HealingPatch
    {
        static bool Prefix(NewMovement __instance, ref int health, bool fromExplosion)
        {
            // Returning false skips the game's healing; without the plugin, healing always runs.
            return !Plugin.Instance || Plugin.Instance.ModifyHealing(__instance, ref health, fromExplosion);
        }
    }

    [HarmonyPatch(typeof(FinalCyberRank), nameof(FinalCyberRank.GameOver))]
    static class GameOverPatch { static void Prefix() { Plugin.Instance?.ResetRun("game over"); } }

    [HarmonyPatch(typeof(NewMovement), nameof(NewMovement.Respawn))]
    static class RespawnPatch { static void Prefix() { Plugin.Instance?.ResetRun("respawn"); } }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.Restart))]
    static class RestartPatch { static void Prefix() { Plugin.Instance?.ResetRun("restart requested"); } }

    [HarmonyPatch]
    static class InputPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.PropertyGetter(typeof(InputActionState), nameof(InputActionState.IsPressed));
            yield return AccessTools.PropertyGetter(typeof(InputActionState), nameof(InputActionState.WasPerformedThisFrame));
            yield return AccessTools.PropertyGetter(typeof(InputActionState), nameof(InputActionState.WasCanceledThisFrame));
        }

        static void Postfix(InputActionState __instance, ref bool __result)
        {
            // Forces only a false result, so masked actions read as neither pressed, performed nor
            // canceled for this frame.
            if (Plugin.Instance && Plugin.Instance.MaskInput(__instance)) __result = false;
        }
    }

    [HarmonyPatch]
    static class TimePatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "ContinueTime", "RestoreTime", "InitializeValues", "Update" })
                yield return AccessTools.Method(typeof(TimeController), name);
        }
        /// <summary>
        /// Runs after every time-scale change and each TimeController update, so the game cannot
        /// lift the freeze while a choice is open.
        /// </summary>
        static void Postfix() { Plugin.Instance?.FreezeChoice(); }
    }

    public sealed class RunChallenge
    {
        public ChallengeKind Kind { get; private set; }
        public int Progress { get; private set; }
        /// <summary>
        /// Untouched has a goal of 1, reached by finishing a single wave without losing HP.
        /// </summary>
        public int Goal => Kind == ChallengeKind.Melee ? 8 : Kind == ChallengeKind.Airborne ? 10 : 1;
        public int WavesLeft { get; private set; }
        public string Name => Kind == ChallengeKind.Melee ? "Кулачный бой" : Kind == ChallengeKind.Airborne ? "Воздушная охота" : "Чистая волна";
        public string Description => Kind == ChallengeKind.Melee ? "8 прямых добиваний кулаком"
            : Kind == ChallengeKind.Airborne ? "10 ваших убийств в воздухе"
            : "Завершить одну волну без потери HP";

        public void Start(ChallengeKind kind) { Kind = kind; Progress = 0; WavesLeft = 5; }

        public void Kill(bool melee, bool airborne)
        {
            // When no waves are left, including after Reset, kills no longer count.
            if (WavesLeft <= 0) return;
            if ((Kind == ChallengeKind.Melee && melee) || (Kind == ChallengeKind.Airborne && airborne))
                Progress = Math.Min(Goal, Progress + 1);
        }

        public bool FinishWave(bool hurt)
        {
            if (WavesLeft <= 0) return false;
            // Progress for Untouched only ever goes up; once earned, a later hurt wave does not
            // take it back.
            if (Kind == ChallengeKind.Untouched && !hurt) Progress = 1;
            WavesLeft--;
            // Success is reported once, on the wave that uses up the fifth and last wave of the
            // window, and never for an earlier finish.
            return WavesLeft == 0 && Progress >= Goal;
        }

        public void Reset() { Progress = 0; WavesLeft = 0; }
    }

    public sealed class RunLedger
    {
        public int Kills, MeleeKills, AirKills, Healing, Choices, RerollsUsed, BanishesUsed, SkipsUsed, ChallengesWon;
        public float Stamina;
        public double Seconds;
    }

    public sealed class RunSummary
    {
        public string Reason { get; }
        public int Waves { get; }
        public int Kills { get; }
        public int MeleeKills { get; }
        public int AirKills { get; }
        public int Healing { get; }
        public int Choices { get; }
        public int Rerolls { get; }
        public int Banishes { get; }
        public int Skips { get; }
        public int Challenges { get; }
        public int Evolutions { get; }
        public float Stamina { get; }
        public double Seconds { get; }
        public string[] Build { get; }
        public string[] Banished { get; }

        public RunSummary(RunState run, string reason)
        {
            var stats = run.Stats;
            Reason = reason;
            Waves = run.CompletedCount;
            Kills = stats.Kills;
            MeleeKills = stats.MeleeKills;
            AirKills = stats.AirKills;
            Healing = stats.Healing;
            Stamina = stats.Stamina;
            Seconds = stats.Seconds;
            Choices = stats.Choices;
            Rerolls = stats.RerollsUsed;
            Banishes = stats.BanishesUsed;
            Skips = stats.SkipsUsed;
            Challenges = stats.ChallengesWon;
            Evolutions = run.EvolutionCount;
            // Temporary upgrades are left out of the build list, and each entry is written with
            // its level as a Roman numeral.
            Build = Upgrades.All.Where(u => !u.Tactical && run.Has(u.Id)).Select(u => u.Name + " " + Upgrades.LevelName(run.Level(u.Id))).ToArray();
            Banished = Upgrades.All.Where(u => run.IsBanished(u.Id)).Select(u => u.Name).ToArray();
        }

        public string LogLine()
        {
            return string.Format("waves={0}; kills={1}; melee={2}; air={3}; heal={4}; stamina={5:0}; choices={6}; rerolls={7}; banishes={8}; skips={9}; challenges={10}; build=[{11}]",
                Waves, Kills, MeleeKills, AirKills, Healing, Stamina, Choices, Rerolls, Banishes, Skips, Challenges,
                string.Join(", ", Build));
        }
    }

    public sealed class HealingBudget
    {
        int normalRemainder, meleeRemainder;

        public int Apply(int amount, bool thirsty, bool melee, bool waveRestore)
        {
            // Only non-positive amounts, runs without the curse and wave restores pass through
            // unchanged; the remainders are left untouched in those cases.
            if (!thirsty || waveRestore || amount <= 0) return amount;
            return Scale(amount, melee);
        }

        public int Scale(int amount, bool melee)
        {
            // Zero or negative amounts return as they are and leave both remainders unchanged.
            if (amount <= 0) return amount;
            var remainder = melee ? meleeRemainder : normalRemainder;
            // Carries the truncated hundredths between calls so fractional healing is not lost: at
            // 75%, two heals of 1 give 0 then 1 (75, then 150 hundredths), and at 150% a heal of 3
            // gives 4 with 50 carried. Each kind keeps its own remainder, so melee and normal
            // healing never share fractions.
            var total = (long)amount * (melee ? 150 : 75) + remainder;
            // The product is computed in long and clamped, so a large amount cannot overflow the
            // int result; the remainder is still taken from the unclamped total.
            var result = (int)Math.Min(int.MaxValue, total / 100);
            if (melee) meleeRemainder = (int)(total % 100); else normalRemainder = (int)(total % 100);
            return result;
        }

        public void Reset() { normalRemainder = meleeRemainder = 0; }
    }

    public sealed class Upgrade
    {
        public readonly UpgradeId Id;
        public readonly string Name;
        public readonly string Badge;
        public readonly string[] Effects;
        public readonly UpgradeId[] Parents;
        public readonly bool Tactical;
        public readonly bool Cursed;
        public bool Evolution => Parents.Length != 0;
        /// <summary>
        /// Temporary upgrades have no levels; for the rest, each effect line is one level.
        /// </summary>
        public int MaxLevel => Tactical ? 0 : Effects.Length;

        public Upgrade(UpgradeId id, string name, string badge, string[] effects,
            UpgradeId[] parents = null, bool tactical = false, bool cursed = false)
        {
            Id = id; Name = name; Badge = badge; Effects = effects; Parents = parents ?? Array.Empty<UpgradeId>(); Tactical = tactical; Cursed = cursed;
        }

        // Shows the current tier and the next one without changing either value.
        public string Description(int currentLevel)
        {
            if (Tactical) return Effects[0];
            // Clamped so a level at or past the top tier still shows the last effect.
            var next = Math.Min(currentLevel, Effects.Length - 1);
            // A level of 0 shows only the first tier, and the top level shows only its own text,
            // with no before-and-after pair.
            if (currentLevel <= 0 || currentLevel >= MaxLevel) return Effects[next];
            return "Сейчас: " + Effects[currentLevel - 1] + "\n\nПосле выбора: " + Effects[next];
        }
    }

    public static class Upgrades
    {
        public static readonly Upgrade[] All = new[]
        {
            new Upgrade(UpgradeId.Bloodlust, "Кровавый азарт", "КРОВЬ", new[] { "Прямое добивание кулаком: +5 HP.", "Прямое добивание кулаком: +8 HP.", "Прямое добивание кулаком: +12 HP." }),
            new Upgrade(UpgradeId.Rhythm, "Смена ритма", "РИТМ", new[] { "+25% урона оружием на 2 с после его смены. Откат 5 с.", "+35% урона оружием на 2,5 с после его смены. Откат 5 с.", "+45% урона оружием на 3 с после его смены. Откат 5 с." }),
            new Upgrade(UpgradeId.AirAce, "Воздушный ас", "ВОЗДУХ", new[] { "+20% урона, пока ВЫ в воздухе.", "+30% урона, пока ВЫ в воздухе.", "+40% урона, пока ВЫ в воздухе." }),
            new Upgrade(UpgradeId.BlastCharge, "Мощный взрыв", "ВЗРЫВ", new[] { "+25% урона ваших взрывов по врагам.", "+35% урона ваших взрывов по врагам.", "+50% урона ваших взрывов по врагам." }),
            new Upgrade(UpgradeId.SpareDash, "Запасной рывок", "РЫВОК", new[] { "Ваше убийство: 20% шанс вернуть один рывок.", "Ваше убийство: 30% шанс вернуть один рывок.", "Ваше убийство: 40% шанс вернуть один рывок." }),
            new Upgrade(UpgradeId.OnEdge, "На грани", "ГРАНЬ", new[] { "+35% урона при 30 HP и ниже.", "+50% урона при 30 HP и ниже.", "+65% урона при 30 HP и ниже." }),
            new Upgrade(UpgradeId.CloseCombat, "Ближний охотник", "ВБЛИЗИ", new[] { "+20% урона по целям в пределах 8 м.", "+30% урона по целям в пределах 8 м.", "+40% урона по целям в пределах 8 м." }),
            new Upgrade(UpgradeId.Armour, "Бронепластины", "БРОНЯ", new[] { "Обычный входящий урон снижен на 15%.", "Обычный входящий урон снижен на 20%.", "Обычный входящий урон снижен на 25%." }),
            new Upgrade(UpgradeId.BloodEngine, "Кровавый двигатель", "ДВИГАТЕЛЬ", new[] { "Каждое прямое добивание кулаком гарантированно возвращает 30 выносливости. Дополняет обычный шанс рывка." }, new[] { UpgradeId.Bloodlust, UpgradeId.SpareDash }),
            new Upgrade(UpgradeId.FallenAngel, "Падший ангел", "АНГЕЛ", new[] { "Ваше убийство в воздухе при 30 HP и ниже восстанавливает 8 HP. Условия фиксируются при попадании." }, new[] { UpgradeId.AirAce, UpgradeId.OnEdge }),
            new Upgrade(UpgradeId.Epicenter, "Эпицентр", "ЭПИЦЕНТР", new[] { "Ваши взрывы дополнительно наносят +35% урона врагам в пределах 8 м от вас. Радиус и урон себе не меняются." }, new[] { UpgradeId.BlastCharge, UpgradeId.CloseCombat }),
            new Upgrade(UpgradeId.Assault, "Первый натиск", "НАТИСК", new[] { "+15% вашего урона только на следующую волну. Временная награда, не имеет уровней." }, tactical: true),
            new Upgrade(UpgradeId.FieldShield, "Полевой щит", "ЩИТ", new[] { "Ещё -10% обычного входящего урона только на следующую волну. Смертельные зоны не ослабляются." }, tactical: true),
            new Upgrade(UpgradeId.DashReserve, "Резерв рывка", "РЕЗЕРВ", new[] { "Три ваших убийства при неполной выносливости на следующей волне возвращают по одному рывку." }, tactical: true),
            new Upgrade(UpgradeId.GlassCannon, "Стеклянный корпус", "СТЕКЛО", new[] { "+40% вашего урона. Цена: обычный входящий урон увеличен на 25%." }, cursed: true),
            new Upgrade(UpgradeId.Thirst, "Жажда", "ЖАЖДА", new[] { "Лечение Кровавого азарта усилено на 50%. Цена: остальное лечение ослаблено на 25%. Восстановление между волнами сохраняется." }, cursed: true),
            new Upgrade(UpgradeId.Overdrive, "Перегрузка", "ПЕРЕГРУЗКА", new[] { "+25% вашего урона. Цена: все бонусы выносливости от улучшений и наград мода уменьшены вдвое." }, cursed: true),
            new Upgrade(UpgradeId.LongVow, "Дальний обет", "ОБЕТ", new[] { "+30% урона по целям дальше 20 м. Цена: -15% вашего урона по целям в пределах 8 м." }, cursed: true)
        };

        /// <summary>
        /// Indexes by enum value, so the entries in All must stay in the same order as UpgradeId.
        /// </summary>
        public static Upgrade Get(UpgradeId id) { return All[(int)id]; }
        public static string LevelName(int level) { return level == 3 ? "III" : level == 2 ? "II" : level == 1 ? "I" : "—"; }
    }
}
