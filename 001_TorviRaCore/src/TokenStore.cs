namespace TorviRa.Core;

/// <summary>Keeps the sign-in token between launches, in a file in the app's folder.</summary>
public static class TokenStore
{
    private static string TokenFile => Path.Combine(AppData.Folder, "token.txt");

    /// <summary>The saved token, or null when there is none or it can't be read.</summary>
    public static string? Load()
    {
        try { return File.Exists(TokenFile) && File.ReadAllText(TokenFile).Trim() is { Length: > 0 } token ? token : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Saves the token for the next launch.</summary>
    public static void Save(string token)
    {
        Directory.CreateDirectory(AppData.Folder);
        File.WriteAllText(TokenFile, token);
    }

    /// <summary>Forgets the token; a file that can't be removed is left for the next sign-in to replace.</summary>
    public static void Clear()
    {
        try { File.Delete(TokenFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
