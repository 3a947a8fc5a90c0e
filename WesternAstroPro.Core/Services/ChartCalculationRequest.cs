/*
 * The request for one chart calculation and the optional sections it may ask for. A section whose
 * request is null is not computed.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Core.Services;

/// <summary>出生データ・計算設定・流派と、任意の追加計算の指定。</summary>
public sealed record ChartCalculationRequest(
    BirthData Birth,
    ChartSettings Settings,
    string RulesetId,
    string RulesetName,
    BirthData? PartnerBirth = null,
    ForecastRequest? Forecast = null,
    ProgressionRequest? Progression = null,
    SolarArcRequest? SolarArc = null,
    SolarReturnRequest? SolarReturn = null,
    LunarReturnRequest? LunarReturn = null,
    int? Harmonic = null,
    RelocationRequest? Relocation = null);

/// <summary>月ごとの運勢予報の期間。MaxMonths は個別項目の上限件数。</summary>
public sealed record ForecastRequest(DateOnly Start, DateOnly End, int MaxMonths = 12);

/// <summary>二次進行の対象日。</summary>
public sealed record ProgressionRequest(DateOnly TargetDate);

/// <summary>ソーラーアークの対象日。</summary>
public sealed record SolarArcRequest(DateOnly TargetDate);

/// <summary>移動先（リロケーション）の緯度・経度（東経が正）と地名。</summary>
public sealed record RelocationRequest(double Latitude, double Longitude, string? LocationName);
