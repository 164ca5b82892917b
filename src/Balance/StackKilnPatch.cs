/*
 * Raises the daub a stack kiln firing needs from 4 to 24. One patch rewrites the literal 4 in
 * every kiln method that uses it, and another swaps the needs line in the block info text. Both
 * patches switch off when the kiln entity type is not loaded. The transpiler targets the entity's
 * fuel, ignition and info methods, plus any method of the block's nested types whose IL reads the
 * entity's CatalystCount getter.
 */
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Config;

namespace IxdeTo.Balance;

/// <summary>
/// Обжиг в штабельной печи: 24 мазка вместо 4.
/// </summary>
public static class StackKilnPatch
{
    public const int DaubPerFiring = 24;

    private static Type? KilnEntity => AccessTools.TypeByName("IndustrialStory.BlockEntityStackKiln");

    private static Type? KilnBlock => AccessTools.TypeByName("IndustrialStory.BlockStackKiln");

    /// <summary>
    /// Потолок в 4 мазка написан в нескольких местах: заправка, проверка поджига, вывод о блоке и вложенные типы блока,
    /// читающие число мазков. Ловим каждое место целиком, константу меняем в каждом.
    /// </summary>
    [HarmonyPatch]
    public static class DaubCount
    {
        private static bool Prepare() => KilnEntity != null;

        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "TryAddFuelOrCatalyst", "CanIgnite", "GetBlockInfo" })
            {
                // A method missing under one of these names is simply not yielded, so the
                // remaining ones are still patched.
                MethodInfo? method = AccessTools.DeclaredMethod(KilnEntity, name);
                if (method != null)
                {
                    yield return method;
                }
            }
            if (KilnBlock == null)
            {
                yield break;
            }
            MethodInfo getter = AccessTools.PropertyGetter(KilnEntity!, "CatalystCount");
            foreach (Type inner in AccessTools.InnerTypes(KilnBlock))
            {
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(inner))
                {
                    // Methods without an IL body are skipped before their IL is read. A
                    // nested-type method is chosen only if its IL references the CatalystCount
                    // getter.
                    if (method.GetMethodBody() != null && PatchProcessor.ReadMethodBody(method).Any(pair => Equals(pair.Value, getter)))
                    {
                        yield return method;
                    }
                }
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                // Every load of the literal 4 in a targeted method becomes 24, since 24 fits the
                // signed byte that Ldc_I4_S takes. Labels and exception blocks move to the new
                // instruction so that branches into the old one still land.
                yield return instruction.opcode == OpCodes.Ldc_I4_4
                    ? new CodeInstruction(OpCodes.Ldc_I4_S, (sbyte)DaubPerFiring).WithLabels(instruction.labels).WithBlocks(instruction.blocks)
                    : instruction;
            }
        }
    }

    /// <summary>В описании блока цифра была зашита прямо в текст.</summary>
    [HarmonyPatch]
    public static class NeedsText
    {
        private static bool Prepare() => KilnEntity != null;

        private static MethodBase? TargetMethod() => AccessTools.DeclaredMethod(KilnEntity!, "GetBlockInfo");

        private static void Postfix(System.Text.StringBuilder dsc)
        {
            // If the mod's localized needs line is not in the text, Replace leaves the description
            // unchanged.
            dsc.Replace(
                Lang.Get("industrialstory:stackkiln-needs"),
                Lang.Get("lhbalancesync:stackkiln-needs", DaubPerFiring));
        }
    }
}
