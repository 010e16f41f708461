using System;
using System.IO;
using System.Linq;
using CyberSurvivors;
using Xunit;

// The plugin keeps static state (Plugin.Instance, Harmony patches), so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plugin into a fresh host for each test and captures what the host and the plugin print.
/// </summary>
public abstract class HostTest : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter output = new StringWriter();
    protected readonly Host Host;

    protected HostTest()
    {
        Console.SetOut(output);
        Host = new Host();
    }

    protected RunState Run => Host.Plugin.Run;
    protected string Output => output.ToString();

    /// <summary>
    /// Plays the commands and returns what they printed.
    /// </summary>
    protected string Play(params string[] commands)
    {
        var start = output.GetStringBuilder().Length;
        foreach (var command in commands) Host.Run(command);
        return output.ToString().Substring(start);
    }

    protected void ClearWaves(int count)
    {
        for (var i = 0; i < count; i++) Play("wave 1", "hit 0 10");
    }

    protected void OpenChoice()
    {
        Play("enter");
        ClearWaves(5);
        Play("frames 20");
    }

    /// <summary>
    /// Hands the plugin's run the upgrades, a card again for each level, through RunState's own calls.
    /// </summary>
    protected void Grant(params UpgradeId[] wanted)
    {
        Steer(Run, r => wanted.All(id => r.Level(id) >= wanted.Count(w => w == id)), (r, id) => wanted.Count(w => w == id) > r.Level(id));
    }

    /// <summary>
    /// Plays seeded runs wave by wave until stop holds after a wave, taking at each offer the first card
    /// that prefer picks, else rerolling, else skipping, else taking the first card. The first seed that
    /// gets there within 200 waves is kept.
    /// </summary>
    internal static void Steer(RunState run, Func<RunState, bool> stop, Func<RunState, UpgradeId, bool> prefer)
    {
        for (var seed = 0; seed < 1000; seed++)
        {
            var random = new Random(seed);
            run.Begin(random);
            for (var wave = 1; wave <= 200; wave++)
            {
                run.WaveStarted(wave);
                run.CompleteWave(wave, random);
                if (stop(run)) return;
                for (var tries = 0; run.Choosing && tries < 10; tries++)
                {
                    var index = run.Choices.ToList().FindIndex(id => prefer(run, id));
                    if (index >= 0 && run.TryChoose(index, run.Generation, run.OfferToken, out _)) continue;
                    if (!run.TryReroll(run.Generation, run.OfferToken, random) && !run.TrySkip(run.Generation, run.OfferToken)) run.TryChoose(0, run.Generation, run.OfferToken, out _);
                }
            }
        }
        throw new InvalidOperationException("No seeded run got there.");
    }

    public void Dispose()
    {
        Host.Dispose();
        Console.SetOut(console);
    }
}
