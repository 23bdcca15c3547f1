namespace IxviBex.Gui.Utils;

/// <summary>The three looks `Card` can take.</summary>
public enum CardStyle
{
    /// Sub-tab header (bordered, filled with the tab highlight).
    Header,

    /// Plain card (own rule, heading and padding).
    Section,

    /// Chrome-less padded block (example cards that ship their own frame).
    Plain
}
