// A stand-in for the host's multiplayer server, which can't be had here: the peers that the tester's lines bring
// in, the server's join rules for them, and the events it raises.
using System.Text.Json.Nodes;

namespace Kiln;

public sealed record NetPeer(int Id, string Name, bool IsServer, IReadOnlyDictionary<string, string> Properties);

public static class Network
{
    internal static readonly List<NetPeer> Joined = [];

    /// <summary>The server, the local player (carrying the server's graph hash) and each player let in.</summary>
    public static IEnumerable<NetPeer> Peers =>
    [
        new(0, "server", true, new Dictionary<string, string>()),
        new(Game.Player.Value, "A", false, new Dictionary<string, string> { ["kiln.playeranim"] = PlayerAnimStates.GraphHash }),
        .. Joined,
    ];

    /// <summary>A client's handshake: one with the mod runtime carries a graph hash, a vanilla one none.</summary>
    internal static string Join(string name, string hash)
    {
        var peer = new NetPeer(Joined.Select(p => p.Id).Append(Game.Player.Value).Max() + 1, name, false,
            hash is null ? new Dictionary<string, string>() : new Dictionary<string, string> { ["kiln.playeranim"] = hash });
        if (hash is null)
        {
            var vanilla = new NetVanillaClientEvent { Peer = peer, Kick = ModSync() };
            Events.Raise(vanilla);
            if (vanilla.Kick)
            {
                return $"{name} kicked: the server has modSync on and {name} has no Kiln";
            }
        }
        else
        {
            var ours = PlayerAnimStates.GraphHash;
            var handshake = new NetClientHandshakeEvent
            {
                Peer = peer, Refuse = hash != ours,
                Reason = hash == ours ? null : $"the player animations differ: yours {hash}, the server's {ours}",
            };
            Events.Raise(handshake);
            if (handshake.Refuse)
            {
                return $"{name} refused: {handshake.Reason}";
            }
        }
        Joined.Add(peer);
        return name + " joined";
    }

    /// <summary>modSync in kiln/config/network.json in the game's folder; on when the file or the setting is absent.</summary>
    private static bool ModSync()
    {
        var path = Path.Combine(Game.Folder, "kiln", "config", "network.json");
        return !File.Exists(path) || ((bool?)JsonNode.Parse(File.ReadAllText(path))?["modSync"] ?? true);
    }
}

public sealed class NetClientHandshakeEvent
{
    public NetPeer Peer { get; init; }
    public bool Refuse { get; set; }
    public string Reason { get; set; }
}

public sealed class NetVanillaClientEvent
{
    public NetPeer Peer { get; init; }
    public bool Kick { get; set; }
}

public enum EventPriority { Normal }

public static class Events
{
    internal static readonly List<(Type Type, Action<object> Handler)> Handlers = [];

    /// <summary>Subscribes the handler to events of type T until the result is disposed, or until its first event when once.</summary>
    public static IDisposable On<T>(Action<T> handler, EventPriority priority, bool once)
    {
        Subscription subscription = null;
        subscription = new Subscription((typeof(T), e =>
        {
            if (once)
            {
                subscription.Dispose();
            }
            handler((T)e);
        }));
        Handlers.Add(subscription.Entry);
        return subscription;
    }

    internal static void Raise(object e)
    {
        foreach (var (_, handler) in Handlers.Where(h => h.Type == e.GetType()).ToList())
        {
            handler(e);
        }
    }

    private sealed class Subscription((Type, Action<object>) entry) : IDisposable
    {
        public (Type Type, Action<object> Handler) Entry { get; } = entry;

        public void Dispose() => Handlers.Remove(Entry);
    }
}
