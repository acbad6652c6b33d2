namespace TaldeRio.Launcher;

// WPF's App can't load here; ConfigurationService reads only these two preview properties.
public static class App
{
    public static bool IsStudioPreview => false;
    public static string? PreviewConfigurationPath => null;
}
