/*
 * The JSON files behind the report layout, cockpit note and mail template stores (report-layout.json,
 * cockpit-notes.json and mail-templates.json in the app's data folder). A missing file reads as
 * the defaults: the standard chapter order, no notes, the built-in mail templates. An unreadable
 * layout or template file reads as the defaults too, while an unreadable note file is an error,
 * so that saving a note never overwrites notes it could not read. Each save rewrites the whole
 * file, creating its folder.
 */
using FortuneKit.Application;

namespace WesternAstroPro.Application.Operations;

/// <summary>鑑定書レイアウト設定の保存先。</summary>
public sealed class JsonReportLayoutStore(string path) : IReportLayoutStore
{
    public ReportLayoutSettings Load() => JsonFile.ReadOr(path, new ReportLayoutSettings());

    public void Save(ReportLayoutSettings settings) => JsonFile.Write(path, settings);
}

/// <summary>メール鑑定の定型文の保存先。</summary>
public sealed class JsonMailTemplateStore(string path) : IMailTemplateStore
{
    public static MailTemplateSet Defaults { get; } = new(
        "{customerName} 様\n\nこのたびは「{category}」のメール鑑定をお申し込みいただき、誠にありがとうございます。\n出生図（ホロスコープ）から読み解いた内容をお届けいたします。",
        "最後までお読みいただき、ありがとうございました。\nご不明な点や、さらに深めたいテーマがございましたら、お気軽にご返信ください。\n{customerName} 様の毎日が実り多いものとなりますよう、心よりお祈り申し上げます。",
        "※本鑑定は西洋占星術にもとづく傾向の読み解きであり、将来の出来事を断定するものではありません。医療・法律・投資などのご判断は、それぞれの専門家にご相談ください。");

    public MailTemplateSet Load() => JsonFile.ReadOr(path, Defaults);

    public void Save(MailTemplateSet templates) => JsonFile.Write(path, templates);
}

/// <summary>ライブ鑑定コックピットのメモ（顧客IDごと）の保存先。</summary>
public sealed class JsonCockpitNoteStore(string path) : ICockpitNoteStore
{
    private readonly Lock _gate = new();

    public IReadOnlyList<CockpitNoteEntry> Load(string customerId)
    {
        lock (_gate)
        {
            return ReadAll().GetValueOrDefault(customerId) ?? [];
        }
    }

    public void Append(string customerId, CockpitNoteEntry entry) => Change(customerId, notes => notes.Add(entry));

    /// <summary>Replaces the entry with the same EntryId; an unknown id changes nothing.</summary>
    public void Update(string customerId, CockpitNoteEntry entry) => Change(customerId, notes =>
    {
        var index = notes.FindIndex(n => n.EntryId == entry.EntryId);
        if (index >= 0)
        {
            notes[index] = entry;
        }
    });

    public void Delete(string customerId, string entryId) => Change(customerId, notes => notes.RemoveAll(n => n.EntryId == entryId));

    public void DeleteAll(string customerId) => Change(customerId, notes => notes.Clear());

    private Dictionary<string, List<CockpitNoteEntry>> ReadAll() => JsonFile.Read<Dictionary<string, List<CockpitNoteEntry>>>(path) ?? [];

    private void Change(string customerId, Action<List<CockpitNoteEntry>> change)
    {
        lock (_gate)
        {
            var all = ReadAll();
            var notes = all.GetValueOrDefault(customerId) ?? [];
            change(notes);
            if (notes.Count == 0)
            {
                all.Remove(customerId);
            }
            else
            {
                all[customerId] = notes;
            }

            JsonFile.Write(path, all);
        }
    }
}
