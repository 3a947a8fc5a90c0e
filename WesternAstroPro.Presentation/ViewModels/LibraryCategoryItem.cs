namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>
/// 学びタブのトピック種別の絞り込み一覧の一行。
/// 種別キー（Name）・表示名（DisplayName）・当該種別の項目件数（Count）をひとまとめにする。
/// </summary>
public sealed record LibraryCategoryItem(string Name, string DisplayName, int Count);
