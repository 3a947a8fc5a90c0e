namespace WesternAstroPro.Presentation.Models;

/// <summary>궁합·재회질문 헤더에 1줄로 붙이는 적용 규칙 축 표시 행.</summary>
/// <param name="Axis">축 라벨(예: 하우스 / 행성경계 / 어스펙트 / 큰(슈퍼) 어스펙트).</param>
/// <param name="Value">현재 Ruleset에서 실제로 적용되는 값(예: Whole / Egyptian / Ptolemy / Dwad).</param>
public sealed record RuleSetAxisRow(string Axis, string Value);
