/*
 * Default speed caps and wind or torque multipliers for wood, metal and wheel mechanical power,
 * held as plain fields.
 */
namespace IxdeTo.Core;

public class MechPowerConfig
{
    public bool Enabled = true;
    public float WoodMaxSpeed = 0.9f;
    public float WoodWindMul = 1.5f;
    public float MetalMaxSpeed = 1.5f;
    public float MetalWindMul = 2.5f;
    public float WheelMaxSpeed = 0.4f;
    public float WheelTorqueMul = 5.0f;
}
