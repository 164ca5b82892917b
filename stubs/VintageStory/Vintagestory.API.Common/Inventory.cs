// Stand-in for the game's inventories and slots of Vintagestory.API.Common: IInventory, InventoryBase/Generic/BasePlayer, ItemSlot, DummySlot, bag slots.
using System.Collections;
using System.Runtime.CompilerServices;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

[Flags]
public enum EnumItemStorageFlags
{
    General = 1,
    Backpack = 2,
    Metallurgy = 4,
    Jewellery = 8,
    Alchemy = 16,
    Agriculture = 32,
    Outfit = 64
}

public interface IInventory : IEnumerable<ItemSlot>
{
    string ClassName { get; }
    string InventoryID { get; }
    int Count { get; }
    ItemSlot this[int slotId] { get; set; }
}

public interface IInventoryNetworkUtil
{
    void SendInventoryRollback(IServerPlayer player, int packetId, byte[] data);
}

public class InventoryBase : IInventory
{
    public ICoreAPI Api;
    public BlockPos Pos;
    public bool PutLocked;
    public IInventoryNetworkUtil InvNetworkUtil { get; set; }

    public string ClassName { get; set; }
    public string InstanceID { get; set; }
    public string InventoryID => ClassName + "-" + InstanceID;

    public InventoryBase(string className, string instanceID, ICoreAPI api)
    {
        ClassName = className;
        InstanceID = instanceID;
        Api = api;
    }

    // "class-instance", split at the first dash.
    public InventoryBase(string inventoryID, ICoreAPI api)
    {
        int dash = inventoryID?.IndexOf('-') ?? -1;
        ClassName = dash >= 0 ? inventoryID.Substring(0, dash) : inventoryID;
        InstanceID = dash >= 0 ? inventoryID.Substring(dash + 1) : null;
        Api = api;
    }

    /// <summary>
    /// In this stub Count is 0 and the indexer gives null and ignores assignments, while the game's
    /// InventoryBase leaves both abstract for each inventory to define.
    /// </summary>
    public virtual int Count => 0;

