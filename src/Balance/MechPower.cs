/*
 * Replaces the vanilla target speeds of windmill rotors and water wheels, and scales water-wheel
 * torque, using a shared MechPowerConfig that callers assign through the setter. When Enabled is
 * false, every postfix leaves the vanilla result untouched.
 */
using HarmonyLib;
using IxdeTo.Core;
using Vintagestory.API.Common;
using Vintagestory.GameContent.Mechanics;

namespace IxdeTo.Balance;

/// <summary>
/// Обороты механической мощности: ветряки и водяные колёса по настройкам.
/// </summary>
public static class MechPower
{
    public static MechPowerConfig Config { private get; set; } = new();

    [HarmonyPatch(typeof(BEBehaviorWindmillRotor), nameof(BEBehaviorWindmillRotor.TargetSpeed), MethodType.Getter)]
    public static class WindmillSpeed
    {
        public static void Postfix(BEBehaviorWindmillRotor __instance, double ___windSpeed, ref float __result)
        {
            if (!Config.Enabled)
            {
                return;
            }
            // Rotors whose block variant tier is metal use the metal limits. Any other tier, or a
            // missing block entity or block, counts as wood.
            bool metal = __instance.Blockentity?.Block?.Variant["tier"] == "metal";
            float max = metal ? Config.MetalMaxSpeed : Config.WoodMaxSpeed;
            float mul = metal ? Config.MetalWindMul : Config.WoodWindMul;
            // The speed is wind speed times the multiplier, capped at the maximum. Example: wind
            // 0.6 with multiplier 2 and cap 1 gives min(1, 1.2) = 1.
            __result = (float)Math.Min(max, ___windSpeed * mul);
        }
    }

    [HarmonyPatch(typeof(BEBehaviorMPWaterWheel), nameof(BEBehaviorMPWaterWheel.TargetSpeed), MethodType.Getter)]
    public static class WheelSpeed
    {
        public static void Postfix(float ___flowRate, ref float __result)
        {
            if (Config.Enabled)
            {
                // The wheel turns at the water flow rate, capped by WheelMaxSpeed.
                __result = Math.Min(Config.WheelMaxSpeed, ___flowRate);
            }
        }
    }

    [HarmonyPatch(typeof(BEBehaviorMPWaterWheel), nameof(BEBehaviorMPWaterWheel.TorqueFactor), MethodType.Getter)]
    public static class WheelTorque
    {
        public static void Postfix(ref float __result)
        {
            if (Config.Enabled)
            {
                // Torque is multiplied onto the factor vanilla computed, while the two speeds are
                // replaced outright.
                __result *= Config.WheelTorqueMul;
            }
        }
    }
}
