/*
 * Defines the launcher window, with one status label and a Gioca button. A click installs or
 * checks the bundled client, saves its path, starts it with the server address and waits up to
 * about two minutes for the game process. While the game runs it polls the log once a second,
 * shows the texts and sends them as Discord presence, then clears the presence when the game
 * exits. Closing the form cancels the pending install and waits.
 */
using System.Diagnostics;

namespace TalteTia;

internal sealed class MainForm:Form
{
    private readonly Settings _settings=Settings.Load();
    private readonly Label _status=new(){Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Text="Pronto"};
    private readonly Button _play=new(){Dock=DockStyle.Bottom,Height=40,Text="Gioca"};
    /// <summary>
    /// Cancelled on FormClosing, which ends the install and every Task.Delay in PlayAsync with an
    /// OperationCanceledException that the catch block handles.
    /// </summary>
    private readonly CancellationTokenSource _closing=new();

    internal MainForm()
    {
        Text="Fentarix";
        ClientSize=new Size(420,180);
        Controls.Add(_status);
        Controls.Add(_play);
        _play.Click+=async(_,_)=>await PlayAsync();
        FormClosing+=(_,_)=>_closing.Cancel();
    }

    private async Task PlayAsync()
    {
        // The button stays disabled for the whole run so a second click cannot start another game;
        // the finally block always enables it again.
        _play.Enabled=false;
        try
        {
            // The Progress<string> is created on the UI thread, so each install text is posted
            // back there before it sets the label.
            _settings.ClientPath=await BundledClient.EnsureInstalledAsync(new Progress<string>(text=>_status.Text=text),_closing.Token);
            _settings.Save();
            string folder=Path.GetDirectoryName(_settings.ClientPath)!;
            using var windows=new ArcaneWindows(folder);
            Process.Start(new ProcessStartInfo(_settings.ClientPath,_settings.Server){WorkingDirectory=folder,UseShellExecute=false})?.Dispose();
            _status.Text="Avvio di ArcaneMP…";
            Process? game=null;
            // Checks once a second for at most 120 tries; the assignment inside the condition
            // keeps the process found by the last check, or null.
            for(int second=0;second<120&&(game=ArcaneWindows.FindGameHost()) is null;second++)await Task.Delay(1000,_closing.Token);
            if(game is null)
            {
                _status.Text="Gioco non trovato: controlla la finestra di ArcaneMP.";
                return;
            }
            using(game)
            using(var presence=new DiscordPresence(_settings.DiscordAppId))
            {
                var activity=new GameActivity(BundledClient.DirectoryPath);
                long start=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                (string,string)? accepted=null;
                DateTime retry=DateTime.MinValue;
                while(!game.HasExited)
                {
                    activity.Poll();
                    _status.Text=activity.Details+Environment.NewLine+activity.State;
                    // A pair is sent only once the game is seen, only when it differs from the
                    // last pair Discord accepted, and not before the retry time. For example, a
                    // refusal at second 0 sets retry to second 15, so the same pair is held back
                    // for about 15 one-second passes.
                    if(activity.GameSeen&&accepted!=(activity.Details,activity.State)&&DateTime.UtcNow>=retry)
                    {
                        if(await presence.SetAsync(activity.Details,activity.State,start,_settings.PresenceImageKey,"Fentarix","Entra nel Discord",_settings.DiscordUrl))
                            accepted=(activity.Details,activity.State);
                        else retry=DateTime.UtcNow.AddSeconds(15);
                    }
                    await Task.Delay(1000,_closing.Token);
                }
                await presence.ClearAsync();
            }
            _status.Text="Pronto";
        }
        catch(Exception ex)
        {
            // Any failure, cancellation included, is written to the launcher log and its message
            // is shown in the label.
            LauncherLog.Write(ex.ToString());
            _status.Text=ex.Message;
        }
        finally
        {
            _play.Enabled=true;
        }
    }
}
