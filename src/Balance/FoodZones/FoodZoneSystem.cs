/*
 * Holds the zone settings and the tooltip table as static state shared by server and client. On
 * the server, the food depth graph is built when the game is ready or on first demand. It is then
 * turned once into a packet that carries the table and the configured multipliers, and that packet
 * goes to each joining player. The client rebuilds its own config and step table from the packet.
 * Gain and RawRoom split raw satiety into a part below the border at the base rate and a part
 * above it at the premium rate. Thirst and water are read by reflection from types found by name,
 * so every thirst helper falls back to zero or false when those types are absent.
 */
namespace IxdeTo.Balance.FoodZones;

using HarmonyLib;
using IxdeTo.Core;
using System.Diagnostics;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

/// <summary>
/// Пищевые зоны: до границы зоны насыщение идёт по базовому множителю, выше —
/// только хорошая еда и по премиальному. Параметры — из конфигурации; таблица
/// для подсказок строится на сервере и рассылается игрокам при входе.
/// </summary>
public class FoodZoneSystem : ModSystem
{
	/// <summary>
	/// Start registers the packet type on this channel on both sides, so the server's send and the
	/// client's handler meet.
	/// </summary>
	private const string Channel = "lhbalancesync-foodzones";

	/// <summary>
	/// Set only on the server, so on a client Active is false and EnsureDepth never builds.
	/// </summary>
	private static ICoreServerAPI sapi;

	private static FoodZonesPacket packet;

	/// <summary>Граф глубин еды; строится лениво, null — ещё не построен или не удался.</summary>
	public static FoodDepth Depth { get; private set; }

	/// <summary>Настройки сервера; до открытия мира — значения по умолчанию.</summary>
	public static FoodZonesConfig Config { get; set; } = new FoodZonesConfig();

	/// <summary>Зоны включены и сервер запущен.</summary>
	public static bool Active => Config.Enabled && sapi != null;

	/// <summary>Конфигурация, полученная от сервера; null — ещё не пришла.</summary>
	public static FoodZonesConfig ClientConfig { get; private set; }

	/// <summary>Таблица для подсказок, полученная от сервера; null — ещё не пришла.</summary>
	public static FoodSteps ClientSteps { get; private set; }

	/// <summary>
	/// Both parts are set together by the packet handler, so until the first packet arrives this is
	/// false and tooltips add nothing.
	/// </summary>
	public static bool ClientActive => ClientConfig is { Enabled: true } && ClientSteps != null;

	public static FoodZonesConfig ConfigFor(IWorldAccessor world)
	{
		// On a client the server's config wins once it has arrived; before that, and always on the
		// server, the local Config is used.
		FoodZonesConfig client = world.Side != EnumAppSide.Server ? ClientConfig : null;
		return client ?? Config;
	}

	/// <summary>
	/// A client gets only what the server sent, which is null before arrival; the server builds on
	/// demand and gets null if zones are off or the build failed.
	/// </summary>
	public static FoodSteps StepsFor(IWorldAccessor world)
	{
		if (world.Side != EnumAppSide.Server)
			return ClientSteps;
		return EnsureDepth()?.Table;
	}

	public override void Start(ICoreAPI api)
	{
		api.Network.RegisterChannel(Channel).RegisterMessageType<FoodZonesPacket>();
	}

	public override void StartServerSide(ICoreServerAPI api)
	{
		sapi = api;
		api.Event.ServerRunPhase(EnumServerRunPhase.GameReady, () => EnsureDepth());
		api.Event.PlayerJoin += player =>
		{
			FoodZonesPacket packet = Packet();
			// A null packet means zones are on but the graph failed, so this player gets nothing
			// and stays inactive on the client.
			if (packet != null)
				api.Network.GetChannel(Channel).SendPacket(packet, player);
		};
	}

	public override void StartClientSide(ICoreClientAPI api)
	{
		FoodZoneBars.Start(api);
		api.Network.GetChannel(Channel).SetMessageHandler<FoodZonesPacket>(p =>
		{
			// Null lists in the packet become empty collections, so later lookups need no null
			// checks.
			ClientConfig = new FoodZonesConfig
			{
				Enabled = p.Enabled,
				ZoneBorder = p.ZoneBorder,
				BaseGainMultiplier = p.BaseGainMultiplier,
				PremiumGainMultiplier = p.PremiumGainMultiplier,
				PremiumDietMultiplier = p.PremiumDietMultiplier,
				ThirstBaseMultiplier = p.ThirstBaseMultiplier,
				ThirstPremiumMultiplier = p.ThirstPremiumMultiplier,
				GoodScore = p.GoodScore,
				GoodFood = p.GoodFood ?? [],
				SimpleFood = p.SimpleFood ?? [],
				SimpleDrinks = p.SimpleDrinks ?? []
			};
			ClientSteps = FoodSteps.FromPacket(p);
		});
	}

