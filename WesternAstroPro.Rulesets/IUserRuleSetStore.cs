using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Rulesets;

/// <summary>ユーザー定義プロファイル（黄道帯・ハウス・アスペクト）の永続化。</summary>
public interface IUserRuleSetStore
{
    /// <summary>保存済みプロファイルを返す。未保存なら null。</summary>
    WesternCalculationProfile? Load();

    /// <summary>プロファイルを保存する（RuleSetId/DisplayName は「ユーザー定義」に正規化）。</summary>
    void Save(WesternCalculationProfile profile);
}
