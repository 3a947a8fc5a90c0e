/*
 * Builds a fixed list of eight rule-set descriptors, each pairing display text with a calculation
 * profile, and only the user-defined entry is marked editable. If a store is passed and returns a
 * saved profile, the constructor swaps it into the user-defined entry, and GetAll reads the store
 * again on each call, so a profile saved later takes effect at once. GetAll hands out the list,
 * and GetRequired finds one entry by exact identifier.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Rulesets;

/// <summary>組込み西洋占星術ルールセット（公開流派）。</summary>
public sealed class DefaultRuleSetCatalog : IRuleSetCatalog
{
    /// <summary>
    /// The constructor fills and changes this list, and nothing else does. GetAll returns this list
    /// itself, so the order of entries here is the order callers get.
    /// </summary>
    private readonly List<RuleSetDescriptor> _ruleSets;

    private readonly IUserRuleSetStore? _userStore;

    /// <summary>
    /// With a null store nothing is loaded. The user-defined entry then keeps its defaults, which
    /// match WESTERN_STANDARD in every axis.
    /// </summary>
    public DefaultRuleSetCatalog(IUserRuleSetStore? userStore = null)
    {
        _userStore = userStore;
        // Each descriptor repeats its RuleSetId and DisplayName inside its Profile, and the two
        // copies must stay equal. WESTERN_SIDEREAL is the only entry with a Sidereal zodiac, and
        // it is the only one with a non-null ayanamsa id ("lahiri").
        _ruleSets =
        [
            new RuleSetDescriptor(
                RuleSetId: "WESTERN_STANDARD",
                DisplayName: "標準（トロピカル・プラシダス）",
                Category: "標準",
                Editable: false,
                Description: "最も一般的な構成。季節基準のトロピカル黄道帯、プラシダス・ハウス、モダンのメジャーアスペクト（オーブ標準）。",
                Profile: new WesternCalculationProfile(
                    RuleSetId: "WESTERN_STANDARD",
                    DisplayName: "標準（トロピカル・プラシダス）",
                    Zodiac: ZodiacType.Tropical,
                    AyanamsaRuleSetId: null,
                    HouseSystem: HouseSystem.Placidus,
                    AspectProfile: AspectProfile.ModernStandard,
                    IncludeMinorAspects: false)),
            new RuleSetDescriptor(
                RuleSetId: "WESTERN_WHOLE_SIGN",
                DisplayName: "ホールサイン（古典配置）",
                Category: "ハウス",
                Editable: false,
                Description: "ヘレニズム以来の伝統。サイン全体を1ハウスとするホールサイン・ハウス。アングルは別途表示。ハウス境界が明快で出生時刻誤差に強い。",
                Profile: new WesternCalculationProfile(
                    RuleSetId: "WESTERN_WHOLE_SIGN",
                    DisplayName: "ホールサイン（古典配置）",
                    Zodiac: ZodiacType.Tropical,
                    AyanamsaRuleSetId: null,
                    HouseSystem: HouseSystem.WholeSign,
                    AspectProfile: AspectProfile.ModernStandard,
                    IncludeMinorAspects: false)),
            new RuleSetDescriptor(
                RuleSetId: "WESTERN_EQUAL",
                DisplayName: "イコールハウス",
                Category: "ハウス",
                Editable: false,
                Description: "ASC から30度ずつ均等に区切るイコール・ハウス。高緯度でも破綻しない。",
                Profile: new WesternCalculationProfile(
                    RuleSetId: "WESTERN_EQUAL",
                    DisplayName: "イコールハウス",
                    Zodiac: ZodiacType.Tropical,
                    AyanamsaRuleSetId: null,
                    HouseSystem: HouseSystem.Equal,
                    AspectProfile: AspectProfile.ModernStandard,
                    IncludeMinorAspects: false)),
            new RuleSetDescriptor(
                RuleSetId: "WESTERN_KOCH",
                DisplayName: "コッホ（出生地ハウス）",
                Category: "ハウス",
                Editable: false,
                Description: "出生地の緯度を重視するコッホ・ハウス。中欧で普及。北緯/南緯約66.56度以上（極圏）ではポルピュリオス方式に自動で切替わります。",
                Profile: new WesternCalculationProfile(
                    RuleSetId: "WESTERN_KOCH",
                    DisplayName: "コッホ（出生地ハウス）",
                    Zodiac: ZodiacType.Tropical,
                    AyanamsaRuleSetId: null,
                    HouseSystem: HouseSystem.Koch,
                    AspectProfile: AspectProfile.ModernStandard,
                    IncludeMinorAspects: false)),
            new RuleSetDescriptor(
                RuleSetId: "WESTERN_TRADITIONAL",
                DisplayName: "古典派（ホールサイン・広オーブ）",
                Category: "流派",
                Editable: false,
                Description: "古典占星術寄り。ホールサイン・ハウスに、伝統的な広めのオーブを併用する。古典7天体の品位（ディグニティ）を重視。",
                Profile: new WesternCalculationProfile(
                    RuleSetId: "WESTERN_TRADITIONAL",
                    DisplayName: "古典派（ホールサイン・広オーブ）",
                    Zodiac: ZodiacType.Tropical,
                    AyanamsaRuleSetId: null,
                    HouseSystem: HouseSystem.WholeSign,
                    AspectProfile: AspectProfile.Classical,
                    IncludeMinorAspects: false)),
            new RuleSetDescriptor(
                RuleSetId: "WESTERN_MINOR",
                DisplayName: "深掘り（マイナーアスペクト併用）",
                Category: "アスペクト",
                Editable: false,
                Description: "標準にマイナーアスペクト（セミセクスタイル30・クインカンクス150・セミスクエア45・セスキコードレート135）を併用する深掘り版。アスペクト解析を細かく読む。",
                Profile: new WesternCalculationProfile(
                    RuleSetId: "WESTERN_MINOR",
                    DisplayName: "深掘り（マイナーアスペクト併用）",
                    Zodiac: ZodiacType.Tropical,
                    AyanamsaRuleSetId: null,
                    HouseSystem: HouseSystem.Placidus,
                    AspectProfile: AspectProfile.ModernStandard,
                    IncludeMinorAspects: true)),
            new RuleSetDescriptor(
                RuleSetId: "WESTERN_SIDEREAL",
                DisplayName: "サイデリアル（恒星黄道）",
                Category: "黄道帯",
                Editable: false,
                Description: "実際の星座位置に基づくサイデリアル黄道帯。ラーヒリ・アヤナームシャで惑星黄経・ASC/MC・ハウス・アスペクトを一貫して換算する。インド占星術（ジョーティッシュ）系で使用。",
                Profile: new WesternCalculationProfile(
                    RuleSetId: "WESTERN_SIDEREAL",
                    DisplayName: "サイデリアル（恒星黄道）",
                    Zodiac: ZodiacType.Sidereal,
                    AyanamsaRuleSetId: "lahiri",
                    HouseSystem: HouseSystem.WholeSign,
                    AspectProfile: AspectProfile.ModernStandard,
                    IncludeMinorAspects: false)),
            new RuleSetDescriptor(
                RuleSetId: "WESTERN_ASTRO_USER_DEFINED",
                DisplayName: "ユーザー定義",
                Category: "ユーザー定義",
                Editable: true,
                Description: "黄道帯・ハウス方式・アスペクト範囲・マイナー採否を自分で組み合わせる流派。「流派・マスタ」画面で編集して保存できます。既定は標準と同じです（各軸は参考値）。",
                Profile: new WesternCalculationProfile(
                    RuleSetId: "WESTERN_ASTRO_USER_DEFINED",
                    DisplayName: "ユーザー定義",
                    Zodiac: ZodiacType.Tropical,
                    AyanamsaRuleSetId: null,
                    HouseSystem: HouseSystem.Placidus,
                    AspectProfile: AspectProfile.ModernStandard,
                    IncludeMinorAspects: false)),
        ];

        // 保存済みの「ユーザー定義」があれば、既定値をその内容で上書きして読み込む
        var savedUser = userStore?.Load();
        // Load gives null when no store was passed, when no file exists, or when reading fails. In
        // all three cases the defaults above stay in place.
        if (savedUser is not null)
        {
            // The store's constant must equal the literal id of the user-defined entry above. If
            // the two ever differ, FindIndex returns -1 and the indexer on the next line throws
            // ArgumentOutOfRangeException.
            var index = _ruleSets.FindIndex(r => r.RuleSetId == JsonUserRuleSetStore.RuleSetId);
            // The record copy replaces only Profile, so Editable, Category and Description stay as
            // declared. The store has already set the saved profile's id and name to the
            // user-defined values, so they match this descriptor.
            _ruleSets[index] = _ruleSets[index] with { Profile = savedUser };
        }
    }

    /// <summary>
    /// Returns the backing list typed as read-only, or a copy carrying the profile the store holds
    /// now in the user-defined entry.
    /// </summary>
    public IReadOnlyList<RuleSetDescriptor> GetAll() => _userStore?.Load() is { } saved
        ? _ruleSets.Select(r => r.RuleSetId == JsonUserRuleSetStore.RuleSetId ? r with { Profile = saved } : r).ToList()
        : _ruleSets;

    public RuleSetDescriptor GetRequired(string ruleSetId)
    {
        // Uses string ==, which is ordinal and case-sensitive, so "western_koch" does not match
        // "WESTERN_KOCH". The ids are unique, so the first match is the only match.
        var found = GetAll().FirstOrDefault(x => x.RuleSetId == ruleSetId);
        if (found is null)
        {
            // The message lists every valid id in list order, so the caller can see the accepted
            // spellings.
            throw new InvalidOperationException(
                $"指定された流派IDが見つかりません: '{ruleSetId}'。利用可能なID: {string.Join(", ", _ruleSets.Select(r => r.RuleSetId))}");
        }

        return found;
    }
}
