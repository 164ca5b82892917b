/*
 * Adds zone lines under a food item's description by hooking GetHeldItemInfo. Describe picks a
 * branch by the kind of item: liquid container, meal container, bare liquid, food with satiety, or
 * an ingredient without satiety. For food it takes FoodQuality's verdict; Quality turns that
 * verdict into a localized line and Water appends the item's own water. The finalizer runs only on
 * the client, after the server's config and table have arrived, and only in the outermost of
 * nested calls.
 */
namespace IxdeTo.Balance.FoodZones;

using System.Reflection;
using System.Text;
using HarmonyLib;
using IxdeTo.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

/// <summary>
/// Подсказка о пищевой зоне под описанием еды: качество по тому же вердикту,
/// что и у едока, своя вода и вес ингредиента в графе.
/// </summary>
public static class FoodZoneTooltip
{
	private static string T(string key, params object[] args) => Lang.Get("lhbalancesync:foodzones-tip-" + key, args);

	public static List<string> Describe(IWorldAccessor world, ItemSlot slot, EntityAgent viewer)
	{
		List<string> lines = [];
		FoodZonesConfig cfg = FoodZoneSystem.ConfigFor(world);
		ItemStack stack = slot?.Itemstack;
		// An empty list means nothing is appended, which covers zones off, an empty slot and a
		// stack without a collectible.
		if (!cfg.Enabled || stack?.Collectible == null) return lines;
		CollectibleObject collectible = stack.Collectible;
		if (collectible is BlockLiquidContainerBase container)
		{
			ItemStack content = container.GetContent(stack);
			if (content?.Collectible == null) return lines;
			// Своя вода содержимого — на весь налитый объём.
			float innate = FoodZoneSystem.HydrationOf(content) * container.GetCurrentLitres(stack);
			lines.Add(Quality(cfg, content, FoodQuality.OfStack(world, content)) + Water(innate, false));
		}
		else if (collectible is IBlockMealContainer meal)
		{
			ItemStack[] contents = meal.GetNonEmptyContents(world, stack);
			// An empty meal container gets no line; a filled one is judged on the whole stack with
			// its contents.
			if (contents is { Length: > 0 })
				lines.Add(Quality(cfg, stack, FoodQuality.OfMeal(world, stack, contents)));
		}
		else if (FoodQuality.IsLiquid(collectible))
			lines.Add(Quality(cfg, stack, FoodQuality.OfStack(world, stack)) + Water(FoodZoneSystem.HydrationOf(stack), true));
		else if (Satiety(world, stack, viewer) > 0)
			lines.Add(Quality(cfg, stack, FoodQuality.OfStack(world, stack)));
		else
		{
			// Без сытости — возможно ингредиент: показываем его вес в графе.
			FoodSteps steps = FoodZoneSystem.StepsFor(world);
			string code = collectible.Code?.ToString();
			if (steps != null && steps.Has(code))
			{
				// A weight that rounds to 0 shows nothing.
				double worth = Math.Round(steps.Tree(code));
				if (worth > 0)
					lines.Add(T("ingredient", worth));
			}
		}
		return lines;
	}

	/// <summary>Строка качества по вердикту: гниль, питьё, исключения, хорошая еда или простая с порогом.</summary>
	private static string Quality(FoodZonesConfig cfg, ItemStack stack, FoodVerdict v)
	{
		// Score and threshold are rounded only for display; the verdict was already decided.
		double score = Math.Round(v.Score);
		double good = Math.Round(cfg.GoodScore);
		// Reasons are matched as exact strings, or by prefix for exceptions; any other reason
		// falls through to the good, depends or simple lines.
		return v.Why switch
		{
			"начала гнить"  => T("rotten"),
			"питьё" => score > 0 ? T("gooddrink-steps", score) : T("gooddrink"),
			"простое питьё" => score > 0 ? T("simpledrink-steps", score) : T("simpledrink"),
			_ when v.Why.StartsWith("исключение") => v.Good ? T("good-plain") : T("simple-plain"),
			_ when v.Good => T("good", score),
			// Сырая еда ACA без madeWith может оказаться и хорошей, и простой — зависит от состава.
			_ when IsAcaFood(stack.Collectible) && stack.Attributes?["madeWith"] == null => T("depends", score, good),
			_ => T("simple", score, good),
		};
	}

	/// <summary>Своя вода: у напитка — за литр, у содержимого контейнера — за весь объём.</summary>
	private static string Water(float water, bool perLitre)
	{
		double amount = Math.Round(water);
		// Water that rounds to 0 adds nothing to the quality line.
		return amount <= 0 ? "" : T(perLitre ? "water-litre" : "water", amount);
	}

