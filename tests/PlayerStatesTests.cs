/*
 * Runs the sample mod end to end against the in-memory host and checks only the text it writes.
 * Each test goes through Run, which copies the game data into a fresh temp folder, optionally
 * edited first, then loads the game and the mod, calls OnLoad, fires content-ready and runs the
 * named guided checks with scripted tester lines. Game keeps its state in static fields, so every
 * Run reloads all of it, and an earlier run's results survive only in the string it returned.
 */
using System.Text.Json.Nodes;
using Kiln;
using Kiln.Testing;
using PlayerStatesSample;
using Xunit;

namespace PlayerStatesSample.Tests;

/// <summary>Each job as the example runs it: the game loaded, the mod loaded, OnLoad, content-ready, then the checks.</summary>
public class PlayerStatesTests
{
    private const string HoldSword = "hold " + PlayerStatesMod.Sword + "\n";

    /// <summary>
    /// The tester text is read line by line by the checks as they wait on the tester. The edit
    /// callback gets the parsed data and the temp folder before the copy is written, so it can drop
    /// entries or place files beside gamedata.json; Game.Load then takes that folder as the game's
    /// folder.
    /// </summary>
    private static string Run(string checks, string tester = "", Action<JsonNode, string> edit = null)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var data = JsonNode.Parse(File.ReadAllText("gamedata.json"))!;
        edit?.Invoke(data, folder);
        File.WriteAllText(Path.Combine(folder, "gamedata.json"), data.ToJsonString());
        var output = new StringWriter();
        Game.Load(Path.Combine(folder, "gamedata.json"), new StringReader(tester), output);
        Game.LoadMod(typeof(PlayerStatesMod).Assembly).OnLoad();
        Game.FireContentReady();
        foreach (var id in checks.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            ClientChecks.Run(id);
        }
        return output.ToString();
    }

    /// <summary>
    /// Removes the first entry of the table whose name matches; First throws if there is none, so a
    /// misspelt name fails the test instead of silently leaving the data whole.
    /// </summary>
    private static void Remove(JsonNode data, string table, string name) =>
        data[table]!.AsArray().Remove(data[table]!.AsArray().First(e => (string)e!["name"] == name));

    /// <summary>
    /// Ignores the data and only writes kiln/config/network.json with modSync false under the run's
    /// temp folder.
    /// </summary>
    private static void ModSyncOff(JsonNode data, string folder) =>
        File.WriteAllText(Directory.CreateDirectory(Path.Combine(folder, "kiln", "config")).FullName + "/network.json", """{"modSync": false}""");

    [Fact]
    public void LoadingDefinesTheCopiesAndStates()
    {
        var output = Run("");
        foreach (var (source, state, _) in PlayerStatesMod.Moves.Append((PlayerStatesMod.CastOf, "cast", PlayerStatesMod.CastCopy)))
        {
            Assert.Contains($"sequence player-states-sample.{state}: a copy of {source}, Defined\n", output);
            Assert.Contains($"state {state}: Live\n", output);
        }
        Assert.Contains($"player graph Served, hash {PlayerAnimStates.GraphHash}; 7 guided check(s) registered", output);

        // With Ability_Block gone only the guard copy is refused, while the heavy copy from
        // another source is still Defined and no sword slot is repointed to guard.
        output = Run("", "", (data, _) => Remove(data, "sequences", "Ability_Block"));
        Assert.Contains("sequence player-states-sample.guard: refused:", output);
        Assert.Contains("sequence player-states-sample.heavy: a copy of Attack_Player_Melee_Heavy_Sword_Diagonal, Defined", output);
        Assert.Contains("0 slot(s) of Ability_Block play the state guard", output);
    }

    [Fact]
    public void ContentReadyRepointsTheSwordOnce()
    {
        var output = Run("");
        // Fires content-ready a second time; the Split below yields exactly 2 parts only when each
        // slot line occurs once, so the repointing must not run again.
        Game.FireContentReady();
        var sword = Content.ItemData.Get(PlayerStatesMod.Sword);
        for (var slot = 0; slot < 3; slot++)
        {
            var (source, state, guid) = PlayerStatesMod.Moves[slot];
            Assert.Equal(guid, sword.Get($"sequences[{slot}].sequence").Guid);
            Assert.Equal(2, output.Split($"{PlayerStatesMod.Sword}: 1 slot(s) of {source} play the state {state}\n").Length);
        }
        // The epic sword is a different item, so its third slot must still name the original
        // Ability_Block.
        Assert.Equal(Content.Sequences.Get("Ability_Block").Guid, Content.ItemData.Get("Weapon_T1_1H_SwordEpic_01").Get("sequences[2].sequence").Guid);
        Assert.DoesNotContain("warning", output);

        output = Run("", "", (data, _) => Remove(data, "items", PlayerStatesMod.Sword));
        Assert.Contains($"warning: {PlayerStatesMod.Sword} is not in the game's data", output);
        Assert.DoesNotContain("slot(s)", output);
    }

    [Fact]
    public void WithoutTheCastToCopyTheOverlayCheckSaysSo()
    {
        // Without its source the cast copy is refused, so the overlay check fails even though the
        // tester answers yes.
        var output = Run("anim.cast-overlay", "yes\n", (data, _) => Remove(data, "sequences", PlayerStatesMod.CastOf));
        Assert.Contains("sequence player-states-sample.cast: refused:", output);
        Assert.Contains("warning: the staff cast's copy does not name the state cast", output);
        Assert.Contains("expect FAILED: the cast's copy names the state", output);
        Assert.Contains("expect FAILED: cast 1 started", output);
    }

    /// <summary>
    /// Each row gives a check id, the tester's lines and the verdict that must end the output; the
    /// epic sword rows use an item the mod does not repoint.
    /// </summary>
    [Theory]
    [InlineData("anim.state-plays", HoldSword + "attack\nyes\n", "passed")]
    [InlineData("anim.state-plays", "hold Weapon_T1_1H_SwordEpic_01\nattack\nyes\n", "FAILED")]
    [InlineData("anim.state-block", HoldSword + "block\nyes\n", "passed")]
    [InlineData("anim.vanilla-untouched", "hold Weapon_T1_1H_SwordEpic_01\nattack\nblock\nhold Weapon_T1_2H_Staff_01\nattack\nhold Tool_Glider_T1\nglide\nyes\n", "passed")]
    [InlineData("anim.cast-overlay", "yes\n", "passed")]
    [InlineData("anim.second-player-sees", "join B\nyes\n", "passed")]
    [InlineData("anim.second-player-sees", "yes\n", "FAILED")]
    [InlineData("anim.differing-graph-refused", "join B 0123abcd\nyes\n", "passed")]
    public void GuidedCheck(string id, string tester, string result)
    {
        var output = Run(id, tester);
        Assert.EndsWith($"== {id} {result}\n", output);
    }

    [Fact]
    public void AttackingWithTheSwordDuringVanillaUntouchedFailsWithTheStateId()
    {
        // The second check holds the repointed sword again, so its attack enters the sample's
        // swing state; the expected id is derived the same way as the host writes it into the
        // graph input.
        var output = Run("anim.state-plays anim.vanilla-untouched", HoldSword + "attack\nyes\n" + HoldSword + "attack\nyes\n");
        var swing = PlayerAnimStates.IdOf(PlayerAnimStates.GuidOf(PlayerStatesMod.ModId, "swing"));
        Assert.Contains($"expect FAILED: no state of the sample was entered during the check (0x{swing:x8} was)", output);
    }

    [Fact]
    public void OnlyAConnectedVanillaClientPasses()
    {
        // With mod sync off a vanilla client that stays until the verdict passes; leaving before
        // it fails, and with the default config the client is kicked and the check fails.
        Assert.EndsWith("== anim.vanilla-client passed\n", Run("anim.vanilla-client", "vanilla B\nyes\n", ModSyncOff));
        var output = Run("anim.vanilla-client", "vanilla B\nleave B\nyes\n", ModSyncOff);
        Assert.Contains("expect FAILED: the vanilla client was still connected at the verdict", output);
        output = Run("anim.vanilla-client", "vanilla B\nyes\n");
        Assert.Contains("B kicked", output);
        Assert.EndsWith("== anim.vanilla-client FAILED\n", output);
    }

    [Fact]
    public void AClientWithTheServersHashIsLetInWithoutEndingTheWait()
    {
        // A client whose hash matches is let in, so the check still waits for a differing hash and
        // times out.
        var output = Run("anim.differing-graph-refused", $"join B {PlayerAnimStates.GraphHash}\nyes\n");
        Assert.Contains("B joined", output);
        Assert.Contains("timed out: a client with another graph hash tried to join", output);
    }
}
