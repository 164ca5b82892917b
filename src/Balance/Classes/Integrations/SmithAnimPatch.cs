/*
 * Tells whether a player holds the smith trait. A player with no characterClass attribute counts as
 * no smith, and CharacterSystem is never consulted for them.
 */
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Classes.Integrations;

public static class SmithAnimPatch
{
    private const string TraitCode = "smith";

    public static bool IsSmith(EntityPlayer? entity)
    {
        if (entity?.WatchedAttributes.GetString("characterClass") is null) return false;
        return entity.Api.ModLoader.GetModSystem<CharacterSystem>()?.HasTrait(entity.Player, TraitCode) == true;
    }
}
