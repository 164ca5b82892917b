// Starts the stand-in game's server and client with the other mods' replacements and the mod, and
// prints what the mod registered.
using System.Reflection;
using HarmonyLib;
using IxdeTo;
using Vintagestory.Common;
using Vintagestory.GameContent;

// The data folder has a fixed name under the system temp path, so every run reuses the same
// folder.
string dataPath = Path.Combine(Path.GetTempPath(), "ixdeto-host");
// The other mods are loaded from their assembly by name, and the mod is passed by its own
// assembly. The using declaration disposes the started game when the program ends.
using var game = new GameStarter(dataPath, Assembly.Load("OtherMods"), typeof(IxdeToModSystem).Assembly).Start();
var server = game.ServerApi;

// Each line prints only the codes registered in that registry.
Console.WriteLine("Block classes:                " + string.Join(", ", server.BlockClasses.Keys));
Console.WriteLine("Block entity classes:         " + string.Join(", ", server.BlockEntityClasses.Keys));
Console.WriteLine("Block behaviours:             " + string.Join(", ", server.BlockBehaviorClasses.Keys));
Console.WriteLine("Block entity behaviours:      " + string.Join(", ", server.BlockEntityBehaviorClasses.Keys));
Console.WriteLine("Item classes:                 " + string.Join(", ", server.ItemClasses.Keys));
Console.WriteLine("Collectible behaviours:       " + string.Join(", ", server.CollectibleBehaviorClasses.Keys));

// Each character class prints with the trait codes it lists.
var characters = server.ModLoader.GetModSystem<CharacterSystem>();
foreach (var characterClass in characters.characterClasses)
{
    Console.WriteLine($"Character class {characterClass.Code,-10} traits: {string.Join(", ", characterClass.Traits)}");
}
Console.WriteLine("Traits:                       " + string.Join(", ", characters.traits.Select(trait => trait.Code)));

Console.WriteLine("Server chat commands:         " + string.Join(", ", server.ChatCommands.Commands.Keys));
Console.WriteLine("Client chat commands:         " + string.Join(", ", game.ClientApi.ChatCommands.Commands.Keys));

string modId = server.ModLoader.GetModSystem<IxdeToModSystem>().Mod.Info.ModID;
// A method counts once if any of its patches has an owner equal to the mod's ID. Methods patched
// only by the other mods, such as the thirst patches on tryEatStop, are left out.
int patched = Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(modId));
Console.WriteLine($"Game methods patched by {modId}: {patched}");
