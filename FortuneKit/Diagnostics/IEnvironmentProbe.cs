/*
 * Reads the facts about this PC that the first-run diagnostics report: the OS, whether it is
 * 64-bit, the CPU cores, the memory, and the app's data folder with its free disk space and
 * whether the app may write there.
 */
namespace FortuneKit.Diagnostics;

/// <summary>この PC の実行環境を調べる。</summary>
public interface IEnvironmentProbe
{
    EnvironmentSnapshot Probe();
}

/// <summary>診断時点の実行環境。</summary>
public sealed record EnvironmentSnapshot(
    string OsDescription,
    bool Is64BitOperatingSystem,
    int ProcessorCount,
    long TotalMemoryBytes,
    string DataFolder,
    long FreeDiskBytes,
    bool DataFolderWritable);
