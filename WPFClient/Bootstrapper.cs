using System.Diagnostics;

/// <summary>
/// Where the program's notifications go: notifications.log beside the program.
/// </summary>
static class Bootstrapper
{
    public static void Initialize()
    {
        Trace.AutoFlush = true;
        Trace.Listeners.Add(new TextWriterTraceListener("notifications.log"));
    }

    public static void ShowNotification(string title, string message)
    {
        Trace.WriteLine(message, title);
    }
}
