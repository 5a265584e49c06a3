// A stand-in for the mod runtime's guided checks, which can't be had here: it runs a mod's [ClientCheck] methods
// on the stand-in's game clock, with the tester answering one line a tick while a check waits on the tester.
using System.Reflection;

namespace Kiln.Testing;

public enum ClientCheckNeeds { OnePlayer, TwoPlayers }

[AttributeUsage(AttributeTargets.Method)]
public sealed class ClientCheckAttribute(string id, string title) : Attribute
{
    public string Id => id;
    public string Title => title;
    public string Area { get; set; }
    public string Since { get; set; }
    public string[] Tags { get; set; }
    public int Order { get; set; }
    public ClientCheckNeeds Needs { get; set; }
}

public sealed class CheckContext(string id, ModLog log)
{
    private int _untils;
    private TaskCompletionSource _answer;
    internal bool Failed;
    internal readonly List<Action> Ends = [];
    public EntityId Player => Game.Player;
    public ModLog Log { get; } = log;
    public string Id { get; } = id;
    private bool Asked => _answer is { Task.IsCompleted: false };
    internal bool WaitsOnTester => _untils > 0 || Asked;

    public void Expect(bool condition, string what, string detail)
    {
        Failed |= !condition;
        Game.Output.WriteLine($"  expect {(condition ? "passed" : "FAILED")}: {what}{(detail is null ? "" : $" ({detail})")}");
    }

    public void Instruct(string text) => Game.Output.WriteLine("  tester: " + text);

    /// <summary>Waits, a tick at a time, until the condition holds; ends the check when the timeout runs out first.</summary>
    public async Task Until(Func<bool> condition, TimeSpan timeout, string what)
    {
        var end = Game.Now + (long)(timeout.TotalSeconds * Game.TicksPerSecond);
        Game.Output.WriteLine($"  waiting for: {what} (at most {timeout})");
        _untils++;
        try
        {
            while (!condition())
            {
                if (Game.Now >= end)
                {
                    Game.Output.WriteLine("  timed out: " + what);
                    throw new TimeoutException(what);
                }
                await Ticks(1);
            }
        }
        finally
        {
            _untils--;
        }
        Game.Output.WriteLine("  met: " + what);
    }

    /// <summary>Asks the tester: yes passes the check, no REASON fails it; completes when answered.</summary>
    public Task Verdict()
    {
        Game.Output.WriteLine("  your verdict: yes, or no REASON");
        _answer = new TaskCompletionSource();
        return _answer.Task;
    }

    public Task Ticks(int ticks) => Game.After(ticks);

    public void OnEnd(Action action) => Ends.Add(action);

    /// <summary>A line from the tester, or null at the end of the input, when the waits run out.</summary>
    internal void Hear(string line)
    {
        if (line != null && line != "yes" && !line.StartsWith("no "))
        {
            Game.Output.WriteLine("  " + Game.Act(line));
        }
        else if (!Asked)
        {
            if (line != null)
            {
                Game.Output.WriteLine("  no verdict is asked yet");
            }
        }
        else
        {
            Failed |= line != "yes";
            Game.Output.WriteLine(line is null ? "  verdict: no answer" : line == "yes" ? "  verdict: passed" : "  verdict: failed: " + line[3..]);
            _answer.SetResult();
        }
    }
}

public static class ClientChecks
{
    internal static readonly List<(ClientCheckAttribute Check, MethodInfo Method, Mod Mod)> Registered = [];

    public static IEnumerable<string> Ids => Registered.OrderBy(r => r.Check.Order).Select(r => r.Check.Id);

    /// <summary>Registers the mod's [ClientCheck] methods for the host to run, and tells how many.</summary>
    public static int Register(Mod mod)
    {
        var checks = mod.GetType().GetMethods().Select(m => (m.GetCustomAttribute<ClientCheckAttribute>(), m, mod)).Where(r => r.Item1 != null).ToList();
        Registered.AddRange(checks);
        return checks.Count;
    }

    /// <summary>
    /// Runs one check to its end and prints what passed. A check that needs two players first takes the tester's
    /// join NAME lines while only the local player is here; any other line starts it and is the check's.
    /// </summary>
    public static bool Run(string id)
    {
        var (check, method, mod) = Registered.FirstOrDefault(r => r.Check.Id == id);
        if (check is null)
        {
            Game.Output.WriteLine($"no check {id}; the checks are: {string.Join(", ", Ids)}");
            return false;
        }
        Game.Output.WriteLine($"== {id}: {check.Title}");
        if (check.Needs == ClientCheckNeeds.TwoPlayers && Network.Joined.Count == 0)
        {
            Game.Output.WriteLine("  needs a second player: join NAME brings one in");
            while (Network.Joined.Count == 0 && Game.ReadLine() is { } line)
            {
                if (line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is not ["join", _])
                {
                    Game.Pending = line;
                    break;
                }
                Game.Output.WriteLine("  " + Game.Act(line));
            }
        }
        while (Game.MoveEnds.Count > 0)
        {
            Game.Step(null); // a check starts once the player's moves are over
        }
        SynchronizationContext.SetSynchronizationContext(null);
        var context = new CheckContext(id, mod.Log);
        var run = (Task)method.Invoke(mod, [context])!;
        while (!run.IsCompleted)
        {
            Game.Step(context.WaitsOnTester ? context : null);
        }
        try
        {
            run.GetAwaiter().GetResult();
        }
        catch (TimeoutException)
        {
            context.Failed = true;
        }
        finally
        {
            context.Ends.ForEach(end => end());
        }
        Game.Output.WriteLine($"== {id} {(context.Failed ? "FAILED" : "passed")}");
        return !context.Failed;
    }
}
