// A stand-in for the host: the mod runtime, the game and its multiplayer server, none of which can be had here.
// It holds a small in-memory game loaded from a JSON game-data file (stubs/gamedata.json) and one local player,
// and does on them the work that the mod's calls ask for.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Kiln.Testing;

namespace Kiln;

/// <summary>The host's side: loads the game and the mod, fires content-ready and runs the clock.</summary>
public static class Game
{
    public const int TicksPerSecond = 20;
    internal const int AnimationOffset = 556, OverlayOffset = 552;
    internal static TextWriter Output = Console.Out;
    internal static TextReader Tester = TextReader.Null;
    internal static string Folder = ".", Pending;
    internal static readonly SortedSet<string> States = [];
    internal static readonly HashSet<string> Inventory = [];
    internal static readonly byte[] GraphInput = new byte[560];
    internal static readonly Dictionary<int, long> MoveEnds = [];
    internal static readonly List<(long Due, TaskCompletionSource Done)> Waiters = [];
    internal static Action<EventArgs> Ready;
    internal static string Held;
    public static long Now { get; private set; }
    public static EntityId Player { get; } = new(1);

    /// <summary>Loads the game from its data file, in place of any game loaded before.</summary>
    public static void Load(string gameDataPath, TextReader tester, TextWriter output)
    {
        var data = JsonNode.Parse(File.ReadAllText(gameDataPath))!;
        (Folder, Tester, Output, Pending, Ready, Held, Now) = (Path.GetDirectoryName(Path.GetFullPath(gameDataPath)), tester, output, null, null, null, 0);
        Content.Sequences = new(data["sequences"]!.AsArray());
        Content.ItemData = new(data["items"]!.AsArray());
        States.Clear(); Inventory.Clear(); MoveEnds.Clear(); Waiters.Clear(); Array.Clear(GraphInput);
        Network.Joined.Clear(); Events.Handlers.Clear(); ClientChecks.Registered.Clear();
    }

    /// <summary>Loads the mod of an assembly, with the id and player animation states of mod.json beside it.</summary>
    public static Mod LoadMod(Assembly assembly)
    {
        var info = JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(assembly.Location)!, "mod.json")))!;
        var mod = (Mod)Activator.CreateInstance(assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(Mod))))!;
        mod.Id = (string)info["id"];
        mod.Log = new ModLog(mod.Id);
        foreach (var state in info["playerAnimStates"]!.AsArray())
        {
            States.Add(mod.Id + "/" + state);
        }
        return mod;
    }

    public static void FireContentReady() => Ready?.Invoke(EventArgs.Empty);

    internal static Task After(int ticks)
    {
        var done = new TaskCompletionSource();
        Waiters.Add((Now + ticks, done));
        return done.Task;
    }

    internal static string ReadLine()
    {
        var line = Pending ?? Tester.ReadLine();
        Pending = null;
        return line?.Trim();
    }

    /// <summary>One tick: the tester's line when a check waits on the tester, then moves that end, then waits due.</summary>
    internal static void Step(CheckContext waiting)
    {
        Now++;
        if (waiting != null)
        {
            waiting.Hear(ReadLine());
        }
        foreach (var offset in MoveEnds.Where(e => e.Value <= Now).Select(e => e.Key).ToList())
        {
            BitConverter.TryWriteBytes(GraphInput.AsSpan(offset), 0u);
            MoveEnds.Remove(offset);
        }
        var due = Waiters.Where(w => w.Due <= Now).ToList();
        Waiters.RemoveAll(due.Contains);
        due.ForEach(w => w.Done.SetResult());
    }

    /// <summary>What the tester does in the world: hold an item, use one of its inputs, or join and leave.</summary>
    internal static string Act(string line)
    {
        switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            case ["hold", var item]:
                return Inventory.Contains(item) ? "holding " + (Held = item) : $"you were not given {item}";
            case ["join", var name]:
                return Network.Join(name, PlayerAnimStates.GraphHash);
            case ["join", var name, var hash]:
                return Network.Join(name, hash);
            case ["vanilla", var name]:
                return Network.Join(name, null);
            case ["leave", var name]:
                return Network.Joined.RemoveAll(p => p.Name == name) > 0 ? name + " left" : name + " is not here";
            case [var input] when Held != null:
                var slot = Content.ItemData.Get(Held).Data["sequences"]!.AsArray().FirstOrDefault(s => (string)s!["input"] == input);
                return slot is null ? $"{Held} has no {input}; try hold ITEM, yes or no REASON"
                    : Abilities.PlaySequence(Player, Guid.Parse((string)slot["sequence"]!), SequenceOptions.Default) ? $"{Held}: {input}" : $"{Held}: {input} plays nothing";
            default:
                return $"not understood: {line}; try hold ITEM, an input of the held item, yes, no REASON, join NAME [HASH], vanilla NAME, leave NAME";
        }
    }
}

