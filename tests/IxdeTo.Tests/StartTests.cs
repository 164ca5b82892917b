/*
 * Checks that the started game carries the mod's Harmony patches, owned by "lhbalancesync", on
 * four game methods. It also checks that the server and client CharacterSystem each end up with 8
 * character classes.
 */
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Tests;

public class StartTests
{
    [Fact]
    public void ModStartsOnServerAndClientAndPatchesTheGame()
    {
        var game = Game.Started;

        MethodBase[] targets =
        [
            AccessTools.Method(typeof(CharacterSystem), "loadCharacterClasses"),
            AccessTools.Method(typeof(BlockEntityAnvil), "OnUseOver"),
            AccessTools.Method(typeof(EntityBehaviorHunger), "OnEntityReceiveSaturation"),
            AccessTools.Method(typeof(CollectibleObject), "DamageItem"),
        ];
        foreach (MethodBase target in targets)
        {
            // GetPatchInfo gives null for an unpatched method, so the empty fallback makes the
            // assertion fail rather than throw.
            Assert.Contains("lhbalancesync", Harmony.GetPatchInfo(target)?.Owners ?? []);
        }

        // The classes reach both sides' CharacterSystem only when every stage ran in order.
        Assert.Equal(8, game.ServerApi.ModLoader.GetModSystem<CharacterSystem>().characterClasses.Count);
        Assert.Equal(8, game.ClientApi.ModLoader.GetModSystem<CharacterSystem>().characterClasses.Count);
    }
}
