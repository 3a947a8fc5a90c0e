/*
 * One month of a yearly report: its transit events, plus the progressed Moon's phase label and
 * sign.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Core.Charting;

public sealed record MonthlyDeepReportMonthRow(
    int Month,
    IReadOnlyList<TransitEvent> AllTransits,
    string ProgressedMoonPhaseLabel,
    ZodiacSign ProgressedMoonSign);
