/*
 * Redraws broken stations with a wear tint by patching OnTesselation on a fixed list of station
 * block entity types, skipping any that are not loaded or do not declare the method. The prefix
 * swaps the mesher for a TintedMeshPool on the outermost call for an active, broken station, so
 * everything the entity draws passes through the tint. If the entity drew nothing, the postfix
 * adds the block's default mesh, tinted. The tint is a climate color map index looked up once by
 * code and cached, and an id of zero disables all tinting. A per-thread depth counter, decremented
 * in the finalizer, keeps nested calls from being wrapped twice.
 */
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace IxdeTo.Balance.Stations;

/// <summary>
/// The vanilla station meshes are shared mesh data on their block type. They can not be shown broken,
/// so the block entities draw them themselves here with their wear tint.
/// </summary>
[HarmonyPatch]
public static class BrokenLook
{
    private const string ColorMapCode = "lhbalancesyncBrokenTint";
    /// <summary>
    /// Filled by TargetMethods as a side effect, so Handles only knows the patched types once
    /// patching has run.
    /// </summary>
    private static Type[] _patchedTypes = [];

    /// <summary>
    /// Counted per thread; Finalizer decrements it even when the patched method throws.
    /// </summary>
    [ThreadStatic] private static int _depth;
    /// <summary>
    /// Zero means not found yet; once found, the id is cached.
    /// </summary>
    private static byte _tintId;

    /// <summary>
    /// Patches OnTesselation on every station block entity type that is loaded and declares it.
    /// </summary>
    public static IEnumerable<MethodBase> TargetMethods()
    {
        // Type names that fail to resolve give null and are filtered out; Distinct drops repeated
        // methods.
        return (_patchedTypes = new[]
        {
            typeof(BlockEntityQuern),
            typeof(BlockEntityBarrel),
            typeof(BlockEntityAnvil),
            typeof(BEPulverizer),
            typeof(BlockEntityFruitPress),
            typeof(BlockEntityBellows),
            AccessTools.TypeByName("WeaversCraft.BlockEntityLoom"),
            AccessTools.TypeByName("ImmersiveWoodworking.BlockEntitySawmill"),
            AccessTools.TypeByName("ImmersiveWoodworking.BlockEntityChopper"),
            AccessTools.TypeByName("IndustrialStory.BlockEntityBrickFurnace"),
            AccessTools.TypeByName("StoneBakeOven.BlockEntityOvenController"),
            AccessTools.TypeByName("chiseltools.src.BEDecoAnvil"),
            AccessTools.TypeByName("chiseltools.src.BEDecoBarrel")
        }.Where(type => type != null && AccessTools.DeclaredMethod(type!, "OnTesselation") != null).ToArray())
         .Select(type => (MethodBase)AccessTools.DeclaredMethod(type, "OnTesselation")).Distinct();
    }

    /// <summary>
    /// Whether the block entity's tesselation is one of the patched ones.
    /// </summary>
    public static bool Handles(BlockEntity blockEntity)
    {
        // IsInstanceOfType also matches subclasses of a patched type.
        return _patchedTypes.Any(type => type.IsInstanceOfType(blockEntity));
    }

    /// <summary>
    /// Adds the default block mesh with the wear tint.
    /// </summary>
    public static bool AddTintedDefaultMesh(BlockEntity blockEntity, ITerrainMeshPool mesher)
    {
        var tintId = TintId(blockEntity.Api);
        if (tintId == 0)
        {
            return false;
        }
        // Only a client API offers a tesselator manager; elsewhere this yields null and the method
        // returns false.
        var meshData = (blockEntity.Api as ICoreClientAPI)?.TesselatorManager.GetDefaultBlockMesh(blockEntity.Block);
        if (meshData == null)
        {
            return false;
        }
        // An already tinting pool is reused, so the mesh is tinted only once.
        var tinted = mesher as TintedMeshPool ?? new TintedMeshPool(mesher, tintId);
        tinted.AddMeshData(meshData);
        return true;
    }

