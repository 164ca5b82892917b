/*
 * Base for a character class: a subclass fills the builder in Build, then Registry adds the gear
 * and the traits, each trait registered first, and hands the finished builder to the shared
 * registry.
 */
using IxdeTo.Core;
using IxdeTo.Balance.Classes.Traits;
using Vintagestory.API.Common;

namespace IxdeTo.Balance.Classes;

/// <summary>
/// Базовый класс персонажа: собирает снаряжение и трейты в реестр.
/// </summary>
public abstract class CharacterClass
{
	private readonly List<TraitBase> _traits;
	private readonly List<AssetLocation> _gear;
	protected CharacterBuilder Builder = new();

	protected CharacterClass(List<TraitBase> traits, List<AssetLocation> gear)
	{
		_traits = traits;
		_gear = gear;
	}

	/// <summary>Наполняет <see cref="Builder"/>.</summary>
	protected abstract void Build();

	/// <summary>
	/// Собирает класс и регистрирует его снаряжение и трейты в <paramref name="registry"/>.
	/// </summary>
	/// <param name="registry">Общий реестр характеристик.</param>
	public void Registry(Core.Registry registry)
	{
		// Build runs before gear and traits are added, so its entries come first; the builder is
		// never reset, so a second call adds everything again.
		Build();

		foreach (var gear in _gear)
			Builder.AddGear(gear);

		foreach (var trait in _traits)
			Builder.AddTrait(trait.Registry(registry));

		Builder.Registry(registry);
	}
}
