using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using FreeRedis;
using Newtonsoft.Json;

public class ImClientOptions
{
    public RedisClient Redis { get; set; }
    /// <summary>The servers that tokens point to, host:port each.</summary>
    public string[] Servers { get; set; }
    /// <summary>The web backend that group chats are posted to, host:port.</summary>
    public string AuthServer { get; set; }
    public string PathMatch { get; set; } = "/ws";
}

public class ImServerOptions : ImClientOptions
{
    /// <summary>This server's own address, host:port.</summary>
    public string Server { get; set; }
}

/// <summary>
/// The caller's side of the server: tokens for a connection, group membership and publishing
/// messages on the channel that every server subscribes to.
/// </summary>
public class ImClient
{
    private static readonly HttpClient _http = new HttpClient();

    protected RedisClient _redis;
    protected string[] _servers;
    protected string _redisPrefix;
    protected string _pathMatch;
    protected string _authserver;

    public ImClient(ImClientOptions options)
    {
        _redis = options.Redis;
        _servers = options.Servers;
        _pathMatch = options.PathMatch;
        _authserver = options.AuthServer;
        // Every key and channel starts with this, so servers on another path share nothing.
        _redisPrefix = "wsim" + _pathMatch.Replace('/', '_');
    }

    /// <summary>
    /// Stores a short-lived token for the client and returns the address it connects to.
    /// clientMetaData is JSON holding userid, nick and fromdevice.
    /// </summary>
    public string PrevConnectServer(Guid clientId, string clientMetaData)
    {
        string server = _servers[(clientId.GetHashCode() & int.MaxValue) % _servers.Length];
        string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        _redis.Set(_redisPrefix + "Token" + token, JsonConvert.SerializeObject((clientId, clientMetaData)), 10);
        return $"ws://{server}{_pathMatch}?token={token}";
    }

    public void SendMessage(Guid senderClientId, Guid[] receiveClientIds, object message, bool receipt)
    {
        _redis.Publish(_redisPrefix + "Server_server", JsonConvert.SerializeObject((senderClientId, receiveClientIds, JsonConvert.SerializeObject(message), receipt)));
    }

    public void JoinChan(Guid clientId, string userid, string fromdevice, string chan)
    {
        using (RedisClient.PipelineHook pipe = _redis.StartPipe())
        {
            pipe.HSet(_redisPrefix + "Chan" + chan + "-" + fromdevice, userid, clientId.ToString());
            pipe.SAdd(_redisPrefix + "ChanList" + userid + "-" + fromdevice, chan);
            pipe.EndPipe();
        }
    }

    public void LeaveChan(Guid clientId, string userid, string fromdevice, string[] chans)
    {
        if (chans.Length == 0)
        {
            return;
        }
        using (RedisClient.PipelineHook pipe = _redis.StartPipe())
        {
            foreach (string chan in chans)
            {
                pipe.HDel(_redisPrefix + "Chan" + chan + "-" + fromdevice, userid);
            }
            pipe.SRem(_redisPrefix + "ChanList" + userid + "-" + fromdevice, chans);
            pipe.EndPipe();
        }
    }

    /// <summary>The group's members on that device: userid to clientId.</summary>
    public Dictionary<string, string> GetChanAll(string chan, string fromdevice)
    {
        return _redis.HGetAll(_redisPrefix + "Chan" + chan + "-" + fromdevice);
    }

    public string[] GetChanListByClientId(string userid, string fromdevice)
    {
        return _redis.SMembers(_redisPrefix + "ChanList" + userid + "-" + fromdevice);
    }

    /// <summary>The userid whose clientId this is among the members, "" when none.</summary>
    public string GetKeyByValue(string chan, string fromdevice, string clientId, Dictionary<string, string> members)
    {
        return members.FirstOrDefault(a => a.Value == clientId).Key ?? "";
    }

    /// <summary>Sends data as the body of an HTTP request and puts the answer's text in result.</summary>
    public static void SendResult(string url, string contentType, string data, ref string result, string method)
    {
        using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url))
        {
            request.Content = new StringContent(data, Encoding.UTF8, string.IsNullOrEmpty(contentType) ? "application/json" : contentType);
            using (HttpResponseMessage response = _http.Send(request))
            using (StreamReader reader = new StreamReader(response.Content.ReadAsStream()))
            {
                result = reader.ReadToEnd();
            }
        }
    }
}

/// <summary>The calls a caller (the web app) makes, over one ImClient.</summary>
public static class ImHelper
{
    private static ImClient _client;

    public static void Initialization(ImClientOptions options)
    {
        _client = new ImClient(options);
    }

    public static string PrevConnectServer(Guid clientId, string clientMetaData) => _client.PrevConnectServer(clientId, clientMetaData);

    public static void JoinChan(Guid clientId, string userid, string fromdevice, string chan) => _client.JoinChan(clientId, userid, fromdevice, chan);

    public static void SendMessage(Guid senderClientId, Guid[] receiveClientIds, object message, bool receipt) => _client.SendMessage(senderClientId, receiveClientIds, message, receipt);
}
