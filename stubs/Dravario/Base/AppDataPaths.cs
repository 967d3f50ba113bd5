// Stand-in for the maker's Dravario.Base.Utils AppDataPaths: per-user application data locations.
namespace Dravario.Base.Utils;

public static class AppDataPaths
{
    /// <summary>The user's application-data folder / app / file; creates the app folder.</summary>
    public static string ForApp(string app, string file)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), app);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, file);
    }
}
