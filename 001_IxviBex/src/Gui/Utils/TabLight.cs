/*
 * Lists the text colour states a list tab can show.
 */
namespace IxviBex.Gui.Utils;

/// <summary>
/// Colour a list tab's text is drawn in.
/// </summary>
public enum TabLight
{
    /// No light at all.
    None,

    Off,

    On,

    Error
}
