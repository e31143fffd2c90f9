/*
 * Sets Discord rich presence over Discord's local IPC named pipes. Every message is a frame made
 * of two Int32 values, opcode then body length in the machine's byte order, followed by a UTF-8
 * JSON body. SetAsync connects lazily: it tries pipes 0 to 9 and performs the handshake, then
 * sends SET_ACTIVITY with a fresh nonce and waits for the acknowledgement that matches it. Any
 * failure is logged and the pipe is dropped, so the next call reconnects from scratch. ClearAsync
 * sends a null activity and always drops the pipe afterward.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace TalteTia;

internal sealed class DiscordPresence:IDisposable
{
    private readonly string _appId;
    private readonly string _pipePrefix;
    private NamedPipeClientStream? _pipe;

    /// <summary>
    /// A null or blank app id becomes empty, which turns Enabled off so SetAsync and ClearAsync do
    /// nothing.
    /// </summary>
    public DiscordPresence(string appId,string pipePrefix="discord-ipc-") { _appId=(appId??"").Trim(); _pipePrefix=pipePrefix; }
    public bool Enabled=>_appId.Length>0;
    private async Task<bool> ConnectAsync()
    {
        // The first pipe index that connects within 700 ms and answers the handshake with opcode 1
        // and evt READY is kept.
        for(int index=0;index<10;index++)
        {
            NamedPipeClientStream? pipe=null;
            try
            {
                pipe=new NamedPipeClientStream(".",_pipePrefix+index,PipeDirection.InOut,PipeOptions.Asynchronous);
                using var timeout=new CancellationTokenSource(700);
                await pipe.ConnectAsync(timeout.Token);
                // The field is set before the handshake because WriteAsync and ReadAsync work on
                // _pipe rather than on a parameter.
                _pipe=pipe;
                await WriteAsync(0,JsonSerializer.Serialize(new{v=1,client_id=_appId}));
                var response=await ReadAsync();
                using var doc=JsonDocument.Parse(response.json);
                if(response.opcode==1 && doc.RootElement.TryGetProperty("evt",out var evt) && evt.GetString()=="READY") return true;
                LauncherLog.Write("Discord handshake was rejected");
            }
            catch{}
            // This is reached after a rejected handshake or any exception, so each failed index is
            // closed before the next one is tried.
            pipe?.Dispose();
            _pipe=null;
        }
        return false;
    }
    private async Task WriteAsync(int opcode,string json)
    {
        byte[] body=Encoding.UTF8.GetBytes(json);
        byte[] frame=new byte[8+body.Length];
        BitConverter.GetBytes(opcode).CopyTo(frame,0);
        BitConverter.GetBytes(body.Length).CopyTo(frame,4);
        body.CopyTo(frame,8);
        await _pipe!.WriteAsync(frame);
        await _pipe.FlushAsync();
    }
    private async Task<(int opcode,string json)> ReadAsync()
    {
        // One 3-second timeout covers the header and the body together, not each read separately.
        using var timeout=new CancellationTokenSource(3000);
        byte[] header=new byte[8];
        await ReadFullyAsync(header,timeout.Token);
        int opcode=BitConverter.ToInt32(header,0);
        int length=BitConverter.ToInt32(header,4);
        // The declared length is capped at 1,000,000 bytes so that a bad header cannot force a
        // huge allocation.
        if(length<0||length>1000000)throw new InvalidDataException("Risposta Discord non valida");
        byte[] body=new byte[length];
        await ReadFullyAsync(body,timeout.Token);
        return (opcode,Encoding.UTF8.GetString(body));
    }
    private async Task ReadFullyAsync(byte[] buffer,CancellationToken token)
    {
        int read=0;
        while(read<buffer.Length)
        {
            int n=await _pipe!.ReadAsync(buffer.AsMemory(read),token);
            // A zero-byte read means the other end closed the pipe.
            if(n==0)throw new EndOfStreamException();
            read+=n;
        }
    }
    private void Drop()
    {
        try{_pipe?.Dispose();}catch{}
        _pipe=null;
    }

    private async Task ReadAcknowledgementAsync(string nonce)
    {
        // Up to 32 frames are read. Pings (opcode 3) are echoed back as opcode 4, a close frame
        // (opcode 2) raises an error, and frames carrying another nonce are skipped.
        for(int attempt=0;attempt<32;attempt++) // ACKs can be interleaved with heartbeats on slow systems.
        {
            var (opcode,json)=await ReadAsync();
            if(opcode==3)await WriteAsync(4,json);
            else if(opcode==2)throw new IOException("Discord ha chiuso la connessione RPC");
            else if(opcode==1)
            {
                using var doc=JsonDocument.Parse(json);
                var root=doc.RootElement;
                if(!root.TryGetProperty("nonce",out var acknowledged) || acknowledged.GetString()!=nonce)continue;
                if(root.TryGetProperty("evt",out var evt) && evt.GetString()=="ERROR")
                {
                    string? message=root.TryGetProperty("data",out var data)&&data.TryGetProperty("message",out var text)?text.GetString():"Errore RPC";
                    throw new IOException("Discord: "+message);
                }
                // Setting and clearing both send SET_ACTIVITY, so this one check confirms either
                // request.
                if(!root.TryGetProperty("cmd",out var cmd) || cmd.GetString()!="SET_ACTIVITY")throw new IOException("Risposta RPC Discord inattesa");
                return;
            }
        }
        throw new IOException("Nessuna conferma RPC Discord ricevuta");
    }
    public async Task<bool> SetAsync(string details,string state,long startUnix,string largeImage,string largeText,string buttonLabel,string buttonUrl)
    {
        if(!Enabled)return false;
        try
        {
            // A pipe that was dropped or has broken is rebuilt here before anything is sent.
            if(_pipe is null || !_pipe.IsConnected)
                if(!await ConnectAsync()) return false;
            var activity=new Dictionary<string,object?>{["type"]=0,["name"]="Fentarix",["details"]=details,["state"]=state,
                ["timestamps"]=new{start=startUnix},["assets"]=new{large_image=largeImage,large_text=largeText}};
            // A button is added only when both its label and its URL are non-blank.
            if(!string.IsNullOrWhiteSpace(buttonLabel)&&!string.IsNullOrWhiteSpace(buttonUrl))
                activity["buttons"]=new[]{new{label=buttonLabel,url=buttonUrl}};
            string nonce=Guid.NewGuid().ToString();
            var payload=new Dictionary<string,object?>{["cmd"]="SET_ACTIVITY",["args"]=new Dictionary<string,object?>{["pid"]=Environment.ProcessId,["activity"]=activity},["nonce"]=nonce};
            await WriteAsync(1,JsonSerializer.Serialize(payload));
            await ReadAcknowledgementAsync(nonce);
            return true;
        }
        catch(Exception ex)
        {
            LauncherLog.Write("Discord activity rejected or unavailable: "+ex.Message);
            Drop(); return false;
        }
    }
    public async Task ClearAsync()
    {
        // If no connection was ever made, there is no presence on Discord to clear.
        if(!Enabled || _pipe is null || !_pipe.IsConnected) return;
        try
        {
            string nonce=Guid.NewGuid().ToString();
            var payload=new Dictionary<string,object?>{["cmd"]="SET_ACTIVITY",["args"]=new Dictionary<string,object?>{["pid"]=Environment.ProcessId,["activity"]=null},["nonce"]=nonce};
            await WriteAsync(1,JsonSerializer.Serialize(payload));
            await ReadAcknowledgementAsync(nonce);
        }
        catch{}
        // The pipe is dropped even after a successful clear, so the next SetAsync opens a new
        // connection.
        Drop();
    }
    public void Dispose()=>Drop();
}
