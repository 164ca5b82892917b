/*
 * Collects a character class's code, gear and trait codes, then registers the game's class with
 * the shared registry. The class is enabled, so the class dialog offers it.
 */
using Vintagestory.API.Common;

namespace IxdeTo.Balance.Classes;

public class CharacterBuilder
{
	private string _code = "";
	private readonly List<AssetLocation> _gear = [];
	private readonly List<string> _traits = [];

	public CharacterBuilder Code(string code)
	{
		_code = code;
		return this;
	}

	public CharacterBuilder AddGear(AssetLocation gear)
	{
		_gear.Add(gear);
		return this;
	}

	public CharacterBuilder AddTrait(string trait)
	{
		_traits.Add(trait);
		return this;
	}

	public void Registry(Core.Registry registry)
	{
		registry.RegisterCharacter(new Vintagestory.GameContent.CharacterClass
		{
			Code = _code,
			Traits = _traits.ToArray(),
			Gear = _gear.Select(code => new JsonItemStack { Type = EnumItemClass.Item, Code = code }).ToArray(),
			Enabled = true,
		});
	}
}
