// Stand-in for the Toolsmith mod: its mod system, and reforging a worn workpiece on the workbench.
using System.Runtime.CompilerServices;
using Toolsmith.ToolTinkering.Drawbacks;
using Toolsmith.Utils;
using Vintagestory.API.Common;

namespace Toolsmith
{
    public class ToolsmithModSystem : ModSystem
    {
    }
}

namespace Toolsmith.Utils
{
    public static class MathUtility
    {
        // Voxels kept in proportion to the workpiece's health.
        public static int NumberOfVoxelsLeftInReforge(float hpPercent, int totalVoxels) => (int)(totalVoxels * hpPercent);
    }
}

namespace Toolsmith.ToolTinkering.Drawbacks
{
    public static class ReforgingUtility
    {
        // A copy of the workpiece knocked at one random voxel position for every voxel to lose; a knock on an empty spot is spent.
        public static bool[,,] DamageWorkpieceForReforge(bool[,,] voxels, int totalVoxels, int targetVoxels, ICoreAPI api)
        {
            var result = (bool[,,])voxels.Clone();
            for (int knocks = totalVoxels - targetVoxels; knocks > 0; knocks--)
                result[api.World.Rand.Next(voxels.GetLength(0)), api.World.Rand.Next(voxels.GetLength(1)), api.World.Rand.Next(voxels.GetLength(2))] = false;
            return result;
        }
    }
}

namespace Toolsmith.ToolTinkering.Blocks
{
    public class BlockEntityWorkbench : BlockEntity
    {
        public ItemStack Workpiece;
        public bool[,,] Voxels;

        // The workpiece goes back to the anvil shape, losing voxels for the durability it has worn off.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitiateReforgeAttempt()
        {
            int total = 0;
            foreach (bool voxel in Voxels) if (voxel) total++;
            CollectibleObject tool = Workpiece.Collectible;
            float hpPercent = (float)tool.GetRemainingDurability(Workpiece) / tool.GetMaxDurability(Workpiece);
            int target = MathUtility.NumberOfVoxelsLeftInReforge(hpPercent, total);
            Voxels = ReforgingUtility.DamageWorkpieceForReforge(Voxels, total, target, Api);
        }
    }
}
