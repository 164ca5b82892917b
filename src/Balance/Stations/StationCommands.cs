/*
 * Registers a server-only /station command for players with the controlserver privilege. Its
 * damage and repair subcommands act on the owned-station behavior under the calling player's block
 * selection. Both handlers find the station through Target, which uses StationRules.Get so that a
 * multiblock piece leads to its controller. They then change the station's durability and reply
 * with the line built by Report.
 */
using System;
using IxdeTo.Core;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace IxdeTo.Balance.Stations;

/// <summary>Test commands: /station damage [percent] and /station repair on the station in view.</summary>
public class StationCommands : ModSystem
{
    /// <summary>
    /// Set in StartServerSide before any command can run, so the handlers can reach the world
    /// through it.
    /// </summary>
    ICoreServerAPI _api;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api)
    {
        _api = api;

        CommandArgumentParsers parsers = api.ChatCommands.Parsers;

        api.ChatCommands
            .Create("station")
                .WithDescription("Тесты станков: износ и починка станка под взглядом")
                .RequiresPrivilege(Privilege.controlserver)
                .RequiresPlayer()

                .BeginSubCommand("damage")
                    .WithDescription("Износить станок на процент максимальной прочности (по умолчанию 99)")
                    .WithArgs(parsers.OptionalFloat("percent", 99f))
                    .HandleWith(OnDamage)
                .EndSubCommand()

                .BeginSubCommand("repair")
                    .WithDescription("Полностью починить станок")
                    .HandleWith(OnRepair)
                .EndSubCommand()
            ;
    }

    TextCommandResult OnDamage(TextCommandCallingArgs args)
    {
        var station = Target(args, out string error);
        if (station == null) return TextCommandResult.Error(error);

        if (station.Broken) return TextCommandResult.Error("Станок уже сломан");

        // The optional argument defaults to 99, and values outside 0 to 100 are clamped, so 150
        // acts as 100 and -5 acts as 0.
        float percent = Math.Clamp((float)args[0], 0f, 100f);

        // Wear is a share of maximum durability, not of what remains: 50 percent on a station with
        // MaxDurability 200 wears 100 points.
        station.WearBy(percent / 100f * station.MaxDurability);
        return TextCommandResult.Success(Report(station));
    }

    TextCommandResult OnRepair(TextCommandCallingArgs args)
    {
        var station = Target(args, out string error);
        if (station == null) return TextCommandResult.Error(error);

        // Repair asks for the full maximum and, unlike damage, does not refuse a station that is
        // already broken.
        station.Repair(station.MaxDurability);
        return TextCommandResult.Success(Report(station));
    }

    BEBehaviorOwnedStation Target(TextCommandCallingArgs args, out string error)
    {
        error = null;

        var selection = args.Caller.Player?.CurrentBlockSelection;
        var station = selection == null ? null : StationRules.Get(_api.World, selection.Position);

        // A station that is found but is not Active is reported the same way as no station at all.
        if (station == null || !station.Active)
        {
            error = "Посмотрите на станок";
            return null;
        }

        return station;
    }

    /// <summary>
    /// Durability is rounded up for display, so 0.2 shows as 1.
    /// </summary>
    static string Report(BEBehaviorOwnedStation station) =>
        $"{station.Block.GetPlacedBlockName(station.Api.World, station.Pos)}: " +
        $"прочность {Math.Ceiling(station.MachineDurability)} / {station.MaxDurability}" +
        (station.Broken ? ", сломан" : "");
}
