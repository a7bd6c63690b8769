namespace CalvoRio.Tests;

internal static class TestFiles
{
    /// <summary>Writes the text to a new file in the temp folder and returns its path.</summary>
    internal static string WriteTemp(string text, string extension)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
        File.WriteAllText(path, text);
        return path;
    }
}
