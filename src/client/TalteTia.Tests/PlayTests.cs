using System.Runtime.InteropServices;
using System.Text;

namespace TalteTia.Tests;

public class PlayTests
{
    private delegate bool EnumWindowsCallback(IntPtr window,IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsCallback callback,IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll",CharSet=CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window,StringBuilder name,int count);

    /// <summary>
    /// Walks every top-level window and reports whether any window of class MafiaHubPatcherWindowV2
    /// exists and is not visible; returning true from the callback keeps the enumeration going.
    /// </summary>
    private static bool PatcherHidden()
    {
        bool hidden=false;
        EnumWindows((window,_)=>
        {
            var name=new StringBuilder(256);
            GetClassName(window,name,name.Capacity);
            hidden|=name.ToString()=="MafiaHubPatcherWindowV2"&&!IsWindowVisible(window);
            return true;
        },IntPtr.Zero);
        return hidden;
    }

    [Fact]
    public void GiocaInstallsStartsTheGameAndShowsItsPresenceUntilItEnds()
    {
        string root=Isolation.Isolate(),session=Path.Combine(root,"session.log");
        Directory.CreateDirectory(Path.Combine(root,"config","Fentarix"));
        File.WriteAllText(Path.Combine(root,"config","Fentarix","launcher.json"),"{\"Server\":\"127.0.0.1:27015\"}");
        File.WriteAllText(session,"[Client] [info] ArcaneMP 1.13.0\n[Script] [info] [FentarixPresence] {\"phase\":\"playing\",\"map\":\"hogwarts\",\"characterName\":\"Elena\"}\n");
        Environment.SetEnvironmentVariable("ARCANEMP_SESSION",session);
        using var discord=new DiscordStandIn("discord-ipc-0");
        MainForm? form=null;
        using var shown=new ManualResetEventSlim();
        // The form's message loop must run on the STA thread that created it, which is why every
        // later access to its controls goes through form.Invoke.
        var thread=new Thread(()=>
        {
            form=new MainForm();
            form.Shown+=(_,_)=>shown.Set();
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(shown.Wait(30000));
        // Single also asserts that the form holds exactly one button and one label.
        var play=form!.Controls.OfType<Button>().Single();
        var status=form.Controls.OfType<Label>().Single();
        form.Invoke(new Action(play.PerformClick));

        var received=new List<string>();
        bool patcherHidden=false,statusShown=false;
        Isolation.WaitFor(()=>
        {
            form.Invoke(new Action(()=>
            {
                // The flags are ORed so that a state seen on any single pass stays recorded even
                // if it changes later.
                patcherHidden|=PatcherHidden();
                statusShown|=status.Text.Contains("Elena a Hogwarts");
            }));
            while(discord.Lines.TryTake(out string? line))received.Add(line);
            return received.LastOrDefault()=="null";
        });
        Assert.True(patcherHidden);
        Assert.True(statusShown);
        // The line before the null is the last activity sent, and it must carry the Elena at
        // Hogwarts state.
        Assert.Contains("\"Elena a Hogwarts\"",received[received.Count-2]);
        // PlayAsync enables the button again only in its finally block, so this waits for the
        // whole run to end before the log is read.
        Isolation.WaitFor(()=>(bool)form.Invoke(new Func<bool>(()=>play.Enabled)));
        Assert.Contains("server 127.0.0.1:27015",File.ReadAllText(Path.Combine(root,"data","Fentarix","client","logs","ArcaneMP.log")));
        form.Invoke(new Action(form.Close));
        thread.Join();
    }
}
