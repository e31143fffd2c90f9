using System.Text.Json;

namespace TalteTia.Tests;

public class DiscordPresenceTests
{
    [Fact]
    public async Task SendsTheActivityLogsARefusalAndClears()
    {
        string root=Isolation.Isolate(),prefix="taltetia-"+Guid.NewGuid().ToString("N")+"-";
        using var discord=new DiscordStandIn(prefix+"0");
        // A blank app id leaves the presence disabled, and SetAsync returns false.
        using(var disabled=new DiscordPresence(" ",prefix))
        {
            Assert.False(disabled.Enabled);
            Assert.False(await disabled.SetAsync("Nascosto","Nascosto",1,"fentarix","Fentarix","Entra","https://discord.gg/x"));
        }
        using var presence=new DiscordPresence("123",prefix);
        Task<bool> Send(string url)=>presence.SetAsync("Nel mondo di Fentarix","In esplorazione",1796958070,"fentarix","Fentarix","Entra",url);
        Assert.True(await Send("https://discord.gg/x"));
        var activity=JsonDocument.Parse(discord.Next()).RootElement;
        var button=activity.GetProperty("buttons")[0];
        Assert.Equal("Nel mondo di Fentarix|In esplorazione|1796958070|fentarix|Fentarix|Entra|https://discord.gg/x",string.Join("|",
            activity.GetProperty("details"),activity.GetProperty("state"),activity.GetProperty("timestamps").GetProperty("start"),
            activity.GetProperty("assets").GetProperty("large_image"),activity.GetProperty("assets").GetProperty("large_text"),
            button.GetProperty("label"),button.GetProperty("url")));

        Assert.False(await Send("ftp://discord.gg/x"));
        Assert.Contains("Discord activity rejected",File.ReadAllText(Path.Combine(root,"data","Fentarix","logs","launcher.log")));
        discord.Next();

        Assert.True(await Send("https://discord.gg/x"));
        discord.Next();
        await presence.ClearAsync();
        Assert.Equal("null",discord.Next());
    }
}
