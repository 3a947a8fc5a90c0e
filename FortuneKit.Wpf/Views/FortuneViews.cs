/*
 * Code-behind of the screens every FortuneKit product shares: manual licence activation, the AI
 * assistant chat and the social-post draft. They only load their markup; their DataContext is the
 * product's shell view model (a FortuneShellViewModelBase), inherited from the main window.
 */
using System.Windows.Controls;

namespace FortuneKit.Wpf.Views;

/// <summary>ライセンス認証（申請コードの作成と認証キーの入力）。</summary>
public partial class ActivationView : UserControl { public ActivationView() => InitializeComponent(); }

/// <summary>AIアシスタントとの会話。</summary>
public partial class AiAssistantView : UserControl { public AiAssistantView() => InitializeComponent(); }

/// <summary>SNS投稿の下書き。</summary>
public partial class SocialPostView : UserControl { public SocialPostView() => InitializeComponent(); }
