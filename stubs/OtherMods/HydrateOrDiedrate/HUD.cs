// Stand-in for the HydrateOrDiedrate mod: the HUD's thirst bar.
using Vintagestory.API.Client;

namespace HydrateOrDiedrate.HUD;

public class HudElementThirstBar : HudElement
{
    public HudElementThirstBar(ICoreClientAPI capi) : base(capi)
    {
        SingleComposer = new GuiComposer(capi, ElementBounds.Fixed(0, 0, 348, 10), "thirstbar")
            .AddInteractiveElement(new GuiElementStatbar(capi, ElementBounds.Fixed(0, 0, 348, 10)), "thirststatsbar")
            .Compose();
    }
}
