// Does the host's part by hand: loads the game from its data file, loads the mod, calls OnLoad, fires
// content-ready, and runs the mod's guided checks (those named, or all in their order) with the tester at the console.
using Kiln;
using Kiln.Testing;
using PlayerStatesSample;

if (args.Length == 0 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- GAME-DATA.json [CHECK-ID...]");
    return 2;
}
Game.Load(args[0], Console.In, Console.Out);
var mod = Game.LoadMod(typeof(PlayerStatesMod).Assembly);
mod.OnLoad();
Game.FireContentReady();
var results = (args.Length > 1 ? args[1..] : ClientChecks.Ids.ToArray()).Select(ClientChecks.Run).ToList();
Console.WriteLine($"checks: {results.Count(r => r)} passed, {results.Count(r => !r)} failed");
return results.All(r => r) ? 0 : 1;