public abstract class Mod
{
    public string Id { get; internal set; }
    public ModLog Log { get; internal set; }

    public abstract void OnLoad();
}

public sealed class ModLog(string modId)
{
    public void Info(string text) => Game.Output.WriteLine($"[{modId}] {text}");

    public void Warn(string text) => Game.Output.WriteLine($"[{modId}] warning: {text}");
}

public static class Content
{
    public static GameDataTable Sequences { get; internal set; }
    public static GameDataTable ItemData { get; internal set; }

    public static void OnReady(Action<EventArgs> handler) => Game.Ready += handler;
}

public sealed class GameDataTable(JsonArray entries)
{
    private readonly List<GameData> _all = entries.Select(e => new GameData(e!.AsObject())).ToList();

    public GameData Get(string name) => _all.FirstOrDefault(d => d.Name == name);

    public GameData Get(Guid guid) => _all.FirstOrDefault(d => d.Guid == guid);

    /// <summary>Adds a copy of the base under the clone's guid and name, with each of its fields set by path.</summary>
    public DefineResult Define(GameDataClone clone)
    {
        var source = Get(clone.Base) ?? throw new ArgumentException($"there is no {clone.Base} to copy");
        if (Get(clone.Guid) != null || Get(clone.Name) != null)
        {
            throw new ArgumentException($"{clone.Guid} or {clone.Name} is taken");
        }
        var copy = new GameData((JsonObject)source.Data.DeepClone());
        copy.Data["guid"] = clone.Guid.ToString();
        copy.Data["name"] = clone.Name;
        var unset = new List<string>();
        foreach (var (path, text) in clone.Fields)
        {
            try
            {
                copy.Set(path, text);
            }
            catch (KeyNotFoundException)
            {
                unset.Add(path);
            }
        }
        _all.Add(copy);
        return unset.Count == 0 ? new(clone.Name, clone.Base, DefineState.Defined, null)
            : new(clone.Name, clone.Base, DefineState.Partial, "not set: " + string.Join(", ", unset));
    }
}

public enum DefineState { Defined, Partial }

public sealed record DefineResult(string Name, string Base, DefineState State, string Error);

public sealed class GameDataClone
{
    public Guid Guid { get; init; }
    public string Name { get; init; }
    public string Base { get; init; }
    public Dictionary<string, string> Fields { get; } = [];
}

public sealed record GameDataValue(string Text)
{
    public Guid Guid => Guid.TryParse(Text, out var guid) ? guid : Guid.Empty;
}

/// <summary>A sequence or an item: its JSON, read and written by paths such as events[SetAnimationEvent#0].animationName.</summary>
public sealed partial class GameData(JsonObject data)
{
    internal JsonObject Data { get; } = data;
    public Guid Guid => Guid.Parse((string)Data["guid"]!);
    public string Name => (string)Data["name"];

    public GameDataValue Get(string path)
    {
        var (parent, key) = Resolve(path);
        return new(parent[key]?.ToString());
    }

