/*
 * Keeps launcher settings as JSON in roaming AppData\Fentarix\launcher.json. Load falls back to
 * defaults when the file is missing, unreadable or invalid. After a successful load it overwrites
 * DiscordAppId and PresenceImageKey with built-in values, so the stored values for those two are
 * ignored. Save writes indented JSON and ignores any failure.
 */
using System.Text.Json;

namespace TalteTia;

internal sealed class Settings
{
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Fentarix","launcher.json");
    public static Settings Load()
    {
        try
        {
            if(File.Exists(FilePath))
            {
                // A file containing just null yields new defaults, and properties absent from the
                // JSON keep their initializer values.
                Settings loaded=JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
                loaded.DiscordAppId="YOUR_DISCORD_APP_ID";
                loaded.PresenceImageKey="fentarix";
                return loaded;
            }
        }
        catch { }
        return new Settings();
    }
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath,JsonSerializer.Serialize(this,new JsonSerializerOptions{WriteIndented=true}));
        }
        catch { }
    }
    public string Server{get;set;}="203.0.113.10:27015";
    public string ClientPath{get;set;}="";
    public string DiscordUrl{get;set;}="https://discord.gg/YOUR_INVITE_CODE";
    public string DiscordAppId{get;set;}="YOUR_DISCORD_APP_ID";
    public string PresenceImageKey{get;set;}="fentarix";
}
