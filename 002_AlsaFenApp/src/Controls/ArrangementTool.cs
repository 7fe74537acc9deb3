/*
 * Defines five tool values, Select through Wand; Select is listed first, so it is the enum's zero
 * default.
 */
namespace AlsaFen.App.Controls;

public enum ArrangementTool
{
    Select,
    Draw,
    Scissors,
    Erase,
    Wand
}
