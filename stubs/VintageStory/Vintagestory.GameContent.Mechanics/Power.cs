// Stand-in for the game's Vintagestory.GameContent.Mechanics types: mechanical power behaviours (networks, rotors, toggles, multiblocks).
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics;

public class MechanicalNetwork
{
    public float AngleRad;
    public float Speed;
}

public class BEBehaviorMPBase : BlockEntityBehavior
{
    public BEBehaviorMPBase(BlockEntity blockentity) : base(blockentity)
    {
    }

    public MechanicalNetwork Network;

    // The turning angle of the network the block belongs to.
    public float AngleRad
    {
        // Returns the network's angle unchanged, or 0 without a network; the game's behaviour also
        // applies the block's gear ratio and turning direction.
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Network?.AngleRad ?? 0f;
    }
}

public class BEBehaviorMPToggle : BEBehaviorMPBase
{
    public BEBehaviorMPToggle(BlockEntity blockentity) : base(blockentity)
    {
    }

}

public class BEBehaviorMPPulverizer : BEBehaviorMPBase
{
    public BEBehaviorMPPulverizer(BlockEntity blockentity) : base(blockentity)
    {
    }

}

public class BEBehaviorWindmillRotor : BEBehaviorMPBase
{
    public BEBehaviorWindmillRotor(BlockEntity blockentity) : base(blockentity)
    {
    }

    public double windSpeed;

    // The rotor follows the wind, at most one full speed.
    public float TargetSpeed
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => (float)Math.Min(1.0, windSpeed);
    }
}

public class BEBehaviorMPWaterWheel : BEBehaviorMPBase
{
    public BEBehaviorMPWaterWheel(BlockEntity blockentity) : base(blockentity)
    {
    }

    public float flowRate;

    public float TargetSpeed
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => flowRate;
    }

    public float TorqueFactor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => 1f;
    }
}

public class BEMPMultiblock : BlockEntity
{
    public BlockPos Principal { get; set; }
}
