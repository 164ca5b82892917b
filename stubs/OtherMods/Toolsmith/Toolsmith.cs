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
        // A copy of the workpiece with random voxels knocked out until targetVoxels are left.
        public static bool[,,] DamageWorkpieceForReforge(bool[,,] voxels, int totalVoxels, int targetVoxels, ICoreAPI api)
        {
            var result = (bool[,,])voxels.Clone();
            var filled = new List<(int X, int Y, int Z)>();
            for (int x = 0; x < voxels.GetLength(0); x++)
                for (int y = 0; y < voxels.GetLength(1); y++)
                    for (int z = 0; z < voxels.GetLength(2); z++)
                        if (voxels[x, y, z]) filled.Add((x, y, z));
            for (int left = totalVoxels; left > targetVoxels && filled.Count > 0; left--)
            {
                int i = api.World.Rand.Next(filled.Count);
                result[filled[i].X, filled[i].Y, filled[i].Z] = false;
                filled.RemoveAt(i);
            }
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
