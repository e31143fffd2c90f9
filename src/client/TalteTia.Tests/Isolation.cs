/*
 * Provides shared test helpers. Isolate gives each test a fresh temporary root and points the
 * per-user data and config folders into it, WaitFor polls a condition, and DiscordStandIn runs the
 * stub Discord process and queues each line it prints. Parallel runs are turned off for the
 * assembly because Isolate changes process-wide environment variables that every test depends on.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

[assembly:CollectionBehavior(DisableTestParallelization=true)]

namespace TalteTia.Tests;

internal static class Isolation
{
    // Mono reads XDG_DATA_HOME and XDG_CONFIG_HOME for LocalApplicationData and ApplicationData at each call.
    internal static string Isolate()
    {
        string root=Path.Combine(Path.GetTempPath(),"taltetia-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // The other tests then find launcher data under root/data and launcher.json under
        // root/config.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",Path.Combine(root,"data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",Path.Combine(root,"config"));
        return root;
    }

    internal static void WaitFor(Func<bool> condition)
    {
        // The condition is checked every 100 ms, and a TimeoutException is thrown once 60 seconds
        // pass without it holding.
        for(var deadline=DateTime.UtcNow.AddSeconds(60);!condition();Thread.Sleep(100))
            if(DateTime.UtcNow>deadline)throw new TimeoutException();
    }
}

// The Discord stand-in of stubs/, built by build.sh; each line it prints is an activity it received.
internal sealed class DiscordStandIn:IDisposable
{
    private readonly Process _process;
    internal readonly BlockingCollection<string> Lines=new();

    internal DiscordStandIn(string pipe)
    {
        // The path climbs six folders up from the test output folder, so it depends on where the
        // build places the test assembly.
        string stub=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../../../../stubs/bin/DiscordStub.exe");
        _process=Process.Start(new ProcessStartInfo("mono",$"\"{stub}\" {pipe}"){UseShellExecute=false,RedirectStandardOutput=true})!;
        // Output arrives on another thread; the BlockingCollection hands lines to the test thread
        // in order, and a null Data, which marks the end of output, is skipped.
        _process.OutputDataReceived+=(_,e)=>{if(e.Data!=null)Lines.Add(e.Data);};
        _process.BeginOutputReadLine();
        // The startup banner is not an activity, and waiting for it means the pipe exists before
        // any client connects.
        Next(); // It listens.
    }

    /// <summary>
    /// Waits up to 30 seconds for the next line.
    /// </summary>
    internal string Next()=>Lines.TryTake(out string? line,30000)?line:throw new TimeoutException("Discord stand-in silent");

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
