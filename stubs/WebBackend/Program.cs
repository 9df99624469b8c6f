// Stand-in for the web backend's SvrProcess.ashx, which is another program. It takes only the call
// the back end makes, a POST with MethodName=LyauiAddChat, stores each chat it is sent as one line
// of the file named by the ChatFile setting and answers with what it stored.
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

WebApplication app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
string chatFile = Path.GetFullPath(app.Configuration["ChatFile"]);
object gate = new object();

app.MapPost("/SvrProcess.ashx", async (HttpRequest request) =>
{
    if (request.Query["MethodName"] != "LyauiAddChat")
    {
        return Results.NotFound();
    }
    string chat = await new StreamReader(request.Body).ReadToEndAsync();
    lock (gate)
    {
        File.AppendAllText(chatFile, chat + "\n");
    }
    return Results.Text(chat);
});

app.Run();
