// Stand-in for the GlassMaking mod: a glassblowing tool's action, allowed from a minimum tool tier.
using Vintagestory.API.Common;

namespace GlassMaking.GlassblowingTools;

public class ToolUse : CollectibleBehavior
{
    public ToolUse(CollectibleObject collObj) : base(collObj)
    {
    }

    public int MinTier { get; set; }
}
