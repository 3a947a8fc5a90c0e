/*
 * Two constants bound the number of members a family matrix takes: 3 as the minimum and 6 as the
 * maximum.
 */
namespace WesternAstroPro.Application.Operations;

public static class FamilyMatrixLimits
{
    public const int MinMembers = 3;
    public const int MaxMembers = 6;
}
