/*
 * The desktop dialogs behind FortuneKit.Presentation's services: the folder dialog a shell opens
 * before it saves a PDF (WPF's OpenFolderDialog), and the yes/no question asked before a delete
 * (a MessageBox).
 */
using System.Windows;
using FortuneKit.Presentation.Services;
using Microsoft.Win32;

namespace FortuneKit.Wpf.Services;

/// <summary>保存先フォルダーの選択ダイアログ。</summary>
public sealed class WpfSaveLocationPicker : ISaveLocationPicker
{
    public string? PickFolder(string title, string? initialFolder)
    {
        var dialog = new OpenFolderDialog { Title = title };
        if (!string.IsNullOrWhiteSpace(initialFolder)) dialog.InitialDirectory = initialFolder;
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}

/// <summary>はい／いいえの確認ダイアログ。</summary>
public sealed class WpfConfirmationDialog : IConfirmationDialog
{
    public bool Confirm(string title, string message) =>
        MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
