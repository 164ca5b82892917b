/*
 * Gives characters whose "characterClass" watched attribute equals ClassCode four pouch slots,
 * placed in front of the backpack's bag contents. Each slot's stack is kept in a watched tree
 * attribute instead of in a bag. AddSlots rebuilds the slots from that tree on every bag reload,
 * and SaveSlot copies a slot back into the tree whenever DidModifyItemSlot reports it. The skip
 * patches keep pouch slots out of bag storage. TakeAll is the one path by which stacks leave the
 * pouch: class changes, DropAll and corpse capture all use it, and it empties the slots, so a
 * later call has nothing to hand out twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace IxdeTo.Balance.Merchant;

/// <summary>
/// Швейный класс (tailor) даёт персонажу 4 карманных слота в инвентаре
/// рюкзака. Слоты вставляются в начало содержимого сумок патчем
/// BagInventory.ReloadBagInventory, а их содержимое хранится в
/// WatchedAttributes игрока.
/// </summary>
public class MerchantPouch : ModSystem
{
    public const string ClassCode = "tailor";
    public const int SlotCount = 4;

    /// <summary>
    /// Tree holding one entry per pouch slot under keys "slot0" to "slot3"; Store writes it and
    /// AddSlots reads it.
    /// </summary>
    private const string TreeKey = "lhbalancesync:pouch";

    /// <summary>
    /// Gives access to BagInventory's private bagContents list, so AddSlots can prepend slots after
    /// the original reload has run.
    /// </summary>
    private static readonly AccessTools.FieldRef<BagInventory, List<ItemSlot>> BagContents =
        AccessTools.FieldRefAccess<BagInventory, List<ItemSlot>>("bagContents");

    /// <summary>
    /// A null entity or a missing attribute compares a null string and yields false.
    /// </summary>
    public static bool IsMerchant(Entity entity)
        => entity?.WatchedAttributes.GetString("characterClass") == ClassCode;

    public override void StartServerSide(ICoreServerAPI api)
    {
        api.Event.PlayerJoin += player =>
        {
            // On the server each joining player gets a class listener, then an immediate bag
            // reload, so saved pouch stacks appear without waiting for a slot change.
            player.Entity?.WatchedAttributes.RegisterModifiedListener("characterClass",
                () => OnClassChanged(player));
            ReloadSilently(player);
        };
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        api.Event.PlayerEntitySpawn += player =>
        {
            // Only the local player's own entity is wired; other players' spawns are ignored on
            // this client.
            if (player.PlayerUID != api.World.Player?.PlayerUID) return;
            player.Entity.WatchedAttributes.RegisterModifiedListener("characterClass",
                () => Reload(player));
            Reload(player);
        };
    }

    private static void OnClassChanged(IServerPlayer player)
    {
        // The pouch is emptied before Reload, because once the class no longer matches AddSlots
        // stops creating pouch slots and TakeAll would find none; a player who just became a
        // merchant skips this and only reloads.
        if (!IsMerchant(player.Entity))
        {
            // Сменил класс — содержимое не теряется, а выкидывается под ноги.
            foreach (var stack in TakeAll(player))
                player.Entity.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
        }
        Reload(player);
    }

    private static void Reload(IPlayer player)
    {
        // Returns when the backpack is missing or empty, since its first slot is needed below.
        if (player?.InventoryManager.GetOwnInventory("backpack") is not InventoryBase inventory
            || inventory.Count == 0) return;
        // Reports the first backpack slot as modified instead of reloading the bags directly.
        inventory.DidModifyItemSlot(inventory[0], null);
    }

    /// <summary>
    /// Ищет ReloadBagInventory без параметров у рантайм-типа инвентаря; если
    /// такого нет — перезагружает сумки напрямую.
    /// </summary>
    private static void ReloadSilently(IPlayer player)
    {
        if (player?.InventoryManager.GetOwnInventory("backpack") is not InventoryPlayerBackpacks inv) return;

        // The lookup uses the runtime type, so a subclass's own parameterless reload runs when one
        // exists; otherwise the base bag inventory is reloaded with the backpack's bag slots.
        var method = AccessTools.Method(inv.GetType(), "ReloadBagInventory", Type.EmptyTypes);
        if (method != null)
        {
            method.Invoke(inv, null);
            return;
        }
        inv.bagInv.ReloadBagInventory(inv, inv.bagSlots);
    }

    private static List<ItemStack> TakeAll(IPlayer player)
    {
        var stacks = new List<ItemStack>();
        var inventory = player?.InventoryManager.GetOwnInventory("backpack");
        if (inventory == null) return stacks;

        // The loop walks a fixed copy of the pouch slots while they are emptied and marked dirty.
        foreach (var slot in inventory.OfType<ItemSlotPouch>().ToList())
        {
            if (slot.Empty) continue;
            // TakeOutWhole leaves the slot empty, and MarkDirty reports it to its inventory, which
            // gives SaveSlot's Store the chance to drop that slot's saved key.
            stacks.Add(slot.TakeOutWhole());
            slot.MarkDirty();
        }
        return stacks;
    }

    private static void Store(ItemSlotPouch slot)
    {
        // Slots outside a player inventory with a live entity are not persisted.
        var entity = (slot.Inventory as InventoryBasePlayer)?.Player?.Entity;
        if (entity == null) return;

        var tree = entity.WatchedAttributes.GetOrAddTreeAttribute(TreeKey);
        // SlotIndex is the 0 to 3 index given in AddSlots, so slot 2 is saved as "slot2", the key
        // AddSlots reads back.
        var key = "slot" + slot.SlotIndex;
        // An empty slot removes its key, so on the next reload AddSlots leaves that slot empty.
        if (slot.Itemstack == null)
            tree.RemoveAttribute(key);
        else
            tree.SetItemstack(key, slot.Itemstack.Clone());
        // Marks the tree changed so the watched attributes send the new pouch state to clients.
        entity.WatchedAttributes.MarkPathDirty(TreeKey);
    }

    /// <summary>
    /// Карманные слоты вставляются в начало содержимого сумок и заполняются
    /// сохранёнными стаками.
    /// </summary>
    [HarmonyPatch(typeof(BagInventory), "ReloadBagInventory")]
    public static class AddSlots
    {
        public static void Postfix(BagInventory __instance, InventoryBase parentinv)
        {
            if (parentinv is not InventoryPlayerBackpacks inventory) return;

            var entity = inventory.Player?.Entity;
            // Only merchants' player backpacks get pouch slots; for everyone else the bag contents
            // stay as the original built them.
            if (!IsMerchant(entity)) return;

            // The tree is null for a merchant who has never stored anything; all four slots then
            // start empty.
            var tree = entity.WatchedAttributes.GetTreeAttribute(TreeKey);
            var slots = new List<ItemSlot>(SlotCount);
            for (var i = 0; i < SlotCount; i++)
            {
                var slot = new ItemSlotPouch(inventory, i);
                var stack = tree?.GetItemstack("slot" + i);
                // A saved stack whose block or item cannot be resolved in this world is left out,
                // and its slot starts empty.
                if (stack != null && stack.ResolveBlockOrItem(entity.World))
                    slot.Itemstack = stack;
                slots.Add(slot);
            }
            // Inserting at index 0 puts the four pouch slots ahead of every bag content slot.
            BagContents(__instance).InsertRange(0, slots);
        }
    }

    [HarmonyPatch(typeof(InventoryBase), "DidModifyItemSlot")]
    public static class SaveSlot
    {
        public static void Prefix(ItemSlot slot)
        {
            if (slot is ItemSlotPouch pouch) Store(pouch);
        }
    }

    /// <summary>
    /// Карманные слоты не пишутся в сумку — их хранит Store.
    /// </summary>
    [HarmonyPatch(typeof(BagInventory), "SaveSlotIntoBag")]
    public static class SkipBagSave
    {
        /// <summary>
        /// Returning false skips the bag save for pouch slots, so only Store keeps them.
        /// </summary>
        public static bool Prefix(ItemSlotBagContent slot) => slot is not ItemSlotPouch;
    }

    [HarmonyPatch]
    public static class SkipCombatOverhaulBagSave
    {
        static MethodBase Target =>
            AccessTools.Method("CombatOverhaul.Integration.HarmonyPatches:BagInventory_SaveSlotIntoBag");

        /// <summary>
        /// When the named method is not loaded, Prepare returns false and Harmony skips this patch.
        /// </summary>
        static bool Prepare() => Target != null;

        static MethodBase TargetMethod() => Target;

        public static bool Prefix(ItemSlotBagContent slot, ref bool __result)
        {
            // For pouch slots the target is skipped and reports false; other slots run it
            // unchanged.
            if (slot is not ItemSlotPouch) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Содержимое карманов выкидывается при каждом DropAll; слоты очищаются,
    /// так что повторный вызов стаки не размножает. Патчится и наследник
    /// инвентаря из Combat Overhaul, если он есть.
    /// </summary>
    [HarmonyPatch]
    public static class DropOnDeath
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(InventoryPlayerBackpacks), "DropAll");
            var combatOverhaulInventoryType = AccessTools.TypeByName("CombatOverhaul.Armor.InventoryPlayerBackPacksCombatOverhaul");
            if (combatOverhaulInventoryType != null) yield return AccessTools.Method(combatOverhaulInventoryType, "DropAll");
        }

        public static void Postfix(InventoryPlayerBackpacks __instance, Vec3d pos)
        {
            // Client calls return before TakeAll, so only the server empties the pouch and spawns
            // the stacks, at the same position given to DropAll.
            if (__instance.Api.Side != EnumAppSide.Server) return;

            foreach (var stack in TakeAll(__instance.Player))
                __instance.Api.World.SpawnItemEntity(stack, pos);
        }
    }

    /// <summary>
    /// Для мода Dead: содержимое карманов переносится в рассыпной инвентарь
    /// трупа — в свободные слоты начиная с 11-го, при нехватке добавляется
    /// ещё 8 слотов.
    /// </summary>
    [HarmonyPatch]
    public static class DeadCorpse
    {
        static Type ModType => AccessTools.TypeByName("Dead.DeadModSystem");

        static bool Prepare() => ModType != null;

        static MethodBase TargetMethod() =>
            AccessTools.Method(ModType, "CaptureContents");

        /// <summary>
        /// Taking the stacks out before the capture runs keeps them out of the captured tree; they
        /// reach Postfix through __state.
        /// </summary>
        public static void Prefix(IServerPlayer player, out List<ItemStack> __state)
            => __state = TakeAll(player);

        public static void Postfix(IServerPlayer player, TreeAttribute __result,
            List<ItemStack> __state)
        {
            if (__state.Count == 0) return;

            var world = player.Entity.World;
            // Without a "deadlooseInv" tree in the result, the stacks fall at the player's feet.
            var loose = __result?.GetTreeAttribute("deadlooseInv");
            if (loose == null)
            {
                // Без рассыпного инвентаря — стаки выкидываются под ноги.
                foreach (var stack in __state)
                    world.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
                return;
            }

            // The slot count defaults to 16 when "qslots" is absent; the inventory is rebuilt from
            // the tree so stacks can be placed into it.
            var qslots = loose.GetInt("qslots", 16);
            var inventory = new InventoryGeneric(qslots, "deadcapture-loose", player.Entity.Api);
            inventory.FromTreeAttributes(loose);

            foreach (var stack in __state)
            {
                // The first eleven slots never receive pouch stacks. Example: with 16 slots and
                // slots 11 to 15 full, index is 16, eight slots are added for 24 in total, the
                // stack goes into slot 16, and the next stack finds slot 17 empty.
                var slot = inventory.Skip(11)
                    .FirstOrDefault(s => s.Empty);
                if (slot == null)
                {
                    var index = inventory.Count;
                    inventory.AddSlots(8);
                    slot = inventory[index];
                }
                slot.Itemstack = stack;
            }

            var tree = new TreeAttribute();
            inventory.ToTreeAttributes(tree);
            // The rewritten inventory replaces the old "deadlooseInv" entry in the returned tree.
            __result["deadlooseInv"] = tree;
        }
    }

    /// <summary>
    /// Резервная копия инвентаря CanEvents не считает слоты кармана
    /// содержимым сумки.
    /// </summary>
    [HarmonyPatch]
    public static class CanEventsBackup
    {
        static Type ModType => AccessTools.TypeByName(
            "canevents.src.EventManagers.PlayerInventoryBackup");

        static bool Prepare() => ModType != null;

        static MethodBase TargetMethod() =>
            AccessTools.Method(ModType, "IsBagContent");

        public static void Postfix(ItemSlot slot, ref bool __result)
        {
            // Pouch slots are reported as not bag content; every other answer from the target is
            // kept.
            if (slot is ItemSlotPouch) __result = false;
        }
    }
}

/// <summary>
/// Every patch above recognizes pouch slots by this type; bag index -1 ties them to no bag, and the
/// flags allow general items.
/// </summary>
public class ItemSlotPouch : ItemSlotBagContent
{
    public ItemSlotPouch(InventoryBase inventory, int slotIndex)
        : base(inventory, -1, slotIndex, EnumItemStorageFlags.General) { }
}
