/*
 * Defines Riposte Sword moves and a staff cast as copies of the game's own sequences, each copy's
 * animation event naming a player animation state by its guid. Once content is ready, PutMoves
 * repoints the sword's sequence slots at those copies and records whether the cast copy reads back
 * the state's guid. OnLoad also registers the client checks and logs each state's status. The
 * checks give items, state expectations, instruct the tester and watch the server's animation
 * graph input for the states' ids; CastOverlay depends on the flag PutMoves sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Kiln;
using Kiln.Testing;

namespace PlayerStatesSample;

/// <summary>
/// Takes a player animation state onto the Riposte Sword's three moves, and shows the mod's cast motion on
/// the staff.
///
/// The three moves are copies of the player graph's own moves, and each copy's animation event names its state.
/// The cast is different: the game names an overlay motion rather than a state, so the copy names the state in
/// its <c>overlayName</c> instead (<see cref="CastCopy"/>). The checks below guide a tester through what each one
/// should look like, also with a second player and with a player without Kiln.
/// </summary>
public sealed class PlayerStatesMod : Mod
{
    /// <summary>
    /// Prefix for every copy's name, and the owner under which PlayerAnimStates looks up the
    /// states' guids and ids.
    /// </summary>
    public const string ModId = "player-states-sample";
    public const string Sword = "Kiln_Sample_RiposteSword";
    private const string Area = "Player animations";
    private const string Since = "0.2.0-dev.26";

    /// <summary>
    /// The copies: the game's move each one copies, the state it plays, and the copy's guid.
    /// </summary>
    public static readonly (string Source, string State, Guid Guid)[] Moves =
    [
        ("Attack_Player_1H_Single_LightChain1", "swing", Guid.Parse("4c0d7e21-9a3b-4f6e-8d15-2b7c9e0a6f41")),
        ("Attack_Player_Melee_Heavy_Sword_Diagonal", "heavy", Guid.Parse("4c0d7e21-9a3b-4f6e-8d15-2b7c9e0a6f42")),
        ("Ability_Block", "guard", Guid.Parse("4c0d7e21-9a3b-4f6e-8d15-2b7c9e0a6f43")),
    ];

    public static readonly Guid CastCopy = Guid.Parse("4c0d7e21-9a3b-4f6e-8d15-2b7c9e0a6f44"); // the staff's casts, overlay named

    /// <summary>
    /// The game's staff move that the cast copy is based on.
    /// </summary>
    public const string CastOf = "Attack_Player_Staff_Overlay_ChainLightning";
    /// <summary>
    /// Set only by PutMoves and read by CastOverlay; it stays false if content never becomes ready,
    /// so that check then reports the copy as not naming the state.
    /// </summary>
    private bool _castNamesOurs;

    public override void OnLoad()
    {
        foreach (var (source, state, guid) in Moves)
        {
            // The name joins the id and the state, e.g. "player-states-sample.swing", and the
            // first SetAnimationEvent of the copy gets the state's guid as a string.
            var clone = new GameDataClone
            {
                Guid = guid, Name = ModId + "." + state, Base = source,
                Fields =
                {
                    ["events[SetAnimationEvent#0].animationName"] = PlayerAnimStates.GuidOf(ModId, state).ToString(),
                },
            };
            // Define catches a refusal, so one refused copy does not stop the rest from being
            // defined.
            Define(clone);
        }

        var cast = new GameDataClone
        {
            Guid = CastCopy,
            Name = ModId + ".cast",
            Base = CastOf,
        };
        // The cast writes the second SetAnimationOverlayEvent's overlayName rather than an
        // animation name, because the game names an overlay motion there.
        cast.Fields["events[SetAnimationOverlayEvent#1].overlayName"] = PlayerAnimStates.GuidOf(ModId, "cast").ToString();
        Define(cast);
        // Deferred until content is ready, since PutMoves reads the sword and the source sequences
        // from the game's data.
        Content.OnReady(_ => PutMoves());

        var guided = ClientChecks.Register(this);
        // Four states in all: the three moves plus the cast.
        foreach (var state in Moves.Select(m => m.State).Append("cast"))
        {
            var info = PlayerAnimStates.Find(ModId, state);
            // A null info means the state service is not running on this side; otherwise the
            // status is logged with its reason, if any.
            Log.Info($"state {state}: {(info is null ? "not known (no service on this side)" : $"{info.Status}{(string.IsNullOrEmpty(info.Reason) ? "" : ": " + info.Reason)}")}");
        }
        Log.Info($"player graph {PlayerAnimStates.Graph}, hash {PlayerAnimStates.GraphHash}; {guided} guided check(s) registered");
    }

    /// <summary>Define one clone and log what became of it; a clone the loader refused is logged as refused.</summary>
    private void Define(GameDataClone clone)
    {
        try
        {
            // The result carries the loader's state and an optional error, so a defined but faulty
            // copy is still logged with its error.
            var result = Content.Sequences.Define(clone);
            Log.Info($"sequence {result.Name}: a copy of {result.Base}, {result.State}{(result.Error is null ? "" : ": " + result.Error)}");
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException is caught here; any other exception leaves this method.
            Log.Warn($"sequence {clone.Name}: refused: {ex.Message}");
        }
    }

    /// <summary>
    /// Repoint the sword's moves at the copies. Each slot's move is compared against the move it copies and the
    /// copy itself: a slot that holds neither one is left with what it holds.
    /// </summary>
    private void PutMoves()
    {
        var sword = Content.ItemData.Get(Sword);
        if (sword is null)
        {
            Log.Warn($"{Sword} is not in the game's data, so it keeps the game's moves");
            return;
        }

        // Each move is handled on its own, so a missing source only leaves that move's slots as
        // they are.
        foreach (var (source, state, guid) in Moves)
        {
            // A null guid (source not found) keeps the slot loop from running, and the log then
            // reports 0 slots.
            var original = Content.Sequences.Get(source)?.Guid;
            var count = 0;
            // At most 32 slots are examined; the loop ends earlier at the first slot index the
            // item does not have.
            for (var slot = 0; slot < 32 && original.HasValue; slot++)
            {
                Guid current;
                try
                {
                    current = sword.Get($"sequences[{slot}].sequence").Guid;
                }
                catch (KeyNotFoundException)
                {
                    break;
                }

                // A slot already holding the copy is counted but not written again. Example: slots
                // [source, other, copy] give a write at slot 0, slot 2 counted, count 2.
                if (current == original.Value || current == guid)
                {
                    if (current != guid)
                    {
                        sword.Set($"sequences[{slot}].sequence", guid.ToString());
                    }
                    count++;
                }
            }
            Log.Info($"{Sword}: {count} slot(s) of {source} play the state {state}");
        }

        // The cast: this checks the copy names the state's motion, read back from the game.
        var copy = Content.Sequences.Get(CastCopy);
        // The field is read back from the defined copy rather than trusted from the clone, so a
        // build that kept the game's overlay shows up here.
        _castNamesOurs = copy is not null && copy.Get("events[SetAnimationOverlayEvent#1].overlayName").Guid == PlayerAnimStates.GuidOf(ModId, "cast");
        if (!_castNamesOurs)
        {
            Log.Warn("the staff cast's copy does not name the state cast on this build: the overlay check will say so");
        }
    }

    /// <summary>
    /// The state id in the server's animation graph input, read at byte 556; 0 when there is no player or the
    /// array is shorter than that.
    /// </summary>
    private static uint StateOf(EntityId player)
    {
        var bytes = player.IsNone ? null : World.ReadBytes(player, "ServerAnimationGraphInput");
        // Reading four bytes at offset 556 needs at least 560 bytes; a null array or a shorter one
        // gives 0.
        return bytes is not { Length: >= 560 } ? 0u : BitConverter.ToUInt32(bytes, 556);
    }

    private static bool Live(string state)
    {
        var info = PlayerAnimStates.Find(ModId, state);
        // False both for an unknown state (null info) and for any status other than Live.
        return info is { Status: PlayerAnimStateStatus.Live };
    }

    /// <summary>
    /// Turns the state's guid into the numeric id that StateOf and ContainsId compare against.
    /// </summary>
    private static uint IdOf(string state) => PlayerAnimStates.IdOf(PlayerAnimStates.GuidOf(ModId, state));

    private static async Task GiveSword(CheckContext c)
    {
        // Without a player there is nothing to give to, and the check goes on without the sword.
        if (c.Player.IsNone)
        {
            return;
        }

        var result = await Items.Give(c.Player, Sword, 1, null, GiveOptions.None);
        c.Log.Info($"{c.Id}: gave {Sword}: {result}");
    }

    [ClientCheck("anim.state-plays", "A mod's state plays on your character", Area = Area, Since = Since, Tags = new[] { "visual" }, Order = 10)]
    public async Task StatePlays(CheckContext c)
    {
        await GiveSword(c);
        // Expect records the outcome and does not stop the check, so the tester still sees the
        // instruction when it fails.
        c.Expect(PlayerAnimStates.Graph == PlayerAnimGraphState.Served, "the merged player graph is served", $"{PlayerAnimStates.Graph}, hash {PlayerAnimStates.GraphHash}");
        c.Expect(Live("swing"), "the state swing is live", PlayerAnimStates.Find(ModId, "swing")?.Reason);
        c.Instruct("Put the Kiln Sample Riposte Sword in your hand and attack three times. The body moves as in the game's own first sword attack (the step, the turn of the hips and shoulders, the shield arm), but the sword arm plays the sample's: from low behind the right hip up across the body and over the left shoulder. Is it that, with no part of the body stiff or in a T-like pose?");
        // Waits up to three minutes for the server's input to hold the swing id at offset 556.
        await c.Until(() => StateOf(c.Player) == IdOf("swing"), TimeSpan.FromMinutes(3), "the server's graph input held the state's id while the attack ran");
        await c.Verdict();
    }

    [ClientCheck("anim.state-block", "A mod's block pose", Area = Area, Since = Since, Tags = new[] { "visual" }, Order = 11)]
    public async Task StateBlock(CheckContext c)
    {
        await GiveSword(c);
        c.Expect(Live("guard"), "the state guard (like Block_FullBody) is live", PlayerAnimStates.Find(ModId, "guard")?.Reason);
        c.Instruct("With the Riposte Sword in hand, hold block and walk. The body and the shield arm hold the game's block; the sword arm is the sample's: raised, the forearm across above the head, the blade held flat, swaying a little. Is it that, and do the legs still walk?");
        await c.Until(() => StateOf(c.Player) == IdOf("guard"), TimeSpan.FromMinutes(3), "the guard's id was entered");
        await c.Verdict();
    }

    [ClientCheck("anim.second-player-sees", "Another player sees the mod's state", Area = Area, Since = Since, Tags = new[] { "two-players", "visual" }, Needs = ClientCheckNeeds.TwoPlayers, Order = 12)]
    public async Task SecondPlayerSees(CheckContext c)
    {
        var hash = PlayerAnimStates.GraphHash;
        // The server peer is left out, so the count is of players only.
        var players = Network.Peers.Where(p => !p.IsServer).ToList();
        c.Expect(players.Count >= 2, "two players are connected", $"{players.Count} peer(s)");
        foreach (var peer in players)
        {
            // A peer passes only when its handshake has the kiln.playeranim property and it equals
            // this side's graph hash; the detail shows the two values or notes the missing
            // property.
            c.Expect(peer.Properties.TryGetValue("kiln.playeranim", out var theirs) && theirs == hash,
                peer.Name + "'s handshake carried the server's graph hash",
                peer.Properties.TryGetValue("kiln.playeranim", out var reported) ? reported + " against " + hash : "no kiln.playeranim in its handshake (a build without the join check)");
        }
        c.Instruct("Player A: take the Riposte Sword and attack. Player B: watch A attack. Do you see A's own swing (the sword arm up across the body and over the left shoulder, the body moving as in the game's attack), in time with the hit?");
        await c.Verdict();
    }

    [ClientCheck("anim.vanilla-untouched", "The game's own moves look as before", Area = Area, Since = Since, Tags = new[] { "visual" }, Order = 13)]
    public async Task VanillaUntouched(CheckContext c)
    {
        c.Expect(PlayerAnimStates.Graph == PlayerAnimGraphState.Served, "the merged player graph is served", PlayerAnimStates.Graph.ToString());
        if (!c.Player.IsNone)
        {
            foreach (var item in new[] { "Weapon_T1_1H_SwordEpic_01", "Weapon_T1_2H_Staff_01", "Tool_Glider_T1" })
            {
                var result = await Items.Give(c.Player, item, 1, null, GiveOptions.None);
                c.Log.Info($"{c.Id}: gave {item}: {result}");
            }
        }

        // The ids of all four sample states, used to notice any of them entered while only vanilla
        // items are used.
        var ours = new[] { "swing", "heavy", "guard", "cast" }.Select(IdOf).ToHashSet();
        c.Instruct("With the game's own Bronze Sword: walk and sprint, attack three times, block; glide from a ledge; cast the staff once. Does everything look as it does without mods? Answer when you have done all of it.");
        // The verdict is started without awaiting it, so the loop below samples the state once per
        // tick until the tester answers.
        var verdict = c.Verdict();
        uint entered = 0;
        while (!verdict.IsCompleted)
        {
            var state = StateOf(c.Player);
            if (ours.Contains(state))
            {
                // Keeps the last sample id seen; 0 means none of them was entered.
                entered = state;
            }
            await c.Ticks(1);
        }
        // The detail prints the id as eight hex digits, e.g. 0x0000002a.
        c.Expect(entered == 0, "no state of the sample was entered during the check", entered == 0 ? null : $"0x{entered:x8} was");
        await verdict;
    }

    [ClientCheck("anim.cast-overlay", "A mod's cast motion", Area = Area, Since = Since, Tags = new[] { "visual" }, Order = 14)]
    public async Task CastOverlay(CheckContext c)
    {
        c.Expect(Live("cast"), "the overlay state cast is live", PlayerAnimStates.Find(ModId, "cast")?.Reason);
        c.Expect(_castNamesOurs, "the cast's copy names the state (its overlayName)", _castNamesOurs ? null : "kiln.gamedata of this build kept the game's overlay: the copy plays the game's shoot");
        if (!c.Player.IsNone)
        {
            await Items.Give(c.Player, "Weapon_T1_2H_Staff_01", 1, null, GiveOptions.None);
        }
        c.Instruct("Take the staff in hand and walk. The check casts the sample's cast on your character twice, a few seconds apart. Do the arms play the sample's cast (the arms raised high in the shoot) while the legs keep walking?");
        // 100 ticks give the tester time to take the staff before the first cast.
        await c.Ticks(100);

        var seen = false;
        // Each cast is watched for 40 ticks and then followed by an 80-tick pause, so two casts
        // take 240 ticks; the loop ends early if the player is gone.
        for (var i = 0; i < 2 && !c.Player.IsNone; i++)
        {
            c.Expect(Abilities.PlaySequence(c.Player, CastCopy, SequenceOptions.Default), $"cast {i + 1} started", null);
            for (var t = 0; t < 40; t++)
            {
                var input = World.ReadBytes(c.Player, "ServerAnimationGraphInput");
                // The whole input is scanned rather than offset 556, so the overlay id is found
                // wherever it sits.
                if (input != null && ContainsId(input, IdOf("cast")))
                {
                    seen = true;
                }
                await c.Ticks(1);
            }
            await c.Ticks(80);
        }
        c.Expect(seen, "the overlay id was set in the graph input while the cast ran", null);
        await c.Verdict();
    }

    private static bool ContainsId(byte[] bytes, uint id)
    {
        // Steps in aligned 4-byte words; leftover bytes at the end are not read, e.g. a 10-byte
        // array is checked at offsets 0 and 4 only.
        for (var offset = 0; offset + 4 <= bytes.Length; offset += 4)
        {
            if (BitConverter.ToUInt32(bytes, offset) == id)
            {
                return true;
            }
        }
        return false;
    }

    [ClientCheck("anim.vanilla-client", "A player without Kiln on a server with player states", Area = Area, Since = Since, Tags = new[] { "two-players" }, Needs = ClientCheckNeeds.TwoPlayers, Order = 15)]
    public async Task VanillaClient(CheckContext c)
    {
        NetPeer vanilla = null;
        // Only admitted vanilla clients are recorded; an event with Kick set is ignored.
        var subscription = Events.On<NetVanillaClientEvent>(e =>
        {
            if (!e.Kick)
            {
                vanilla = e.Peer;
            }
        }, EventPriority.Normal, false);
        // Disposing at the end of the check keeps the handler from outliving it.
        c.OnEnd(() => subscription.Dispose());
        c.Instruct("Server: modSync set to off in kiln/config/network.json, so a player without Kiln is let in. Player B (no Kiln): join. Player A (Kiln and this sample): attack with the Riposte Sword. Player B: do you stay connected while A attacks, and what do you see A do: nothing, the game's slash, or a frozen pose?");
        await c.Until(() => vanilla != null, TimeSpan.FromMinutes(5), "the server let a vanilla client in");
        await c.Verdict();
        // Checked after the answer, so a client that dropped while A attacked fails here.
        c.Expect(vanilla != null && Network.Peers.Any(p => p.Id == vanilla.Id), "the vanilla client was still connected at the verdict", null);
    }

    [ClientCheck("anim.differing-graph-refused", "A client with other player states is refused", Area = Area, Since = Since, Tags = new[] { "two-players" }, Needs = ClientCheckNeeds.TwoPlayers, Order = 16)]
    public async Task DifferingGraphRefused(CheckContext c)
    {
        string seen = null;
        // Records the last handshake whose graph hash differs from the server's; a missing
        // property counts as "(none)".
        var subscription = Events.On<NetClientHandshakeEvent>(e =>
        {
            var theirs = e.Peer.Properties.TryGetValue("kiln.playeranim", out var value) ? value : "(none)";
            if (theirs != PlayerAnimStates.GraphHash)
            {
                seen = $"{e.Peer.Name}: theirs {theirs}, the server's {PlayerAnimStates.GraphHash}, refused {e.Refuse}: {e.Reason}";
            }
        }, EventPriority.Normal, false);
        c.OnEnd(() => subscription.Dispose());
        c.Instruct("Player B: switch this sample off in your game (or remove it), start the game again and join this server. Are you refused with a message that names the player animations?");
        await c.Until(() => seen != null, TimeSpan.FromMinutes(10), "a client with another graph hash tried to join");
        // Matches the text "refused True", which a bool formats as when Refuse was set.
        c.Expect(seen != null && seen.Contains("refused True"), "the server refused it with both hashes", seen);
        await c.Verdict();
    }
}
