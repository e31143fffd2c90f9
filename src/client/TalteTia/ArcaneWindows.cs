/*
 * Hides the updater and launcher windows of the bundled client while they run. The constructor
 * starts a 50 ms timer, and each tick enumerates top-level windows. A window is hidden only if it
 * is visible, has the exact patcher class name, and its process runs one of two named executables
 * from the client directory; each hidden handle is stored with its process id. Reveal stops the
 * timer and shows those windows again, and Dispose calls Reveal. FindGameHost is a separate static
 * lookup for an "Unreal"-class window whose process runs from the bundled client directory.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace TalteTia;

internal sealed class ArcaneWindows : IDisposable
{
    private delegate bool EnumWindowsCallback(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsCallback callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, StringBuilder name, int count);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    private readonly string _clientDirectory;
    private readonly Dictionary<IntPtr,int> _hidden=new();
    /// <summary>
    /// Tick events come through the Windows Forms message loop, so the instance has to be created
    /// on a thread that runs one or HideWindows never fires.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer=new(){Interval=50};

    internal ArcaneWindows(string clientDirectory)
    {
        _clientDirectory=Path.GetFullPath(clientDirectory);
        _timer.Tick+=(_,_)=>HideWindows();
        _timer.Start();
    }

    private void HideWindows()
    {
        EnumWindows((window,_)=>
        {
            if(!IsWindowVisible(window))return true;
            var cls=new StringBuilder(256);
            GetClassName(window,cls,cls.Capacity);
            if(cls.ToString()!="MafiaHubPatcherWindowV2")return true;
            GetWindowThreadProcessId(window,out uint pid);
            try
            {
                // If the process has exited or its main module cannot be read, an exception is
                // thrown; the empty catch below then skips this window for the current tick only.
                using var process=Process.GetProcessById((int)pid);
                string? path=process.MainModule?.FileName;
                if(path is null||!string.Equals(Path.GetDirectoryName(path),_clientDirectory,StringComparison.OrdinalIgnoreCase))return true;
                string name=Path.GetFileName(path);
                if(!name.Equals("MafiaHubUpdater.exe",StringComparison.OrdinalIgnoreCase)
                   &&!name.Equals("ArcaneMPLauncher.exe",StringComparison.OrdinalIgnoreCase))return true;
                // The process id is kept with the handle so that Reveal can detect a handle that
                // the system has since given to another process.
                _hidden[window]=(int)pid;
                ShowWindow(window,0); // SW_HIDE
            }
            catch{}
            // Returning true keeps EnumWindows going, so every matching window is hidden in a
            // single pass.
            return true;
        },IntPtr.Zero);
    }

    internal static Process? FindGameHost()
    {
        Process? found=null;
        EnumWindows((window,_)=>
        {
            var cls=new StringBuilder(256);
            GetClassName(window,cls,cls.Capacity);
            if(!cls.ToString().Contains("Unreal",StringComparison.OrdinalIgnoreCase))return true;
            GetWindowThreadProcessId(window,out uint pid);
            try
            {
                // This is not wrapped in using because a matching process is handed back to the
                // caller; a process that does not match is disposed just below.
                var process=Process.GetProcessById((int)pid);
                string? path=process.MainModule?.FileName;
                if(path is not null&&string.Equals(Path.GetDirectoryName(path),BundledClient.DirectoryPath,StringComparison.OrdinalIgnoreCase))
                {
                    found=process; // Ours, visible or hidden: stop looking.
                    return false;
                }
                process.Dispose();
            }
            catch{}
            return true;
        },IntPtr.Zero);
        // This is null when no window matches, and the caller is responsible for disposing the
        // returned Process.
        return found;
    }

    internal void Reveal()
    {
        _timer.Stop();
        foreach(var (window,pid) in _hidden)
        {
            GetWindowThreadProcessId(window,out uint current);
            if(current==pid&&IsWindow(window))ShowWindow(window,5); // SW_SHOW
        }
        _hidden.Clear();
    }

    public void Dispose()
    {
        Reveal();
        _timer.Dispose();
    }
}