    /// <summary>
    /// OnTesselation is also the way the vanilla behaviors ask for their default mesh, so only broken stations are redirected.
    /// </summary>
    public static void Prefix(BlockEntity __instance, ref ITerrainMeshPool mesher, out bool __state)
    {
        __state = false;
        // Incremented before any early return, so the Finalizer's decrement always balances it;
        // only depth 1 redirects.
        if (++_depth > 1)
        {
            return;
        }
        var station = __instance.GetBehavior<BEBehaviorOwnedStation>();
        if (station is not { Active: true, Broken: true })
        {
            return;
        }
        var tintId = TintId(__instance.Api);
        if (tintId == 0)
        {
            return;
        }
        // Replacing the ref parameter makes the original method draw into the tinting wrapper.
        mesher = new TintedMeshPool(mesher, tintId);
        __state = true;
    }

    /// <summary>
    /// When the block entity drew nothing itself, the tinted default mesh is added instead.
    /// </summary>
    public static void Postfix(BlockEntity __instance, ITerrainMeshPool mesher, ref bool __result, bool __state)
    {
        // Only a redirected call whose original drew nothing falls back to the default mesh.
        if (!__state || __result)
        {
            return;
        }
        __result = AddTintedDefaultMesh(__instance, mesher);
    }

    public static Exception? Finalizer(Exception __exception)
    {
        // Runs after every patched call, pairing with the increment in Prefix; returning the
        // exception unchanged lets it propagate.
        _depth--;
        return __exception;
    }

    /// <summary>
    /// The tint takes its climate byte from the world color maps, so it is found there by its color map code.
    /// </summary>
    private static byte TintId(ICoreAPI? api)
    {
        // Returns the cached id, or 0 when there is no world to search.
        if (_tintId != 0 || api?.World == null)
        {
            return _tintId;
        }
        var traverse = Traverse.Create(api.World);
        // ColorMaps is read by reflection as a field or, failing that, as a property.
        var maps = (traverse.Field("ColorMaps").GetValue()
                    ?? traverse.Property("ColorMaps").GetValue()) as System.Collections.IEnumerable;
        if (maps == null)
        {
            return 0;
        }
        foreach (var item in maps)
        {
            if (item is not KeyValuePair<string, ColorMap> map)
            {
                continue;
            }
            if (map.Key == ColorMapCode)
            {
                // Adding one keeps a map at RectIndex 0 distinct from the unset value 0.
                _tintId = (byte)(map.Value.RectIndex + 1);
                break;
            }
        }
        return _tintId;
    }

    private class TintedMeshPool(ITerrainMeshPool inner, byte tintId) : ITerrainMeshPool
    {
        public void AddMeshData(MeshData data, int lodlevel = 1)
        {
            inner.AddMeshData(Tint(data), lodlevel);
        }

        public void AddMeshData(MeshData data, float[] tfMatrix, int lodLevel = 1)
        {
            inner.AddMeshData(Tint(data), tfMatrix, lodLevel);
        }

        public void AddMeshData(MeshData data, ColorMapData colormapdata, int lodlevel = 1)
        {
            inner.AddMeshData(Tint(data), colormapdata, lodlevel);
        }

        /// <summary>
        /// The default mesh is shared mesh data, so it is copied before the tint is set on it.
        /// </summary>
        private MeshData? Tint(MeshData? data)
        {
            if (data == null || tintId == 0)
            {
                return data;
            }
            var tinted = data.Clone();
            // The code writes one id per four vertices: 24 vertices give 6 entries.
            var vertices = tinted.VerticesCount / 4;
            if (tinted.ClimateColorMapIds == null || tinted.ClimateColorMapIds.Length < vertices)
            {
                // When the array is absent or shorter than needed, WithColorMaps is called before
                // writing.
                tinted.WithColorMaps();
            }
            for (var i = 0; i < vertices; i++)
            {
                tinted.ClimateColorMapIds[i] = tintId;
            }
            // The count is raised to cover every written entry but never lowered.
            tinted.ColorMapIdsCount = Math.Max(tinted.ColorMapIdsCount, vertices);
            return tinted;
        }
    }
}
