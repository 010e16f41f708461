/*
 * Tests the run rules by driving RunState, RunChallenge, UpgradeMath, HealingBudget, EffectFeed
 * and the Upgrades table directly, with fixed Random seeds so every outcome repeats. Most tests
 * get a run from one of two helpers. Build lets HostTest.Steer pick cards until a stop condition
 * holds. Offered plays five waves by hand. The test then reads the run's tokens, slots, offers and
 * counters. The remaining tests call the math, trial, healing, feed and description code with
 * literal inputs and expected outputs.
 */
using System;
using System.Linq;
using CyberSurvivors;
using Xunit;

/// <summary>
/// The rules that the jobs rest on, through the plugin's own classes with seeded Randoms.
/// </summary>
public sealed class RuleTests
{
    /// <summary>
    /// Gives a fresh run and both delegates to HostTest.Steer and returns the run as Steer leaves
    /// it; stop says when to halt and prefer ranks candidate cards.
    /// </summary>
    private static RunState Build(Func<RunState, bool> stop, Func<RunState, UpgradeId, bool> prefer)
    {
        var run = new RunState();
        HostTest.Steer(run, stop, prefer);
        return run;
    }

    /// <summary>
    /// One Random is shared by Begin and all five waves, so the same seed always yields the same
    /// open offer; later tests read Generation, OfferToken and Choices from it.
    /// </summary>
    private static RunState Offered(Random random)
    {
        var run = new RunState();
        run.Begin(random);
        for (var wave = 1; wave <= 5; wave++) { run.WaveStarted(wave); run.CompleteWave(wave, random); }
        return run;
    }

    [Fact]
    public void StaleGenerationsAndOfferTokensAreRefused()
    {
        var random = new Random(3);
        var run = Offered(random);
        int generation = run.Generation, token = run.OfferToken;
        // Each call changes one input: an older generation, an older token, and then index 3 with
        // current tokens. Each must be refused on its own.
        Assert.False(run.TryChoose(0, generation - 1, token, out _));
        Assert.False(run.TryChoose(0, generation, token - 1, out _));
        Assert.False(run.TryChoose(3, generation, token, out _));
        // A successful reroll issues a new OfferToken. The skip with the token read before it is
        // refused, and the skip with the fresh token is accepted.
        Assert.True(run.TryReroll(generation, token, random));
        Assert.False(run.TrySkip(generation, token));
        Assert.True(run.TrySkip(generation, run.OfferToken));
    }

    [Fact]
    public void RerollsAvoidEveryCardSeenSinceTheOfferOpened()
    {
        // Ten seeds exercise different hands rather than one lucky draw.
        for (var seed = 0; seed < 10; seed++)
        {
            var random = new Random(seed);
            var run = Offered(random);
            // seen collects the first hand and then the first reroll's hand. The assertion expects
            // exactly two cards of the third hand to be missing from both.
            var seen = run.Choices.ToList();
            run.TryReroll(run.Generation, run.OfferToken, random);
            seen.AddRange(run.Choices);
            run.TryReroll(run.Generation, run.OfferToken, random);
            Assert.Equal(2, run.Choices.Count(id => !seen.Contains(id)));
        }
    }

    [Fact]
    public void SixBasicSlotsAndTwoCurseSlots()
    {
        // Steers until six basic and two cursed upgrades are owned and a chest offer is open,
        // always preferring unowned non-tactical cards.
        var run = Build(r => r.BasicCount == 6 && r.CurseCount == 2 && r.ChestOffer, (r, id) => !r.Has(id) && !Upgrades.Get(id).Tactical);
        var basic = Upgrades.All.Where(RunState.IsBasic).ToArray();
        // With the slots full, unowned basics and unowned curses can no longer be offered, but an
        // owned basic still can. Every non-tactical card on the table must pass CanOffer.
        Assert.All(basic.Where(u => !run.Has(u.Id)), u => Assert.False(run.CanOffer(u.Id)));
        Assert.Contains(basic, u => run.Has(u.Id) && run.CanOffer(u.Id));
        Assert.All(Upgrades.All.Where(u => u.Cursed && !run.Has(u.Id)), u => Assert.False(run.CanOffer(u.Id)));
        Assert.DoesNotContain(run.Choices, id => !run.CanOffer(id) && !Upgrades.Get(id).Tactical);
    }

