/*
 * Draws food-zone marks over the hunger and thirst bars. A one-second tick looks both bars up
 * among the open GUIs. A Harmony postfix then draws a border mark, a tinted premium section where
 * the fill passes the border and a dark overlay beyond it. Every colour tints one lazily made
 * white texture. Any exception sets failed, which stops lookup and drawing and which nothing in
 * this class clears.
 */
namespace IxdeTo.Balance.FoodZones;

using System.Linq;
using Cairo;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

// Отметки на полосках сытости и жажды: граница зоны, премиальная часть заливки
// и затемнение за границей.
public static class FoodZoneBars
{
    private static readonly Vec4f BorderColor = new(1f, 0.95f, 0.8f, 0.9f);
    private static readonly Vec4f PremiumColor = new(1f, 0.78f, 0.2f, 0.5f);
    private static readonly Vec4f ThirstPremiumColor = new(0.75f, 0.3f, 1f, 0.5f);
    private static readonly Vec4f LockedColor = new(0f, 0f, 0f, 0.4f);

    // Закрытые поля полоски читаются через FieldRef, не рефлексией каждый кадр.
    private static readonly AccessTools.FieldRef<GuiElementStatbar, float> Value =
        AccessTools.FieldRefAccess<GuiElementStatbar, float>("value");
    private static readonly AccessTools.FieldRef<GuiElementStatbar, float> MinValue =
        AccessTools.FieldRefAccess<GuiElementStatbar, float>("minValue");
    private static readonly AccessTools.FieldRef<GuiElementStatbar, float> MaxValue =
        AccessTools.FieldRefAccess<GuiElementStatbar, float>("maxValue");
    private static readonly AccessTools.FieldRef<GuiElementStatbar, bool> RightToLeft =
        AccessTools.FieldRefAccess<GuiElementStatbar, bool>("rightToLeft");

    private static ICoreClientAPI? capi;
    private static int whiteTexture;
    private static GuiElementStatbar? hungerBar; // saturationstatbar
    private static GuiElementStatbar? thirstBar; // HydrateOrDiedrate — thirststatsbar
    private static bool failed;

    public static void Start(ICoreClientAPI api)
    {
        // Полоски открываются позже старта клиента, поэтому их ищем раз в секунду.
        capi = api;
        api.Event.RegisterGameTickListener(_ => FindBars(), 1000);
    }

    public static void Stop()
    {
        if (whiteTexture != 0)
        {
            capi?.Render.GLDeleteTexture(whiteTexture);
        }

        whiteTexture = 0;
        thirstBar = null;
        hungerBar = null;
        capi = null;
    }

    private static void FindBars()
    {
        if (failed || capi == null)
        {
            return;
        }

        try
        {
            // Ванильная полоска сытости в HUD статбаров.
            hungerBar = capi.Gui.OpenedGuis.OfType<HudStatbar>().FirstOrDefault()?.Composers["statbar"]?.GetStatbar("saturationstatbar");

            // Полоска жажды HydrateOrDiedrate ищется по имени типа.
            thirstBar = capi.Gui.OpenedGuis.FirstOrDefault(g => g.GetType().FullName == "HydrateOrDiedrate.HUD.HudElementThirstBar")?.SingleComposer?.GetStatbar("thirststatsbar");
        }
        catch (System.Exception e)
        {
            Fail(e);
        }
    }

    private static void Fail(System.Exception e)
    {
        failed = true;
        thirstBar = null;
        hungerBar = null;
        capi?.Logger.Error("[IxdeTo] FoodZones: пометки на полосках отключены после ошибки: {0}", e);
    }

    /// <summary>
    /// Builds the white texture on first use and reuses it. Stop deletes it and resets the id, so
    /// the next call builds a new one.
    /// </summary>
    private static int White()
    {
        if (whiteTexture != 0)
        {
            return whiteTexture;
        }

        using (var surface = new ImageSurface(Format.Argb32, 4, 4))
        {
            using (var ctx = new Context(surface))
            {
                ctx.SetSourceRGBA(1, 1, 1, 1);
                ctx.Paint();
            }

            return whiteTexture = capi!.Gui.LoadCairoTexture(surface, false);
        }
    }

    private static void Draw(GuiElementStatbar bar, float border, Vec4f premiumColor)
    {
        // A bar with no positive range draws nothing, which also keeps the division below from
        // dividing by zero.
        var range = MaxValue(bar) - MinValue(bar);
        if (range <= 0)
        {
            return;
        }

        // Fill is value divided by range, clamped to 0..1. With range 1500, value 900 and border
        // 0.5, fill is 0.6: the premium part runs 0.5 to 0.6 and the locked part 0.6 to 1. Value
        // 300 gives fill 0.2, so there is no premium part and the locked part runs 0.5 to 1.
        var fill = Math.Clamp(Value(bar) / range, 0f, 1f);
        var rtl = RightToLeft(bar); // заполнение зеркалится справа налево, доли — тоже

        var b = bar.Bounds;
        var width = b.OuterWidth;
        var height = b.OuterHeight + 1;
        var tex = White();

        // Участок полосы между долями from и to, закрашенный цветом.
        void Part(double from, double to, Vec4f color)
        {
            if (to - from <= 0.001)
            {
                return;
            }

            // Right-to-left bars mirror the fractions, so the part from 0.5 to 0.6 starts at 0.4
            // of the width.
            var x = rtl ? width * (1 - to) : width * from;
            capi!.Render.RenderTexture(tex, b.renderX + x, b.renderY, width * (to - from), height, 60, color);
        }

        if (fill > border)
        {
            Part(border, fill, premiumColor);
        }

        Part(Math.Max(fill, border), 1, LockedColor);

        // The mark sits at depth 61, above the fills at 60. It is at least 2 pixels wide and
        // centred on the border.
        var markWidth = Math.Max(2, GuiElement.scaled(2));
        var markX = rtl ? width * (1 - border) : width * border;
        capi!.Render.RenderTexture(tex, b.renderX + markX - markWidth / 2, b.renderY, markWidth, height, 61, BorderColor);
    }

    // После отрисовки найденных полосок поверх них ложатся отметки зоны.
    [HarmonyPatch(typeof(GuiElementStatbar), "RenderInteractiveElements")]
    public static class Render
    {
        [HarmonyPostfix]
        public static void Postfix(GuiElementStatbar __instance)
        {
            if (failed || capi == null || !FoodZoneSystem.ClientActive)
            {
                return;
            }

            // The postfix runs for every statbar render; only the two found instances, compared by
            // reference, get marks.
            if (__instance != hungerBar && __instance != thirstBar)
            {
                return;
            }

            try
            {
                Draw(__instance, FoodZoneSystem.ClientConfig.ZoneBorder, __instance == thirstBar ? ThirstPremiumColor : PremiumColor);
            }
            catch (System.Exception e)
            {
                Fail(e);
            }
        }
    }
}
