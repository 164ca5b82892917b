// Stand-in for the HydrateOrDiedrate mod: players get thirst, and what they eat or drink quenches it by its hydration.
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace HydrateOrDiedrate;

public class EntityBehaviorThirst : EntityBehavior
{
    public EntityBehaviorThirst(Entity entity) : base(entity)
    {
    }

    public float CurrentThirst { get; set; }
    public float MaxThirst { get; set; } = 1500f;

    public override string PropertyName() => "thirst";

    // Thirst rises by the amount, up to the maximum.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyThirst(float amount)
    {
        CurrentThirst = Math.Clamp(CurrentThirst + amount, 0f, MaxThirst);
    }
}

public static class HydrationManager
{
    // The collectible's "hydration" attribute: per item, or per litre for a liquid.
    public static float GetHydration(ItemStack stack)
    {
        return stack?.Collectible?.Attributes?["hydration"].AsFloat(0f) ?? 0f;
    }
}

public class HydrateOrDiedrateModSystem : ModSystem
{
    private const string HarmonyId = "hydrateordiedrate";
    private Harmony harmony;

    // Eating and drinking quench thirst by the water that left the slot.
    public override void Start(ICoreAPI api)
    {
        if (Harmony.HasAnyPatches(HarmonyId)) return;
        harmony = new Harmony(HarmonyId);
        harmony.Patch(AccessTools.Method(typeof(CollectibleObject), nameof(CollectibleObject.tryEatStop)),
            new HarmonyMethod(typeof(HydrateOrDiedrateModSystem), nameof(BeforeEat)), new HarmonyMethod(typeof(HydrateOrDiedrateModSystem), nameof(AfterEat)));
        harmony.Patch(AccessTools.Method(typeof(BlockLiquidContainerBase), nameof(BlockLiquidContainerBase.tryEatStop)),
            new HarmonyMethod(typeof(HydrateOrDiedrateModSystem), nameof(BeforeDrink)), new HarmonyMethod(typeof(HydrateOrDiedrateModSystem), nameof(AfterDrink)));
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        api.Event.PlayerJoin += player =>
        {
            if (player.Entity.GetBehavior("thirst") == null) player.Entity.Behaviors.Add(new EntityBehaviorThirst(player.Entity));
        };
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        api.Gui.OpenedGuis.Add(new HUD.HudElementThirstBar(api));
    }

    public override void Dispose()
    {
        harmony?.UnpatchAll(HarmonyId);
    }

    private static float Water(ItemSlot slot) => HydrationManager.GetHydration(slot?.Itemstack) * (slot?.StackSize ?? 0);

    private static float Water(BlockLiquidContainerBase container, ItemSlot slot)
    {
        return HydrationManager.GetHydration(container.GetContent(slot?.Itemstack)) * container.GetCurrentLitres(slot?.Itemstack);
    }

    public static void BeforeEat(ItemSlot slot, out float __state) => __state = Water(slot);

    public static void AfterEat(ItemSlot slot, EntityAgent byEntity, float __state) => Quench(byEntity, __state - Water(slot));

    public static void BeforeDrink(BlockLiquidContainerBase __instance, ItemSlot slot, out float __state) => __state = Water(__instance, slot);

    public static void AfterDrink(BlockLiquidContainerBase __instance, ItemSlot slot, EntityAgent byEntity, float __state) => Quench(byEntity, __state - Water(__instance, slot));

    private static void Quench(EntityAgent entity, float water)
    {
        if (water > 0f && entity?.World?.Side == EnumAppSide.Server) (entity.GetBehavior("thirst") as EntityBehaviorThirst)?.ModifyThirst(water);
    }
}
