// Stand-in for the game's client loading of colour maps: each entry of game:config/colormaps.json (after
// the mods' patches) whose texture exists gets the next place in the colour map atlas (RectIndex).
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace Vintagestory.Common;

public static class ColorMapLoader
{
    public const string File = "config/colormaps.json";

    public static void Load(ClientMain client, JToken maps, AssetManager assets)
    {
        foreach (JObject json in maps.Cast<JObject>())
        {
            var code = (string)json["code"];
            var texture = new AssetLocation((string)json["texture"]?["base"] ?? "");
            if (assets.TryGet(new AssetLocation(texture.Domain, "textures/" + texture.Path + ".png")) == null)
            {
                client.Logger.Error("Colour map {0}: texture {1} not found", code, texture);
                continue;
            }
            client.ColorMaps[code] = new ColorMap { Code = code, RectIndex = client.ColorMaps.Count };
        }
    }
}
