/*
 * Builds the back end from the ImServer configuration section: one Redis client shared by the
 * server and its shutdown hook, one ImServer whose Servers list holds only its own address, so any
 * token routed from these options picks this server, and a WebSocket endpoint on the configured
 * path.
 */
using System;
using FreeRedis;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

public class Program
{
    public static void Main(string[] args)
    {
        Build(args).Run();
    }

    /// <summary>The back end as it runs: settings from appsettings.json, overridden by args.</summary>
    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        IConfigurationSection settings = builder.Configuration.GetSection("ImServer");
        RedisClient redis = new RedisClient(settings["Redis"]);
        ImServer server = new ImServer(new ImServerOptions
        {
            Redis = redis,
            Servers = new[] { settings["Server"] },
            Server = settings["Server"],
            AuthServer = settings["AuthServer"],
            PathMatch = settings["PathMatch"],
        });

        WebApplication app = builder.Build();
        // The Redis subscription keeps the process alive until the client is disposed.
        app.Lifetime.ApplicationStopped.Register(redis.Dispose);
        // WebSocket middleware is registered before the mapped branch so requests reaching the
        // acceptor can be upgraded.
        app.UseWebSockets();
        app.Map(settings["PathMatch"], ws => ws.Use(server.Acceptor));
        return app;
    }
}
