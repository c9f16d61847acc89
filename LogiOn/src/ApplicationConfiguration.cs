namespace LogiOn;

/// <summary>What the .NET 6+ SDK generates for WinForms apps, written out for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
