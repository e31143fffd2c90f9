/*
 * Checks Settings.Load. With no file it gives the default server; with a file it keeps the user's
 * server, client path and Discord URL but puts back the built-in DiscordAppId and
 * PresenceImageKey. A saved change comes back on the next load.
 */
namespace TalteTia.Tests;

public class SettingsTests
{
    [Fact]
    public void LoadKeepsTheUserValuesButPutsBackTheAppIdentity()
    {
        string folder=Path.Combine(Isolation.Isolate(),"config","Fentarix");
        Assert.Equal("203.0.113.10:27015",Settings.Load().Server);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder,"launcher.json"),
            "{\"Server\":\"127.0.0.1:27015\",\"ClientPath\":\"/c/ArcaneMPLauncher.exe\",\"DiscordUrl\":\"https://discord.gg/f\",\"DiscordAppId\":\"9\",\"PresenceImageKey\":\"k\"}");
        var settings=Settings.Load();
        Assert.Equal("127.0.0.1:27015|/c/ArcaneMPLauncher.exe|https://discord.gg/f|YOUR_DISCORD_APP_ID|fentarix",
            string.Join("|",settings.Server,settings.ClientPath,settings.DiscordUrl,settings.DiscordAppId,settings.PresenceImageKey));

        settings.Server="127.0.0.1:27016";
        settings.Save();
        Assert.Equal("127.0.0.1:27016",Settings.Load().Server);
    }
}
