// Stand-in for the ArcaneMP client's launcher: gives its native siblings the run bit (zip extraction drops it),
// runs MafiaHubUpdater.exe and waits for it, then starts ArcaneMPClient.dll with the server address and exits.
using System.Diagnostics;
using System.IO;

static class ArcaneMPLauncher
{
    static void Main(string[] args)
    {
        string folder=Path.GetDirectoryName(typeof(ArcaneMPLauncher).Assembly.Location);
        foreach(string file in new[]{"MafiaHubUpdater.exe","ArcaneMPClient.dll"})
            Process.Start("chmod","+x \""+Path.Combine(folder,file)+"\"").WaitForExit();
        Process.Start(new ProcessStartInfo(Path.Combine(folder,"MafiaHubUpdater.exe")){UseShellExecute=false}).WaitForExit();
        Process.Start(new ProcessStartInfo(Path.Combine(folder,"ArcaneMPClient.dll"),args.Length>0?args[0]:""){UseShellExecute=false});
    }
}
