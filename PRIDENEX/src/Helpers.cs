namespace PRIDENEX;

internal static class Helpers
{
    /// <summary>A model is either a packed file or an unpacked folder, so either counts.</summary>
    public static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);
}