    [Fact]
    public void ThirstIsOfferedOnlyWithBloodlust()
    {
        // Never taking Bloodlust keeps Thirst locked, while another curse, GlassCannon, stays
        // available.
        var without = Build(r => r.ChestOffer, (r, id) => id != UpgradeId.Bloodlust);
        Assert.False(without.Has(UpgradeId.Bloodlust));
        Assert.False(without.CanOffer(UpgradeId.Thirst));
        Assert.True(without.CanOffer(UpgradeId.GlassCannon));
        // Stops once Bloodlust is owned, Thirst is not, and a curse slot is still free, so only
        // Bloodlust can explain Thirst becoming offerable.
        var with = Build(r => r.ChestOffer && r.Has(UpgradeId.Bloodlust) && !r.Has(UpgradeId.Thirst) && r.CurseCount < 2, (r, id) => id == UpgradeId.Bloodlust);
        Assert.True(with.CanOffer(UpgradeId.Thirst));
    }

    [Fact]
    public void EvolutionsComeOnlyInChestsWithAReadyRecipeAndOneAtATime()
    {
        // && binds tighter than ||, so AirAce is always preferred and OnEdge only while not yet
        // owned.
        Func<RunState, UpgradeId, bool> recipe = (r, id) => id == UpgradeId.AirAce || id == UpgradeId.OnEdge && !r.Has(id);
        // A ready recipe during an ordinary choice, not a chest, must still hold the evolution
        // back.
        var ready = Build(r => r.RecipeReady(UpgradeId.FallenAngel) && r.Choosing && !r.ChestOffer, recipe);
        Assert.False(ready.CanOffer(UpgradeId.FallenAngel));
        var chest = Build(r => r.RecipeReady(UpgradeId.FallenAngel) && r.ChestOffer, recipe);
        Assert.Equal(UpgradeId.FallenAngel, chest.Choices[0]);
        // While FallenAngel sits in the chest, Epicenter is refused even if its recipe is ready.
        // Taking FallenAngel then counts one evolution.
        Assert.False(chest.CanOffer(UpgradeId.Epicenter));
        Assert.True(chest.TryChoose(0, chest.Generation, chest.OfferToken, out _));
        Assert.Equal(1, chest.EvolutionCount);
        // Both recipes are ready and no basic card can fill the hand, yet exactly one evolution
        // may appear.
        var both = Build(r => r.RecipeReady(UpgradeId.FallenAngel) && r.RecipeReady(UpgradeId.Epicenter) && r.ChestOffer
            && !Upgrades.All.Any(u => RunState.IsBasic(u) && r.CanOffer(u.Id)), (r, id) => RunState.IsBasic(Upgrades.Get(id)));
        Assert.Single(both.Choices, id => Upgrades.Get(id).Evolution);
    }

    [Fact]
    public void AWaveCompletedTwiceCountsOnce()
    {
        var random = new Random(5);
        var run = new RunState();
        run.Begin(random);
        run.WaveStarted(1);
        run.CompleteWave(1, random);
        // The repeated CompleteWave and the replayed start of wave 1 must not add to
        // CompletedCount.
        run.CompleteWave(1, random);
        run.WaveStarted(1);
        run.CompleteWave(1, random);
        Assert.Equal(1, run.CompletedCount);
    }

