// Stand-in for the Discord client's local RPC: serves the pipe discord-ipc-0 (or the name given) with frames of an
// 8-byte header (opcode, body length) and a JSON body; answers the handshake, pings and SET_ACTIVITY, printing each activity.
using System;
using System.IO;
using System.IO.Pipes;
using System.Json;
using System.Text;

static class DiscordStub
{
    static void Main(string[] args)
    {
        string name=args.Length>0?args[0]:"discord-ipc-0";
        var pipe=new NamedPipeServerStream(name,PipeDirection.InOut,1);
        Console.WriteLine("Discord stand-in on "+name);
        while(true)
        {
            pipe.WaitForConnection();
            try{while(Answer(pipe));}catch(IOException){}
            pipe.Disconnect();
        }
    }

    static bool Answer(Stream pipe)
    {
        byte[] header=Read(pipe,8);
        int opcode=BitConverter.ToInt32(header,0);
        string json=Encoding.UTF8.GetString(Read(pipe,BitConverter.ToInt32(header,4)));
        if(opcode==3)
        {
            Write(pipe,4,json);
            return true;
        }
        // Any frame with opcode 1 is answered as SET_ACTIVITY whatever its cmd, unlike Discord,
        // which acts on the cmd field.
        if(opcode!=0&&opcode!=1)return false;
        var request=(JsonObject)JsonValue.Parse(json);
        if(opcode==0)
        {
            // Any non-empty client_id completes the handshake here, whereas Discord checks the id
            // against a registered application.
            if(!request.ContainsKey("client_id")||string.IsNullOrEmpty((string)request["client_id"]))return false;
            Write(pipe,1,"{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1}}");
            return true;
        }
        JsonValue activity=request["args"].ContainsKey("activity")?request["args"]["activity"]:null;
        var answer=new JsonObject{{"cmd","SET_ACTIVITY"},{"nonce",request["nonce"]},{"data",activity}};
        Uri url;
        if(activity!=null&&activity.ContainsKey("buttons"))
            foreach(JsonValue button in activity["buttons"])
                if(!Uri.TryCreate((string)button["url"],UriKind.Absolute,out url)||(url.Scheme!="http"&&url.Scheme!="https"))
                {
                    answer["evt"]="ERROR";
                    answer["data"]=new JsonObject{{"code",4000},{"message","child \"activity\" fails because [child \"buttons\" fails: url must be http or https]"}};
                }
        Console.WriteLine(activity==null?"null":activity.ToString());
        Write(pipe,1,answer.ToString());
        return true;
    }

    static byte[] Read(Stream pipe,int count)
    {
        var buffer=new byte[count];
        for(int read=0,n;read<count;read+=n)
            if((n=pipe.Read(buffer,read,count-read))==0)throw new EndOfStreamException();
        return buffer;
    }

    static void Write(Stream pipe,int opcode,string json)
    {
        byte[] body=Encoding.UTF8.GetBytes(json);
        pipe.Write(BitConverter.GetBytes(opcode),0,4);
        pipe.Write(BitConverter.GetBytes(body.Length),0,4);
        pipe.Write(body,0,body.Length);
        pipe.Flush();
    }
}
