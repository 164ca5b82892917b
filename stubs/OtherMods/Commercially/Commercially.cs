// Stand-in for the Commercially mod: owned blocks registered by position, and the modular block entity dialog with its tabs.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Commercially
{
    public class OwnershipRegistry : ModSystem
    {
        public HashSet<BlockPos> OwnedPositions = new();
    }
}

namespace Commercially.Common.Blocks.BlockEntityBehaviors
{
    // Registers its block as owned on Initialize and releases it when the block is removed.
    public class BEBehaviorOwnableReferenced(BlockEntity blockentity) : BlockEntityBehavior(blockentity)
    {
        public HashSet<BlockPos> OwnedPositions;

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            OwnedPositions = api.ModLoader.GetModSystem<Commercially.OwnershipRegistry>().OwnedPositions;
            OwnedPositions.Add(Pos.Copy());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnBlockRemoved()
        {
            OwnedPositions.Remove(Pos);
        }
    }
}

namespace Commercially.Common.GUI
{
    public class GUIModularBlockEntity
    {
        public List<string> Tabs = new();

        // Shows one tab per code, in order.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadTabs(string[] tabs)
        {
            Tabs.Clear();
            Tabs.AddRange(tabs);
        }
    }
}
