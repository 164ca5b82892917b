/*
 * Makes reforging on the Toolsmith workbench keep fewer voxels the more damaged the workpiece is.
 * A transpiler on InitiateReforgeAttempt redirects its single call to the mod's voxel count to
 * VoxelsLeft. It also redirects its single call to the mod's damage step to Damage, which runs the
 * original damage and then trims the result down to the target count. If either call is not found
 * exactly once, an error is logged and the method is left as the mod has it.
 */
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;

namespace IxdeTo.Balance;

/// <summary>
/// Перековка на верстаке помнит о прочности: чем прочность заготовки ниже, тем меньше вокселей остаётся.
/// </summary>
public static class ToolsmithReforge
{
    /// <summary>Доля вокселей, остающаяся при нулевой прочности.</summary>
    public const float MinKeep = 0.5f;

    /// <summary>Доля прочности, начиная с которой остаются все воксели.</summary>
    public const float FullAt = 0.9f;

    private static Type? Workbench => AccessTools.TypeByName("Toolsmith.ToolTinkering.Blocks.BlockEntityWorkbench");

    private static MethodInfo? VoxelsLeftOriginal => AccessTools.Method("Toolsmith.Utils.MathUtility:NumberOfVoxelsLeftInReforge");

    private static MethodInfo? damageOriginal;

    /// <summary>
    /// The lookup is cached once it succeeds. A failed lookup leaves the field null, so it is
    /// retried on the next access.
    /// </summary>
    private static MethodInfo? DamageOriginal =>
        damageOriginal ?? (damageOriginal = AccessTools.Method("Toolsmith.ToolTinkering.Drawbacks.ReforgingUtility:DamageWorkpieceForReforge"));

    /// <summary>
    /// Keeps MinKeep plus a share that grows linearly with health up to FullAt. Example: 45% health
    /// with 100 voxels gives (0.5 + 0.5 × 0.5) × 100 = 75, and any health of 90% or more keeps all
    /// 100. The cast truncates toward zero.
    /// </summary>
    public static int VoxelsLeft(float hpPercent, int totalVoxels) =>
        (int)((MinKeep + (1 - MinKeep) * Math.Clamp(hpPercent / FullAt, 0f, 1f)) * totalVoxels);

    public static bool[,,] Damage(bool[,,] voxels, int totalVoxels, int targetVoxels, ICoreAPI api)
    {
        // The original damage step may leave more voxels than the target, so the count is cut
        // further below.
        bool[,,] reduced = (bool[,,])DamageOriginal!.Invoke(null, [voxels, totalVoxels, targetVoxels, api])!;
        TrimTo(reduced, targetVoxels, api.World.Rand);
        return reduced;
    }

    /// <summary>
    /// Режет верхний занятый воксель случайной колонки первого непустого слоя, пока вокселей не останется столько, сколько нужно.
    /// </summary>
    public static void TrimTo(bool[,,] voxels, int target, Random rand)
    {
        int filled = 0;
        foreach (bool voxel in voxels)
        {
            if (voxel)
            {
                filled++;
            }
        }
        var columns = new List<(int x, int y, int z)>();
        while (filled > target)
        {
            columns.Clear();
            // The x loop stops at the first x slice that has any filled voxel. Cuts therefore come
            // from the lowest x index first, and only from the topmost filled voxel of each z
            // column in that slice.
            for (int x = 0; x < voxels.GetLength(0) && columns.Count == 0; x++)
            {
                for (int z = 0; z < voxels.GetLength(2); z++)
                {
                    for (int y = voxels.GetLength(1) - 1; y >= 0; y--)
                    {
                        if (voxels[x, y, z])
                        {
                            columns.Add((x, y, z));
                            break;
                        }
                    }
                }
            }
            // If no voxel is filled at all, the loop ends even though the count has not reached
            // the target.
            if (columns.Count == 0)
            {
                return;
            }
            (int cutX, int cutY, int cutZ) = columns[rand.Next(columns.Count)];
            voxels[cutX, cutY, cutZ] = false;
            filled--;
        }
    }

    [HarmonyPatch]
    public static class InitiateReforge
    {
        private static bool Prepare() => Workbench != null && VoxelsLeftOriginal != null && DamageOriginal != null;

        private static MethodBase? TargetMethod() => AccessTools.DeclaredMethod(Workbench!, "InitiateReforgeAttempt");

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo voxelsLeft = VoxelsLeftOriginal!;
            MethodInfo damage = DamageOriginal!;
            var code = new List<CodeInstruction>(instructions);
            var voxelsHits = code.FindAll(i => i.Calls(voxelsLeft));
            var damageHits = code.FindAll(i => i.Calls(damage));
            // Each replacement is applied only when its call appears exactly once, so no other
            // call is redirected by mistake.
            if (voxelsHits.Count != 1 || damageHits.Count != 1)
            {
                IxdeToModSystem.Api?.Logger.Error("[IxdeTo] Toolsmith: в InitiateReforgeAttempt не те вызовы ({0} и {1} вместо 1 и 1), перековка осталась как у мода", voxelsHits.Count, damageHits.Count);
                return code;
            }
            // Only the call target changes. The arguments the mod already pushed are passed
            // through unchanged, so each replacement takes the same parameters in the same order
            // as the call it replaces.
            voxelsHits[0].operand = AccessTools.Method(typeof(ToolsmithReforge), nameof(VoxelsLeft));
            damageHits[0].operand = AccessTools.Method(typeof(ToolsmithReforge), nameof(Damage));
            return code;
        }
    }
}
