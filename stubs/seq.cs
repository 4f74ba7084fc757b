#:sdk Microsoft.NET.Sdk.Web
// Stand-in for a Seq server: takes only what the Seq sink sends (POST /api/events/raw, newline-delimited
// CLEF JSON, the key in X-Seq-ApiKey), refuses another key than its ApiKey setting, and prints each event.
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.CreateBuilder(args).Build();
app.MapPost("/api/events/raw", async (HttpRequest request) =>
{
    if (request.Headers["X-Seq-ApiKey"] != app.Configuration["ApiKey"])
        return Results.Unauthorized();
    Console.WriteLine((await new StreamReader(request.Body).ReadToEndAsync()).Trim());
    return Results.Created();
});
app.Run();