	public override void Dispose()
	{
		FoodZoneBars.Stop();
		DisposeStatics();
	}

	/// <summary>
	/// Состояние между сессиями не тащим в следующую игру: иначе остались бы
	/// старый API сервера, старая таблица для подсказок и собранный раньше граф глубин.
	/// </summary>
	private static void DisposeStatics()
	{
		sapi = null;
		Depth = null;
		packet = null;
		ClientConfig = null;
		ClientSteps = null;
	}

	/// <summary>Таблица для клиентов и подсказок; строится один раз. null — зоны включены, а граф не построен.</summary>
	public static FoodZonesPacket Packet()
	{
		if (packet != null) return packet;
		FoodDepth depth = EnsureDepth();
		if (depth == null)
			return Config.Enabled ? null : packet = new FoodZonesPacket { Enabled = false };
		FoodZonesPacket built = depth.Table.ToPacket(depth.FoodRoots());
		built.Enabled = Config.Enabled;
		built.ZoneBorder = Config.ZoneBorder;
		built.BaseGainMultiplier = Config.BaseGainMultiplier;
		built.PremiumGainMultiplier = Config.PremiumGainMultiplier;
		built.PremiumDietMultiplier = Config.PremiumDietMultiplier;
		built.ThirstBaseMultiplier = Config.ThirstBaseMultiplier;
		built.ThirstPremiumMultiplier = Config.ThirstPremiumMultiplier;
		built.GoodScore = Config.GoodScore;
		built.GoodFood = Config.GoodFood;
		built.SimpleFood = Config.SimpleFood;
		built.SimpleDrinks = Config.SimpleDrinks;
		sapi?.Logger.Notification("[IxdeTo] FoodZones: таблица для подсказок — {0} продуктов", built.Codes.Length);
		return packet = built;
	}

	/// <summary>Ленивый граф глубин; ошибка сборки логируется, тогда null.</summary>
	public static FoodDepth EnsureDepth()
	{
		// A failed build leaves Depth null, so every later call tries again rather than caching
		// the failure.
		if (Depth != null || sapi == null || !Config.Enabled)
			return Depth;
		Stopwatch clock = Stopwatch.StartNew();
		try
		{
			Depth = FoodDepth.Build(sapi, Config.StepWeights);
			sapi.Logger.Notification("[IxdeTo] FoodZones: граф глубин еды — {0} путей, {1} блюд, {2} мс{3}",
				Depth.Routes.Count, Depth.Meals.Count, clock.ElapsedMilliseconds,
				Depth.Problems.Count == 0 ? "" : "; проблемы: " + string.Join("; ", Depth.Problems));
		}
		catch (Exception ex)
		{
			sapi.Logger.Error("[IxdeTo] FoodZones: граф глубин не построен: {0}", ex);
			Depth = null;
		}
		return Depth;
	}

	/// <summary>
	/// Base gain can only lift the level up to the border; only good food can go past it, at the
	/// premium rate, up to max. Example: level 10, max 100, zoneBorder 0.5, baseMul 2, premiumMul
	/// 0.5, raw 30 gives a border of 50. Then 20 raw lifts the level to 50 for a gain of 40. The
	/// remaining 10 raw are premium for 5 more, so the result is 45 and premiumRaw is 10.
	/// </summary>
	public static float Gain(float level, float max, float raw, bool good, float zoneBorder, float baseMul, float premiumMul, out float premiumRaw)
	{
		premiumRaw = 0;
		if (raw <= 0 || max <= 0) return 0;
		float border = zoneBorder * max;
		float gain = 0;
		if (level < border && baseMul > 0)
		{
			// The raw amount needed to reach the border; if the food fits within it, everything is
			// base gain and premiumRaw stays 0.
			float raisable = (border - level) / baseMul;
			if (raw <= raisable)
				return raw * baseMul;
			gain = border - level;
			raw -= raisable;
			level = border;
		}
		// For simple food, raw left over past the border is discarded.
		if (!good || premiumMul <= 0) return gain;
		// When the base step was skipped the level may already be above the border, so premium
		// room starts from the higher of the two.
		float room = max - Math.Max(level, border);
		if (room <= 0) return gain;
		premiumRaw = Math.Min(raw, room / premiumMul);
		return gain + premiumRaw * premiumMul;
	}

