namespace IxviBex.Features.BlockLight.Scheduling;

/// <summary>A column and how far its center sits from the player's.</summary>
internal readonly record struct ColumnInRange(long DistanceSq, int ChunkX, int ChunkZ);
