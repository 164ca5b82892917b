/*
 * A Harmony prefix runs before each ItemStackRandomizer loads and rewrites its stacks array in
 * place. Every changed entry is tagged so that loading the same attributes again does not halve it
 * a second time.
 */
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Schematics
{
    // Halves the chance of flintlock schematic entries in stack randomizers, once per entry.
    [HarmonyPatch(typeof(ItemStackRandomizer), nameof(ItemStackRandomizer.OnLoaded))]
    public static class FlintlockSchematicDrop
    {
        private const string SchematicCode = "maltiezfirearms:schematic-flintlock";
        private const float ChanceMul = 0.5f;

        public static void Prefix(ItemStackRandomizer __instance)
        {
            // Randomizers without a stacks array are left as they are.
            var stacks = __instance.Attributes?["stacks"].Token as JArray;
            if (stacks == null) return;

            foreach (var token in stacks)
            {
                if (!(token is JObject stack)) continue;
                if (stack["code"]?.ToString() != SchematicCode) continue;
                if (stack["lhChanceHalved"] != null) continue;

                // A missing chance counts as 0; a chance of 0.1 becomes 0.05.
                stack["chance"] = (stack["chance"]?.Value<float>() ?? 0f) * ChanceMul;
                stack["lhChanceHalved"] = true;
            }
        }
    }
}
