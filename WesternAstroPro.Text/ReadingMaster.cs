/*
 * Turns chart factors into fixed Japanese reading text, using one switch expression per kind of
 * factor: zodiac signs, points, aspect types, elements, modalities, houses and consultation
 * themes. Every function is static and keeps no state, so the same input always yields the same
 * string. Each switch ends with a discard arm, so any value not listed gets that last text: the
 * final sign, the remaining element, mutable modality, or the twelfth house, which is also what 0,
 * 13 or negative house numbers get. AspectPairNote calls Normalize first, so a pair of keys reads
 * the same in either order. Any pair or key with no text of its own falls back to a generic
 * sentence built from WesternAstroGlossary.PointJa. ThemeHouses and ThemePoints build a new array
 * on every call, in order of importance, and PointForTheme matches a point key from ThemePoints
 * against the same theme string.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Text;

/// <summary>
/// 星座・天体・アスペクト・ハウス・元素/質の日本語解釈文マスター。
/// 判定は純粋な静的関数で、同じ入力には常に同じ文章を返す。
/// </summary>
public static class ReadingMaster
{
   /// <summary>星座の性格キーワード。</summary>
   public static string SignKeywords(ZodiacSign sign) => sign switch
   {
      ZodiacSign.Aries => "開拓心と瞬発力にあふれ、思い立ったらまず動き出す勢いのよさ",
      ZodiacSign.Taurus => "落ち着きと粘り強さを備え、五感で味わいながら着実に積み上げる安定感",
      ZodiacSign.Gemini => "好奇心と機転に富み、情報を集めて軽やかに伝える知的なフットワーク",
      ZodiacSign.Cancer => "情が深く面倒見がよく、身近な人を守り育てようとする温かな包容力",
      ZodiacSign.Leo => "明るく堂々としていて、表に立って周囲を照らす自己表現の輝き",
      ZodiacSign.Virgo => "観察眼と几帳面さを持ち、細部を整えて役に立とうとする実務の丁寧さ",
      ZodiacSign.Libra => "調和とバランスを重んじ、人との間合いを上手に取りもつ社交の品",
      ZodiacSign.Scorpio => "ひとつのことに深く入り込み、本質を見抜こうとする集中力と情熱",
      ZodiacSign.Sagittarius => "自由と冒険を求め、未知の世界へ視野を広げていく前向きな探究心",
      ZodiacSign.Capricorn => "責任感と忍耐を備え、目標へ向けて現実的に成果を築き上げる堅実さ",
      ZodiacSign.Aquarius => "独自の視点と公平さを持ち、固定観念にとらわれず未来を見すえる革新性",
      _ => "感受性と想像力が豊かで、境界をこえて人に寄り添う優しさ"
   };

   /// <summary>星座の「良さと注意点」。</summary>
   public static string SignAdvice(ZodiacSign sign) => sign switch
   {
      ZodiacSign.Aries => "先陣を切る場面で力を発揮しやすい一方、勢い任せで先走りやすい傾向があります。ひと呼吸おいて段取りを確かめると、その推進力が活きやすくなります",
      ZodiacSign.Taurus => "じっくり取り組む仕事で信頼を得やすい一方、変化を避けて慎重になりすぎる傾向があります。新しい刺激を少しずつ取り入れると幅が広がりやすくなります",
      ZodiacSign.Gemini => "多方面に関心を広げて吸収できる一方、興味が移って一つに絞りにくい傾向があります。優先順位を決めると成果がまとまりやすくなります",
      ZodiacSign.Cancer => "身近な人を支える場面で頼られやすい一方、感情の波を抱え込みやすい傾向があります。気持ちを言葉にして共有すると軽くなりやすくなります",
      ZodiacSign.Leo => "人前で輝き周囲を励ます力がある一方、認められたい思いが強く出やすい傾向があります。相手の良さも照らすと、信頼がより集まりやすくなります",
      ZodiacSign.Virgo => "正確さと気配りで頼られやすい一方、完璧を求めて自分や周囲に厳しくなりやすい傾向があります。八割で良しとする余白が安定につながりやすくなります",
      ZodiacSign.Libra => "公平な調整役として重宝されやすい一方、人に合わせすぎて決めかねる傾向があります。自分の希望も先に置くと関係が整いやすくなります",
      ZodiacSign.Scorpio => "深く関わり最後までやり抜く力がある一方、思い入れが強く抱え込みやすい傾向があります。手放す勇気も持つと、その集中力が活きやすくなります",
      ZodiacSign.Sagittarius => "視野を広げて挑戦する場面で伸びやすい一方、楽観が過ぎて詰めが甘くなりやすい傾向があります。要所を押さえると自由が形になりやすくなります",
      ZodiacSign.Capricorn => "目標達成と責任を担う場面で評価されやすい一方、気負って肩に力が入りやすい傾向があります。休息を先に予定へ入れると長続きしやすくなります",
      ZodiacSign.Aquarius => "新しい発想と公平さで一目置かれやすい一方、独自路線で孤立しやすい傾向があります。周囲と橋を架けると、その革新性が伝わりやすくなります",
      _ => "人の気持ちに寄り添い場をやわらげる力がある一方、境界があいまいで疲れやすい傾向があります。自分の時間を守ると優しさが続きやすくなります"
   };

   /// <summary>太陽が星座にあるとき。</summary>
   public static string SunInSign(ZodiacSign sign) => sign switch
   {
      ZodiacSign.Aries => "自分の意志で道を切り開き、先頭に立って挑戦することに生きがいを感じやすい人生のテーマです",
      ZodiacSign.Taurus => "腰を据えて確かなものを築き、安心できる土台を育てることに価値を見いだしやすいテーマです",
      ZodiacSign.Gemini => "学び・つなぎ・伝えることを通して、軽やかに世界と関わっていくテーマです",
      ZodiacSign.Cancer => "身近な人や居場所を大切に守り、情のつながりの中で安心を育てるテーマです",
      ZodiacSign.Leo => "自分らしさを堂々と表現し、人を励まし照らすことに喜びを感じるテーマです",
      ZodiacSign.Virgo => "役割を丁寧にこなし、人や物事を整えて支えることにやりがいを見いだすテーマです",
      ZodiacSign.Libra => "人との調和とバランスを大切にし、関わりの中で自分を磨いていくテーマです",
      ZodiacSign.Scorpio => "ひとつの対象に深く関わり、本質を見きわめて自分を変えていくテーマです",
      ZodiacSign.Sagittarius => "意味や理想を求めて視野を広げ、自由に世界を探究していくテーマです",
      ZodiacSign.Capricorn => "目標に向けて責任を担い、時間をかけて実績を積み上げていくテーマです",
      ZodiacSign.Aquarius => "既存の枠にとらわれず、自分らしい視点で新しい価値を試していくテーマです",
      _ => "人の気持ちに寄り添い、想像力をもって境界をこえてつながっていくテーマです"
   };

   /// <summary>月が星座にあるとき。</summary>
   public static string MoonInSign(ZodiacSign sign) => sign switch
   {
      ZodiacSign.Aries => "感情がストレートに表に出やすく、その場で動いて気持ちを切り替えると落ち着きやすい傾向です",
      ZodiacSign.Taurus => "穏やかで安定した環境にいると安心しやすく、急な変化には時間をかけて慣れていく傾向です",
      ZodiacSign.Gemini => "気持ちを言葉にして人と話すことで整理しやすく、退屈すると落ち着かなくなりやすい傾向です",
      ZodiacSign.Cancer => "身近な人とのつながりや安心できる居場所で心が満たされやすく、情を大切にする傾向です",
      ZodiacSign.Leo => "認められ受けとめられることで元気が出やすく、喜びを素直に表すと安定しやすい傾向です",
      ZodiacSign.Virgo => "やるべきことが整理されていると安心しやすく、考えすぎると不安をためやすい傾向です",
      ZodiacSign.Libra => "穏やかな関係や美しい環境で心が落ち着きやすく、対立を避けたい気持ちが強い傾向です",
      ZodiacSign.Scorpio => "感情を深く抱え込みやすく、信頼できる相手にだけ本心を見せて安心する傾向です",
      ZodiacSign.Sagittarius => "自由に動ける余白があると気持ちが晴れやすく、束縛を感じると窮屈になりやすい傾向です",
      ZodiacSign.Capricorn => "気持ちを抑えて役割を優先しやすく、頼れる相手の前で力を抜くと安定しやすい傾向です",
      ZodiacSign.Aquarius => "ほどよい距離感の中で安心しやすく、感情を客観的にとらえる落ち着きを持つ傾向です",
      _ => "周囲の雰囲気を敏感に受けとめやすく、一人で静かに過ごす時間で心を回復しやすい傾向です"
   };

   /// <summary>ASC（外見・第一印象）が星座にあるとき。</summary>
   public static string AscInSign(ZodiacSign sign) => sign switch
   {
      ZodiacSign.Aries => "行動的でいきいきとした、前向きで頼もしい第一印象を与えやすい傾向です",
      ZodiacSign.Taurus => "落ち着いておっとりとした、安心感のある穏やかな第一印象を与えやすい傾向です",
      ZodiacSign.Gemini => "明るく話しやすい、機転の利く軽やかな第一印象を与えやすい傾向です",
      ZodiacSign.Cancer => "やわらかく親しみやすい、面倒見のよさそうな第一印象を与えやすい傾向です",
      ZodiacSign.Leo => "華やかで存在感のある、堂々とした第一印象を与えやすい傾向です",
      ZodiacSign.Virgo => "きちんとして清潔感のある、誠実で控えめな第一印象を与えやすい傾向です",
      ZodiacSign.Libra => "上品で感じのよい、バランスのとれた洗練された第一印象を与えやすい傾向です",
      ZodiacSign.Scorpio => "落ち着いて思慮深い、静かな存在感のある第一印象を与えやすい傾向です",
      ZodiacSign.Sagittarius => "おおらかで親しみやすい、自由で開放的な第一印象を与えやすい傾向です",
      ZodiacSign.Capricorn => "しっかりして信頼できそうな、誠実で落ち着いた第一印象を与えやすい傾向です",
      ZodiacSign.Aquarius => "個性的で爽やかな、独自の雰囲気を持つ第一印象を与えやすい傾向です",
      _ => "やわらかく優しげな、つかみどころのない柔和な第一印象を与えやすい傾向です"
   };

   /// <summary>天体キーが司る領域。</summary>
   public static string PointDomain(string key) => key switch
   {
      "Sun" => "人生の目的・自分らしさ・意志の中心",
      "Moon" => "感情・安心の感覚・心の基盤と日常の習慣",
      "Mercury" => "考え方・話し方・学びと情報のやりとり",
      "Venus" => "愛し方・好みの美意識・お金や喜びの感覚",
      "Mars" => "行動力・やる気・ここぞという場面での攻めの姿勢",
      "Jupiter" => "成長・幸運・視野の広がりと寛容さ",
      "Saturn" => "責任・忍耐・努力で積み上げる現実的な課題",
      "Uranus" => "革新・自由・変化を求める独自の感覚",
      "Neptune" => "感受性・理想・想像力と境界をこえる共感",
      "Pluto" => "深い変容・徹底する力・人生を根本から塗り替える働き",
      "Asc" => "第一印象・外に見せる姿・人生への入口の構え",
      "MC" => "社会的な到達点・天職・人前での役割",
      _ => "その天体が司る人生の領域"
   };

   /// <summary>アスペクトの性質（読み手向けトーン）。</summary>
   public static string AspectMeaning(AspectType type) => type switch
   {
      AspectType.Conjunction => "二つの力が重なり合い、まとまった一つの強い個性として表れます。長所も課題も同じ方向に出やすいため、使い方を意識すると大きな武器になります",
      AspectType.Opposition => "二つの力が向かい合い、引っぱり合いながら補い合う関係です。両極のバランスを取れると、視野の広い厚みのある持ち味になります",
      AspectType.Trine => "二つの力が無理なくかみ合い、生まれ持った才能として自然に発揮されやすい調和の関係です。当たり前にできるぶん、意識して活かすと一層伸びます",
      AspectType.Square => "二つの力がぶつかり合い、葛藤や課題となって表れやすい緊張の関係です。乗りこえる過程でこそ実力が鍛えられ、成長の原動力になります",
      AspectType.Sextile => "二つの力がほどよく刺激し合い、きっかけがあれば才能として伸びやすい好意的な関係です。一歩動くことでチャンスが開けやすくなります",
      AspectType.SemiSextile => "二つの力がゆるやかに絡み合い、少しの調整で噛み合っていく関係です。意識を向けることで持ち味として活きやすくなります",
      AspectType.Quincunx => "性質の異なる二つの力が、少しずつ歩み寄りを求められる関係です。折り合いを工夫するうちに、独自の調整力が育まれます",
      AspectType.SemiSquare => "二つの力の間に小さな摩擦が生じやすく、こまめに整えることで安定する関係です。気づいた時に手をかけると課題になりにくくなります",
      _ => "二つの力の間にゆるやかな緊張があり、調整を重ねることで持ち味へと変わっていく関係です"
   };

   /// <summary>2天体の組み合わせ別の解釈断片。
   /// 対称に引けるよう Sun → Moon → Mercury → Venus → Mars → Jupiter → Saturn → 外惑星 → Asc/MC
   /// の優先順で並べ替えて照合する。主要な組み合わせは固有文、それ以外は一般文へ帰着させる。</summary>
   public static string AspectPairNote(string keyA, string keyB)
   {
      // Ordering the keys first lets the switch below list each pair only once, in rank order,
      // while still matching callers that pass them the other way round. For example,
      // AspectPairNote("Saturn", "Mars") becomes ("Mars", "Saturn") because Mars ranks 4 and
      // Saturn ranks 6, so it hits the Mars–Saturn text. AspectPairNote("Mars", "Saturn") reaches
      // the same arm unchanged. Any new arm must be written with the lower-ranked key first, or it
      // will never match. Matching is by exact, case-sensitive strings, so "sun" does not count as
      // "Sun".
      var (first, second) = Normalize(keyA, keyB);
      // The tuple patterns compare both keys as exact strings. Only the fourteen listed pairs have
      // their own sentence. Everything else, including pairs with Uranus, Neptune, Pluto, Asc or
      // MC and a key paired with itself, goes to the discard arm. That fallback builds its text
      // from the original keyA and keyB, not the sorted pair, so the generic sentence keeps the
      // caller's order. For example, ("Pluto", "Sun") names Pluto first even though Normalize put
      // Sun first for matching.
      return (first, second) switch
      {
         ("Sun", "Moon") => "意志（太陽）と感情（月）の関係で、自分のしたいことと心地よさのバランスが人生の通奏低音になります",
         ("Sun", "Mercury") => "意志と思考が近く、自分の考えをはっきり言葉にしやすい傾向です",
         ("Sun", "Venus") => "自分らしさと愛し方・美意識が結びつき、好きなものに素直になれる傾向です",
         ("Sun", "Mars") => "意志と行動力が結びつき、決めたことを推し進める力が出やすい傾向です",
         ("Sun", "Jupiter") => "自分らしさと成長・幸運が結びつき、おおらかに広げていく力が育ちやすい傾向です",
         ("Sun", "Saturn") => "自分らしさと責任・忍耐が結びつき、努力を重ねて形にする手堅さが出やすい傾向です",
         ("Moon", "Venus") => "感情と愛し方が結びつき、情のこまやかさや人を和ませる魅力が出やすい傾向です",
         ("Moon", "Mars") => "感情と行動力が結びつき、気持ちがそのまま動きに表れやすい傾向です",
         ("Moon", "Saturn") => "感情と責任感が結びつき、気持ちを抑えて役割を優先しやすい傾向です",
         ("Venus", "Mars") => "愛し方と行動力が結びつき、情熱と魅力が人間関係に表れやすい傾向です",
         ("Mercury", "Jupiter") => "考え方と視野の広がりが結びつき、大きく構想を描く力が出やすい傾向です",
         ("Mars", "Jupiter") => "行動力と拡大の力が結びつき、思い切って挑戦する勢いが出やすい傾向です",
         ("Mars", "Saturn") => "行動力と忍耐が結びつき、地道に粘り強く取り組む力が出やすい傾向です",
         ("Jupiter", "Saturn") => "拡大と引き締めの力が結びつき、現実を踏まえて着実に広げる調整力が育ちやすい傾向です",
         _ => WesternAstroGlossary.PointJa(keyA) + "と" + WesternAstroGlossary.PointJa(keyB) + "の働きが響き合い、両者の領域に共通の色合いが出やすくなります"
      };
   }

   /// <summary>優先順位で天体キーの組を並べ替える。</summary>
   private static (string First, string Second) Normalize(string a, string b)
   {
      // Gives each known point key a fixed position: the Sun first, then the personal planets, the
      // outer planets, and finally Asc and MC. Any other string gets 99, so unknown keys always
      // sort after every known one. For example, an unlisted key paired with "MC" compares 99
      // against 11 and comes second. The function is a static local function, so it captures
      // nothing from Normalize and only turns a key into its rank.
      static int Rank(string k) => k switch
      {
         "Sun" => 0,
         "Moon" => 1,
         "Mercury" => 2,
         "Venus" => 3,
         "Mars" => 4,
         "Jupiter" => 5,
         "Saturn" => 6,
         "Uranus" => 7,
         "Neptune" => 8,
         "Pluto" => 9,
         "Asc" => 10,
         "MC" => 11,
         _ => 99
      };
      // Using <= means a tie keeps the arguments in the order they were passed. Ties happen when
      // the same key is given twice or when both keys are unlisted and rank 99. Either way, such
      // pairs never match a specific arm and fall back to the generic sentence. For a normal case,
      // ("Venus", "Moon") compares 3 with 1, so it swaps to ("Moon", "Venus"), which is the order
      // the pair switch lists.
      return Rank(a) <= Rank(b) ? (a, b) : (b, a);
   }

   /// <summary>星のバランス：元素の比重から読む気質の傾向。</summary>
   public static string ElementDominance(Element e) => e switch
   {
      Element.Fire => "火のエネルギーが目立ち、情熱的で行動が早く、直感を信じて前へ進む勢いがあります。気持ちを大事にしつつ、現実の段取りも添えると力が安定します",
      Element.Earth => "地のエネルギーが目立ち、現実的で粘り強く、こつこつ積み上げて形にする堅実さがあります。柔軟さや遊び心も取り入れると幅が広がります",
      Element.Air => "風のエネルギーが目立ち、思考が柔軟で社交的、情報やアイデアを軽やかに扱う知性があります。頭で考えるだけでなく実行に移すと成果が伴います",
      _ => "水のエネルギーが目立ち、感受性が豊かで共感力が高く、人の気持ちに寄り添う優しさがあります。自分の境界も守ると、その優しさが続きます"
   };

   /// <summary>星のバランス：元素が少ない/欠ける場合の補い方。</summary>
   public static string ElementLack(Element e) => e switch
   {
      Element.Fire => "火の要素が控えめで、自分から勢いよく動き出す場面では少し意識づけが要ります。やりたいことを言葉にして一歩動くと、流れが生まれやすくなります",
      Element.Earth => "地の要素が控えめで、計画や継続より発想や勢いが先に立ちやすい傾向です。手順や締め切りを区切ると、アイデアが形になりやすくなります",
      Element.Air => "風の要素が控えめで、考えを整理して言葉にする場面で時間がかかりやすい傾向です。書き出して客観視すると、気持ちが軽くなりやすくなります",
      _ => "水の要素が控えめで、感情に深く浸るより割り切って進むことを好む傾向です。自分や相手の気持ちに少し時間を割くと、関係が深まりやすくなります"
   };

   /// <summary>同じく際立つ質（活動：始める／不動：続ける／柔軟：合わせる）。</summary>
   public static string ModalityDominance(Modality m) => m switch
   {
      Modality.Cardinal => "活動の質が強く、自分からきっかけを作り、物事を始めて引っぱっていく推進力があります。始めた後の継続を意識すると成果がまとまります",
      Modality.Fixed => "不動の質が強く、一度決めたことを最後までやり抜く粘り強さと安定感があります。状況に応じて切り替える柔らかさも持つと、より強くなります",
      _ => "柔軟の質が強く、状況に合わせて切り替え、変化に上手に乗っていく適応力があります。軸を一つ持つと、その柔軟さが力として定まります"
   };

   /// <summary>ハウスの生活分野。</summary>
   public static string HouseTheme(int house) => house switch
   {
      1 => "自分自身・第一印象・人生への構え",
      2 => "お金・所有・才能と自分の価値",
      3 => "学び・情報・身近なコミュニケーションと移動",
      4 => "家庭・住まい・心のよりどころとルーツ",
      5 => "恋愛・趣味・創造性と自己表現",
      6 => "仕事の習慣・健康・日々の役割と奉仕",
      7 => "結婚・パートナーシップ・対人関係",
      8 => "深い結びつき・共有財・変容と継承",
      9 => "学問・遠方・理想と精神的な探究",
      10 => "天職・社会的地位・人生の到達点",
      11 => "友人・仲間・未来への希望とつながり",
      _ => "潜在意識・癒やし・見えない世界とのつながり"
   };

   /// <summary>ハウスが強調されるときの傾向文（予言ではなく傾向・性質の文）。</summary>
   public static string HouseEmphasis(int house) => house switch
   {
      1 => "自分自身をどう打ち出すかが人生の中心テーマになりやすく、主体的に動くほど運が開けやすい配置です",
      2 => "お金や才能を着実に育てることが課題になりやすく、自分の価値を大切に扱うほど安定しやすい配置です",
      3 => "学びと伝えること、人とのやりとりが活発になりやすく、知的な交流の中で力を発揮しやすい配置です",
      4 => "家庭や心のよりどころが人生の土台になりやすく、安心できる居場所を整えることが力の源になる配置です",
      5 => "恋愛・趣味・自己表現に喜びが集まりやすく、好きなことに打ち込むほどいきいきとする配置です",
      6 => "日々の仕事や健康管理にエネルギーが向きやすく、地道な積み重ねが信頼につながりやすい配置です",
      7 => "人とのパートナーシップが人生のテーマになりやすく、関わりを通して自分を磨いていく配置です",
      8 => "深い結びつきや人と分かち合うことがテーマになりやすく、ひとつのことに徹底して取り組む配置です",
      9 => "学問・理想・遠い世界への関心が強まりやすく、視野を広げる経験が成長の鍵になる配置です",
      10 => "社会での役割や到達点に意識が向きやすく、責任ある立場で力を発揮しやすい配置です",
      11 => "友人や仲間、未来への希望がテーマになりやすく、人とのつながりの中で道が開けやすい配置です",
      _ => "内面や癒やし、見えない世界への感受性が強まりやすく、静かな時間が心を整える配置です"
   };

   /// <summary>テーマ別・重視するハウス。
   /// 複数ある場合は重要度の高い順に並べる。</summary>
   public static int[] ThemeHouses(string theme) => theme switch
   {
      "恋愛" => new[] { 5, 7 },
      "結婚" => new[] { 7, 4 },
      "仕事" => new[] { 10, 6 },
      "転職" => new[] { 10, 6 },
      "健康" => new[] { 6, 1 },
      "金運" => new[] { 2, 8 },
      _ => new[] { 1, 10 }
   };

   /// <summary>テーマ別・まず見る天体。</summary>
   public static string[] ThemePoints(string theme) => theme switch
   {
      "恋愛" => new[] { "Venus", "Mars", "Moon" },
      "結婚" => new[] { "Venus", "Moon", "Saturn" },
      "仕事" => new[] { "Sun", "Mars", "Saturn" },
      "転職" => new[] { "Sun", "Mars", "Uranus" },
      "健康" => new[] { "Sun", "Moon", "Mars" },
      "金運" => new[] { "Venus", "Jupiter", "Saturn" },
      _ => new[] { "Sun", "Moon" } // その他：太陽と月
   };

   /// <summary>テーマ別にその天体が何を示すかを添える短い色付け。</summary>
   public static string PointForTheme(string key, string theme) => (key, theme) switch
   {
      ("Venus", "恋愛") => "金星はあなたの愛し方・惹かれる相手の傾向を示します",
      ("Mars", "恋愛") => "火星はアプローチの仕方・情熱の出し方を示します",
      ("Moon", "恋愛") => "月は安心できる関係の在り方・家庭的な相性の感覚を示します",
      ("Venus", "結婚") => "金星はあなたの愛し方・惹かれる相手の傾向を示します",
      ("Moon", "結婚") => "月は安心できる関係の在り方・家庭的な相性の感覚を示します",
      ("Saturn", "結婚") => "土星は約束や責任の持ち方、長く続ける関係づくりの課題を示します",
      ("Sun", "仕事") => "太陽はあなたが力を発揮しやすい役割・働く目的を示します",
      ("Mars", "仕事") => "火星は仕事での攻めどころ・推進力の出し方を示します",
      ("Saturn", "仕事") => "土星は積み上げで強くなる分野・責任ある立場での伸び方を示します",
      ("Sun", "転職") => "太陽はあなたが力を発揮しやすい役割・働く目的を示します",
      ("Mars", "転職") => "火星は仕事での攻めどころ・推進力の出し方を示します",
      ("Uranus", "転職") => "天王星は変化や独立を求める動き、新しい働き方への適性を示します",
      ("Venus", "金運") => "金星はお金や喜びの感覚、価値の置き方を示します",
      ("Jupiter", "金運") => "木星は豊かさの広がり方・チャンスの巡りを示します",
      ("Saturn", "金運") => "土星はお金との堅実な付き合い方、蓄える力の課題を示します",
      (_, "健康") => "心身のリズムと、無理をためやすい場面の目安を示します（体質の傾向であり医療診断ではありません）",
      _ => WesternAstroGlossary.PointJa(key) + "の働きがこのテーマに彩りを添えます"
   };
}
