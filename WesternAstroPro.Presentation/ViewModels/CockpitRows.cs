/*
 * Rows of the live cockpit: one section of the reading (heading and body) and one saved note
 * with the line the history list shows.
 */
namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>コックピットに出す鑑定読解の章。</summary>
public sealed record CockpitReadingSection(string Heading, string Body);

/// <summary>鑑定メモ履歴の一行（保存内容と一覧の表示文）。</summary>
public sealed record CockpitNoteListItem(string EntryId, DateTimeOffset SavedAt, string Theme, int ElapsedSeconds, string Text, string DisplayText);
