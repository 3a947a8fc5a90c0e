/*
 * Contract for the folder dialog a shell opens before it saves a PDF: the title shown and the
 * folder the dialog starts in; null when the user cancels. The desktop program supplies the
 * dialog.
 */
namespace FortuneKit.Presentation.Services;

/// <summary>保存先フォルダーの選択。</summary>
public interface ISaveLocationPicker
{
    string? PickFolder(string title, string? initialFolder);
}
