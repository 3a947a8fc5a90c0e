/*
 * Wraps a customer list entry so it can be ticked in a list: the name and birth label are read
 * from the wrapped entry on each access, and IsSelected raises change notifications through the
 * toolkit's generated property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WesternAstroPro.Presentation.Models;

/// <summary>
/// 選択状態付き顧客情報。
/// </summary>
public sealed partial class SelectableMember : ObservableObject
{
    /// <summary>
    /// 各顧客情報をもとに、選択状態付き顧客情報を構築する。
    /// </summary>
    /// <param name="customer">対象顧客情報。</param>
    public SelectableMember(CustomerListItem customer)
    {
        // The entry is set only here, so DisplayName and BirthLabel always follow it; with no
        // birth time the label reads like "1990/04/05 時刻不明・" plus the gender label.
        Customer = customer;
    }

    /// <summary>
    /// 顧客情報。
    /// </summary>
    public CustomerListItem Customer { get; }

    /// <summary>
    /// 対象者名。
    /// </summary>
    public string DisplayName => Customer.DisplayName;

    /// <summary>
    /// 対象者情報の日付表示用文字列（yyyy/MM/dd HH:mm）。
    /// </summary>
    public string BirthLabel => $"{Customer.BirthDate:yyyy/MM/dd} {Customer.BirthTime?.ToString("HH:mm") ?? "時刻不明"}・{Customer.GenderLabel}";

    /// <summary>
    /// 選択されているかどうか。
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
