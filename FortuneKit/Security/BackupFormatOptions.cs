/*
 * Names one app's backup format: the format id written at the head of every backup file and
 * checked on restore, the purpose text mixed into the backup key (so it differs from any other key
 * taken from the same secret), and the prefix of the backup file names.
 */
namespace FortuneKit.Security;

/// <summary>バックアップ形式（形式ID・鍵の用途名・ファイル名の接頭辞）。</summary>
public sealed record BackupFormatOptions(string FormatId, string KeyPurpose, string FilePrefix);
