// Stand-in for the game's Vintagestory.GameContent types: character classes and traits (CharacterSystem).
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent;

public enum EnumTraitType
{
    Positive,
    Negative
}

public class Trait
{
    public string Code;
    public EnumTraitType Type;
    public Dictionary<string, double> Attributes;
}

public class CharacterClass
{
    public string Code;
    public string[] Traits = new string[0];
    public JsonItemStack[] Gear = new JsonItemStack[0];
    public bool Enabled = true;
}

public class CharacterSystem : ModSystem
{
    public List<Trait> traits = new List<Trait>();
    public Dictionary<string, Trait> TraitsByCode = new Dictionary<string, Trait>();
    public List<CharacterClass> characterClasses = new List<CharacterClass>();
    public Dictionary<string, CharacterClass> characterClassesByCode = new Dictionary<string, CharacterClass>();

    private ICoreAPI api;

    public override void StartServerSide(ICoreServerAPI api)
    {
        this.api = api;
        api.Event.ServerRunPhase(EnumServerRunPhase.ModsAndConfigReady, loadCharacterClasses);
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        this.api = api;
        api.Event.BlockTexturesLoaded += loadCharacterClasses;
    }

    // Loads the game's own traits and classes from its config assets (none where they are absent).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void loadCharacterClasses()
    {
        // Gear stacks of the loaded classes are not resolved here, unlike the game, which resolves
        // each class's gear against the world after loading.
        traits = api?.Assets.TryGet(new AssetLocation("game", "config/traits.json"))?.ToObject<List<Trait>>() ?? new List<Trait>();
        characterClasses = api?.Assets.TryGet(new AssetLocation("game", "config/characterclasses.json"))?.ToObject<List<CharacterClass>>() ?? new List<CharacterClass>();
        TraitsByCode = traits.ToDictionary(trait => trait.Code);
        characterClassesByCode = characterClasses.ToDictionary(characterClass => characterClass.Code);
    }

    // The player's class (the "characterClass" watched attribute) or the player's own extra traits
    // (the "extraTraits" string array watched attribute) list the trait.
    public bool HasTrait(IPlayer player, string trait)
    {
        if ((player?.Entity?.WatchedAttributes["extraTraits"] as StringArrayAttribute)?.value?.Contains(trait) == true) return true;
        string classCode = ClassCodeOf(player);
        if (classCode == null || !characterClassesByCode.TryGetValue(classCode, out var characterClass)) return false;
        return characterClass.Traits != null && Array.IndexOf(characterClass.Traits, trait) >= 0;
    }

    private static string ClassCodeOf(IPlayer player) => player?.Entity?.WatchedAttributes.GetString("characterClass");
}
