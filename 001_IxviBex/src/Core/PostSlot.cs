/*
 * Names the two slots where a post step can be placed.
 */
namespace IxviBex.Core;

public enum PostSlot
{
    Postprocessing,
    FinalComposition
}
