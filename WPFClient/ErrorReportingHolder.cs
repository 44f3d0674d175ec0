using Mindscape.Raygun4Net;

/// <summary>
/// The program's error-reporting client.
/// </summary>
static class ErrorReportingHolder
{
    public static readonly RaygunClient Client = new RaygunClient();
}
