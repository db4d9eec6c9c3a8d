namespace TalnoTra;

/// <summary>What the .NET 6+ generator writes for a Windows Forms app, for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
