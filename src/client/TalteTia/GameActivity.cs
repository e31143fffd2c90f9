/*
 * Tails the game's *.log files in the client directory and its logs subfolder and turns engine
 * lines into Italian Details and State text for the presence. The constructor records each
 * existing file's current length as a starting offset, so only lines written afterward count. Poll
 * reads the bytes added since the last poll and holds back any unfinished last line until its
 * newline arrives, then passes each complete line to ApplyLine. Later matching lines overwrite
 * earlier ones, and GameSeen flips once the client's banner line appears.
 */
using System.Text.Json;

namespace TalteTia;

internal sealed class GameActivity
{
    private readonly string _directory;
    internal bool GameSeen{get;private set;}
    /// <summary>
    /// These are byte offsets taken from the stream position; _partials holds the text after the
    /// last newline for each file.
    /// </summary>
    private readonly Dictionary<string,long> _offsets=new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string,string> _partials=new(StringComparer.OrdinalIgnoreCase);
    internal string Details{get;private set;}="Avvio del gioco";
    internal string State{get;private set;}="Preparazione in corso";

    internal GameActivity(string directory)
    {
        _directory=directory;
        // Only an engine line emitted after OUR game process was found is attributable to Fentarix.
        foreach(string file in LogFiles())try{_offsets[file]=new FileInfo(file).Length;}catch{}
    }

    /// <summary>
    /// Folders that are missing or cannot be read are skipped silently.
    /// </summary>
    private IEnumerable<string> LogFiles()
    {
        foreach(string folder in new[]{_directory,Path.Combine(_directory,"logs")})
        {
            string[] files;
            try{files=Directory.GetFiles(folder,"*.log");}catch{continue;}
            foreach(string file in files)yield return file;
        }
    }

    internal void Poll()
    {
        // Files are handled oldest-write first, so lines from the most recently written file are
        // applied last and win.
        foreach(string file in LogFiles().OrderBy(File.GetLastWriteTimeUtc))
        {
            try
            {
                using var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
                // A file that appeared after construction has no baseline, so it is read from
                // offset 0.
                long offset=_offsets.GetValueOrDefault(file);
                if(stream.Length<offset){offset=0;_partials.Remove(file);} // A fresh session appended below our baseline.
                if(stream.Length==offset)continue;
                // Only the last 512 KiB is read. For example, if the file grew by 2 MiB, reading
                // starts at length minus 524,288 bytes, and the held-back fragment is discarded
                // because the new start may fall mid-line.
                if(stream.Length-offset>512*1024)
                {
                    offset=stream.Length-512*1024;
                    _partials.Remove(file);
                }
                stream.Position=offset;
                using var reader=new StreamReader(stream);
                string chunk=_partials.GetValueOrDefault(file)+reader.ReadToEnd();
                _offsets[file]=stream.Position;
                var lines=chunk.Split('\n');
                // This last piece is the text after the final newline, which is empty when the
                // chunk ends with one; it is kept for the next poll.
                _partials[file]=lines[^1];
                foreach(string line in lines.Take(lines.Length-1))
                    ApplyLine(line.TrimEnd('\r'));
            }
            catch{}
        }
    }

    internal void ApplyLine(string line)
    {
        // This check is separate from the phase chain below and is never reset once set.
        if(line.Contains("[Client] [info] ArcaneMP ",StringComparison.Ordinal))GameSeen=true;
        // Only the first matching substring in this chain applies to a given line.
        if(line.Contains("[MainMenu] [info] front end entered",StringComparison.Ordinal))
            Set("Nel menu principale","Scegli la tua prossima avventura");
        else if(line.Contains("connection phase -> connecting",StringComparison.Ordinal))
            Set("Connessione a Fentarix","Ingresso nel server");
        else if(line.Contains("connection phase -> authenticating",StringComparison.Ordinal))
            Set("Connessione a Fentarix","Verifica dell’accesso");
        else if(line.Contains("connection phase -> downloading",StringComparison.Ordinal))
            Set("Caricamento di Fentarix","Download delle risorse");
        else if(line.Contains("game phase -> world transitioning",StringComparison.Ordinal))
            Set("Caricamento del mondo","Viaggio in corso");
        else if(line.Contains("loadingFinished sent",StringComparison.Ordinal))
            Set("Nel mondo di Fentarix","In esplorazione");

        // A JSON presence marker is handled in addition to the chain above, so on the same line
        // its result overrides the chain's.
        int marker=line.IndexOf("[FentarixPresence] ",StringComparison.Ordinal);
        if(marker<0)return;
        try
        {
            using var document=JsonDocument.Parse(line[(marker+"[FentarixPresence] ".Length)..]);
            var root=document.RootElement;
            // A missing "phase" property throws KeyNotFoundException, and a non-string value
            // throws InvalidOperationException; the filter at the end swallows both. An unknown
            // phase leaves the text unchanged.
            string phase=root.GetProperty("phase").GetString()??"";
            switch(phase)
            {
                case "loading":
                    Set("Caricamento del mondo","Viaggio in corso");
                    break;
                case "characters":
                    Set("Selezione del personaggio","La tua storia a Fentarix");
                    break;
                case "creator":
                    Set("Creazione del personaggio","Una nuova storia ha inizio");
                    break;
                case "playing":
                    string place=root.TryGetProperty("map",out JsonElement map)?map.GetString()??"none":"none";
                    string location=place switch
                    {
                        "hogsmeade"=>"a Hogsmeade",
                        "hogwarts"=>"a Hogwarts",
                        "overland"=>"nelle Highlands",
                        "dungeon"=>"in un sotterraneo",
                        "sanctuary"=>"nel vivaio",
                        _=>"nel mondo di Fentarix"
                    };
                    // Runs of whitespace collapse to single spaces, so "  Anna   Rossi " becomes
                    // "Anna Rossi".
                    string name=string.Join(" ",(root.TryGetProperty("characterName",out JsonElement character)?character.GetString()??"":"")
                        .Split(default(char[]),StringSplitOptions.RemoveEmptyEntries));
                    if(name.Length>100)name=name[..100];
                    // Without a name, the location is capitalised, so "a Hogwarts" becomes "A
                    // Hogwarts".
                    Set("Hogwarts Legacy Roleplay",name.Length>0?name+" "+location:char.ToUpperInvariant(location[0])+location[1..]);
                    break;
            }
        }
        catch(Exception ex) when(ex is JsonException or InvalidOperationException or KeyNotFoundException){}
    }

    private void Set(string details,string state)
    {
        Details=details;
        State=state;
    }
}
