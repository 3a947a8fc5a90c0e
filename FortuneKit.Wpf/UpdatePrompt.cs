/*
 * Stand-in for the update check. The maker's update server is not known and can't be had, so
 * StartBackgroundCheck makes no network call and shows nothing: the program simply runs on as the
 * installed version.
 */
using System.Windows;

namespace FortuneKit.Wpf;

/// <summary>更新確認（代替：何も問い合わせない）。</summary>
public static class UpdatePrompt
{
    public static void StartBackgroundCheck(Window owner, string productId, bool quietWhenCurrent)
    {
    }
}