	/// <summary>
	/// The same two stages, reversed, give the most raw that still fits: with the numbers above, 20
	/// raw up to the border plus 100 raw from 50 to 100 at 0.5 makes 120, and simple food gets only
	/// the 20.
	/// </summary>
	public static float RawRoom(float level, float max, bool good, float zoneBorder, float baseMul, float premiumMul)
	{
		float border = zoneBorder * max;
		float room = 0;
		if (level < border && baseMul > 0)
		{
			room += (border - level) / baseMul;
			level = border;
		}
		if (good && premiumMul > 0 && level < max)
			room += (max - level) / premiumMul;
		return room;
	}

	public static bool AtOrAboveBorder(float level, float max, float zoneBorder) => max > 0 && level >= zoneBorder * max;

	/// <summary>
	/// Жажда из HydrateOrDiedrate через отражение; без этого мода — false.
	/// Величины — в единицах игры, не в долях.
	/// </summary>
	public static bool TryGetThirst(object behavior, out float current, out float max)
	{
		current = max = 0;
		if (behavior == null || Hod.Current == null || Hod.Max == null) return false;
		current = (float)Hod.Current.GetValue(behavior);
		max = (float)Hod.Max.GetValue(behavior);
		return true;
	}

	public static EntityBehavior ThirstOf(Entity entity)
	{
		return Hod.ThirstType == null ? null : entity.GetBehavior("thirst") is EntityBehavior behavior && Hod.ThirstType.IsInstanceOfType(behavior) ? behavior : null;
	}

	/// <summary>Известна ли вода еды: есть ли HydrateOrDiedrate.</summary>
	public static bool HydrationKnown => Hod.GetHydration != null;

	public static float HydrationOf(ItemStack stack)
	{
		if (Hod.GetHydration == null || stack == null) return 0;
		try { return (float)Hod.GetHydration.Invoke(null, [stack]); } catch { return 0; }
	}

	/// <summary>
	/// Простая пища бесполезна: сытость на границе зоны или выше,
	/// и либо она не поит, либо жажда уже полна.
	/// </summary>
	public static bool SimpleFoodUseless(EntityAgent eater, ItemStack stack)
	{
		EntityBehaviorHunger hunger = eater.GetBehavior<EntityBehaviorHunger>();
		// Below the border simple food still fills, so it is never useless there, and an eater
		// without hunger is never blocked.
		if (hunger == null || !AtOrAboveBorder(hunger.Saturation, hunger.MaxSaturation, Config.ZoneBorder)) return false;
		// Unknown thirst counts as full, so above the border only water for a thirst that is known
		// and not full keeps the food useful.
		return HydrationOf(stack) <= 0 || !ThirstNotFull(eater);
	}

	public static bool ThirstNotFull(EntityAgent eater)
	{
		return TryGetThirst(ThirstOf(eater), out float level, out float max) && level < max;
	}

	/// <summary>Сообщение игроку на его языке; прочим сущностям — ничего.</summary>
	public static void Notify(Entity entity, string key)
	{
		if (entity is EntityPlayer player && player.Player is IServerPlayer sp)
			sp.SendIngameError("lhbalancesync-" + key, Lang.GetL(sp.LanguageCode, "lhbalancesync:" + key));
	}

	/// <summary>Привязка к HydrateOrDiedrate по именам; без мода — null.</summary>
	private static class Hod
	{
		/// <summary>
		/// These resolve once, on the class's first use; each lookup depends on the type before it,
		/// so one missing type leaves everything after it null.
		/// </summary>
		public static readonly Type ThirstType = AccessTools.TypeByName("HydrateOrDiedrate.EntityBehaviorThirst");
		public static readonly PropertyInfo Current = ThirstType == null ? null : AccessTools.Property(ThirstType, "CurrentThirst");
		public static readonly PropertyInfo Max = ThirstType == null ? null : AccessTools.Property(ThirstType, "MaxThirst");
		private static readonly Type Manager = AccessTools.TypeByName("HydrateOrDiedrate.HydrationManager");
		public static readonly MethodInfo GetHydration = Manager == null ? null : AccessTools.Method(Manager, "GetHydration", [typeof(ItemStack)]);
	}
}