	/// <summary>
	/// Если в описании есть категория «без питательности», убирает её строку и строки нулевой сытости.
	/// </summary>
	private static void HideEmptyNutrition(StringBuilder dsc)
	{
		// Lines are matched against the game's own localized texts, so the filter follows the
		// player's language.
		string category = Lang.Get("Food Category: {0}", Lang.Get("foodcategory-nonutrition"));
		string text = dsc.ToString();
		if (!text.Contains(category)) return;
		string[] zero = [Lang.Get("When eaten: {0} sat", 0), Lang.Get("liquid-when-drunk-saturation", 0)];
		// A trailing carriage return is trimmed before comparing, and the kept lines are rejoined
		// with plain newlines.
		IEnumerable<string> kept = text.Split('\n').Where(l => { string line = l.TrimEnd('\r'); return line != category && !zero.Contains(line); });
		dsc.Clear().Append(string.Join("\n", kept));
	}

	private static float Satiety(IWorldAccessor world, ItemStack stack, EntityAgent viewer)
	{
		// A stack with an expandedSats array sums satiety over the non-null props from the
		// collectible's reflected GetPropsFromArray; any other stack uses the game's nutrition
		// props, with 0 when there are none.
		if (stack.Attributes?["expandedSats"] is FloatArrayAttribute expanded &&
			stack.Collectible.GetType().GetMethod("GetPropsFromArray", AccessTools.all)?.Invoke(stack.Collectible, [expanded.value]) is FoodNutritionProperties[] props)
			return props.Where(p => p != null).Sum(p => p.Satiety);
		return stack.Collectible.GetNutritionProperties(world, stack, viewer)?.Satiety ?? 0;
	}

	/// <summary>Проверка по имени типа: без ACulinaryArtillery — просто false.</summary>
	private static bool IsAcaFood(CollectibleObject collectible)
	{
		// Walks the base chain, so subclasses of that type count too.
		for (Type t = collectible.GetType(); t != null; t = t.BaseType)
			if (t.FullName == "ACulinaryArtillery.ItemExpandedRawFood") return true;
		return false;
	}

	/// <summary>
	/// Дописывает строки зон в описание предмета у ванильных классов еды и
	/// контейнеров и у классов ACA. Вложенные вызовы GetHeldItemInfo считаются
	/// по глубине: строки добавляет только внешний. После ошибки подсказка отключается.
	/// </summary>
	[HarmonyPatch]
	public static class HeldInfo
	{
		/// <summary>
		/// Kept per thread, so nesting counts on different threads stay apart.
		/// </summary>
		[ThreadStatic]
		private static int depth;

		/// <summary>
		/// Nothing in this class resets it, so after one failure no more lines are added.
		/// </summary>
		private static bool failed;

		private static IEnumerable<MethodBase> TargetMethods()
		{
			IEnumerable<Type> types = new List<Type>
			{
				typeof(CollectibleObject), typeof(Block),
				typeof(BlockContainer), typeof(BlockMeal), typeof(BlockPie),
				typeof(BlockCookedContainer), typeof(BlockCookedContainerBase), typeof(BlockLiquidContainerBase),
				AccessTools.TypeByName("ACulinaryArtillery.ItemExpandedRawFood"),
				AccessTools.TypeByName("ACulinaryArtillery.ItemExpandedFood"),
				AccessTools.TypeByName("ACulinaryArtillery.BlockBottle"),
			}.Where(t => t != null);
			// Only methods declared on each type are patched, Distinct avoids patching one twice,
			// and missing types are skipped.
			return types.Select(t => AccessTools.DeclaredMethod(t, "GetHeldItemInfo")).Where(m => m != null).Distinct();
		}

		[HarmonyPrefix]
		public static void Prefix() => depth++;

		[HarmonyFinalizer]
		public static Exception Finalizer(Exception __exception, ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world)
		{
			// Строки дописывает только самый внешний вызов.
			if (--depth > 0 || __exception != null || failed) return __exception;
			if (world is not { Side: EnumAppSide.Client } || !FoodZoneSystem.ClientActive) return __exception;
			try
			{
				EntityPlayer actor = (world.Api as ICoreClientAPI)?.World.Player?.Entity;
				List<string> lines = FoodZoneTooltip.Describe(world, inSlot, actor);
				// Жидкостям и контейнерам с ними пустые строки питательности ни к чему.
				CollectibleObject collectible = inSlot?.Itemstack?.Collectible;
				if (collectible is BlockLiquidContainerBase || FoodQuality.IsLiquid(collectible))
					FoodZoneTooltip.HideEmptyNutrition(dsc);
				// Starts the zone lines on a new line when the description does not already end
				// with one.
				if (lines.Count > 0 && dsc.Length > 0 && dsc[^1] != '\n')
					dsc.AppendLine();
				foreach (string line in lines)
					dsc.AppendLine(line);
			}
			catch (Exception ex)
			{
				failed = true;
				world.Logger.Error("[IxdeTo] FoodZones: подсказка отключена после ошибки: {0}", ex);
			}
			return __exception;
		}
	}
}
