// Stand-in for the WeaversCraft mod: the weaving skills it falls back to when no skills are
// installed, normal spinning time and no skill rolls.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace WeaversCraft;

public static class NoWeavingSkills
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float SpinTimeMultiplier(IPlayer player) => 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool RollSteadyHands(IPlayer player) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool RollDoubleRow(IPlayer player) => false;
}
