using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using FreeRedis;

internal class ImServer : ImClient
{
	private const int BufferSize = 4096;

	private ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ImServerClient>> _clients = new ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ImServerClient>>();
    protected string _server { get; set;}

	public ImServer(ImServerOptions options)
		: base(options)
    {
        try
        {
            _server = options.Server;
            _redis.Subscribe(_redisPrefix + "Server_server", RedisSubScribleMessage);
            _redis.Subscribe(_redisPrefix + "MsgArrived", MsgArrived);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

	internal async Task Acceptor(HttpContext context, Func<Task> next)
	{
        string userid = "";
        string nick = "";
        string fromdevice = "";

        WebSocketReceiveResult result = null;

        WebSocket socket;
        try
        {
            Console.WriteLine("["+ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +"]:--Acceptor 开始");
            if (context.WebSockets.IsWebSocketRequest)
			{
				string token = context.Request.Query["token"];
				string socketnum = context.Request.Query["socketReconnectNum"];
                Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]:--获取token");
                // A WebSocket request without a token just returns without accepting; a token with
                // no Redis entry throws and is handled by the outer catch.
                if (string.IsNullOrEmpty(token))
				{
					return;
				}
				string token_value = _redis.Get(_redisPrefix + "Token" + token);
				if (string.IsNullOrEmpty(token_value))
				{
					throw new Exception("授权错误[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]：用户需通过 ImHelper.PrevConnectServer 获得包含 token 的连接");
				}
				// The token value is JSON for a (Guid, string) tuple: the client id and a second
				// JSON object that must hold userid, nick and fromdevice, or the indexer throws.
				var jsonValue = JsonConvert.DeserializeObject<(Guid, string)>(token_value);
                Guid clientId = jsonValue.Item1;
				string cdata = jsonValue.Item2;
				var clientMetaData = JsonConvert.DeserializeObject<ConcurrentDictionary<string, object>>(cdata);

				userid = clientMetaData["userid"].ToString();
                nick = clientMetaData["nick"].ToString();
                fromdevice = clientMetaData["fromdevice"].ToString();
                socket = await context.WebSockets.AcceptWebSocketAsync();
                Console.WriteLine(string.Format("[{0}]:{1}--{2}上线了 [IP:{3},端口:{4},线程ID为{5}]", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), nick, clientId, context.Connection.RemoteIpAddress.ToString(), context.Connection.RemotePort.ToString(), Thread.CurrentThread.ManagedThreadId));
                ImServerClient im = new ImServerClient(socket, clientId, context.Connection.RemoteIpAddress.ToString(), context.Connection.RemotePort.ToString());
                ConcurrentDictionary<Guid, ImServerClient> wslist = _clients.GetOrAdd(clientId, cliid => new ConcurrentDictionary<Guid, ImServerClient>());
				Guid newid = Guid.NewGuid();
				// A fresh Guid per socket lets one client id hold several live connections; the
				// same key removes exactly this socket on close.
				wslist.TryAdd(newid, im);

                //登记终端连接状态
                using (RedisClient.PipelineHook pipe = _redis.StartPipe())
                {
                    // The per-device hash key is prefix + "MemberList" + userid + "-" +
                    // fromdevice, e.g. "MemberList42-pc"; every reader and writer below builds the
                    // same string, so the separator must not change alone.
                    pipe.HSet(_redisPrefix + "MemberList" + clientMetaData["userid"] + "-" + clientMetaData["fromdevice"], "clientID", clientId);
                    pipe.HSet(_redisPrefix + "MemberList" + clientMetaData["userid"] + "-" + clientMetaData["fromdevice"], "status", "1");
                    pipe.HSet(_redisPrefix + "MemberList" + clientMetaData["userid"] + "-" + clientMetaData["fromdevice"], "userid", clientMetaData["userid"]);
                    pipe.HSet(_redisPrefix + "MemberList" + clientMetaData["userid"] + "-" + clientMetaData["fromdevice"], "LatestLoginDate", new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString());
                    // Every field from the token data is also copied to the per-user hash (no
                    // device suffix), so the last login of any device overwrites shared fields.
                    foreach (KeyValuePair<string, object> keyValuePair in clientMetaData)
                    {
                        pipe.HSet(_redisPrefix + "MemberList" + clientMetaData["userid"], keyValuePair.Key, keyValuePair.Value);
                    }
                    // Each accepted socket adds one to this client id's online count; the matching
                    // decrement runs on close, so a second device or tab makes the count 2, not 1.
                    pipe.HIncrBy(_redisPrefix + "Online", clientId.ToString(), 1L);
                    pipe.EndPipe();
                }

                try
                {
                    string key = string.Format("{0}Offlinemsg{1}-{2}", _redisPrefix, clientMetaData["userid"], clientMetaData["fromdevice"]);
 
                    // Offline messages are stored with their timestamp string as the hash field,
                    // so ordering by key replays them oldest first as long as the timestamps have
                    // the same number of digits.
                    string[] offlineMsgList = _redis.HGetAll(key).Select(a => (a.Key, a.Value)).OrderBy(a => a.Key)
                        .Select(u => u.Value).ToArray();

                    // Replay runs before the receive loop starts, so stored messages reach the
                    // device before anything relayed later on this socket.
                    foreach (string offlineMsg in offlineMsgList)
                    {
                        ArraySegment<byte> arraySegment = new ArraySegment<byte>(Encoding.UTF8.GetBytes(offlineMsg));
                        await socket.SendAsync(arraySegment, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]:--发送离线消息失败："+ex.Message);
                }
				byte[] buffer = new byte[BufferSize];
				ArraySegment<byte> segment = new ArraySegment<byte>(buffer);
				try
				{
					result =await  socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
					// The loop exits once the socket leaves Open or another path removes this client
					// id from _clients; each pass reads the next frame, so a close frame ends it.
					while (socket.State ==WebSocketState.Open &&_clients.ContainsKey(clientId))
					{
						Console.WriteLine(string.Format("[{0}]:{1}--{2}--接收中......",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),nick,clientId));
						result = await socket.ReceiveAsync(segment, CancellationToken.None);
                        Console.WriteLine(string.Format("[{0}]:{1}--{2}--接收任务结束", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), nick, clientId));
                    }
				}
				catch (WebSocketException ex)
				{
					// A connection that drops without the close handshake ends the loop too, and the
					// device is cleaned up below like one that closed.
					Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]:" + nick + "--连接未经关闭握手断开：" + ex.Message);
				}
                // CloseStatus is only set on a close frame, which is answered; any other exit has
                // nothing to answer and goes on to the same cleanup.
                if (result?.CloseStatus != null)
                {
                    await socket.CloseAsync(result.CloseStatus.Value, result.CloseStatusDescription,CancellationToken.None);
                }
                _redis.HSet(_redisPrefix + "MemberList" + clientMetaData["userid"] + "-" + clientMetaData["fromdevice"], "LatestLogoutDate", new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString());
				_redis.HSet(_redisPrefix + "MemberList" + clientMetaData["userid"] + "-" + clientMetaData["fromdevice"], "status", "0");
				_redis.HDel(_redisPrefix + "MemberList" + clientMetaData["userid"] + "-" + clientMetaData["fromdevice"], new string[1] { "clientID" });
				wslist.TryRemove(newid, out _);
				if (!wslist.Any())
				{
					_clients.TryRemove(clientId, out _);
				}
				_redis.HDel("evt_" + _redisPrefix + "Online", new string[1] { token_value });
				// The online counter is kept per client id across all of that id's sockets; the
				// script decrements and deletes the field at zero or below in one Redis step, so
				// two sockets closing together cannot leave a stale count.
				_redis.Eval("if redis.call('HINCRBY', KEYS[1], '" + clientId.ToString() + "', '-1') <= 0 then redis.call('HDEL', KEYS[1], '" + clientId.ToString() + "') end return 1", new string[1] { _redisPrefix + "Online" });
                LeaveChan(clientId, clientMetaData["userid"].ToString(), clientMetaData["fromdevice"].ToString(), GetChanListByClientId(clientMetaData["userid"].ToString(), clientMetaData["fromdevice"].ToString()));
                Console.WriteLine(string.Format("[{0}]:{1}--{2}--下线了", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), nick, clientId));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]:" + nick + "--Acceptor 连接webseoket失败，失败信息 ：" + ex.Message);
            _redis.HSet(_redisPrefix + "MemberList" + userid + "-" + fromdevice, "status", "0");
            _redis.HDel(_redisPrefix + "MemberList" + userid + "-" + fromdevice, new string[1] { "clientID" });
            _redis.HSet(_redisPrefix + "MemberList" + userid + "-" + fromdevice, "LatestLogoutDate", new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString());
        }
    }

    //发送消息
    private async Task saveChat(string strHost, string strContext)
    {
        if (string.IsNullOrEmpty(strHost))
        {
            return;
        }
        else
        {
            if (string.IsNullOrEmpty(strContext))
            {
                return;
            }
            else
            {
                string sReturn = "";
                await Task.Run(() => ImClient.SendResult("http://" + strHost + "/SvrProcess.ashx?MethodName=LyauiAddChat", "", strContext, ref sReturn, "POST"));
            }
        }
    }

    private void RedisSubScribleMessage(string chan, object msg)
    {
        RedisSubScribleMessagenew(chan, msg);
    }
    private async Task RedisSubScribleMessagenew(string chan, object msg)
    {
        await Task.Run(async delegate
        {
            try
            {
                WriteLogo("RedisSubScribleMessage 刚开始", msg as string);
                WriteLogo("RedisSubScribleMessage 反序列化DeserializeObject()可以将一个JSON字符串转换成一个JSON对象； 前", "");
                (Guid, Guid[], object, bool) data = JsonConvert.DeserializeObject<(Guid, Guid[], object, bool)>(msg as string);
                WriteLogo("RedisSubScribleMessage 反序列化DeserializeObject()可以将一个JSON字符串转换成一个JSON对象； 后", "");
                WriteLogo(" RedisSubScribleMessage data.content", data.Item3 as string);
                Console.WriteLine(string.Format("收到消息[{0}]：{1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), data.Item3) + (data.Item4 ? "【需回执】" : ""));
                WriteLogo("RedisSubScribleMessage 反序列化DeserializeObject()可以将data.contentJSON字符串转换成一个JSON对象； 前", "");
                IDictionary<string, object> content = JsonConvert.DeserializeObject<IDictionary<string, object>>(data.Item3 as string);
                WriteLogo("RedisSubScribleMessage 反序列化DeserializeObject()可以将data.contentJSON字符串转换成一个JSON对象； 后", "");
                WriteLogo("RedisSubScribleMessage 把整个json文件字符串转化成JObject格式 前", "");
                JObject jsonSend = JObject.Parse(data.Item3 as string);
                WriteLogo("RedisSubScribleMessage 把整个json文件字符串转化成JObject格式 后", "");
                // Messages without SenderUserID or ToUserID are dropped; type, opetype, fromdevice
                // and cid are then required too, and a missing one throws into the catch below.
                if (!content.ContainsKey("SenderUserID"))
                {
                    return;
                }
                if (!content.ContainsKey("ToUserID"))
                {
                    return;
                }
                string type = content["type"].ToString();
                string opetype = content["opetype"].ToString();
                string fromdevice = content["fromdevice"].ToString();
                string senderuserid = content["SenderUserID"].ToString();
                string chanid = content["ToUserID"].ToString();
                // Without todevice the message is routed to the same device type it was sent from.
                string sendtodevice = (content.ContainsKey("todevice") ? content["todevice"].ToString() : fromdevice);
                _redis.HGet(_redisPrefix + "MemberList" + senderuserid, "department");
                string qjcid = content["cid"].ToString();
                if (content["type"].ToString() == "onlinemsg" && content["opetype"].ToString() == "add" && content.ContainsKey("senderNick"))
                {
                    Console.WriteLine($"{content["senderNick"]}上线了[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}]");

                }
                if (content["type"].ToString() == "offlinemsg" && content["opetype"].ToString() == "add" && content.ContainsKey("senderNick"))
                {
                    Console.WriteLine($"{content["senderNick"]}下线了[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}]");
                }
                if (content["type"].ToString() == "chanmsg")
                {
                    //群组聊天到这里
                    WriteLogo("RedisSubScribleMessage saveChat前", "");
                    // Not awaited, so forwarding group messages to the web backend runs alongside
                    // relaying and a backend failure does not stop delivery.
                    saveChat(_authserver, data.Item3 as string);
                    WriteLogo("RedisSubScribleMessage saveChat后", "");
                }
                Dictionary<string, string> getChan = GetChanAll(chanid, sendtodevice);
                string sendjson = JsonConvert.SerializeObject(jsonSend);
                WriteLogo("RedisSubScribleMessage 获取聊天消息内容前", "");
                var msgJson = JsonConvert.DeserializeObject<ConcurrentDictionary<string, object>>(jsonSend["msg"].ToString());
                string textContent = (
                    msgJson.ContainsKey("content") ? msgJson["content"].ToString() : ""
                );

                WriteLogo("RedisSubScribleMessage 获取聊天消息内容后", "");
                int receiverCount = 0;
                string receiverIds = "";
                foreach (Guid receiveClientId in data.Item2)
                {
                    string chatDirectionKey = "";
                    WriteLogo("RedisSubScribleMessage receiveClientId 进入到循环一条消息开始发送给每个人", string.Format("socket服务端向接收端RecvclientId:{0}", receiveClientId));
                    Console.WriteLine(string.Format("socket服务端向接收端RecvclientId:{0}", receiveClientId));
                    // The sender's own client skips chan, online and offline messages; other types
                    // are also echoed back to the sender.
                    if (receiveClientId != data.Item1 || !new string[3] { "chanmsg", "onlinemsg", "offlinemsg" }.Contains(content["type"].ToString()))
                    {
                        if (type == "chanmsg")
                        {
                            if (opetype == "add" || opetype == "revoke")
                            {
                                receiverCount++;
                                //根据收件人CLientID获取对应的工号
                                WriteLogo("RedisSubScribleMessage 根据收件人CLientID获取对应的工号 前", "");
                                string receiveruserid = GetKeyByValue(chanid, sendtodevice, receiveClientId.ToString(), getChan);

                                chatDirectionKey = receiveruserid;
                                WriteLogo("RedisSubScribleMessage 根据收件人CLientID获取对应的工号 后=", receiveruserid + "");
                                // Receivers resolved to "all" get no counters, queue entry or
                                // socket send.
                                if (receiveruserid == "all")
                                {
                                    continue;
                                }

                                receiverIds += receiveruserid + ",";

                                //收件人userid
                                if (string.IsNullOrEmpty(receiveruserid))
                                {
                                    continue;
                                }
                                WriteLogo("RedisSubScribleMessage--" + _redisPrefix + "MemberList" + receiveruserid + "-" + sendtodevice + " 未读数量加1 前", "");
                                // The unread counter is not raised for the sender's own user id,
                                // but the last content and time are still recorded for them.
                                if (senderuserid != receiveruserid)
                                {
                                    _redis.HIncrBy(_redisPrefix + "MemberList" + receiveruserid + "-" + sendtodevice, "unreadchan" + chanid, 1L);
                                }
                                WriteLogo("RedisSubScribleMessage--" + _redisPrefix + "MemberList" + receiveruserid + "-" + sendtodevice + " 未读数量加1 后", "");

                                WriteLogo("RedisSubScribleMessage 最新内容放到redis里面 前=", receiveruserid + "");
                                _redis.HSet(_redisPrefix + "MemberList" + receiveruserid + "-" + sendtodevice, "lastcontentchan" + chanid, textContent ?? "");
                                _redis.HSet(_redisPrefix + "MemberList" + receiveruserid + "-" + sendtodevice, "lastuserchan" + chanid, content["senderNick"]+"");
                                WriteLogo("RedisSubScribleMessage 最新内容放到redis里面 后=", receiveruserid + "");
                                // Milliseconds since the Unix epoch in UTC, e.g. 1.7e12 range,
                                // stored as text.
                                long timestampUnread = (long)(DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                                _redis.HSet(_redisPrefix + "MemberList" + receiveruserid + "-" + sendtodevice, "onetimestampunreadchan" + chanid, $"{timestampUnread}");
                                // The offline queue holds at most 10 entries per user and device.
                                int queuelen = 10;
                                string sendforafter = content["ToUserID"].ToString();
                                WriteLogo("RedisSubScribleMessage 获取离线队列长度前", "");
                                // A revoke's deletions are taken off this length before the
                                // cap is checked.
                                long len = _redis.HLen(_redisPrefix + "Offlinemsg" + receiveruserid + "-" + sendtodevice);
                                WriteLogo("RedisSubScribleMessage 获取离线队列长度后", len + "");

                                if (opetype == "revoke")
                                {
                                    Dictionary<string, string> getAllOffMsg = _redis.HGetAll(_redisPrefix + "Offlinemsg" + receiveruserid + "-" + sendtodevice);
                                    ArrayList alist = new ArrayList();
                                    // Revoke removes every stored message whose JSON text contains
                                    // the cid, matched as a substring, keyed by each message's
                                    // timestamp field.
                                    string[] allOffMsg = getAllOffMsg.Select(a => (Key: a.Key, Value: a.Value))
                                        .Where(a => a.Value.Contains(qjcid))
                                        .OrderBy(a => a.Key)
                                        .Select(u => u.Value)
                                        .ToArray();
                                    if (allOffMsg.Length != 0)
                                    {
                                        for (int k = 0; k < allOffMsg.Length; k++)
                                        {
                                            string t = JsonConvert.DeserializeObject<ConcurrentDictionary<string, object>>(allOffMsg[k])["timestamp"].ToString();
                                            alist.Add(t);
                                        }
                                        string[] strList = (string[])alist.ToArray(typeof(string));
                                        len -= _redis.HDel(_redisPrefix + "Offlinemsg" + receiveruserid + "-" + sendtodevice, strList);
                                    }
                                }

                                // At the cap the oldest entry is evicted before the new one is
                                // written, keeping the queue at 10; e.g. with 10 stored, one is
                                // removed and one added.
                                if (Convert.ToInt32(len) >= queuelen)
                                {
                                    // 置收件人此群组离线未读标记为1
                                    WriteLogo("RedisSubScribleMessage --离线未读标记赋值1前", "unreadmarkchan"+chanid );
                                    // The unread mark tells the client that older messages were
                                    // dropped from its offline queue.
                                    _redis.HSet(_redisPrefix + "MemberList" + chatDirectionKey + "-" + sendtodevice, "unreadmarkchan" + chanid, 1);
                                    WriteLogo("RedisSubScribleMessage --离线未读标记赋值1后", _redisPrefix + "MemberList" + chatDirectionKey + "-" + sendtodevice);

                                    WriteLogo("RedisSubScribleMessage 取出最早一条消息并且删除 前", "");
                                    // Ordering by field name picks the oldest timestamp as the
                                    // entry to evict.
                                    var keyValues = _redis.HGetAll(_redisPrefix + "Offlinemsg" + receiveruserid + "-" + sendtodevice).OrderBy(a => a.Key).Select(a => (Key: a.Key, Value: a.Value)).ToArray().FirstOrDefault();
                                    string timestamp = keyValues.Key;
                                    ConcurrentDictionary<string, object> contentdeldata = JsonConvert.DeserializeObject<ConcurrentDictionary<string, object>>(keyValues.Value);

                                    WriteLogo("RedisSubScribleMessage 删除最早的消息 前","");
                                    _redis.HDel(_redisPrefix + "Offlinemsg" + receiveruserid + "-" + sendtodevice, timestamp);
                                    WriteLogo("RedisSubScribleMessage 删除最早的消息 后", "");
                                    WriteLogo("RedisSubScribleMessage 取出最早一条消息并且删除 后", "");

                                    string conversationId = "";
                                    if (contentdeldata["type"].ToString() == "chanmsg" && contentdeldata["opetype"].ToString() == "add")
                                    {
                                        conversationId = contentdeldata["ToUserID"].ToString();
                                        //记录删除消息的时间
                                        WriteLogo("RedisSubScribleMessage 记录删除消息的时间 前", "");
                                        long delchattimestamp = (long)(DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                                        _redis.HSet(_redisPrefix + "MemberList" + receiveruserid + "-" + sendtodevice, "deletelasttimestampunreadchan" + conversationId, $"{delchattimestamp}");
                                        WriteLogo("RedisSubScribleMessage 记录删除消息的时间 后", "");
                                    }
                                    // When an evicted private message was sent by this user, the
                                    // counter is keyed by the other party so it names the
                                    // conversation.
                                    if (contentdeldata["type"].ToString() == "privatemsg" && contentdeldata["opetype"].ToString() == "add")
                                    {
                                        conversationId = contentdeldata["SenderUserID"].ToString();
                                        if (conversationId == receiveruserid)
                                        {
                                            conversationId = contentdeldata["ToUserID"].ToString();
                                        }
                                        _redis.HIncrBy(_redisPrefix + "MemberList" + receiveruserid + "-" + sendtodevice, "deleteunreadprivate" + conversationId, 1L);
                                        long delchattimestamp = (long)(DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                                        _redis.HSet(_redisPrefix + "MemberList" + receiveruserid + "-" + sendtodevice, "deletelasttimestampunreadprivate" + conversationId, $"{delchattimestamp}");
                                    }

                                    WriteLogo("RedisSubScribleMessage 消息放到Offlinemsg 前", "");
                                    // The new entry's field is the message timestamp; a second
                                    // message with the same timestamp overwrites the first.
                                    _redis.HSet(_redisPrefix + "Offlinemsg" + receiveruserid + "-" + sendtodevice, string.Format("{0}", jsonSend["timestamp"]), sendjson);
                                    WriteLogo("RedisSubScribleMessage 消息放到Offlinemsg 后", "");
                                }
                                else
                                {
                                    WriteLogo("RedisSubScribleMessage --记录最新的时间戳, 前", "");
                                    long timestampDel = (long)(DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                                    _redis.HSet(_redisPrefix + "MemberList" + receiveruserid + "-" + sendtodevice, "deletelasttimestampunreadchan" + sendforafter, $"{timestampDel}");
                                    WriteLogo("RedisSubScribleMessage --记录最新的时间戳 后", "");
                                    WriteLogo("RedisSubScribleMessage --消息放到Offlinemsg 前", "");
                                    _redis.HSet(_redisPrefix + "Offlinemsg" + receiveruserid + "-" + sendtodevice, string.Format("{0}", content["timestamp"]), sendjson);
                                    WriteLogo("RedisSubScribleMessage --消息放到Offlinemsg 后", "");
                                }
                            }
                        }
                        // Offline receivers still got their queue entry above; they only miss the
                        // live send.
                        if (!_clients.TryGetValue(receiveClientId, out var socketList))
                        {
                            WriteLogo($"收件人不在线，不发送--RecvclientId:{receiveClientId}", "");
                            WriteLogo("RedisSubScribleMessage --消息放到Offlinemsg 前", "");
                            continue;
                        }

                        ImServerClient[] socketArr = socketList.Values.ToArray();
                        if (socketArr.Length < 1)
                        {
                            continue;
                        }
                        // For an added group message an online receiver gets its whole offline
                        // queue replayed, which already includes the new message, instead of only
                        // the new message.
                        if (content["type"].ToString() == "chanmsg" && content["opetype"].ToString() == "add")
                        {
                            string offlinemsgKeyGet = _redisPrefix + "Offlinemsg" + chatDirectionKey + "-" + sendtodevice;
                            WriteLogo(_redisPrefix + "Offlinemsg" + chatDirectionKey + "-" + sendtodevice + " 前", "客户端在线-获取离线队列数据");
                            string[] offlineMsgListGet = _redis.HGetAll(offlinemsgKeyGet)
                                .Select(a => (Key: a.Key, Value: a.Value))
                                .OrderBy(a => a.Key)
                                .Select(u => u.Value)
                                .ToArray();
                            WriteLogo(_redisPrefix + "Offlinemsg" + chatDirectionKey + "-" + sendtodevice + " 后", "客户端在线-获取离线队列数据");

                            foreach (string str in offlineMsgListGet)
                            {
                                ArraySegment<byte> arraySegment = new ArraySegment<byte>(Encoding.UTF8.GetBytes(str));
                                foreach (ImServerClient receiver in socketArr)
                                {
                                    try
                                    {
                                        WriteLogo("RedisSubScribleMessage --离线队列数据socket.SendAsync 接收端IP:" + receiver.ipAddress + ",端口：" + receiver.port + "发送信息 前", "");
                                        Console.WriteLine("socket服务端向接收端IP:" + receiver.ipAddress + ",端口：" + receiver.port + "发送信息");
                                        // Each send is awaited, so the queue reaches the socket in
                                        // order and a failed send lands in the catch.
                                        await receiver.socket.SendAsync(arraySegment, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
                                        WriteLogo("RedisSubScribleMessage --离线队列数据socket.SendAsync 接收端IP:" + receiver.ipAddress + ",端口：" + receiver.port + "发送信息 后", "");
                                    }
                                    catch (WebSocketException ex)
                                    {
                                        Console.WriteLine("收件人当前网络已经断开，抛出异常:" + ex.Message);
                                    }
                                }
                            }
                        }
                        else
                        {
                            WriteLogo("发送的消息转换成字节流前:" + receiveClientId, "");
                            ArraySegment<byte> arraySegment = new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jsonSend)));
                            WriteLogo("发送的消息转换成字节流后:" + receiveClientId, "");
                            foreach (ImServerClient receiver in socketArr)
                            {
                                try
                                {
                                    WriteLogo("RedisSubScribleMessage --socket.SendAsync 前", "");
                                    Console.WriteLine("socket服务端向接收端IP:" + receiver.ipAddress + ",端口：" + receiver.port + "发送信息");
                                    await receiver.socket.SendAsync(arraySegment, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
                                    WriteLogo("RedisSubScribleMessage --socket.SendAsync 后", "");
                                }
                                catch (WebSocketException ex)
                                {
                                    Console.WriteLine("收件人当前网络已经断开，抛出异常:" + ex.Message);
                                }
                            }
                        }
                        // A receipt goes back to the sender only when requested, the sender is
                        // known, and the receiver is someone else.
                        if (data.Item1 != Guid.Empty && receiveClientId != data.Item1 && data.Item4)
                        {
                            WriteLogo("RedisSubScribleMessage  SendMessage 前", "");
                            SendMessage(receiveClientId, new[] { data.Item1 }, new
                            {
                                state = data.Item3,
                                msg = "发送成功"
                            }, false);
                            WriteLogo("RedisSubScribleMessage  SendMessage 后", "");
                        }
                    }
                }
                WriteLogo("RedisSubScribleMessage receiveClientId 一端接受消息人员===", receiverIds);
                WriteLogo("RedisSubScribleMessage receiveClientId 一端总数量===", receiverCount + "");
            }
            catch (Exception ex)
            {
                Console.WriteLine("订阅方法出错了：" + ex.Message);
            }
        });
    }
    //读取消息
    private void MsgArrived(string chan, object msg)
    {
        string a = "";
        try
        {
            Console.WriteLine("收到OnMessage订阅");
        }
        catch (Exception ex)
        {
            Console.WriteLine("cid:" + a + "--OnMessage订阅出错：" + ex.Message);
        }
    }

    /// <summary>
    /// 写日志文件
    /// </summary>
    public static void WriteLogo(string title, string info)
    {
        try
        {
            // 获取执行程序当前目录
            string filePath = Directory.GetCurrentDirectory() + "\\log";
            string fileName = "Log.txt";
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
            StreamWriter writer = File.AppendText(Path.Combine(filePath, fileName));
            writer.Write($"{title}-----");
            writer.WriteLine($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")}" + "----- " + info);
            writer.Flush();
            writer.Close();
        }
        catch
        { }
    }


    //获取未读消息数量
    public int GetUnreadChanMsgs(string MyUserID, string ChanID, string fromdevice)
    {
        try
        {
            // A missing field converts to 0; a negative counter is reset to 0 in Redis and
            // returned as 0, and any read or parse error returns 0.
            int num = Convert.ToInt32(_redis.HGet(_redisPrefix + "MemberList" + MyUserID + "-" + fromdevice, "unreadchan" + ChanID));
            if (num < 0)
            {
                num = 0;
                _redis.HSet(_redisPrefix + "MemberList" + MyUserID + "-" + fromdevice, "unreadchan" + ChanID, 0);
            }
            return num;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public int GetDeleteUnreadChanMsgs(string MyUserID, string ChanID, string fromdevice)
    {
        try
        {
            int num = Convert.ToInt32(_redis.HGet(_redisPrefix + "MemberList" + MyUserID + "-" + fromdevice, "deleteunreadchan" + ChanID));
            if (num < 0)
            {
                num = 0;
                _redis.HSet(_redisPrefix + "MemberList" + MyUserID + "-" + fromdevice, "deleteunreadchan" + ChanID, 0);
            }
            return num;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public int GetDeleteATUnreadChanMsgs(string MyUserID, string ChanID, string fromdevice)
    {
        try
        {
            int num = Convert.ToInt32(_redis.HGet(_redisPrefix + "MemberList" + MyUserID + "-" + fromdevice, "deleteatunreadchan" + ChanID));
            if (num < 0)
            {
                num = 0;
                _redis.HSet(_redisPrefix + "MemberList" + MyUserID + "-" + fromdevice, "deleteatunreadchan" + ChanID, 0);
            }
            return num;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public string GetOnetimestampUnreadChanMsgs(string MyUserID, string ChanID, string fromdevice)
    {
        try
        {
            // Returns the last unread timestamp for the group, or an empty string when unset or on
            // error.
            string strTimesTamp = Convert.ToString(_redis.HGet(_redisPrefix + "MemberList" + MyUserID + "-" + fromdevice, "onetimestampunreadchan" + ChanID));
            if (string.IsNullOrEmpty(strTimesTamp))
            {
                strTimesTamp = "";
            }
            return strTimesTamp;
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// One accepted socket with the address and port it came from, used for sends and log lines.
    /// </summary>
    private class ImServerClient
	{
		public WebSocket socket;

		public Guid clientId;

		public string ipAddress;

		public string port;

        public ImServerClient(WebSocket socket, Guid clientId, string ip, string port)
		{
			this.socket = socket;
			this.clientId = clientId;
			ipAddress = ip;
			this.port = port;
		}
	}
}
