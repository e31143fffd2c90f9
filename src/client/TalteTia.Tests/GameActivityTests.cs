/*
 * Checks GameActivity, which turns ArcaneMP log lines into the Italian details and state texts
 * used for presence. The first test drives Poll on a real logs/ArcaneMP.log. It shows that text
 * present when polling starts is not applied, that only newline-terminated lines count, and that a
 * log rewritten shorter is read again from its start. The theory passes single lines straight to
 * ApplyLine, covering menu, connection and game phases and FentarixPresence JSON.
 */
namespace TalteTia.Tests;

public class GameActivityTests
{
    /// <summary>
    /// Hundred is ten copies of the 10-character Word, so 100 characters; the long-name case passes
    /// 110 characters and expects only the first 100 kept.
    /// </summary>
    private const string Word="Abcdefghij",Hundred=Word+Word+Word+Word+Word+Word+Word+Word+Word+Word;

    [Fact]
    public void ReadsOnlyNewWholeLinesAndRereadsAShrunkLog()
    {
        string folder=Isolation.Isolate(),log=Path.Combine(folder,"logs","ArcaneMP.log");
        Directory.CreateDirectory(Path.Combine(folder,"logs"));
        File.WriteAllText(log,"[Client] [info] ArcaneMP 1.13.0\n[MainMenu] [info] front end entered\n");
        var activity=new GameActivity(folder);
        activity.Poll();
        // The lines written before the first Poll are not applied: the menu line would otherwise
        // have changed Details, and GameSeen stays false.
        Assert.False(activity.GameSeen);
        Assert.Equal("Avvio del gioco",activity.Details);

        // The second line has no newline yet, so only the version line is applied: it sets
        // GameSeen while Details keeps the starting text.
        File.AppendAllText(log,"[Client] [info] ArcaneMP 1.13.0\n[Network] [info] connection phase -> conn");
        activity.Poll();
        Assert.True(activity.GameSeen);
        Assert.Equal("Avvio del gioco",activity.Details);
        // Completing the line lets the connecting phase through on the next Poll.
        File.AppendAllText(log,"ecting\n");
        activity.Poll();
        Assert.Equal("Ingresso nel server",activity.State);

        // WriteAllText leaves the file shorter than the position already read, so Poll must start
        // again from the beginning to see this line.
        File.WriteAllText(log,"[Game] [info] loadingFinished sent\n");
        activity.Poll();
        Assert.Equal("In esplorazione",activity.State);
    }

    [Theory]
    [InlineData("[MainMenu] [info] front end entered","Nel menu principale|Scegli la tua prossima avventura")]
    [InlineData("connection phase -> authenticating","Connessione a Fentarix|Verifica dell’accesso")]
    [InlineData("connection phase -> downloading","Caricamento di Fentarix|Download delle risorse")]
    [InlineData("game phase -> world transitioning","Caricamento del mondo|Viaggio in corso")]
    [InlineData("[FentarixPresence] {\"phase\":\"loading\"}","Caricamento del mondo|Viaggio in corso")]
    [InlineData("[FentarixPresence] {\"phase\":\"characters\"}","Selezione del personaggio|La tua storia a Fentarix")]
    [InlineData("[FentarixPresence] {\"phase\":\"creator\"}","Creazione del personaggio|Una nuova storia ha inizio")]
    [InlineData("[FentarixPresence] {\"phase\":\"playing\",\"map\":\"overland\",\"characterName\":\" Elena \\t Rossi \"}","Hogwarts Legacy Roleplay|Elena Rossi nelle Highlands")]
    [InlineData("[FentarixPresence] {\"phase\":\"playing\",\"map\":\"hogwarts\",\"characterName\":\""+Hundred+Word+"\"}","Hogwarts Legacy Roleplay|"+Hundred+" a Hogwarts")]
    [InlineData("[FentarixPresence] {\"phase\":\"playing\",\"map\":\"moon\"}","Hogwarts Legacy Roleplay|Nel mondo di Fentarix")]
    [InlineData("[FentarixPresence] {\"phase\":\"playing\",\"map\":","Avvio del gioco|Preparazione in corso")]
    public void EachLineGivesItsDetailsAndState(string line,string expected)
    {
        var activity=new GameActivity(Isolation.Isolate());
        activity.ApplyLine("[Script] [info] "+line);
        // The overland case expects the name trimmed and its inner space-and-tab run reduced to
        // one space. A map other than overland or hogwarts falls back to the generic state, and
        // cut-off JSON leaves the starting texts.
        Assert.Equal(expected,activity.Details+"|"+activity.State);
    }
}
