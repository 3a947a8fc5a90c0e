/*
 * Contract for the yes/no question a view model asks before it deletes something: true when the
 * user agrees. The desktop program supplies the dialog.
 */
namespace FortuneKit.Presentation.Services;

/// <summary>確認ダイアログ（はい／いいえ）。</summary>
public interface IConfirmationDialog
{
    bool Confirm(string title, string message);
}
