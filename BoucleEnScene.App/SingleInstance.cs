using BoucleEnScene.Core;

namespace BoucleEnScene.App;

/// <summary>
/// One running copy per user: a lock file in the data folder, held open without sharing until
/// the process exits.
/// </summary>
public static class SingleInstance
{
    private static FileStream? _lock;

    public static bool TryAcquire()
    {
        if (_lock != null) return true;
        try
        {
            Directory.CreateDirectory(AppInfo.DataDirectory);
            _lock = new FileStream(Path.Combine(AppInfo.DataDirectory, "instance.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }
}
