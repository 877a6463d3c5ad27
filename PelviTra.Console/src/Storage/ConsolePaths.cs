namespace PelviTra.Console.Storage;

/// <summary>The user's own console folder, for what outlives one run (logs, the device identity).</summary>
internal static class ConsolePaths
{
    private const string FolderName = "PelviTra";

    /// <summary>Throws InvalidOperationException when no user profile folder can be resolved.</summary>
    public static string PathOf(string name)
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        if (string.IsNullOrWhiteSpace(root))
            root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
        if (string.IsNullOrWhiteSpace(root))
            throw new InvalidOperationException("Kullanıcı profili klasörü bulunamadı.");
        return Path.Combine(root, FolderName, name);
    }
}
