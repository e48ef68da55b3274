namespace BrateNex;

/// <summary>
/// The user's own data: settings, chat history, the vault key and the licence, in one per-user folder
/// (%APPDATA%\HELIBOT on Windows, the matching folder elsewhere).
/// </summary>
public static partial class Storage
{
    /// <summary>
    /// Read at every use, not once, so the folder follows the user profile the process runs under. Not verified:
    /// on a fresh profile the parent may not exist yet, and writing creates it.
    /// </summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
        Environment.SpecialFolderOption.DoNotVerify), "HELIBOT");
}