    [Fact]
    public void ATacticTakesNoLevelAndHoldsForTheNextWaveOnly()
    {
        // Steers until a tactical card shows up, taking only basics meanwhile.
        var run = Build(r => r.Choices.Any(id => Upgrades.Get(id).Tactical), (r, id) => RunState.IsBasic(Upgrades.Get(id)));
        var index = run.Choices.ToList().FindIndex(id => Upgrades.Get(id).Tactical);
        var tactic = run.Choices[index];
        var levels = run.TotalLevels;
        // A tactical card cannot be banished, and CanOffer refuses it while it is already on the
        // table.
        Assert.False(run.TryBanish(index, run.Generation, run.OfferToken, new Random(0)));
        Assert.False(run.CanOffer(tactic));
        Assert.True(run.TryChoose(index, run.Generation, run.OfferToken, out _));
        // Choosing it leaves TotalLevels unchanged and does not activate it until the next
        // WaveStarted.
        Assert.Equal(levels, run.TotalLevels);
        Assert.False(run.TacticalActive(tactic));
        var wave = run.LastCompletedWave + 1;
        run.WaveStarted(wave);
        Assert.True(run.TacticalActive(tactic));
        run.CompleteWave(wave, new Random(0));
        // Starting the wave after it clears the tactic, and Tactical becomes null.
        run.WaveStarted(wave + 1);
        Assert.False(run.TacticalActive(tactic));
        Assert.Null(run.Tactical);
    }

    [Fact]
    public void WonTrialsRaiseRerollsToFiveAtMost()
    {
        // Unhurt waves win every Untouched trial and no other.
        var run = Build(r => r.Stats.ChallengesWon == 3, (r, id) => true);
        // Three won trials stop at MaxRerolls, and the result text ends with 5/5.
        Assert.Equal(RunState.MaxRerolls, run.Rerolls);
        Assert.Equal("ИСПЫТАНИЕ ВЫПОЛНЕНО / ПЕРЕБРОСЫ 5/5", run.LastChallengeResult);
    }

    [Fact]
    public void ATrialIsJudgedOnlyAtTheEndOfItsFiveWaves()
    {
        var trial = new RunChallenge();
        trial.Start(ChallengeKind.Untouched);
        // FinishWave returns false for the first four waves and true on the fifth, even though the
        // first wave passed false. Once the trial is over, it returns false again.
        Assert.False(trial.FinishWave(false));
        for (var i = 0; i < 3; i++) Assert.False(trial.FinishWave(true));
        Assert.True(trial.FinishWave(true));
        Assert.False(trial.FinishWave(false));
        trial.Start(ChallengeKind.Melee);
        // Nine rounds of one kill with each flag pair leave Progress at 8.
        for (var i = 0; i < 9; i++) { trial.Kill(true, false); trial.Kill(false, true); }
        Assert.Equal(8, trial.Progress);
        // After Reset no trial is running, so a matching kill adds nothing.
        trial.Reset();
        trial.Kill(true, false);
        Assert.Equal(0, trial.Progress);
    }

    [Fact]
    public void RanksAboveThreeGiveTheRankThreeValue()
    {
        // BloodHeal gives 0 at rank 0 and 12 at rank 5. The following pairs check that higher
        // ranks repeat the rank-three value.
        Assert.Equal((0, 12), (UpgradeMath.BloodHeal(0), UpgradeMath.BloodHeal(5)));
        Assert.Equal(UpgradeMath.RhythmDuration(3), UpgradeMath.RhythmDuration(9));
        Assert.Equal(UpgradeMath.DashChance(3), UpgradeMath.DashChance(4));
        Assert.Equal(.45f, UpgradeMath.RhythmBonus(6));
        Assert.Equal(.65f, UpgradeMath.EdgeBonus(4));
        Assert.Equal(UpgradeMath.ArmourDamage(100, false, 3, false), UpgradeMath.ArmourDamage(100, false, 7, false));
    }

    [Fact]
    public void IncomingDamageRoundsUpIsAtLeastOneAndSparesInstakills()
    {
        // Each case pins one rounding rule. 10 with the last flag set gives 11, and 1 stays 1
        // rather than falling to zero. 50 with the second flag set passes unchanged.
        Assert.Equal(11, UpgradeMath.ArmourDamage(10, false, 1, false, true));
        Assert.Equal(9, UpgradeMath.ArmourDamage(10, false, 0, true));
        Assert.Equal(1, UpgradeMath.ArmourDamage(1, false, 3, true));
        Assert.Equal(50, UpgradeMath.ArmourDamage(50, true, 3, true, true));
    }

