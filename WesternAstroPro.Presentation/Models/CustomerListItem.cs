namespace WesternAstroPro.Presentation.Models;

/// <summary>顧客一覧の1行に表示する要約。XAMLから参照できるよう record として定義。</summary>
public sealed record CustomerListItem(
    string CustomerId,
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    string GenderLabel,
    string LastReading);
