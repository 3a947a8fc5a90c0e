/*
 * Builds one process-wide list of birthplaces on first use, from an embedded CSV resource or, if
 * that yields no row, the built-in list, and answers every lookup from it. Resolve picks one place
 * from free text through ever looser name matches, Search ranks autocomplete candidates, and the
 * other methods link prefecture and city choices using exact ordinal comparisons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WesternAstroPro.Core.Domain
{
    // 日本の市区町村データを埋め込みリソースまたは小内蔵データで提供。
    public static class BirthPlaceGazetteer
    {
        /// <summary>CSV読み込み失敗時・主要13都市の暫定リスト。正式データは Data/jp_municipalities.csv から読み込まれる。</summary>
        private static readonly IReadOnlyList<GeoPlace> Fallback =
        [
            new GeoPlace("札幌市", 43.0600, 141.3500, "北海道"),
            new GeoPlace("仙台市", 38.2700, 140.8700, "宮城県"),
            new GeoPlace("さいたま市", 35.8600, 139.6500, "埼玉県"),
            new GeoPlace("千葉市", 35.6100, 140.1200, "千葉県"),
            new GeoPlace("新宿区", 35.6900, 139.7000, "東京都"),
            new GeoPlace("横浜市", 35.4400, 139.6400, "神奈川県"),
            new GeoPlace("名古屋市", 35.1800, 136.9100, "愛知県"),
            new GeoPlace("京都市", 35.0100, 135.7700, "京都府"),
            new GeoPlace("大阪市", 34.6900, 135.5000, "大阪府"),
            new GeoPlace("神戸市", 34.6900, 135.2000, "兵庫県"),
            new GeoPlace("広島市", 34.4000, 132.4600, "広島県"),
            new GeoPlace("福岡市", 33.5900, 130.4000, "福岡県"),
            new GeoPlace("那覇市", 26.2100, 127.6800, "沖縄県"),
        ];

        /// <summary>
        /// Static initializers run in textual order, so Fallback is already set when LoadAll runs
        /// here, and Names and Prefectures below see a filled All; declaring this above Fallback
        /// would make the fallback path return null.
        /// </summary>
        public static IReadOnlyList<GeoPlace> All { get; } = LoadAll();

        /// <summary>
        /// 日本の市区町村データを <c>Data/jp_municipalities.csv</c> から読み込む。
        /// 読み込みに失敗した場合や CSV が見つからない場合は主要 13 都市の暫定リストにフォールバックする。
        /// </summary>
        private static IReadOnlyList<GeoPlace> LoadAll()
        {
            try
            {
                var asm = typeof(BirthPlaceGazetteer).Assembly;
                // The match is by suffix, ignoring case, so a namespace prefix added to the
                // resource name still matches; the first match wins.
                var resName = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("jp_municipalities.csv", StringComparison.OrdinalIgnoreCase));

                if (resName is not null)
                {
                    using var stream = asm.GetManifestResourceStream(resName);
                    if (stream is not null)
                    {
                        var list = new List<GeoPlace>(2000);
                        using var reader = new StreamReader(stream, Encoding.UTF8);
                        // Rows are prefecture, name, latitude, longitude, split on plain commas
                        // with no quote handling; extra columns are ignored.
                        reader.ReadLine(); // ヘッダー
                        string? line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line.Length == 0) continue;
                            var p = line.Split(',');
                            if (p.Length < 4) continue;
                            var pref = p[0].Trim();
                            var name = p[1].Trim();
                            if (pref.Length == 0 || name.Length == 0) continue;
                            // NumberStyles.Float allows surrounding spaces, and the invariant
                            // culture fixes the dot as decimal separator; a row failing either
                            // parse is skipped.
                            if (!double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)) continue;
                            if (!double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)) continue;
                            list.Add(new GeoPlace(name, lat, lon, pref));
                        }
                        // A resource with no usable row also falls back, so All is never empty.
                        if (list.Count > 0)
                            return list;
                    }
                }
            }
            catch
            {
                // CSV読み込み失敗時はフォールバックへ
            }
            return Fallback;
        }

        public static IReadOnlyList<string> Names { get; } = All.Select(p => p.Name).ToList();
        public static IReadOnlyList<string> Prefectures { get; } =
            All.Select(p => p.Prefecture).Distinct().ToList();

        /// <summary>出生地として検索（完全一致優先 → 前方一致 → 部分一致）。</summary>
        public static GeoPlace? Resolve(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return null;
            var q = query.Trim();

            // 1) 完全一致（最優先）
            var exact = All.FirstOrDefault(p => string.Equals(p.Name, q, StringComparison.Ordinal));
            if (exact is not null) return exact;

            // 2) 前方一致（「さいたま」→「さいたま市」等）
            var prefix = All
                .Where(p => p.Name.StartsWith(q, StringComparison.Ordinal))
                .OrderByDescending(p => p.Name.Length)
                .FirstOrDefault();
            // Steps 2 and 3 prefer the longest candidate and step 4 the shortest; LINQ ordering is
            // stable, so equal lengths keep All's order.
            if (prefix is not null) return prefix;

            // 3) 部分一致（クエリがより長い場合の逆方向補完）
            var reverse = All
                .Where(p => q.Contains(p.Name, StringComparison.Ordinal))
                .OrderByDescending(p => p.Name.Length)
                .FirstOrDefault();
            // Example: 札幌市中央区 matches no name exactly or as a prefix, so this step returns the
            // longest listed name it contains, 札幌市 in the built-in list.
            if (reverse is not null) return reverse;

            // 4) 含有一致
            return All.Where(p => p.Name.Contains(q, StringComparison.Ordinal))
                      .OrderBy(p => p.Name.Length)
                      .FirstOrDefault();
        }

        /// <summary>検索候補リスト用。query でオートコンプリート候補を返す。</summary>
        public static IReadOnlyList<GeoPlace> Search(string query, int limit = 12)
        {
            if (string.IsNullOrWhiteSpace(query)) return Array.Empty<GeoPlace>();
            // Example: for 市 with limit 12, names starting with 市 come first, then other names
            // containing it, each group shortest first, and only 12 are kept; a limit of zero or
            // less gives an empty list.
            var q = query.Trim();
            return All
                .Where(p => p.Name.Contains(q, StringComparison.Ordinal))
                .OrderBy(p => p.Name.StartsWith(q, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(p => p.Name.Length)
                .Take(limit)
                .ToList();
        }

        /// <summary>都道府県 → 市区町村の連動リスト取得。</summary>
        public static IReadOnlyList<string> CitiesIn(string? prefecture)
        {
            if (string.IsNullOrWhiteSpace(prefecture)) return new List<string>();
            // Cities come in All's order; a blank prefecture gets a new empty list rather than an
            // error.
            return All.Where(p => p.Prefecture == prefecture).Select(p => p.Name).ToList();
        }

        /// <summary>都道府県+市区町村から GeoPlace を解決。</summary>
        public static GeoPlace? ResolveCity(string? prefecture, string? city)
        {
            if (string.IsNullOrWhiteSpace(prefecture)) return null;
            var cities = All.Where(p => p.Prefecture == prefecture).ToList();
            if (cities.Count == 0) return null;
            // A blank city, or one not listed under the prefecture, resolves to that prefecture's
            // first place, so a known prefecture always yields a place.
            if (string.IsNullOrWhiteSpace(city)) return cities[0];
            return cities.FirstOrDefault(p => p.Name == city) ?? cities[0];
        }

        /// <summary>市区町村名から都道府県名を解決。</summary>
        public static string PrefectureOf(string? cityName)
        {
            if (string.IsNullOrWhiteSpace(cityName)) return "";
            // Only an exact name counts; if a name is listed under several prefectures the first
            // in All decides, and an unknown name gives an empty string.
            return All.FirstOrDefault(p => p.Name == cityName)?.Prefecture ?? "";
        }
    }
}
