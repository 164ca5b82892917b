/*
 * Collects custom character classes and traits in a Registry. A Harmony postfix on
 * CharacterSystem.loadCharacterClasses then copies them into the game's lists and code lookups
 * after the stock ones have loaded. Patcher.Registry and Patcher.Config must both be set before
 * that method runs, because the postfix reads them without a null check.
 * Config.DisableVanillaClasses decides whether the stock lists are replaced or appended to.
 */
using System.Linq;
using System.Collections.Immutable;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IxdeTo.Core;

public class Registry
{
	public ImmutableList<CharacterClass> CharacterClasses { get; private set; } = ImmutableList<CharacterClass>.Empty;
	public ImmutableList<Trait> Traits { get; private set; } = ImmutableList<Trait>.Empty;

	public ICoreAPI Api;

	public Registry(string path, ICoreAPI api)
	{
		Api = api;
	}

	public void RegisterCharacter(CharacterClass character)
	{
		// ImmutableList.Add returns a new list, so the property is reassigned. Add does not check
		// for duplicates, so registering the same class twice stores it twice.
		CharacterClasses = CharacterClasses.Add(character);
	}

	public void RegisterTrait(Trait trait)
	{
		Traits = Traits.Add(trait);
	}
}

[HarmonyPatch]
public static class Patcher
{
	public static Registry Registry { private get; set; }
	public static Config Config { private get; set; }

	[HarmonyPostfix()]
	[HarmonyPatch(typeof(CharacterSystem), "loadCharacterClasses")]
	public static void ShowCharacterClasses(CharacterSystem __instance)
	{

		if (Config.DisableVanillaClasses)
		{
			// ToList copies into a new List, so later edits to the game's list leave the
			// registry's immutable list untouched. TraitsByCode entries are written by code, so a
			// registry trait overwrites any loaded trait with the same code.
			__instance.traits = Registry.Traits.ToList();
			foreach (var trait in Registry.Traits)
			{
				__instance.TraitsByCode[trait.Code] = trait;
			}

			__instance.characterClasses = Registry.CharacterClasses.ToList();
			// The class lookup is rebuilt empty, so afterwards only registry classes are in it.
			__instance.characterClassesByCode = new();
			foreach (var characterClass in Registry.CharacterClasses)
			{
				__instance.characterClassesByCode[characterClass.Code] = characterClass;
			}
		}
		else
		{
			// Contains skips objects already in the list, so running the postfix a second time
			// does not append the same registry objects again.
			foreach (var trait in Registry.Traits.Where(trait => !__instance.traits.Contains(trait)))
			{
				__instance.traits.Add(trait);
				__instance.TraitsByCode[trait.Code] = trait;
			}

			foreach (var characterClass in Registry.CharacterClasses.Where(characterClass => !__instance.characterClasses.Contains(characterClass)))
			{
				__instance.characterClasses.Add(characterClass);
				__instance.characterClassesByCode[characterClass.Code] = characterClass;
			}
		}
	}
}
