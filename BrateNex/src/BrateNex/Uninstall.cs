namespace BrateNex;

/// <summary>
/// `--cleanup`, which the installer runs when the program is removed: it deletes what the program itself left for
/// this user — the data folder with settings, history, the vault key and the licence, and the downloaded updates.
/// The program's files, the models and the registry entries belong to the installer, which removes them itself.
/// </summary>
public static class Uninstall
{
    public static int Run(string[] args)
    {
        // Updater keeps every download, its log and its result under this folder.
        string updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), "HELIBOT");
        int failed = 0;
        foreach (string folder in new[] { Storage.Folder, updates })
            try
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // The rest is still removed; what stays is named, and the exit code tells the installer.
                Console.Error.WriteLine($"Nepodařilo se odstranit {folder}: {error.Message}");
                failed++;
            }
        return failed == 0 ? 0 : 1;
    }
}
