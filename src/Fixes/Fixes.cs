/*
 * Applies two Harmony patches, each only when a type from another mod can be found by name at
 * startup. The first wraps that mod's OnBlockRemoved in a finalizer that swallows a
 * NullReferenceException on the client and logs it once. The second is a prefix that drops one tab
 * code from the array passed to LoadTabs. Both look up their targets through reflection, so when
 * the type is missing, Prepare returns false and Harmony skips the patch.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;

namespace IxdeTo.Fixes;

// Гасит NullReferenceException из OnBlockRemoved у behavior'а Commercially,
// если он вызван до Initialize; на сервере исключение пропускается дальше.
[HarmonyPatch]
public static class CommerciallyOwnableRemoved
{
    /// <summary>
    /// The flag is static and never reset, so the warning is written at most once while the class
    /// is loaded, not once per block.
    /// </summary>
    private static bool _logged;

    private static Type BehaviorType => AccessTools.TypeByName(
        "Commercially.Common.Blocks.BlockEntityBehaviors.BEBehaviorOwnableReferenced");

    private static bool Prepare() => BehaviorType != null;

    private static MethodBase TargetMethod() => AccessTools.DeclaredMethod(BehaviorType,
        "OnBlockRemoved");

    /// <summary>
    /// Harmony runs the finalizer even when the original method threw. Returning null swallows the
    /// exception, and returning __exception passes it on, where null means there was none.
    /// </summary>
    private static Exception? Finalizer(Exception? __exception, BlockEntityBehavior __instance)
    {
        // An Api of null gives a null Side, which is not Server, so that case is suppressed too.
        if (__exception is not NullReferenceException || __instance.Api?.Side == EnumAppSide.Server)
        {
            return __exception;
        }

        if (!_logged)
        {
            _logged = true;
            IxdeToModSystem.Api?.Logger.Warning(
                "[IxdeTo] Commercially: OnBlockRemoved до Initialize, {0} в {1}, краш погашен",
                __instance.Block?.Code,
                __instance.Pos);
        }

        return null;
    }
}

// Убирает вкладку Commercially.Waypoint из списка вкладок перед
// GUIModularBlockEntity.LoadTabs.
[HarmonyPatch]
public static class CommerciallyWaypointTab
{
    private const string TabCode = "Commercially.Waypoint";

    private static Type? GuiType => AccessTools.TypeByName(
        "Commercially.Common.GUI.GUIModularBlockEntity");

    private static bool Prepare() => GuiType != null;

    private static MethodBase TargetMethod() =>
        AccessTools.DeclaredMethod(GuiType, "LoadTabs");

    /// <summary>
    /// Because the argument is passed by ref, the original method sees the replaced array. A null
    /// array is left alone. Where removes every copy of the code, so ["a", TabCode, "b", TabCode]
    /// becomes ["a", "b"].
    /// </summary>
    private static void Prefix(ref string?[]? tabs)
    {
        if (tabs != null && tabs.Contains(TabCode))
        {
            tabs = tabs.Where(code => code != TabCode).ToArray();
        }
    }
}
