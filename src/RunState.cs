/*
 * Tracks one run's upgrade levels, wave progress, challenge outcome and upgrade offers. Begin
 * resets everything and starts a challenge. WaveStarted opens a wave, RecordKill, RecordHurt and
 * Tick feed it, and CompleteWave closes it. Every fifth completion settles the challenge and opens
 * an offer, and every tenth makes it a chest offer. TryChoose, TryReroll, TryBanish and TrySkip
 * act only while the caller's generation and token match. Reset bumps Generation and each offer
 * change bumps OfferToken, so actions from a stale screen are refused. CompleteWave refuses while
 * an offer is open, so the offer must be resolved before the next wave can finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyberSurvivors
{
    public sealed class RunState
    {
        public const int BasicSlots = 6;
        public const int CurseSlots = 2;
        public const int MaxRerolls = 5;

        /// <summary>
        /// Indexed by (int)UpgradeId, one slot per entry of Upgrades.All; zero means not owned.
        /// </summary>
        private readonly int[] levels = new int[Upgrades.All.Length];
        /// <summary>
        /// Stops the same wave number from being completed twice in one run.
        /// </summary>
        private readonly HashSet<int> completedWaves = new HashSet<int>();
        private readonly HashSet<UpgradeId> banished = new HashSet<UpgradeId>();
        /// <summary>
        /// Every id shown since the last milestone; rerolls and banishes push these to the back of
        /// new offers.
        /// </summary>
        private readonly HashSet<UpgradeId> offerSeen = new HashSet<UpgradeId>();
        private UpgradeId[] choices = Array.Empty<UpgradeId>();
        /// <summary>
        /// Set by RecordHurt during an open wave, handed to Challenge.FinishWave, cleared by
        /// WaveStarted.
        /// </summary>
        private bool waveHurt;

        public RunChallenge Challenge { get; } = new RunChallenge();
        public RunLedger Stats { get; private set; } = new RunLedger();
        public string LastChallengeResult { get; private set; } = "";

        public bool Active { get; private set; }
        public bool WaveOpen { get; private set; }
        public int CompletedCount { get; private set; }
        public int LastCompletedWave { get; private set; }
        public int ActiveWave { get; private set; }
        public int Generation { get; private set; }
        public int OfferToken { get; private set; }
        public bool ChestOffer { get; private set; }
        public int Rerolls { get; private set; }
        public int Banishes { get; private set; }
        public int Skips { get; private set; }
        public IReadOnlyList<UpgradeId> Choices => choices;
        public bool Choosing => choices.Length != 0;
        public int BasicCount => Upgrades.All.Count(u => IsBasic(u) && Has(u.Id));
        public int CurseCount => Upgrades.All.Count(u => u.Cursed && Has(u.Id));
        public int OwnedCount => levels.Count(v => v > 0);
        public int TotalLevels => levels.Sum();
        public int EvolutionCount => Upgrades.All.Count(u => u.Evolution && Has(u.Id));
        /// <summary>
        /// For example, CompletedCount 7 gives 5 - 2 = 3; at 10 it gives 5, because that
        /// milestone's offer has already been made.
        /// </summary>
        public int WavesUntilChoice => 5 - CompletedCount % 5;
        public int WavesUntilChest => 10 - CompletedCount % 10;

        /// <summary>
        /// Returns 0 while inactive or for an out-of-range id, so callers can query any id at any
        /// time.
        /// </summary>
        public int Level(UpgradeId id) => Active && (int)id >= 0 && (int)id < levels.Length ? levels[(int)id] : 0;
        public bool Has(UpgradeId id) => Level(id) > 0;
        public bool IsBanished(UpgradeId id) => banished.Contains(id);
        public UpgradeId? Tactical { get; private set; }
        public int TacticalWave { get; private set; }
        public int ReserveCharges { get; private set; }
        /// <summary>
        /// TacticalWave &gt; 0 excludes the gap after choosing a tactical and before the next wave
        /// binds it.
        /// </summary>
        public bool TacticalActive(UpgradeId id) => Active && WaveOpen && Tactical == id && TacticalWave == ActiveWave && TacticalWave > 0;
        public static bool IsBasic(Upgrade u) => !u.Evolution && !u.Cursed && !u.Tactical;

        /// <summary>
        /// An evolution becomes available once its first parent is at level 3 or more and its
        /// second at 1 or more, provided it isn't owned or banished.
        /// </summary>
        public bool RecipeReady(UpgradeId id)
        {
            var u = Upgrades.Get(id);
            return Active && u.Evolution && !IsBanished(id) && !Has(id)
                && Level(u.Parents[0]) >= 3 && Level(u.Parents[1]) >= 1;
        }

        /// <summary>
        /// Always false for tacticals, which GenerateOffer adds separately and TryChoose accepts
        /// without this check. Evolutions and curses appear only in chest offers, and Thirst also
        /// needs Bloodlust. A basic upgrade needs either to be owned already or a free slot out of
        /// six.
        /// </summary>
        public bool CanOffer(UpgradeId id)
        {
            var u = Upgrades.Get(id);
            if (!Active || u.Tactical || IsBanished(id) || Level(id) >= u.MaxLevel) return false;
            if (u.Evolution) return ChestOffer && RecipeReady(id);
            if (u.Cursed) return ChestOffer && CurseCount < CurseSlots
                && (id != UpgradeId.Thirst || Has(UpgradeId.Bloodlust));
            return Has(id) || BasicCount < BasicSlots;
        }

        /// <summary>
        /// Reset runs first so its Generation bump invalidates any offer from a previous run. Each
        /// run starts with 3 rerolls, 2 banishes and 2 skips.
        /// </summary>
        public void Begin(Random? random = null)
        {
            Reset();
            Active = true;
            Rerolls = 3;
            Banishes = Skips = 2;
            Challenge.Start((ChallengeKind)((random ?? new Random()).Next(3)));
        }

        public void Reset()
        {
            // Bumped even when already inactive, so every reset invalidates outstanding generation
            // values.
            Generation++;
            OfferToken++;
            Active = WaveOpen = ChestOffer = waveHurt = false;
            CompletedCount = LastCompletedWave = ActiveWave = Rerolls = Banishes = Skips = 0;
            Array.Clear(levels, 0, levels.Length); completedWaves.Clear(); banished.Clear(); offerSeen.Clear();
            choices = Array.Empty<UpgradeId>(); Tactical = null; ReserveCharges = TacticalWave = 0; Challenge.Reset(); LastChallengeResult = "";
            Stats = new RunLedger();
        }

        public void WaveStarted(int wave)
        {
            // A repeat start of the same open wave is ignored so waveHurt isn't cleared mid-wave;
            // a different wave number simply replaces the open one.
            if (!Active || wave <= 0 || (WaveOpen && ActiveWave == wave)) return;
            ActiveWave = wave; WaveOpen = true; waveHurt = false;
            // A tactical chosen at a milestone binds to the next wave that starts, and
            // CompleteWave clears it when that wave ends, so it lasts one wave.
            if (Tactical != null && TacticalWave == 0) TacticalWave = wave;
        }

        public bool CompleteWave(int wave, Random random)
        {
            if (!Active || Choosing || !WaveOpen || wave <= 0 || wave != ActiveWave || !completedWaves.Add(wave)) return false;
            WaveOpen = false;
            if (TacticalWave == wave) { Tactical = null; ReserveCharges = TacticalWave = 0; }
            CompletedCount++; LastCompletedWave = wave;
            // The challenge is told about every wave, but only its result at a fifth completion
            // grants a reward.
            bool won = Challenge.FinishWave(waveHurt);
            // False means no offer was opened; only milestones return true.
            if (CompletedCount % 5 != 0) return false;
            if (won)
            {
                Stats.ChallengesWon++; int old = Rerolls;
                // Capped at MaxRerolls; at 5 the count stays 5 and the message reports the cap
                // instead of +1.
                Rerolls = Math.Min(MaxRerolls, Rerolls + 1);
                LastChallengeResult = "ИСПЫТАНИЕ ВЫПОЛНЕНО / " + (Rerolls > old ? "+1 ПЕРЕБРОС" : "ПЕРЕБРОСЫ 5/5");
            }
            else LastChallengeResult = "Испытание завершено без награды. Новое задание — на следующие пять волн.";
            Challenge.Start((ChallengeKind)random.Next(3));
            // Chest offers fall on the 10th, 20th and later completions; offerSeen restarts so the
            // new milestone has no avoid list.
            ChestOffer = CompletedCount % 10 == 0; offerSeen.Clear();
            SetOffer(GenerateOffer(random, Array.Empty<UpgradeId>()));
            return true;
        }

        /// <summary>
        /// Builds up to three entries. First comes one evolution if any qualifies, which is only
        /// possible in a chest offer, then a curse with 50% chance. Basics fill up to three, and
        /// tacticals fill whatever remains. Each pool is shuffled and then stably sorted with
        /// avoided ids last, so those reappear only when nothing else is left.
        /// </summary>
        private UpgradeId[] GenerateOffer(Random random, IReadOnlyCollection<UpgradeId> avoid)
        {
            // Evolutions pass this filter too; they are split off below and kept out of the basic
            // fill.
            var basics = Upgrades.All.Where(u => !u.Cursed && CanOffer(u.Id)).Select(u => u.Id).ToList();
            Shuffle(basics, random);
            basics = basics.OrderBy(id => avoid.Contains(id)).ToList();
            var offer = new List<UpgradeId>();
            var evolution = basics.Where(id => Upgrades.Get(id).Evolution).ToArray();
            if (evolution.Length != 0) offer.Add(evolution[0]);
            var cursed = Upgrades.All.Where(u => u.Cursed && CanOffer(u.Id)).Select(u => u.Id).ToList();
            Shuffle(cursed, random);
            cursed = cursed.OrderBy(id => avoid.Contains(id)).ToList();
            if (cursed.Count > 0 && random.NextDouble() < .5) offer.Add(cursed[0]);
            offer.AddRange(basics.Where(id => !offer.Contains(id) && !evolution.Contains(id)).Take(3 - offer.Count));
            var tacticals = Upgrades.All.Where(u => u.Tactical).Select(u => u.Id).ToList();
            Shuffle(tacticals, random);
            tacticals = tacticals.OrderBy(id => avoid.Contains(id)).ToList();
            // Tacticals skip CanOffer and banish checks; if the pools run short the offer can hold
            // fewer than three.
            offer.AddRange(tacticals.Take(3 - offer.Count));
            return offer.ToArray();
        }

        private void SetOffer(UpgradeId[] offer)
        {
            // The token bump makes any action aimed at the previous offer fail.
            choices = offer; OfferToken++;
            foreach (var choice in offer) offerSeen.Add(choice);
        }
        private bool ValidOffer(int generation, int token) => Active && Choosing && generation == Generation && token == OfferToken;
        /// <summary>
        /// Clearing ChestOffer here stops CanOffer from allowing evolutions and curses once the
        /// offer ends.
        /// </summary>
        private void CloseOffer() { choices = Array.Empty<UpgradeId>(); ChestOffer = false; OfferToken++; }
        private static void Shuffle(List<UpgradeId> list, Random random)
        {
            // Fisher–Yates shuffle: each position swaps with a random index at or below it.
            for (int i = list.Count - 1; i > 0; i--) { int j = random.Next(i + 1); (list[i], list[j]) = (list[j], list[i]); }
        }

        public bool TryChoose(int index, int generation, int token, out UpgradeId selected)
        {
            // The value of selected has no meaning when the method returns false.
            selected = UpgradeId.Bloodlust;
            if (!ValidOffer(generation, token) || index < 0 || index >= choices.Length) return false;
            selected = choices[index];
            var upgrade = Upgrades.Get(selected);
            // Must run before CloseOffer, which clears ChestOffer and would make CanOffer reject
            // chosen evolutions and curses.
            if (!upgrade.Tactical && !CanOffer(selected)) return false;
            CloseOffer(); Stats.Choices++;
            // A new tactical replaces the current one, waits for the next WaveStarted to bind, and
            // DashReserve gets 3 charges.
            if (upgrade.Tactical) { Tactical = selected; TacticalWave = 0; ReserveCharges = selected == UpgradeId.DashReserve ? 3 : 0; }
            else levels[(int)selected]++;
            return true;
        }

        public bool TryReroll(int generation, int token, Random random)
        {
            if (!ValidOffer(generation, token) || Rerolls <= 0) return false;
            // Passing offerSeen pushes every id shown since the milestone behind unseen ones.
            Rerolls--; Stats.RerollsUsed++; SetOffer(GenerateOffer(random, offerSeen)); return true;
        }

        public bool TryBanish(int index, int generation, int token, Random random)
        {
            if (!ValidOffer(generation, token) || Banishes <= 0 || index < 0 || index >= choices.Length) return false;
            // Tacticals can't be banished, and an id already banished fails without spending a
            // banish; afterwards CanOffer excludes it.
            var id = choices[index]; if (Upgrades.Get(id).Tactical || !banished.Add(id)) return false;
            Banishes--; Stats.BanishesUsed++; SetOffer(GenerateOffer(random, offerSeen)); return true;
        }

        public bool TrySkip(int generation, int token)
        {
            if (!ValidOffer(generation, token) || Skips <= 0) return false;
            CloseOffer(); Skips--; Stats.SkipsUsed++; return true;
        }

        public void RecordKill(bool melee, bool airborne)
        {
            // Kills count only during an open wave, matching what Challenge sees.
            if (!Active || !WaveOpen) return;
            Stats.Kills++; if (melee) Stats.MeleeKills++; if (airborne) Stats.AirKills++;
            Challenge.Kill(melee, airborne);
        }
        public void RecordHurt(int hpLost)
        {
            if (Active && WaveOpen && hpLost > 0) waveHurt = true;
        }
        /// <summary>
        /// Healing and stamina are counted even between waves, unlike kills and time.
        /// </summary>
        public void RecordHealing(int amount) { if (Active && amount > 0) Stats.Healing += amount; }
        public void RecordStamina(float amount) { if (Active && amount > 0) Stats.Stamina += amount; }
        public void Tick(float seconds) { if (Active && WaveOpen && seconds > 0) Stats.Seconds += seconds; }
        public RunSummary Snapshot(string reason) => new RunSummary(this, reason);
        public bool ConsumeReserve()
        {
            // Charges can only be spent during the wave DashReserve is bound to.
            if (!TacticalActive(UpgradeId.DashReserve) || ReserveCharges <= 0) return false;
            ReserveCharges--; return true;
        }
    }
}