    public void Set(string path, string text)
    {
        var (parent, key) = Resolve(path);
        parent[key] = text;
    }

    [GeneratedRegex(@"^(\w+)(?:\[(?:(\w+)#)?(\d+)\])?$")]
    private static partial Regex Step();

    private (JsonObject Parent, string Key) Resolve(string path)
    {
        var parts = path.Split('.');
        JsonNode node = Data;
        foreach (var part in parts[..^1])
        {
            var match = Step().Match(part);
            node = match.Success ? (node as JsonObject)?[match.Groups[1].Value] : null;
            if (match.Groups[3].Success)
            {
                var index = int.Parse(match.Groups[3].Value);
                node = node is JsonArray list && index < list.Count ? list[index] : null;
                if (match.Groups[2].Success && (string)node?["type"] != match.Groups[2].Value)
                {
                    node = null;
                }
            }
        }
        return node is JsonObject parent && parent.ContainsKey(parts[^1]) ? (parent, parts[^1]) : throw new KeyNotFoundException(path);
    }
}

public enum PlayerAnimStateStatus { Live }

public enum PlayerAnimGraphState { Vanilla, Served }

public sealed record PlayerAnimStateInfo(PlayerAnimStateStatus Status, string Reason);

/// <summary>The player animation states that the loaded mod declares, merged into the player graph.</summary>
public static class PlayerAnimStates
{
    public static Guid GuidOf(string modId, string state) => new(MD5.HashData(Encoding.UTF8.GetBytes(modId + "/" + state)));

    public static uint IdOf(Guid guid) => BitConverter.ToUInt32(MD5.HashData(guid.ToByteArray()));

    public static PlayerAnimStateInfo Find(string modId, string state) =>
        Game.States.Contains(modId + "/" + state) ? new(PlayerAnimStateStatus.Live, null) : null;

    public static PlayerAnimGraphState Graph => Game.States.Count > 0 ? PlayerAnimGraphState.Served : PlayerAnimGraphState.Vanilla;

    public static string GraphHash =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", Game.States))), 0, 8);
}

public readonly record struct EntityId(int Value)
{
    public bool IsNone => Value == 0;
}

public static class World
{
    public static byte[] ReadBytes(EntityId entity, string component) =>
        entity == Game.Player && component == "ServerAnimationGraphInput" ? (byte[])Game.GraphInput.Clone() : null;
}

public enum GiveOptions { None }

public static class Items
{
    public static Task<string> Give(EntityId player, string item, int count, JsonObject metadata, GiveOptions options)
    {
        if (player != Game.Player || Content.ItemData.Get(item) is null)
        {
            return Task.FromResult($"nothing given: there is no item {item}");
        }
        Game.Inventory.Add(item);
        return Task.FromResult($"{count} × {item} given");
    }
}

public enum SequenceOptions { Default }

public static class Abilities
{
    /// <summary>Plays a sequence: each of its events writes the id of the state it names into the graph input for the move's ticks.</summary>
    public static bool PlaySequence(EntityId player, Guid sequence, SequenceOptions options)
    {
        var played = Content.Sequences.Get(sequence);
        if (player != Game.Player || played is null)
        {
            return false;
        }
        foreach (var e in played.Data["events"]!.AsArray())
        {
            var (offset, name) = (string)e!["type"] == "SetAnimationOverlayEvent"
                ? (Game.OverlayOffset, (string)e["overlayName"]) : (Game.AnimationOffset, (string)e["animationName"]);
            var id = PlayerAnimStates.IdOf(Guid.TryParse(name, out var state) ? state : PlayerAnimStates.GuidOf("", name));
            BitConverter.TryWriteBytes(Game.GraphInput.AsSpan(offset), id);
            Game.MoveEnds[offset] = Game.Now + (int)played.Data["ticks"]!;
        }
        return true;
    }
}
