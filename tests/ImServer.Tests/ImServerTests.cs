/*
 * Runs the server in-process against a real Redis on localhost and checks what connecting,
 * closing, private and group messages, and unread counters leave in Redis and on the sockets.
 * BackEnd starts the app once for the test class on path /wstest and points the static ImHelper at
 * the same path, so tokens and published messages reach that app. Each test builds its userids,
 * groups and cids from NewId, so tests that share the Redis instance read separate keys.
 * Publishing returns before the server acts, so tests wait with Eventually or with a receive
 * timeout.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FreeRedis;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The program as it runs, on its own path and so its own Redis prefix, and a real Redis.</summary>
public sealed class BackEnd : IAsyncLifetime
{
    /// <summary>
    /// Prefix is what ImClient derives from PathMatch "/wstest": "wsim" plus "/wstest" with '/'
    /// replaced by '_', giving "wsim_wstest".
    /// </summary>
    public const string Server = "127.0.0.1:6101", AuthServer = "127.0.0.1:6102", Prefix = "wsim_wstest";
    public readonly RedisClient Redis = new RedisClient("127.0.0.1:6379");
    private WebApplication _app;

    public async Task InitializeAsync()
    {
        // The settings are passed as command-line configuration overrides. AuthServer is the
        // address where GroupMessageIsPostedToTheWebBackend opens its listener.
        _app = Program.Build(new[] { "--urls=http://" + Server, "--ImServer:Server=" + Server, "--ImServer:AuthServer=" + AuthServer, "--ImServer:PathMatch=/wstest" });
        await _app.StartAsync();
        ImHelper.Initialization(new ImClientOptions { Redis = Redis, Servers = new[] { Server }, PathMatch = "/wstest" });
    }

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        Redis.Dispose();
    }
}

public class ImServerTests : IClassFixture<BackEnd>
{
    private readonly RedisClient _redis;

    public ImServerTests(BackEnd backEnd)
    {
        _redis = backEnd.Redis;
    }

    /// <summary>
    /// Eight hex characters from a fresh Guid keep this run's keys apart from those of other tests.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 8);

    private static async Task<ClientWebSocket> Connect(Guid clientId, string userid)
    {
        // fromdevice is always "pc", which is why every per-device key the tests build ends in
        // "-pc".
        string url = ImHelper.PrevConnectServer(clientId, JsonConvert.SerializeObject(new { userid, nick = "nick" + userid, fromdevice = "pc" }));
        ClientWebSocket ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(url), CancellationToken.None);
        return ws;
    }

    /// <summary>
    /// Makes a single read of at most 4096 bytes. If nothing arrives within 5 seconds, the
    /// cancellation throws and the test fails.
    /// </summary>
    private static async Task<string> Receive(WebSocket ws)
    {
        byte[] buffer = new byte[4096];
        using CancellationTokenSource timeout = new CancellationTokenSource(5000);
        WebSocketReceiveResult result = await ws.ReceiveAsync(buffer, timeout.Token);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms intervals, about 5 seconds in all, then checks once more so
    /// that a condition which never holds fails the assert.
    /// </summary>
    private static void Eventually(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
        {
            Thread.Sleep(50);
        }
        Assert.True(condition());
    }

    /// <summary>
    /// ToUserID carries the group name. The content "text " + cid lets tests match lastcontentchan
    /// against the message they sent.
    /// </summary>
    private static object ChanMsg(string opetype, string senderuserid, string chan, string cid, long timestamp) => new
    {
        type = "chanmsg", opetype, fromdevice = "pc", SenderUserID = senderuserid, senderNick = "nick" + senderuserid,
        ToUserID = chan, cid, timestamp, msg = new { content = "text " + cid },
    };

    private string MemberList(string userid) => BackEnd.Prefix + "MemberList" + userid + "-pc";

    private string Offline(string userid) => BackEnd.Prefix + "Offlinemsg" + userid + "-pc";

    /// <summary>Sends a group message and waits until it stands in the last receiver's queue.</summary>
    private void SendChan(Guid[] receivers, string lastUserid, object message, long timestamp)
    {
        // Guid.Empty is the sender. The wait ends when the message's timestamp appears as a field
        // in lastUserid's offline queue.
        ImHelper.SendMessage(Guid.Empty, receivers, message, false);
        Eventually(() => _redis.HExists(Offline(lastUserid), timestamp.ToString()));
    }

    [Fact]
    public async Task ConnectRegistersTheDeviceAndReplaysStoredMessagesOldestFirst()
    {
        Guid clientId = Guid.NewGuid();
        string userid = NewId();
        // The newer entry is written first, so receiving "first" before "second" shows that replay
        // follows the timestamp field and not write order.
        _redis.HSet(Offline(userid), "1700000000002", "second");
        _redis.HSet(Offline(userid), "1700000000001", "first");

        using ClientWebSocket ws = await Connect(clientId, userid);

        Assert.Equal("first", await Receive(ws));
        Assert.Equal("second", await Receive(ws));
        // Per-device state sits in the "-pc" hash. Nick and fromdevice sit in the user-level hash
        // without the suffix, and Online maps the clientId to "1".
        var device = _redis.HGetAll(MemberList(userid));
        Assert.Equal(clientId.ToString(), device["clientID"]);
        Assert.Equal("1", device["status"]);
        Assert.Equal(userid, device["userid"]);
        Assert.NotEmpty(device["LatestLoginDate"]);
        Assert.Equal("nick" + userid, _redis.HGet(BackEnd.Prefix + "MemberList" + userid, "nick"));
        Assert.Equal("pc", _redis.HGet(BackEnd.Prefix + "MemberList" + userid, "fromdevice"));
        Assert.Equal("1", _redis.HGet(BackEnd.Prefix + "Online", clientId.ToString()));
    }

    [Fact]
    public async Task RequestsWithoutAValidTokenAreNotAccepted()
    {
        // Covers a request with no query at all and one carrying a token that was never stored.
        // Both handshakes are expected to fail with WebSocketException.
        foreach (string query in new[] { "", "?token=" + NewId() })
        {
            using ClientWebSocket ws = new ClientWebSocket();
            await Assert.ThrowsAsync<WebSocketException>(() => ws.ConnectAsync(new Uri("ws://" + BackEnd.Server + "/wstest" + query), CancellationToken.None));
        }
    }

    [Fact]
    public async Task CloseOrADroppedConnectionMarksTheDeviceOfflineAndLeavesItsGroups()
    {
        // The close handshake, and a connection that drops without one.
        foreach (Func<ClientWebSocket, Task> end in new Func<ClientWebSocket, Task>[]
        {
            ws => ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None),
            ws => { ws.Abort(); return Task.CompletedTask; },
        })
        {
            Guid clientId = Guid.NewGuid();
            string userid = NewId(), chan = NewId();
            using ClientWebSocket ws = await Connect(clientId, userid);
            // Joining after connecting gives the device a ChanList set and a Chan hash entry,
            // which the end of the connection must clear.
            ImHelper.JoinChan(clientId, userid, "pc", chan);

            await end(ws);

            // Only the ChanList key is polled. The checks that follow run once, so they expect the
            // other keys to be updated by the time ChanList is gone.
            Eventually(() => !_redis.Exists(BackEnd.Prefix + "ChanList" + userid + "-pc"));
            Assert.False(_redis.HExists(BackEnd.Prefix + "Chan" + chan + "-pc", userid));
            var device = _redis.HGetAll(MemberList(userid));
            Assert.Equal("0", device["status"]);
            Assert.NotEmpty(device["LatestLogoutDate"]);
            // After the device goes offline its clientID field is removed, and status becomes "0"
            // with a LatestLogoutDate.
            Assert.False(device.ContainsKey("clientID"));
            Assert.False(_redis.HExists(BackEnd.Prefix + "Online", clientId.ToString()));
        }
    }

    [Fact]
    public async Task CloseCompletesForADeviceWithStoredMessagesAfterItSentAFrame()
    {
        string userid = NewId();
        _redis.HSet(Offline(userid), "1700000000001", "stored");
        using ClientWebSocket ws = await Connect(Guid.NewGuid(), userid);
        Assert.Equal("stored", await Receive(ws));

        // Sends a frame after the stored message is replayed, then closes with a 5-second limit.
        // CloseAsync throws if the handshake does not complete in time.
        await ws.SendAsync(Encoding.UTF8.GetBytes("heartbeat"), WebSocketMessageType.Text, true, CancellationToken.None);
        using CancellationTokenSource timeout = new CancellationTokenSource(5000);
        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token);

        Eventually(() => _redis.HGet(MemberList(userid), "status") == "0");
    }

    [Fact]
    public async Task PrivateMessageReachesTheReceiverAndTheListedSender()
    {
        Guid sender = Guid.NewGuid(), receiver = Guid.NewGuid();
        string senderUserid = NewId(), receiverUserid = NewId(), cid = NewId();
        using ClientWebSocket senderWs = await Connect(sender, senderUserid);
        using ClientWebSocket receiverWs = await Connect(receiver, receiverUserid);

        // The receiver list includes the sender, so both sockets are expected to get the message.
        // Each one is checked by its cid.
        ImHelper.SendMessage(sender, new[] { receiver, sender }, new
        {
            type = "privatemsg", opetype = "add", fromdevice = "pc", SenderUserID = senderUserid,
            ToUserID = receiverUserid, cid, timestamp = 1700000000001, msg = new { content = "hi" },
        }, false);

        Assert.Equal(cid, JObject.Parse(await Receive(receiverWs))["cid"]);
        Assert.Equal(cid, JObject.Parse(await Receive(senderWs))["cid"]);
    }

    [Fact]
    public void GroupMessageKeepsCountersAndATenEntryQueue()
    {
        Guid sender = Guid.NewGuid(), member = Guid.NewGuid();
        string senderUserid = NewId(), memberUserid = NewId(), chan = NewId();
        ImHelper.JoinChan(sender, senderUserid, "pc", chan);
        ImHelper.JoinChan(member, memberUserid, "pc", chan);
        Guid[] receivers = { sender, member };

        SendChan(receivers, memberUserid, ChanMsg("add", senderUserid, chan, "c1", 1700000000001), 1700000000001);

        // The member's unread count rises to "1", but the sender gets no count for its own
        // message.
        Assert.Equal("1", _redis.HGet(MemberList(memberUserid), "unreadchan" + chan));
        Assert.False(_redis.HExists(MemberList(senderUserid), "unreadchan" + chan));
        foreach (string userid in new[] { senderUserid, memberUserid })
        {
            Assert.Equal("text c1", _redis.HGet(MemberList(userid), "lastcontentchan" + chan));
            Assert.Equal("nick" + senderUserid, _redis.HGet(MemberList(userid), "lastuserchan" + chan));
            Assert.NotEmpty(_redis.HGet(MemberList(userid), "onetimestampunreadchan" + chan));
            Assert.True(_redis.HExists(Offline(userid), "1700000000001"));
        }
        // After a single message the queue is not full, so no unreadmarkchan field is written yet.
        Assert.False(_redis.HExists(MemberList(memberUserid), "unreadmarkchan" + chan));

        // Ten more messages make eleven in all. The member's queue keeps 10 entries, so the oldest
        // one is evicted and unreadmarkchan is set to "1".
        for (long timestamp = 1700000000002; timestamp <= 1700000000011; timestamp++)
        {
            SendChan(receivers, memberUserid, ChanMsg("add", senderUserid, chan, "c" + timestamp, timestamp), timestamp);
        }

        Assert.Equal(10, _redis.HLen(Offline(memberUserid)));
        Assert.False(_redis.HExists(Offline(memberUserid), "1700000000001"));
        Assert.Equal("1", _redis.HGet(MemberList(memberUserid), "unreadmarkchan" + chan));
    }

    /// <summary>Joins one member to a new group and stores queued group messages numbered 1 to count.</summary>
    private (Guid, string, string) MemberWithQueue(int count)
    {
        Guid member = Guid.NewGuid();
        string userid = NewId(), chan = NewId();
        ImHelper.JoinChan(member, userid, "pc", chan);
        for (int i = 1; i <= count; i++)
        {
            // Each queued entry is a serialized group message whose field is its timestamp and
            // whose cid is "cid" + i + "x".
            _redis.HSet(Offline(userid), (1700000000000 + i).ToString(), JsonConvert.SerializeObject(ChanMsg("add", "other", chan, "cid" + i + "x", 1700000000000 + i)));
        }
        return (member, userid, chan);
    }

    [Fact]
    public void RevokeRemovesTheQueuedEntriesOfItsCid()
    {
        var (member, userid, chan) = MemberWithQueue(2);

        // The revoke names cid1x, so entry 1 goes. The revoke itself is stored at 1700000000003,
        // which is why the queue still holds 2 entries.
        SendChan(new[] { member }, userid, ChanMsg("revoke", "other", chan, "cid1x", 1700000000003), 1700000000003);

        Assert.False(_redis.HExists(Offline(userid), "1700000000001"));
        Assert.True(_redis.HExists(Offline(userid), "1700000000002"));
        Assert.Equal(2, _redis.HLen(Offline(userid)));
    }

    [Fact]
    public void RevokeOnAFullQueueEvictsNothing()
    {
        var (member, userid, chan) = MemberWithQueue(10);

        // The queue starts with 10 entries. Removing cid5x and adding the revoke keeps the count
        // at 10, so entry 1 stays and no unreadmarkchan is written.
        SendChan(new[] { member }, userid, ChanMsg("revoke", "other", chan, "cid5x", 1700000000011), 1700000000011);

        Assert.Equal(10, _redis.HLen(Offline(userid)));
        Assert.True(_redis.HExists(Offline(userid), "1700000000001"));
        Assert.False(_redis.HExists(Offline(userid), "1700000000005"));
        Assert.False(_redis.HExists(MemberList(userid), "unreadmarkchan" + chan));
    }

    [Fact]
    public async Task GroupMessageIsPostedToTheWebBackend()
    {
        var (member, userid, chan) = MemberWithQueue(0);
        object message = ChanMsg("add", "other", chan, NewId(), 1700000000001);
        using HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://" + BackEnd.AuthServer + "/");
        listener.Start();

        ImHelper.SendMessage(Guid.Empty, new[] { member }, message, false);

        string body;
        HttpListenerContext context;
        // Other tests' group messages post to the same address, so posts are read and discarded
        // until one body equals this message's JSON. WaitAsync throws if no post arrives within 5
        // seconds.
        do
        {
            context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(5));
            body = new StreamReader(context.Request.InputStream).ReadToEnd();
            context.Response.Close();
        } while (body != JsonConvert.SerializeObject(message));
        Assert.Equal("POST", context.Request.HttpMethod);
        Assert.Equal("/SvrProcess.ashx?MethodName=LyauiAddChat", context.Request.RawUrl);
    }

    [Fact]
    public void UnreadCountersReadStoredNegativeAndMissingValues()
    {
        // An ImServer is built directly on "/wscounters", so its prefix is "wsim_wscounters",
        // matching the key built on the next line.
        ImServer server = new ImServer(new ImServerOptions { Redis = _redis, Servers = new[] { BackEnd.Server }, PathMatch = "/wscounters" });
        string userid = NewId(), key = "wsim_wscountersMemberList" + userid + "-pc";
        var counters = new (string, Func<string, int>)[]
        {
            ("unreadchan", chan => server.GetUnreadChanMsgs(userid, chan, "pc")),
            ("deleteunreadchan", chan => server.GetDeleteUnreadChanMsgs(userid, chan, "pc")),
            ("deleteatunreadchan", chan => server.GetDeleteATUnreadChanMsgs(userid, chan, "pc")),
        };
        // For each counter, a stored 3 reads back as 3. A stored -2 reads as 0 and is rewritten to
        // "0", and a missing field reads as 0.
        foreach (var (field, read) in counters)
        {
            _redis.HSet(key, field + "stored", 3);
            _redis.HSet(key, field + "negative", -2);
            Assert.Equal(3, read("stored"));
            Assert.Equal(0, read("negative"));
            Assert.Equal("0", _redis.HGet(key, field + "negative"));
            Assert.Equal(0, read("missing"));
        }
        // The timestamp getter returns the stored string unchanged, or "" when the field is
        // missing.
        _redis.HSet(key, "onetimestampunreadchanstored", "1700000000001");
        Assert.Equal("1700000000001", server.GetOnetimestampUnreadChanMsgs(userid, "stored", "pc"));
        Assert.Equal("", server.GetOnetimestampUnreadChanMsgs(userid, "missing", "pc"));
    }
}
