/*
 * Holds one schematic on a drafting table and runs a drawing sheet over it, where a held quill
 * marks cells on a 14 by 8 grid that are checked against a generated target pattern. OnInteract
 * routes every click by what the player holds and what state the table is in. StartSheet fills the
 * pattern, Draw marks cells and counts blots, and Complete or a failure ends the sheet through
 * ResetSheet. Only the server changes this state; it reaches clients through the tree attributes,
 * where OnTesselation draws it onto the table shape. On the client, GetSelectionBoxes exposes one
 * box per cell plus a margin ring, and the Harmony postfix lets a ray tested against the block
 * above the table still hit those boxes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using IxdeTo.Balance.Merchant;
using IxdeTo.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace IxdeTo.Balance.Schematics
{
    /// <summary>
    /// _active is true only between StartSheet and ResetSheet, and the pattern, cells and counters
    /// only mean anything while it is set.
    /// </summary>
    public class BlockEntityDraftingTable : BlockEntity
    {
        public const string ClassName = "IxdeToDraftingTable";

        private static readonly AssetLocation ShapeLocation =
            new AssetLocation("game", "shapes/block/clutter/drafting-table-stuff.json");
        private static readonly AssetLocation QuillCode = new AssetLocation("game", "inkandquill");
        private static readonly AssetLocation ParchmentCode = new AssetLocation("game", "paper-parchment");
        /// <summary>
        /// Shared by every table, because all tables use the same shape; CellBoxes fills one entry
        /// per rotation the first time that rotation is asked for.
        /// </summary>
        private static readonly Dictionary<int, Cuboidf[]> CellBoxesByRotation = new Dictionary<int, Cuboidf[]>();

        /// <summary>
        /// 112 cells stored row by row as index = y * Width + x, so index 17 is x 3, y 1.
        /// </summary>
        public const int Width = 14;
        public const int Height = 8;
        public const int CellCount = Width * Height;

        /// <summary>
        /// Grid origin on the table element in 1/16-block units, shared by the drawn cells and
        /// the clickable boxes of CellBoxes.
        /// </summary>
        private const int SheetX = 1;
        private const int SheetY = 3;
        /// <summary>
        /// Cells are drawn as a thin slab above the table top; CellBoxes centres its boxes at
        /// 1.0275, the midpoint of these two values.
        /// </summary>
        private const double CellZFrom = 1.02;
        private const double CellZTo = 1.035;
        /// <summary>
        /// Ring of extra boxes around the grid, two cells wide; their indices start at CellCount,
        /// so Draw ignores them while OnInteract still takes the click.
        /// </summary>
        private const int Margin = 2;

        private const string ModeRepair = "repair";
        private const string ModeCopy = "copy";
        /// <summary>
        /// _pattern marks target cells with CellInk; _cells records strokes, with CellBlot for a
        /// stroke on a cell the pattern leaves empty.
        /// </summary>
        private const byte CellEmpty = 0;
        private const byte CellInk = 1;
        private const byte CellBlot = 2;

        /// <summary>
        /// Loaded once by BaseShape and shared by all instances; OnTesselation clones it before
        /// adding cells.
        /// </summary>
        private static Shape _baseShape;
        private ItemStack _schematic;
        private bool _active;
        private string _mode = "";
        private byte[] _pattern = new byte[CellCount];
        private byte[] _cells = new byte[CellCount];
        /// <summary>
        /// A failure comes when _blots goes above _allowedBlots; _allowedBlots and _sway are copied
        /// from the tier when the sheet starts.
        /// </summary>
        private int _blots;
        private int _allowedBlots;
        private float _sway;

        public bool SheetActive => _active;

        public float Sway => _sway;

        private int RotateY => (Block as BlockDraftingTable)?.RotateY ?? 0;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            _schematic?.ResolveBlockOrItem(api.World);
        }

        public static bool IsQuill(ItemStack stack) =>
            stack?.Collectible?.Code?.Equals(QuillCode) == true;

        private static bool IsParchment(ItemStack stack) =>
            stack?.Collectible?.Code?.Equals(ParchmentCode) == true;

        /// <summary>
        /// Both sides run the same checks and return the same result, so the client and server
        /// agree on whether the click was used, but only the server changes anything. The order
        /// matters: a quill on an open sheet always draws, a copy is refused a place on the table,
        /// parchment starts a sheet only when none is open, and an empty hand takes the schematic,
        /// even in the middle of a sheet.
        /// </summary>
        public bool OnInteract(IPlayer player, BlockSelection sel)
        {
            var slot = player.InventoryManager.ActiveHotbarSlot;
            var stack = slot?.Itemstack;
            var isServer = Api.Side == EnumAppSide.Server;

            if (_active && IsQuill(stack))
            {
                // SelectionBoxIndex indexes the array from GetSelectionBoxes, whose first
                // CellCount boxes follow cell order, so it is used as the cell index directly.
                if (isServer) Draw(player, slot, sel.SelectionBoxIndex);
                return true;
            }

            if (_schematic == null)
            {
                if (stack == null || SchematicCatalog.Find(stack.Collectible) == null) return false;
                if (SchematicCatalog.IsCopy(stack))
                {
                    if (isServer) Error(player, "schematic-copy-no-table");
                    return true;
                }
                if (isServer) PutSchematic(slot);
                return true;
            }

            if (!_active && IsParchment(stack))
            {
                if (isServer) StartSheet(player, slot);
                return true;
            }

            if (stack == null)
            {
                if (isServer) TakeSchematic(player);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes exactly one item from the stack and switches the block to its "stuff" variant.
        /// </summary>
        private void PutSchematic(ItemSlot slot)
        {
            _schematic = slot.TakeOut(1);
            slot.MarkDirty();
            SetState("stuff");
            MarkDirty(true);
        }

        /// <summary>
        /// Leaving a sheet that has any stroke on it, a blot included, costs the same wear as a
        /// failed sheet; an untouched sheet is only discarded. If the wear destroys the schematic,
        /// _schematic is already null, so stack is null and Give hands out nothing. The spent
        /// parchment is never returned.
        /// </summary>
        private void TakeSchematic(IPlayer player)
        {
            if (_active && HasInk())
                Error(player, WearOnFail() ? "schematic-destroyed" : "schematic-sheet-abandoned");
            else if (_active)
                Notify(player, "schematic-sheet-discarded");

            var stack = _schematic;
            _schematic = null;
            ResetSheet();
            Give(player, stack);
            SetState("empty");
            MarkDirty(true);
        }

        /// <summary>
        /// A tier of null ends the call before the parchment is taken.
        /// </summary>
        private void StartSheet(IPlayer player, ItemSlot slot)
        {
            var settings = SchematicCatalog.Find(_schematic.Collectible);
            var tier = SchematicCatalog.Tier(settings);
            if (tier == null) return;

            var collectible = _schematic.Collectible;
            string mode;
            // Any lost durability means repair; only a schematic at full durability can be copied,
            // and never a copy or a secret one.
            if (collectible.GetRemainingDurability(_schematic) < collectible.GetMaxDurability(_schematic))
            {
                mode = ModeRepair;
            }
            else
            {
                if (SchematicCatalog.IsCopy(_schematic))
                {
                    Error(player, "schematic-nocopy-of-copy");
                    return;
                }
                if (SchematicCatalog.IsSecret(settings))
                {
                    Error(player, "schematic-nocopy-secret");
                    return;
                }
                mode = ModeCopy;
            }

            // The parchment is used up only after every check has passed.
            slot.TakeOut(1);
            slot.MarkDirty();

            // Copies need a scaled cell count, e.g. 40 tier cells with CopyCellsMul 1.5 gives 60.
            var cells = tier.Cells;
            if (mode == ModeCopy)
                cells = (int)Math.Round(cells * SchematicCatalog.Config.CopyCellsMul);

            _active = true;
            _mode = mode;
            _blots = 0;
            _allowedBlots = tier.Blots;
            _sway = tier.Sway;
            _pattern = SchematicPattern.Generate(collectible.Code.ToString(), cells, Width, Height);
            _cells = new byte[CellCount];
            MarkDirty(true);
        }

        /// <summary>
        /// Indices outside the grid (the margin boxes) and cells already drawn are ignored, so
        /// clicking the same cell twice costs nothing. Every stroke that counts takes 1 durability
        /// from the quill, whether it lands on a target or not.
        /// </summary>
        private void Draw(IPlayer player, ItemSlot slot, int cell)
        {
            if (cell < 0 || cell >= CellCount || _cells[cell] != CellEmpty) return;

            slot.Itemstack.Collectible.DamageItem(Api.World, player.Entity, slot, 1);

            var ink = _pattern[cell] == CellInk;
            _cells[cell] = ink ? CellInk : CellBlot;
            Api.World.PlaySoundAt(
                new AssetLocation("game", "sounds/player/chalkdraw" + (1 + Api.World.Rand.Next(3))),
                Pos.X + 0.5, Pos.Y + 1, Pos.Z + 0.5, null, true, 8f);

            // _blots is raised before the comparison, so with 3 allowed blots the fourth one
            // fails. A failed sheet wears the schematic and clears the sheet; the block goes back
            // to its empty state only when the wear destroyed the schematic.
            if (!ink && ++_blots > _allowedBlots)
            {
                var ruined = WearOnFail();
                Error(player, ruined ? "schematic-destroyed" : "schematic-sheet-ruined");
                ResetSheet();
                if (ruined) SetState("empty");
                MarkDirty(true);
                return;
            }

            // Checked after every stroke that did not fail; Complete itself calls ResetSheet.
            if (Finished()) Complete(player);

            MarkDirty(true);
        }

        /// <summary>
        /// Wear is a share of maximum durability, rounded up and never below 1: with max 100 and
        /// FailWear 0.25 that is 25, so a schematic with 20 left reaches -5 and is destroyed. It
        /// returns true only when _schematic was set to null, and the caller must then update the
        /// block state.
        /// </summary>
        private bool WearOnFail()
        {
            var collectible = _schematic.Collectible;
            var damage = Math.Max(1, (int)Math.Ceiling(collectible.GetMaxDurability(_schematic) * SchematicCatalog.Config.FailWear));
            var left = collectible.GetRemainingDurability(_schematic) - damage;
            if (left <= 0)
            {
                _schematic = null;
                return true;
            }
            collectible.SetDurability(_schematic, left);
            return false;
        }

        /// <summary>
        /// Blots count as ink here, so a sheet holding only mistakes still costs wear when
        /// abandoned.
        /// </summary>
        private bool HasInk()
        {
            for (var i = 0; i < CellCount; i++)
                if (_cells[i] != CellEmpty) return true;
            return false;
        }

        /// <summary>
        /// Blots are ignored; the sheet is done once every target cell holds ink.
        /// </summary>
        private bool Finished()
        {
            for (var i = 0; i < CellCount; i++)
                if (_pattern[i] == CellInk && _cells[i] != CellInk) return false;
            return true;
        }

        /// <summary>
        /// Repair removes the stored durability attribute from the schematic on the table. Copy
        /// mode leaves the original untouched and hands out a clone flagged with lhSchematicCopy
        /// and without that attribute. OnInteract and StartSheet both refuse copies, so a copy
        /// cannot be placed or copied again.
        /// </summary>
        private void Complete(IPlayer player)
        {
            if (_mode == ModeRepair)
            {
                _schematic.Attributes.RemoveAttribute("durability");
                Notify(player, "schematic-repaired");
            }
            else
            {
                var copy = _schematic.Clone();
                copy.Attributes.SetBool(SchematicCatalog.CopyAttr, true);
                copy.Attributes.RemoveAttribute("durability");
                Give(player, copy);
                Notify(player, "schematic-copied");
            }
            ResetSheet();
        }

        /// <summary>
        /// _allowedBlots and _sway keep their old values; they are only read while _active is set.
        /// </summary>
        private void ResetSheet()
        {
            _active = false;
            _mode = "";
            _blots = 0;
            _pattern = new byte[CellCount];
            _cells = new byte[CellCount];
        }

        /// <summary>
        /// If the inventory has no room, the stack drops just above the table instead.
        /// </summary>
        private void Give(IPlayer player, ItemStack stack)
        {
            if (stack == null) return;
            if (!player.InventoryManager.TryGiveItemstack(stack))
                Api.World.SpawnItemEntity(stack, Pos.ToVec3d().Add(0.5, 1.1, 0.5));
        }

        /// <summary>
        /// Does nothing when the variant does not exist or is already the current block;
        /// ExchangeBlock switches the block without replacing this entity.
        /// </summary>
        private void SetState(string state)
        {
            var block = Api.World.GetBlock(Block.CodeWithVariant("state", state));
            if (block != null && block.Id != Block.Id)
                Api.World.BlockAccessor.ExchangeBlock(block.Id, Pos);
        }

        private void Notify(IPlayer player, string key)
        {
            (player as IServerPlayer)?.SendMessage(
                GlobalConstants.GeneralChatGroup,
                Lang.Get("lhbalancesync:" + key),
                EnumChatType.Notification);
        }

        private static void Error(IPlayer player, string key) =>
            (player as IServerPlayer)?.SendIngameError(
                "lhbalancesync-" + key, Lang.Get("lhbalancesync:" + key));

        /// <summary>
        /// Sheet progress is lost here; only the schematic is dropped.
        /// </summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            if (_schematic != null)
                Api.World.SpawnItemEntity(_schematic, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            _schematic = null;
            base.OnBlockBroken(byPlayer);
        }

        /// <summary>
        /// Null when not on the client, when no sheet is open or when no quill is held; the raycast
        /// postfix then leaves the hit alone. When the mouse is not grabbed, an empty array makes
        /// nothing on the sheet selectable.
        /// </summary>
        public Cuboidf[] GetSelectionBoxes()
        {
            if (Api is not ICoreClientAPI capi || !_active) return null;
            if (!IsQuill(capi.World.Player?.InventoryManager.ActiveHotbarSlot?.Itemstack)) return null;
            return capi.Input.MouseGrabbed ? CellBoxes(capi, RotateY) : Array.Empty<Cuboidf>();
        }

        private static Shape BaseShape(ICoreAPI api) =>
            _baseShape ??= Shape.TryGet(api, ShapeLocation);

        /// <summary>
        /// The first 112 boxes follow cell index order and the margin ring comes after them, row by
        /// row, which is what lets Draw treat the box index as the cell index. With a margin of 2
        /// the ring holds 12 * 18 - 112 = 104 boxes. A half size of 0.45/16 leaves a small gap
        /// between neighbouring boxes.
        /// </summary>
        private static Cuboidf[] CellBoxes(ICoreAPI api, int rotateY)
        {
            lock (CellBoxesByRotation)
            {
                if (CellBoxesByRotation.TryGetValue(rotateY, out var cached)) return cached;

                var shape = BaseShape(api);
                var origin = shape.GetElementByName("origin", StringComparison.OrdinalIgnoreCase);
                var table = shape.GetElementByName("table", StringComparison.OrdinalIgnoreCase);
                // Multiplying the origin and table transforms places each box centre where the
                // tesselated cell is drawn; the block's Y rotation is then applied around the
                // block centre.
                var matrix = Mat4f.Mul(Mat4f.Create(), origin.GetLocalTransformMatrix(0), table.GetLocalTransformMatrix(0));
                var center = new Vec3d(0.5, 0.5, 0.5);

                Cuboidf Box(int x, int y)
                {
                    var p = Mat4f.MulWithVec4(matrix, (SheetX + x + 0.5f) / 16f, (SheetY + y + 0.5f) / 16f, 1.0275f / 16f, 1f);
                    var half = 0.45f / 16f;
                    return new Cuboidf(p[0] - half, p[1] - half, p[2] - half, p[0] + half, p[1] + half, p[2] + half)
                        .RotatedCopy(0, rotateY, 0, center);
                }

                var boxes = new List<Cuboidf>((Height + 2 * Margin) * (Width + 2 * Margin));
                for (var index = 0; index < CellCount; index++)
                    boxes.Add(Box(index % Width, index / Width));

                for (var y = -Margin; y < Height + Margin; y++)
                    for (var x = -Margin; x < Width + Margin; x++)
                        if (x < 0 || x >= Width || y < 0 || y >= Height)
                            boxes.Add(Box(x, y));

                return CellBoxesByRotation[rotateY] = boxes.ToArray();
            }
        }

        /// <summary>
        /// Returns false when no sheet is open, so the block keeps its default mesh. The shape is
        /// cloned first so that adding cell children never changes the shared _baseShape.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
        {
            if (!_active) return false;

            var shape = BaseShape(Api)?.Clone();
            var table = shape?.GetElementByName("table", StringComparison.OrdinalIgnoreCase);
            if (table == null) return false;

            var children = new List<ShapeElement>(table.Children ?? Array.Empty<ShapeElement>());
            for (var index = 0; index < CellCount; index++)
            {
                // Drawn cells show ink or blot, untouched target cells show the ghost texture, and
                // untouched non-target cells get no element at all.
                var texture = _cells[index] switch
                {
                    CellInk => "ink",
                    CellBlot => "blot",
                    _ => _pattern[index] == CellInk ? "ghost" : null,
                };
                if (texture == null) continue;

                var x = SheetX + index % Width;
                var y = SheetY + index / Width;
                var element = new ShapeElement
                {
                    Name = "lhcell" + index,
                    From = new[] { (double)x, y, CellZFrom },
                    To = new[] { (double)(x + 1), y + 1, CellZTo },
                    FacesResolved = new ShapeElementFace[6],
                };
                // Only the south face gets a texture; the other five stay null.
                element.FacesResolved[BlockFacing.SOUTH.Index] = new ShapeElementFace
                {
                    Texture = texture,
                    Uv = new[] { 0f, 0f, 1f, 1f },
                };
                children.Add(element);
            }
            table.Children = children.ToArray();

            tesselator.TesselateShape(Block, shape, out var mesh, new Vec3f(0, RotateY, 0));
            mesher.AddMeshData(mesh, 1);
            return true;
        }

        /// <summary>
        /// The progress line shows the target cells still missing ink, the blots used and the blots
        /// allowed.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);

            if (_schematic == null)
            {
                dsc.AppendLine(Lang.Get("lhbalancesync:draftingtable-empty"));
                return;
            }

            dsc.AppendLine(_schematic.GetName());
            if (!_active)
            {
                dsc.AppendLine(Lang.Get("lhbalancesync:draftingtable-needsheet"));
                return;
            }

            var needed = 0;
            for (var i = 0; i < CellCount; i++)
                if (_pattern[i] == CellInk && _cells[i] != CellInk) needed++;
            dsc.AppendLine(Lang.Get("lhbalancesync:draftingtable-" + _mode));
            dsc.AppendLine(Lang.Get("lhbalancesync:draftingtable-progress", needed, _blots, _allowedBlots));
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // Removing the attribute when the table is empty stops a client from keeping an old
            // schematic after sync.
            if (_schematic != null) tree.SetItemstack("schematic", _schematic);
            else tree.RemoveAttribute("schematic");
            tree.SetBool("active", _active);
            tree.SetString("mode", _mode);
            tree.SetBytes("pattern", _pattern);
            tree.SetBytes("cells", _cells);
            tree.SetInt("blots", _blots);
            tree.SetInt("allowedBlots", _allowedBlots);
            tree.SetFloat("sway", _sway);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            _schematic = tree.GetItemstack("schematic");
            _schematic?.ResolveBlockOrItem(worldForResolving);
            _active = tree.GetBool("active");
            _mode = tree.GetString("mode", "");
            _pattern = Sized(tree.GetBytes("pattern"));
            _cells = Sized(tree.GetBytes("cells"));
            _blots = tree.GetInt("blots");
            _allowedBlots = tree.GetInt("allowedBlots");
            _sway = tree.GetFloat("sway");
            // Clients re-tesselate after every sync so new strokes show up.
            if (Api is ICoreClientAPI) MarkDirty(true);
        }

        /// <summary>
        /// Missing data or data of the wrong length becomes a blank grid rather than an
        /// out-of-range index later on.
        /// </summary>
        private static byte[] Sized(byte[] bytes) =>
            bytes != null && bytes.Length == CellCount ? bytes : new byte[CellCount];
    }

    /// <summary>
    /// A postfix on the block selection raycast: it only acts when the normal test missed and the
    /// ray is not a collision test, and then retests the ray against the sheet boxes of an active
    /// table one block below.
    /// </summary>
    [HarmonyPatch(typeof(AABBIntersectionTest), nameof(AABBIntersectionTest.RayIntersectsBlockSelectionBox))]
    public static class DraftingSheetRaycast
    {
        /// <summary>
        /// A field reference is used to write blockIntersected, so the hit reports the table block.
        /// </summary>
        private static readonly AccessTools.FieldRef<AABBIntersectionTest, Block> BlockIntersected =
            AccessTools.FieldRefAccess<AABBIntersectionTest, Block>("blockIntersected");

        public static void Postfix(
            AABBIntersectionTest __instance,
            BlockPos pos,
            BlockFilter filter,
            bool testCollide,
            ref bool __result)
        {
            if (__result || testCollide) return;

            var accessor = __instance.bsTester.blockAccessor;
            var below = pos.DownCopy();
            if (accessor.GetBlock(below) is not BlockDraftingTable table) return;
            // The caller's block filter is respected, so rays that should skip the table still
            // skip it.
            if (filter != null && !filter(below, table)) return;
            if (accessor.GetBlockEntity(below) is not BlockEntityDraftingTable entity || !entity.SheetActive) return;
            var boxes = table.GetSelectionBoxes(accessor, below);
            if (boxes == null) return;

            var box = new Cuboidd();
            var facing = BlockFacing.DOWN;
            var hit = new Vec3d();
            var picked = -1;
            var nearest = double.MaxValue;
            for (var index = 0; index < boxes.Length; index++)
            {
                // Boxes are block-relative, so they are moved to the table's world position, using
                // InternalY.
                box.Set(boxes[index]).Translate(below.X, below.InternalY, below.Z);
                if (!__instance.RayIntersectsWithCuboid(box, ref facing, ref hit)) continue;
                // Keeps the nearest hit by squared distance from the ray origin, recording its
                // face and point each time a closer box is found.
                var distance = hit.SquareDistanceTo(__instance.ray.origin);
                if (distance >= nearest) continue;
                picked = index;
                nearest = distance;
                __instance.hitOnBlockFace = facing;
                __instance.hitPosition.Set(hit);
            }
            if (picked < 0) return;

            // Reporting the box index and moving pos onto the table makes the click reach the
            // table with SelectionBoxIndex set to the cell.
            __instance.hitOnSelectionBox = picked;
            __instance.hitOnSelectionBoxId = null;
            BlockIntersected(__instance) = table;
            pos.Set(below);
            __result = true;
        }
    }
}
