/*
 * Serializes one well's bucket animation state with protobuf-net so the server can send it to
 * clients. The well's block position travels as three plain int fields, and GetBlockPos and
 * SetBlockPos convert between them and BlockPos. The ProtoMember numbers are the wire tags, so
 * sender and receiver must agree on them, and an existing number should not be reused for a
 * different field.
 */
using ProtoBuf;
using Vintagestory.API.MathTools;

namespace Watersheds.Network
{
    /// <summary>
    /// Network packet for syncing well pulley animation state from server to clients.
    /// </summary>
    [ProtoContract]
    public class WellPulleyAnimPacket
    {
        /// <summary>
        /// Current animation state of the bucket
        /// </summary>
        [ProtoMember(1)]
        public BlockEntities.WellPulleyAnimState AnimationState { get; set; }

        /// <summary>
        /// Current Y position offset for bucket rendering
        /// </summary>
        [ProtoMember(2)]
        public float CurrentBucketHeight { get; set; }

        /// <summary>
        /// Current well depth for water/block rendering
        /// </summary>
        [ProtoMember(3)]
        public int WellDepth { get; set; }

        /// <summary>
        /// True if player is holding the interact key (drilling mode)
        /// </summary>
        [ProtoMember(4)]
        public bool IsHoldingInteract { get; set; }

        /// <summary>
        /// Depth from the top of the well down to the first water block.
        /// -1 means no water block found. Water is then rendered from
        /// (wellTopY - FirstWaterBlockDepth) down to the bottom of the rendering range.
        /// </summary>
        [ProtoMember(5)]
        public int FirstWaterBlockDepth { get; set; } = -1;

        /// <summary>
        /// True if the water at the first water block depth is saltwater.
        /// </summary>
        [ProtoMember(6)]
        public bool IsFirstWaterSaltwater { get; set; }

        /// <summary>
        /// X coordinate of the well block position.
        /// </summary>
        [ProtoMember(7)]
        public int PosX { get; set; }

        /// <summary>
        /// Y coordinate of the well block position.
        /// </summary>
        [ProtoMember(8)]
        public int PosY { get; set; }

        /// <summary>
        /// Z coordinate of the well block position.
        /// </summary>
        [ProtoMember(9)]
        public int PosZ { get; set; }

        /// <summary>
        /// Returns the block position as a BlockPos.
        /// </summary>
        public BlockPos GetBlockPos() => new BlockPos(PosX, PosY, PosZ);

        /// <summary>
        /// Sets the block position from a BlockPos.
        /// </summary>
        public void SetBlockPos(BlockPos pos)
        {
            // Copies the three coordinates instead of keeping pos, so later changes to that
            // BlockPos do not reach the packet, and GetBlockPos builds a new object on each call;
            // a null pos throws here.
            PosX = pos.X;
            PosY = pos.Y;
            PosZ = pos.Z;
        }
    }
}
