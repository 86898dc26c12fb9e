namespace ObleNor.Tests;

/// <summary>
/// Rows of the stand-ins' data files, to compare answers with.
/// </summary>
public static class StubData
{
    public static List<string[]> Rows(string file)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "ObleNor.sln")))
            dir = dir.Parent;
        return File.ReadLines(Path.Combine(dir.FullName, "stubs", "ObleNor.Stubs", "data", file))
            .Skip(1).Where(l => l.Length > 0).Select(l => l.Split(',')).ToList();
    }
}
