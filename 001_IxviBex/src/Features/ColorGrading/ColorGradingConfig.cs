/*
 * Holds the colour-grading on/off switch, which defaults to off.
 */
namespace IxviBex.Features.ColorGrading;

public class ColorGradingConfig
{
    public bool Enabled { get; set; } = false;
}
