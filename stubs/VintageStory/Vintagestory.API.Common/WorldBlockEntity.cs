// Stand-in for the game's block entities of Vintagestory.API.Common: BlockEntity, BlockEntityBehavior, containers, multiblock offsets.
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using System.Text;

namespace Vintagestory.API.Common;

public class BlockEntity
{
    public ICoreAPI Api;
    public BlockPos Pos;
    public Block Block;
    public List<BlockEntityBehavior> Behaviors = new List<BlockEntityBehavior>();

    public virtual void Initialize(ICoreAPI api)
    {
        Api = api;
        foreach (var behavior in Behaviors)
        {
            behavior.Initialize(api, behavior.properties);
        }
    }

    public T GetBehavior<T>() where T : class
    {
        foreach (var behavior in Behaviors)
        {
            if (behavior is T found) return found;
        }
        return null;
    }

    public virtual long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
    {
        return Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
    }

    public virtual long RegisterDelayedCallback(Action<float> onDelayedCallbackTick, int millisecondInterval)
    {
        return Api.Event.RegisterCallback(onDelayedCallbackTick, millisecondInterval);
    }

    /// <summary>
    /// Empty in this stub, so nothing is saved or synced; in the game this marks the block entity
    /// dirty so it is saved and sent to clients, and with redrawOnClient true also redrawn.
    /// </summary>
    public virtual void MarkDirty(bool redrawOnClient = false)
    {
    }

    public virtual void OnBlockPlaced(ItemStack byItemStack = null)
    {
        foreach (var behavior in Behaviors)
        {
            behavior.OnBlockPlaced(byItemStack);
        }
    }

    /// <summary>
    /// Empty in this stub; the game's BlockEntity passes OnBlockBroken on to each of its behaviors.
    /// </summary>
    public virtual void OnBlockBroken(IPlayer byPlayer = null)
    {
    }

    public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        foreach (var behavior in Behaviors)
        {
            if (behavior.OnTesselation(mesher, tessThreadTesselator)) return true;
        }
        return false;
    }

    public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        foreach (var behavior in Behaviors)
        {
            behavior.GetBlockInfo(forPlayer, dsc);
        }
    }

    /// <summary>
    /// Writes only what the behaviors add in this stub; the game's BlockEntity also stores its
    /// position in the tree.
    /// </summary>
    public virtual void ToTreeAttributes(ITreeAttribute tree)
    {
        foreach (var behavior in Behaviors)
        {
            behavior.ToTreeAttributes(tree);
        }
    }

    public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        foreach (var behavior in Behaviors)
        {
            behavior.FromTreeAttributes(tree, worldAccessForResolve);
        }
    }
}

public class BlockEntityBehavior
{
    public BlockEntity Blockentity;
    public ICoreAPI Api;
    public JsonObject properties;

    public BlockEntityBehavior(BlockEntity blockentity)
    {
        Blockentity = blockentity;
    }

    public Block Block => Blockentity?.Block;

    public BlockPos Pos => Blockentity?.Pos;

    public virtual void Initialize(ICoreAPI api, JsonObject properties)
    {
        Api = api;
        this.properties = properties;
    }

    public virtual void OnBlockPlaced(ItemStack byItemStack = null)
    {
    }

    public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        return false;
    }

    public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
    }

    public virtual void ToTreeAttributes(ITreeAttribute tree)
    {
    }

    public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
    }
}

public interface IMultiblockOffset
{
    BlockPos GetControlBlockPos(BlockPos pos);
}

public class BlockEntityContainer : BlockEntity
{
    public virtual InventoryBase Inventory { get; set; }

    public override void Initialize(ICoreAPI api)
    {
        Inventory.Api = api;
        Inventory.Pos = Pos;
        base.Initialize(api);
    }
}
