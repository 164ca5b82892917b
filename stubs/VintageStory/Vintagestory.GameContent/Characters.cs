// Stand-in for the game's Vintagestory.GameContent types: character classes and traits (CharacterSystem).
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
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

    // Rebuilds the code lookups from the lists (the stand-in loads no class assets of its own).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void loadCharacterClasses()
    {
        foreach (var trait in traits)
        {
            if (trait?.Code != null) TraitsByCode[trait.Code] = trait;
        }
        foreach (var characterClass in characterClasses)
        {
            if (characterClass?.Code != null) characterClassesByCode[characterClass.Code] = characterClass;
        }
    }

    // The player's class (the "characterClass" watched attribute) lists the trait.
    public bool HasTrait(IPlayer player, string trait)
    {
        string classCode = ClassCodeOf(player);
        if (classCode == null || !characterClassesByCode.TryGetValue(classCode, out var characterClass)) return false;
        return characterClass.Traits != null && Array.IndexOf(characterClass.Traits, trait) >= 0;
    }

    private static string ClassCodeOf(IPlayer player) => player?.Entity?.WatchedAttributes.GetString("characterClass");
}
