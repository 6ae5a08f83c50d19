namespace FileServer.App;

// SKELETON: compiles only; the desktop app issue fills it in.
public static class StartupLog
{
    public static string FilePath => "";
    public static void Write(string message) { }
    public static void WriteException(string context, Exception exception) { }
}
