/*
 * A client-only renderer runs before each frame. Amplitude decides how strong the sway is,
 * remembering the last open table the player aimed at while holding a quill. OnRenderFrame turns
 * world time into yaw and pitch offsets and adds them to the mouse and entity angles.
 */
using System;
using IxdeTo.Balance.Merchant;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IxdeTo.Balance.Schematics
{
    // While a quill is held near a drafting table with an open sheet, the view drifts by a
    // sum of sines scaled to the sheet's sway; only the change since the last frame is applied.
    public class DraftingSway : ModSystem, IRenderer
    {
        /// <summary>
        /// Measured in blocks from the table's centre to the player.
        /// </summary>
        private const double KeepRange = 4;

        private ICoreClientAPI _capi;
        private BlockPos _tablePos;
        private double _prevYaw;
        private double _prevPitch;

        public double RenderOrder => 0;

        public int RenderRange => 0;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            _capi = api;
            api.Event.RegisterRenderer(this, EnumRenderStage.Before, "lhbalancesync-draftingsway");
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (_capi == null || _capi.IsGamePaused) return;

            var player = _capi.World.Player;
            var amplitude = Amplitude(player);
            // The sheet's sway is in degrees and is halved here; the yaw weights add up to at most
            // 2, so a sway of 4 can swing yaw by up to 4 degrees.
            var radians = amplitude * GameMath.DEG2RAD / 2;

            var t = _capi.InWorldEllapsedMilliseconds / 1000.0;
            var yaw = radians * (Math.Sin(t * 2.3) + 0.6 * Math.Sin(t * 3.7 + 1.3) + 0.4 * Math.Sin(t * 0.9));
            var pitch = radians * (Math.Cos(t * 2.9) + 0.5 * Math.Sin(t * 4.3 + 0.7) + 0.4 * Math.Cos(t * 1.1));

            // Only the change is applied, so when the amplitude falls to 0 the next frame
            // subtracts the whole remaining offset and the view settles back.
            var dYaw = (float)(yaw - _prevYaw);
            var dPitch = (float)(pitch - _prevPitch);
            _prevYaw = yaw;
            _prevPitch = pitch;
            if (dYaw == 0 && dPitch == 0) return;

            _capi.Input.MouseYaw += dYaw;
            _capi.Input.MousePitch += dPitch;
            player.Entity.Pos.Pitch += dPitch;
            // Pitch goes straight to the entity; yaw is copied over only while the mouse is not
            // grabbed.
            if (!_capi.Input.MouseGrabbed) player.Entity.Pos.Yaw = _capi.Input.MouseYaw;
        }

        private float Amplitude(IClientPlayer player)
        {
            if (player?.Entity == null ||
                !BlockEntityDraftingTable.IsQuill(player.InventoryManager.ActiveHotbarSlot?.Itemstack))
            {
                // Putting the quill away forgets the table.
                _tablePos = null;
                return 0;
            }

            var selection = player.CurrentBlockSelection?.Position;
            if (selection != null &&
                _capi.World.BlockAccessor.GetBlockEntity(selection) is BlockEntityDraftingTable aimed &&
                aimed.SheetActive)
            {
                _tablePos = selection.Copy();
            }

            // Once remembered, the table keeps the sway going after the player looks away, as long
            // as they stay within KeepRange.
            if (_tablePos == null ||
                player.Entity.Pos.DistanceTo(_tablePos.ToVec3d().Add(0.5, 0.5, 0.5)) > KeepRange)
            {
                return 0;
            }

            if (!(_capi.World.BlockAccessor.GetBlockEntity(_tablePos) is BlockEntityDraftingTable table) ||
                !table.SheetActive)
            {
                return 0;
            }

            // Merchants get their sway scaled by MerchantSwayMul.
            var swayMul = MerchantPouch.IsMerchant(player.Entity) ? SchematicCatalog.Config.MerchantSwayMul : 1f;
            return table.Sway * swayMul;
        }

        public override void Dispose()
        {
            _capi?.Event.UnregisterRenderer(this, EnumRenderStage.Before);
            _capi = null;
        }
    }
}
