namespace WesternAstroPro.Presentation.Models;

/// <summary>점성 부로트 한 줄 (이름·황도 위치·낮/밤 공식).</summary>
/// <param name="Name">점성 부로트 항목 이름</param>
/// <param name="Sign">황도 별자리</param>
/// <param name="Degree">그 별자리 안의 도</param>
/// <param name="Formula">낮/밤 공식 문자열</param>
public sealed record ArabicPartRow(string Name, string Sign, string Degree, string Formula);
