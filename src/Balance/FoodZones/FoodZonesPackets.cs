/*
 * Carries the food-zone settings and the flattened ingredient graph from server to client as a
 * protobuf-net contract, which FoodSteps.FromPacket reads back. FoodVerdict is the result type of
 * grading.
 */
namespace IxdeTo.Balance.FoodZones;

// Пакет сервер→клиент: настройки пищевых зон и граф ингредиентов.
[ProtoBuf.ProtoContract]
public class FoodZonesPacket
{
    /// <summary>
    /// ProtoMember numbers are the wire tags. If one side changes a number, the other reads that
    /// field as absent or as a different field.
    /// </summary>
    [ProtoBuf.ProtoMember(1)]
    public bool Enabled;

    [ProtoBuf.ProtoMember(2)]
    public float ZoneBorder;

    [ProtoBuf.ProtoMember(3)]
    public float BaseGainMultiplier;

    [ProtoBuf.ProtoMember(4)]
    public float PremiumGainMultiplier;

    [ProtoBuf.ProtoMember(5)]
    public float PremiumDietMultiplier;

    [ProtoBuf.ProtoMember(6)]
    public float ThirstBaseMultiplier;

    [ProtoBuf.ProtoMember(7)]
    public float ThirstPremiumMultiplier;

    /// <summary>
    /// The summed ingredient-tree score must reach this threshold for food to count as good.
    /// </summary>
    [ProtoBuf.ProtoMember(8)]
    public float GoodScore;

    [ProtoBuf.ProtoMember(9)]
    public string[]? GoodFood;

    [ProtoBuf.ProtoMember(10)]
    public string[]? SimpleFood;

    [ProtoBuf.ProtoMember(11)]
    public string[]? SimpleDrinks;

    // Граф: узел i — код и вес, его ChildCounts[i] детей идут подряд в Children индексами в Codes.
    [ProtoBuf.ProtoMember(12)]
    public string[]? Codes;

    [ProtoBuf.ProtoMember(13)]
    public float[]? Weights;

    [ProtoBuf.ProtoMember(14)]
    public int[]? ChildCounts;

    [ProtoBuf.ProtoMember(15)]
    public int[]? Children;

    /// <summary>
    /// Matches MealKinds by position; WeightKinds and WeightValues pair up the same way.
    /// </summary>
    [ProtoBuf.ProtoMember(16)]
    public string[]? MealRecipes;

    [ProtoBuf.ProtoMember(17)]
    public string[]? MealKinds;

    [ProtoBuf.ProtoMember(18)]
    public string[]? WeightKinds;

    [ProtoBuf.ProtoMember(19)]
    public double[]? WeightValues;
}

// Оценка пищи: хорошая или простая, глубина дерева ингредиентов и причина решения.
public readonly record struct FoodVerdict(bool Good, double Score, string Why, bool Drink = false)
{
    // Для сытости питьё всегда простое.
    public bool GoodSatiety => this.Good && !this.Drink;

    // Для жажды простым бывает только простое питьё; вся прочая пища для неё хороша.
    public bool GoodHydration => !this.Drink || this.Good;
}
