/*
 * Immutable records carry one PDF report job: the request with the client, date span, chart,
 * change events and output folder, and the written file's details.
 */
using System;
using System.Collections.Generic;
using FortuneKit.Application.Operations;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Application.Operations;

/// <summary>
/// Profile, IsTrial and DesignThemeId are optional, and callers who omit them get null, false and
/// null.
/// </summary>
public sealed record DiffReportPdfRequest(
    string CustomerName,
    DateOnly FromDate,
    DateOnly ToDate,
    NatalChart PersonChart,
    bool HasPriorReading,
    IReadOnlyList<WesternAstroChangeEvent> SinceLastEvents,
    IReadOnlyList<WesternAstroChangeEvent> UpcomingEvents,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record DiffReportPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
