/*
 * Stand-in for QuestPDF (served, but not used here because of its licence): the named colour the
 * exporters use. Colours are #RRGGBB (or #AARRGGBB) strings throughout the stand-in.
 */
namespace QuestPDF.Helpers;

public static class Colors
{
    public const string White = "#FFFFFF";
}
