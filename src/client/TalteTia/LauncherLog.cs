/*
 * Appends timestamped lines to LocalAppData\Fentarix\logs\launcher.log, creating the folder on
 * every call; if writing fails, the message is silently lost.
 */
namespace TalteTia;

internal static class LauncherLog
{
    internal static void Write(string message)
    {
        try
        {
            string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Fentarix","logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder,"launcher.log"),$"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch{}
    }
}
