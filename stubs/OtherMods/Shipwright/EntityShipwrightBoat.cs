// Stand-in for the Shipwright mod: its boats, moved by what the seats ask for, with sails that unfurl.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace shipwright;

public class EntityShipwrightBoat : Entity
{
    public bool unfurlSails;
    public double ForwardSpeed;
    public double AngularVelocity;

    // X forward speed, Y turning.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vec2d SeatsToMotion(float dt)
    {
        return new Vec2d(ForwardSpeed, AngularVelocity);
    }
}
