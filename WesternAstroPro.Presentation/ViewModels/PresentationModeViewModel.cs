/*
 * Holds the state for a read-only presentation view of one client's chart, plus static reference
 * data for help and report screens. PresentationModeViewModel receives a chart through SetChart
 * and exposes HasChart and CustomerName, both gated on AppEdition.IsPremium. It switches topics
 * through the generated SelectThemeCommand, and each change re-notifies four boolean flags derived
 * from SelectedTheme. MasterCatalog builds the reference rows on demand and holds the glossary and
 * the keyword-to-answer FAQ table. ReportChapterItem is one chapter row whose fixed flag disables
 * editing and dims the row.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Presentation.Navigation;

namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>プレゼンモードで選ぶテーマ。</summary>
public enum PresentationTheme
{
    /// <summary>命式概要（プロフィール・太陽月アセンダント・元素区分・ディグニティ）。</summary>
    Overview,

    /// <summary>天体配置（10天体のサイン・ハウス・逆行）。</summary>
    Planets,

    /// <summary>運勢サイクル（トランジット＋ソーラーアーク）。</summary>
    Forecast,

    /// <summary>元素・区分バランス（4元素×3区分の分布）。</summary>
    Balance
}

/// <summary>プレゼンモードのテーマ選択肢（テーマと表示名）。</summary>
public sealed record PresentationThemeOption(PresentationTheme Theme, string Label);

/// <summary>プレゼンモードの状態。鑑定実行の命式を読み取り専用で受け取り、テーマを切り替える。
/// 入力・計算・DB 書き込みは行わない（資料の読み取り専用表示）。</summary>
public sealed partial class PresentationModeViewModel : ObservableObject
{
    /// <summary>
    /// Last customer id passed to SetChart, compared ordinally to decide whether to reset the
    /// theme; it starts empty, so the first call with any non-empty id resets to Overview, which is
    /// also the default.
    /// </summary>
    private string _customerId = "";

    /// <summary>選べるテーマ一覧（左ペインの切替ソース）。</summary>
    public IReadOnlyList<PresentationThemeOption> ThemeOptions { get; } =
    [
        new(PresentationTheme.Overview, "命式概要"),
        new(PresentationTheme.Planets, "天体配置"),
        new(PresentationTheme.Forecast, "運勢サイクル"),
        new(PresentationTheme.Balance, "元素・区分バランス")
    ];

    [ObservableProperty] private bool _hasChart;
    [ObservableProperty] private string _customerName = "";
    /// <summary>
    /// Overview is the enum's first member and so its default value, meaning a new instance starts
    /// on the overview topic.
    /// </summary>
    [ObservableProperty] private PresentationTheme _selectedTheme;
    /// <summary>
    /// The four Is* flags have no backing field and are computed from SelectedTheme; for any
    /// defined theme exactly one of them is true.
    /// </summary>
    public bool IsOverview => SelectedTheme == PresentationTheme.Overview;
    public bool IsPlanets => SelectedTheme == PresentationTheme.Planets;
    public bool IsForecast => SelectedTheme == PresentationTheme.Forecast;
    public bool IsBalance => SelectedTheme == PresentationTheme.Balance;

    /// <summary>
    /// The generated setter calls this only after SelectedTheme actually changes; without these
    /// notifications, bindings to the computed flags would keep showing the previous topic.
    /// </summary>
    partial void OnSelectedThemeChanged(PresentationTheme value)
    {
        OnPropertyChanged(nameof(IsOverview));
        OnPropertyChanged(nameof(IsPlanets));
        OnPropertyChanged(nameof(IsForecast));
        OnPropertyChanged(nameof(IsBalance));
    }

    /// <summary>鑑定実行命式をプレゼンへ渡します。顧客が替わったら概要へ戻します。</summary>
    public void SetChart(NatalChart? chart, string customerId)
    {
        // Passing a different id, e.g. going from one customer to another, jumps back to Overview,
        // while calling again with the same id keeps the topic the user had chosen.
        if (!string.Equals(_customerId, customerId, StringComparison.Ordinal))
        {
            SelectedTheme = PresentationTheme.Overview;
        }

        // The id is stored even when the chart is null or the edition is not premium, so a later
        // call for the same customer does not reset the topic.
        _customerId = customerId;
        // Both conditions are required: without premium this is always false, even when a chart is
        // given.
        HasChart = AppEdition.IsPremium && chart is not null;
        // Yields an empty name when not premium, when the chart is null, or when Input.Name is
        // null.
        CustomerName = !AppEdition.IsPremium ? "" : chart?.Input.Name ?? "";
    }

    /// <summary>
    /// Generates SelectThemeCommand with a PresentationTheme parameter; no CanExecute is supplied,
    /// so the command stays enabled and simply does nothing without premium.
    /// </summary>
    [RelayCommand]
    private void SelectTheme(PresentationTheme theme)
    {
        if (AppEdition.IsPremium)
        {
            SelectedTheme = theme;
        }
    }
}

/// <summary>西洋版の主な流派・マスタの簡易一覧。</summary>
public static class MasterCatalog
{
    /// <summary>西洋版の主要マスタ行（資料・説明用、読み取り専用）。</summary>
    public static IReadOnlyList<MasterRow> BuildMasterRows()
    {
        // A new list is built on every call in a fixed order: 10 planets, 12 signs, 12 houses, 5
        // aspects and 4 elements, 43 rows in total, with the first column naming the group.
        List<MasterRow> rows = [];
        string[] planets = ["太陽", "月", "水星", "金星", "火星", "木星", "土星", "天王星", "海王星", "冥王星"];
        string[] meanings = ["意志・自我・目的", "感情・無意識・素の心", "知性・伝達・学び", "愛情・美・金銭",
            "行動・情熱・闘争", "拡大・幸運・成長", "制限・責任・試練", "変革・独立・革新", "夢・直感・曖昧", "変容・深層・再生"];
        // planets and meanings are parallel arrays read at the same index; the bound comes from
        // planets, so meanings needs at least as many entries or the loop throws
        // IndexOutOfRangeException.
        for (int i = 0; i < planets.Length; i++)
        {
            rows.Add(new MasterRow("天体", planets[i], meanings[i], "通俗要約（参考値）"));
        }

        string[] signs = ["牡羊座", "牡牛座", "双子座", "蟹座", "獅子座", "乙女座", "天秤座", "蠍座", "射手座", "山羊座", "水瓶座", "魚座"];
        string[] signM = ["火・活動／開拓・情熱", "地・不動／安定・所有", "風・柔軟／知性・伝達", "水・活動／情緒・家庭",
            "火・不動／自尊・創造", "地・柔軟／分析・奉仕", "風・活動／調和・関係", "水・不動／深層・洞察",
            "火・柔軟／探求・自由", "地・活動／達成・責任", "風・不動／革新・博愛", "水・柔軟／共感・夢想"];
        // Same parallel-array rule as above: signs and signM must line up one to one, 12 entries
        // each.
        for (int i = 0; i < signs.Length; i++)
        {
            rows.Add(new MasterRow("12サイン", signs[i], signM[i], ""));
        }

        string[] houses = ["自分・第一印象・出発", "所有・金銭・才能", "知性・伝達・兄弟", "家庭・基盤・心の根",
            "恋愛・創造・子供", "労働・健康・奉仕", "結婚・対人・契約", "共有・深い絆・変容",
            "探求・哲学・遠方", "仕事・地位・天職", "友人・希望・共同体", "潜在・秘密・癒し"];
        // The bound is the literal 12 rather than houses.Length, and the title comes from the
        // index: i = 0 gives 第1ハウス, i = 11 gives 第12ハウス.
        for (int i = 0; i < 12; i++)
        {
            rows.Add(new MasterRow("12ハウス", $"第{i + 1}ハウス", houses[i], ""));
        }

        // The fourth column means something different per group: a note for planets, empty for
        // signs and houses, the major tag for aspects, and the member signs for elements.
        rows.Add(new MasterRow("アスペクト", "コンジャンクション", "0度・合（強調・融合）", "メジャー"));
        rows.Add(new MasterRow("アスペクト", "セクスタイル", "60度・協調（好機）", "メジャー"));
        rows.Add(new MasterRow("アスペクト", "スクエア", "90度・葛藤（緊張・成長）", "メジャー"));
        rows.Add(new MasterRow("アスペクト", "トライン", "120度・調和（才能・楽）", "メジャー"));
        rows.Add(new MasterRow("アスペクト", "オポジション", "180度・対立（投影・均衡）", "メジャー"));
        rows.Add(new MasterRow("エレメント", "火", "情熱・直感・行動", "牡羊・獅子・射手"));
        rows.Add(new MasterRow("エレメント", "地", "現実・感覚・安定", "牡牛・乙女・山羊"));
        rows.Add(new MasterRow("エレメント", "風", "知性・関係・伝達", "双子・天秤・水瓶"));
        rows.Add(new MasterRow("エレメント", "水", "情緒・共感・深層", "蟹・蠍・魚"));
        return rows;
    }

    /// <summary>用語辞典（西洋占星術、読み取り専用）。</summary>
    public static readonly IReadOnlyList<GlossaryEntry> Glossary = new[]
    {
        new GlossaryEntry("西洋占星術", "生年月日・出生時刻・出生地から、その瞬間の天体配置（ホロスコープ）を計算し、性格や運勢の傾向を読む占術。"),
        new GlossaryEntry("ホロスコープ", "出生時の天空を円盤状に表した図。12サイン・12ハウス・10天体・アスペクトを配して読む、西洋占星術の土台。"),
        new GlossaryEntry("ネイタルチャート", "出生図。生まれた瞬間の天体配置で、その人の本質的な性質を表す。出生時刻が分かるとASC・ハウスまで定まる。"),
        new GlossaryEntry("黄道12宮（サイン）", "牡羊座から魚座までの12星座。黄道を30度ずつ12等分したもの。各天体がどのサインにあるかで質を読む。"),
        new GlossaryEntry("太陽（サン）", "意志・自我・人生の目的を表す最重要の天体。一般的な『星座占い』はこの太陽サインを使う。"),
        new GlossaryEntry("月（ムーン）", "感情・無意識・素の自分・母性を表す天体。プライベートな心の動きや安心のあり方を示す。"),
        new GlossaryEntry("ASC（アセンダント）", "出生時に東の地平線に昇っていた黄道上の点。第一印象・外見・人生の出発点を表す。出生時刻が必須。"),
        new GlossaryEntry("MC（エムシー）", "天頂（南中点）。社会的な到達点・キャリア・天職の方向を表す。第10ハウスの起点。"),
        new GlossaryEntry("水星・金星・火星", "水星=知性・コミュニケーション、金星=愛情・美・お金、火星=行動力・情熱・闘争を表す個人天体。"),
        new GlossaryEntry("木星・土星", "木星=拡大・幸運・成長、土星=制限・責任・試練を表す社会天体。人生の発展と課題の軸。"),
        new GlossaryEntry("天王星・海王星・冥王星", "天王星=変革、海王星=夢・直感、冥王星=深い変容を表すトランスサタニアン（世代天体）。"),
        new GlossaryEntry("12ハウス", "ホロスコープを12の人生領域（自分・お金・知性・家庭・恋愛・仕事…）に分けた区分。天体がどの分野で働くかを示す。"),
        new GlossaryEntry("ハウス方式", "ハウスの境界（カスプ）の決め方。プラシダス（標準）・ホールサイン・イコール・コッホなど流派で割れる。"),
        new GlossaryEntry("アスペクト", "天体どうしが作る角度（0/60/90/120/180度など）。性質の協調・葛藤・刺激を表す。占星術解釈の核心。"),
        new GlossaryEntry("メジャーアスペクト", "コンジャンクション(0)・セクスタイル(60)・スクエア(90)・トライン(120)・オポジション(180)の主要5種。"),
        new GlossaryEntry("マイナーアスペクト", "セミセクスタイル(30)・セミスクエア(45)・セスキコードレート(135)・クインカンクス(150)など補助的な角度。"),
        new GlossaryEntry("オーブ", "アスペクトが成立すると見なす角度の許容幅。広いほど多くのアスペクトを拾う。流派・天体で値が変わる。"),
        new GlossaryEntry("エレメント（4元素）", "火・地・風・水。サインを4つの気質に分ける。チャート全体の元素バランスで性格傾向を読む。"),
        new GlossaryEntry("クオリティ（3区分）", "活動（カーディナル）・不動（フィクスド）・柔軟（ミュータブル）。物事への向き合い方の質を表す3区分。"),
        new GlossaryEntry("ディグニティ", "天体がそのサインでどれだけ力を発揮できるかの品位（ドミサイル/イグザルテーション/デトリメント/フォール）。古典7天体で重視。"),
        new GlossaryEntry("トロピカル／サイデリアル", "黄道帯の基準。トロピカル=春分点を起点とする季節基準（西洋標準）、サイデリアル=実際の星座位置（恒星基準）。"),
        new GlossaryEntry("トランジット", "現在運行中の天体が、出生図の天体やポイントへアスペクトを作ること。今の運勢・時期の流れを読む技法。"),
        new GlossaryEntry("プログレッション", "出生後の天体運行を象徴的に進める技法（1日=1年の進行法など）。長期的な内面の成長・節目を読む。"),
        new GlossaryEntry("シナストリ（相性）", "2人の出生図を重ねて、天体間のクロスアスペクトから相性・関係性の質を読む技法。"),
        new GlossaryEntry("逆行（レトログラード）", "地球から見て天体が見かけ上、逆向きに動く期間。その天体のテーマが内向き・見直しに働きやすい。"),
    };

    /// <summary>よくある質問（操作説明）。キーワードと回答の組。</summary>
    public static readonly IReadOnlyList<(string[] Keywords, string Answer)> Faq = new[]
    {
        (new[] { "鑑定", "手順", "やり方", "始め", "入力", "実行", "生年月日", "出生時刻", "時刻", "性別", "出生地" },
            "鑑定の手順: 左メニュー「鑑定実行」で氏名・生年月日・出生時刻・性別・出生地（緯度経度）・鑑定テーマを入力し、「この内容で鑑定実行」を押します。"
            + "西洋占星術はASC・ハウスを出生時刻と出生地から定めるため、時刻と場所が分かると精度が上がります。"),
        (new[] { "ホロスコープ", "天体", "ハウス", "サイン", "見方", "円盤", "チャート" },
            "ホロスコープの見方: 「ホロスコープ」画面に円盤（ホイール）と、天体・ハウス・アスペクト・ディグニティの一覧を表示します。各天体がどのサイン・ハウスにあり、どんなアスペクトを結ぶかを確認できます。"),
        (new[] { "運勢", "トランジット", "プログレッション", "時期", "グラフ", "年運", "月運" },
            "運勢の確認: 「運勢サイクル」画面で、現在のトランジットと進行（プログレッション）を表・グラフで確認できます。赤＝現在の時期です。"),
        (new[] { "相性", "グループ", "家族", "チーム", "二人", "シナストリ" },
            "相性鑑定: ご本人＝鑑定入力、相手を顧客から選び「相性鑑定」を押すと、クロスアスペクト・テーマ別スコア・総合所見で表示します。"
            + "「グループ相性」タブで家族・チームの総当たりも見られます。"),
        (new[] { "PDF", "保存先", "保存", "出力", "鑑定書", "印刷", "フォルダ", "場所" },
            "PDF鑑定書: 左メニュー「PDF出力」で標準版/要約版/運勢/相性を作成します。「作成のたびに保存先を選ぶ」のチェックを外すと既定フォルダへ直接保存され、「保存先を変更」で既定の保存先を設定できます。"),
        (new[] { "AI", "仕上げ", "自然", "文章" },
            "AI文章仕上げ: 「鑑定文」画面の「AI文章仕上げ」で、鑑定文をより自然な日本語へ整えられます。処理はこのPC内で完結し、外部送信はありません。"),
        (new[] { "流派", "ユーザー定義", "計算", "設定", "黄道帯", "ハウス方式", "オーブ" },
            "流派の変更: 左下「使用流派」で切り替えます。「流派・マスタ」画面で『ユーザー定義』流派の各項目（黄道帯・ハウス方式・アスペクト範囲・マイナー採否）を選んで保存できます。"),
        (new[] { "バックアップ", "復元" },
            "バックアップ: 「設定」→「バックアップ作成」で顧客データを暗号化して書き出します。保存先はドキュメント\\WesternAstroPro\\Backups です。"),
        (new[] { "顧客", "登録", "予約", "売上" },
            "顧客・予約・売上: 「顧客管理」で顧客を登録、「予約・売上」で予約・売上を管理できます。"),
        (new[] { "ライセンス", "認証", "製品版", "認証キー", "体験版" },
            "ライセンス認証: 購入時にお渡しするライセンスキーを「手動認証」画面に貼り付けて「認証を実行」すると製品版になります。インターネット接続は不要です。"),
    };
}

/// <summary>鑑定書 PDF の章選択の行（キー・見出し・説明・有効/固定のUI状態）。</summary>
public sealed partial class ReportChapterItem : ObservableObject
{
    /// <summary>
    /// Backs the generated IsEnabled property that the chapter checkbox binds to.
    /// </summary>
    [ObservableProperty] private bool _isEnabled;

    public ReportChapterItem(string key, string displayName, string description, bool isEnabled, bool isFixed = false)
    {
        Key = key;
        DisplayName = displayName;
        Description = description;
        // Writing the field directly sets the starting value without raising a change notification
        // during construction; IsFixed does not force IsEnabled, so a fixed row keeps whatever
        // value the caller passes.
        _isEnabled = isEnabled;
        IsFixed = isFixed;
    }

    /// <summary>章キー。</summary>
    public string Key { get; }

    /// <summary>章見出し。</summary>
    public string DisplayName { get; }

    /// <summary>
    /// Explanatory text for the chapter, set once in the constructor.
    /// </summary>
    public string Description { get; }

    /// <summary>固定章は除外できない（操作不能にする）。</summary>
    public bool IsFixed { get; }

    /// <summary>
    /// Inverse of IsFixed for binding; it and RowOpacity derive from a get-only value, so they
    /// never change and need no notification.
    /// </summary>
    public bool CanEdit => !IsFixed;

    /// <summary>固定章は操作できないことが分かるように薄く表示する。</summary>
    public double RowOpacity => IsFixed ? 0.6 : 1;
}
