/*
 * The gear slots a player can hide, grouped by the categories the options dialog shows.
 */
namespace Vanity.Util;

public enum EnumGearType
{
    // armor
    ArmorHead,
    ArmorBody,
    ArmorLegs,
    // clothing
    Head,
    Shoulder,
    UpperBody,
    UpperBodyOver,
    LowerBody,
    Foot,
    // accessories
    Neck,
    Emblem,
    Face,
    Arm,
    Hand,
    Waist,
    // misc
    Back,
}