    public virtual ItemSlot this[int slotId]
    {
        get => null;
        set { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DidModifyItemSlot(ItemSlot slot, ItemStack extractedStack = null)
    {
        OnItemSlotModified(slot);
    }

    public virtual void OnItemSlotModified(ItemSlot slot)
    {
    }

    /// <summary>
    /// This stub always returns 1, so stacks here age at normal speed, while the game's
    /// InventoryBase applies the inventory's per-type transition speed multipliers.
    /// </summary>
    public virtual float GetTransitionSpeedMul(EnumTransitionType transType, ItemStack stack)
    {
        return 1f;
    }

    /// <summary>
    /// These bodies are empty in this stub, while in the game they are abstract and each inventory
    /// reads and writes its own slots.
    /// </summary>
    public virtual void FromTreeAttributes(ITreeAttribute tree) { }

    public virtual void ToTreeAttributes(ITreeAttribute tree) { }

    public IEnumerator<ItemSlot> GetEnumerator()
    {
        for (int i = 0; i < Count; i++) yield return this[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class InventoryGeneric : InventoryBase
{
    public ItemSlot[] slots;

    public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api) : base(invId, api)
    {
        slots = new ItemSlot[quantitySlots];
        for (int i = 0; i < quantitySlots; i++) slots[i] = new ItemSlot(this);
    }

    public InventoryGeneric(int quantitySlots, string className, string instanceId, ICoreAPI api) : base(className, instanceId, api)
    {
        slots = new ItemSlot[quantitySlots];
        for (int i = 0; i < quantitySlots; i++) slots[i] = new ItemSlot(this);
    }

    public override int Count => slots.Length;

    public override ItemSlot this[int slotId]
    {
        get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null;
        set => slots[slotId] = value;
    }

    public void AddSlots(int amount)
    {
        int old = slots.Length;
        Array.Resize(ref slots, old + amount);
        for (int i = old; i < slots.Length; i++) slots[i] = new ItemSlot(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetTransitionSpeedMul(EnumTransitionType transType, ItemStack stack)
    {
        return 1f;
    }

    // Reads "qslots" (the slot count) and the "slots" tree (stacks by slot index).
    public override void FromTreeAttributes(ITreeAttribute tree)
    {
        int quantity = tree.GetInt("qslots", slots.Length);
        slots = new ItemSlot[quantity];
        for (int i = 0; i < quantity; i++) slots[i] = new ItemSlot(this);
        ITreeAttribute stacks = tree.GetTreeAttribute("slots");
        if (stacks == null) return;
        foreach (KeyValuePair<string, IAttribute> pair in stacks)
        {
            if (int.TryParse(pair.Key, out int index) && index >= 0 && index < quantity && pair.Value is ItemstackAttribute stack)
            {
                slots[index].Itemstack = stack.value;
            }
        }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        tree.SetInt("qslots", slots.Length);
        TreeAttribute stacks = new TreeAttribute();
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i]?.Itemstack != null) stacks.SetItemstack(i.ToString(), slots[i].Itemstack.Clone());
        }
        tree["slots"] = stacks;
    }
}

public class InventoryBasePlayer : InventoryBase
{
    public string PlayerUID { get; set; }
    public IPlayer Player { get; set; }

    public InventoryBasePlayer(string className, string playerUID, ICoreAPI api) : base(className, playerUID, api)
    {
        PlayerUID = playerUID;
    }
}

public class ItemSlot
{
    protected ItemStack itemstack;
    protected InventoryBase inventory;

    public ItemSlot(InventoryBase inventory)
    {
        this.inventory = inventory;
    }

    public InventoryBase Inventory => inventory;

    public virtual ItemStack Itemstack
    {
        get => itemstack;
        set => itemstack = value;
    }

    public int StackSize => itemstack?.StackSize ?? 0;

    public virtual bool Empty => itemstack == null;

    // Takes up to quantity items out; the slot empties when nothing is left.
    public virtual ItemStack TakeOut(int quantity)
    {
        if (itemstack == null) return null;
        if (quantity >= itemstack.StackSize) return TakeOutWhole();
        ItemStack taken = itemstack.Clone();
        taken.StackSize = quantity;
        itemstack.StackSize -= quantity;
        return taken;
    }

    public virtual ItemStack TakeOutWhole()
    {
        ItemStack taken = itemstack;
        itemstack = null;
        return taken;
    }

    public virtual void MarkDirty()
    {
        inventory?.DidModifyItemSlot(this);
    }

    public override string ToString() => itemstack?.ToString() ?? "(empty)";
}

public class DummySlot : ItemSlot
{
    public DummySlot() : base(null) { }

    public DummySlot(ItemStack stack) : base(null)
    {
        itemstack = stack;
    }

    public DummySlot(ItemStack stack, InventoryBase inventory) : base(inventory)
    {
        itemstack = stack;
    }
}

public class ItemSlotBagContent : ItemSlot
{
    public int BagIndex;
    public int SlotIndex;
    public EnumItemStorageFlags StorageType;

    public ItemSlotBagContent(InventoryBase inventory, int BagIndex, int SlotIndex, EnumItemStorageFlags storageType) : base(inventory)
    {
        this.BagIndex = BagIndex;
        this.SlotIndex = SlotIndex;
        StorageType = storageType;
    }
}

// The slots inside the worn bags. A bag's contents live in its stack's "backpack" tree: "slots" holds "slot-<index>" stacks.
public class BagInventory
{
    public List<ItemSlot> bagContents = new List<ItemSlot>();
    protected ItemSlot[] bagSlots;
    protected ICoreAPI Api;

    public BagInventory(ICoreAPI api, ItemSlot[] bagSlots)
    {
        Api = api;
        this.bagSlots = bagSlots;
    }

    public int Count => bagContents.Count;

    public ItemSlot this[int slotId]
    {
        get => slotId >= 0 && slotId < bagContents.Count ? bagContents[slotId] : null;
        set => bagContents[slotId] = value;
    }

    // Rebuilds the bag slots from the bags worn in bagSlots; a bag's size is its "backpack.quantitySlots" attribute.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReloadBagInventory(InventoryBase parentinv, ItemSlot[] bagSlots)
    {
        this.bagSlots = bagSlots;
        bagContents.Clear();
        if (bagSlots == null) return;
        for (int bagIndex = 0; bagIndex < bagSlots.Length; bagIndex++)
        {
            ItemStack bag = bagSlots[bagIndex]?.Itemstack;
            int quantity = bag?.Collectible?.Attributes?["backpack"]["quantitySlots"].AsInt() ?? 0;
            ITreeAttribute stored = bag?.Attributes.GetTreeAttribute("backpack")?.GetTreeAttribute("slots");
            for (int slotIndex = 0; slotIndex < quantity; slotIndex++)
            {
                // This stub gives every bag slot the General flag, while the game takes the flags
                // from the bag, so a bag limited to certain items accepts anything here.
                ItemSlotBagContent slot = new ItemSlotBagContent(parentinv, bagIndex, slotIndex, EnumItemStorageFlags.General);
                ItemStack content = stored?.GetItemstack("slot-" + slotIndex);
                if (content != null && content.ResolveBlockOrItem(Api?.World)) slot.Itemstack = content;
                bagContents.Add(slot);
            }
        }
    }

    // Writes the slot's stack back into its bag's attributes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveSlotIntoBag(ItemSlotBagContent slot)
    {
        ItemStack bag = bagSlots[slot.BagIndex]?.Itemstack;
        if (bag == null) return;
        ITreeAttribute stored = bag.Attributes.GetOrAddTreeAttribute("backpack").GetOrAddTreeAttribute("slots");
        if (slot.Itemstack == null) stored.RemoveAttribute("slot-" + slot.SlotIndex);
        else stored.SetItemstack("slot-" + slot.SlotIndex, slot.Itemstack.Clone());
    }
}
