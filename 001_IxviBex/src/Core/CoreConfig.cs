/*
 * Core settings; FrameSync defaults on, running uniforms from phase runners.
 */
namespace IxviBex.Core;

/// <summary>Settings owned by the Core module itself.</summary>
public class CoreConfig
{
    public bool FrameSync { get; set; } = true;
}
