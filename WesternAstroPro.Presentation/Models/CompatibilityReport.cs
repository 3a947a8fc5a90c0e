using System.Collections.Generic;

namespace WesternAstroPro.Presentation.Models;

/// <summary>관계 규칙 한 줄.</summary>
/// <param name="Category">연애/결혼/친구/가족/업무 등.</param>
/// <param name="Relation">규칙 제목 (예: 태양 대조).</param>
/// <param name="Target">입력 A측 기준 (출생/행성).</param>
/// <param name="Note">짧은 해석 힌트.</param>
public sealed record CompatRelationRow(
    string Category,
    string Relation,
    string Target,
    string Note);

/// <summary>테마 점수 한 줄.</summary>
/// <param name="Theme">테마 이름.</param>
/// <param name="Score">점수.</param>
/// <param name="Grade">조화로운 연결 / 성장의 구간 등.</param>
/// <param name="Point">설명 포인트.</param>
public sealed record CompatThemeRow(string Theme, int Score, string Grade, string Point);

/// <summary>컴포짓 행성 한 줄.</summary>
public sealed record CompositePlanetRow(string Planet, string Sign, string Degree);

/// <summary>
/// 궁합·컴포짓 화면 전용 투영 레코드.
/// </summary>
/// <param name="Summary">상단 요약 문단.</param>
/// <param name="Relations">관계 규칙 목록.</param>
/// <param name="Themes">테마 점수 목록.</param>
/// <param name="ComplementNote">부족한 기운 보완.</param>
/// <param name="ClashNote">충돌할 수 있는 기운 조율.</param>
/// <param name="CompositeSummary">컴포짓 요약 문단.</param>
/// <param name="CompositePlanets">2인용 복합 배치 힌트.</param>
/// <param name="CompositeAspects">컴포짓 어스펙트 목록.</param>
/// <param name="HouseOverlayBInA">B 행성이 A 하우스로.</param>
/// <param name="HouseOverlayAInB">A 행성이 B 하우스로.</param>
public sealed record CompatibilityReport(
    string Summary,
    IReadOnlyList<CompatRelationRow> Relations,
    IReadOnlyList<CompatThemeRow> Themes,
    string ComplementNote,
    string ClashNote,
    string CompositeSummary,
    IReadOnlyList<CompositePlanetRow> CompositePlanets,
    IReadOnlyList<AspectRow> CompositeAspects,
    IReadOnlyList<HouseOverlayRow> HouseOverlayBInA,
    IReadOnlyList<HouseOverlayRow> HouseOverlayAInB);
