namespace MsfsTelemetry;

internal static class UpdateChecker
{
    /// <summary>The version of MTL.exe, as text.</summary>
    public static string CurrentVersionText => typeof(UpdateChecker).Assembly.GetName().Version!.ToString(3);
}
