/*
 * The bucket cycle of a well pulley: at rest, going down, filling in the water, coming up (while
 * the player holds use), or stopped on the way up. Sent in WellPulleyAnimPacket, so the numbers
 * stay.
 */
namespace Watersheds.BlockEntities;

public enum WellPulleyAnimState
{
    Idle = 0,
    Lowering = 1,
    InWater = 2,
    Raising = 3,
    Paused = 4,
}