    [Fact]
    public void DamageBonusesAreAddedNotMultiplied()
    {
        var run = Build(r => r.Has(UpgradeId.GlassCannon) && r.Has(UpgradeId.Overdrive), (r, id) => id == UpgradeId.GlassCannon || id == UpgradeId.Overdrive);
        // GlassCannon and Overdrive together give 1.65, compared to four decimals. A bare run with
        // every flag set gives exactly 1, and RestoreDash maps 250 to 300.
        Assert.Equal(1.65f, UpgradeMath.DamageFactor(run, false, false, false, false, false), 4);
        Assert.Equal(1f, UpgradeMath.DamageFactor(new RunState(), true, true, true, true, true, true));
        Assert.Equal(300f, UpgradeMath.RestoreDash(250f));
    }

    [Fact]
    public void ThirstCarriesSeparateRemaindersForFistAndOtherHealing()
    {
        var budget = new HealingBudget();
        // Each result depends on remainders left by earlier calls on the same budget, so the order
        // of these calls matters. With the first flag clear or the last set, 7 passes through
        // unchanged.
        Assert.Equal(0, budget.Apply(1, true, false, false));
        Assert.Equal(4, budget.Apply(3, true, true, false));
        Assert.Equal(1, budget.Apply(1, true, false, false));
        Assert.Equal(5, budget.Apply(3, true, true, false));
        Assert.Equal(7, budget.Apply(7, false, false, false));
        Assert.Equal(7, budget.Apply(7, true, false, true));
    }

    [Fact]
    public void TheFeedKeepsFourNoticesDropsRepeatsInCooldownAndExpires()
    {
        var feed = new EffectFeed();
        // Five pushes into four places drop k0, the oldest.
        for (var i = 0; i < 5; i++) feed.Push("k" + i, "t" + i, 0f);
        Assert.Equal(new[] { "k1", "k2", "k3", "k4" }, feed.Items.Select(n => n.Key));
        // Pushing an existing key replaces its text in place and keeps its position.
        feed.Push("k2", "updated", 1f);
        Assert.Equal(("k2", "updated"), (feed.Items[1].Key, feed.Items[1].Text));
        feed.Push("c", "first", 1f, 2.5f, 1f);
        // The second push of c falls inside the cooldown and is dropped. The first push keeps its
        // expiry of 1 + 2.5 = 3.5.
        feed.Push("c", "second", 1.5f, 2.5f, 1f);
        Assert.Equal(("first", 3.5f), (feed.Items.Last().Text, feed.Items.Last().ExpiresAt));
        // k2, pushed again at time 1, survives Trim(3), while the notices pushed at time 0 expire.
        feed.Trim(3f);
        Assert.Equal(new[] { "k2", "c" }, feed.Items.Select(n => n.Key));
    }

    [Fact]
    public void DescriptionsShowBothTiersOnlyBetweenLevels()
    {
        var effects = Upgrades.Get(UpgradeId.Bloodlust).Effects;
        // Level 0 shows the first effect alone. Level 1 shows current and next tiers, while level
        // 3 and Assault at level 2 show one tier only.
        Assert.Equal(effects[0], Upgrades.Get(UpgradeId.Bloodlust).Description(0));
        Assert.Equal("Сейчас: " + effects[0] + "\n\nПосле выбора: " + effects[1], Upgrades.Get(UpgradeId.Bloodlust).Description(1));
        Assert.Equal(effects[2], Upgrades.Get(UpgradeId.Bloodlust).Description(3));
        Assert.Equal(Upgrades.Get(UpgradeId.Assault).Effects[0], Upgrades.Get(UpgradeId.Assault).Description(2));
    }
}
