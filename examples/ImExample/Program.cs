// A caller's side through ImHelper: give a device its connection, join it to a group, send a
// message. The Redis and server addresses come from the back end's src/appsettings.json.
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using FreeRedis;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Reads the ImServer section of the appsettings.json copied next to the executable. PathMatch sets
// both the URL path of each token and, inside ImClient, the Redis key prefix.
JToken settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))["ImServer"];
using RedisClient redis = new RedisClient((string)settings["Redis"]);
// Every ImHelper call goes through the static client created here, so this must run first. With
// one server listed, every clientId maps to that server.
ImHelper.Initialization(new ImClientOptions { Redis = redis, Servers = new[] { (string)settings["Server"] }, PathMatch = (string)settings["PathMatch"] });

switch (args.FirstOrDefault())
{
    case "connect":
        // Arguments are clientId, userid, nick and fromdevice. The returned URL carries a token
        // that is stored in Redis with a 10-second lifetime.
        string url = ImHelper.PrevConnectServer(Guid.Parse(args[1]), JsonConvert.SerializeObject(new { userid = args[2], nick = args[3], fromdevice = args[4] }));
        using (ClientWebSocket ws = new ClientWebSocket())
        {
            await ws.ConnectAsync(new Uri(url), CancellationToken.None);
            Console.WriteLine("connected as " + args[3]);
            byte[] buffer = new byte[4096];
            WebSocketReceiveResult result;
            // Prints each read as UTF-8 until the server sends a close frame. A read holds at most
            // 4096 bytes, so a longer message prints in pieces.
            while ((result = await ws.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
            {
                Console.WriteLine(Encoding.UTF8.GetString(buffer, 0, result.Count));
            }
        }
        break;
    case "join":
        ImHelper.JoinChan(Guid.Parse(args[1]), args[2], args[3], args[4]);
        break;
    case "send":
        // Receivers are comma-separated GUIDs. The JSON is parsed and then serialized again inside
        // SendMessage, and no receipt is asked for.
        ImHelper.SendMessage(Guid.Parse(args[1]), args[2].Split(',').Select(Guid.Parse).ToArray(), JObject.Parse(args[3]), false);
        break;
    default:
        Console.WriteLine("connect CLIENTID USERID NICK FROMDEVICE | join CLIENTID USERID FROMDEVICE GROUP | send SENDERID RECEIVERID[,RECEIVERID...] MESSAGEJSON");
        break;
}
