/*
 * Holds, per thread, the verdict and details of the food being consumed so patches along the way
 * can read them.
 */
namespace IxdeTo.Balance.FoodZones;

using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

// Контекст съедения для патчей: вердикт о пище текущего приёма, свой у каждого потока.
internal sealed class EatContext
{
    [System.ThreadStatic]
    public static EatContext? Current;

    public FoodVerdict Verdict;
    public bool Blocked;

    // Питьё: своя сытость и своя категория пищи.
    public bool Drinking;
    public float DrinkSatiety;
    public EnumFoodCategory DrinkCategory;

    // Предмет — кулинарное блюдо.
    public bool Meal;

    // Уже открытый контекст вложенным приёмом не перекрывается.
    public static bool Push(FoodVerdict verdict, bool drinking = false, bool meal = false)
    {
        // Returns true only when this call created Current, so a nested call can tell it did not
        // open the context.
        if (Current != null)
        {
            return false;
        }

        Current = new EatContext { Verdict = verdict, Drinking = drinking, Meal = meal };
        return true;
    }
}
