/*
 * Checks the logging setup end to end: which outputs each environment writes and which events
 * reach them, a custom section path, property enrichment and cleanup, the shared Serilog logger,
 * and request logging. Each test builds a fresh web app, writes through the static Log, then calls
 * Log.CloseAndFlush so buffered outputs finish before the assertions read them. Console output is
 * captured by pointing Console.Out at a StringWriter. Parallel runs are off because Console, Trace
 * listeners and Log.Logger are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Context;
using Serilog.Extensions.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quasar.Common.Logging.Tests;

public class LoggingTests
{
    /// <summary>
    /// The expected strings use the platform line ending, so the checks hold on any operating
    /// system.
    /// </summary>
    static readonly string NL = Environment.NewLine;
    readonly StringWriter console = new();

    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with an empty console
    /// capture.
    /// </summary>
    public LoggingTests() => Console.SetOut(console);

    /// <summary>
    /// The environment flag comes first and any extra settings follow. Building alone installs the
    /// configured logger as Log.Logger, which the tests then write to directly.
    /// </summary>
    static WebApplication App(string environment, params string[] args)
    {
        var builder = WebApplication.CreateBuilder([$"--environment={environment}", .. args]);
        builder.WebHost.UseTestServer();
        builder.Services.AddLogging(builder.Configuration, builder.Environment);
        return builder.Build();
    }

    [Fact]
    public void DevelopmentWritesConsoleAndTraceWithApiRequestsOnTraceAlone()
    {
        // A trace listener captures what the Development setup sends to Trace.
        var trace = new StringWriter();
        var listener = new TextWriterTraceListener(trace);
        Trace.Listeners.Add(listener);
        App("Development");
        Log.ForContext("SourceContext", "App").Debug("debug event");
        // Sources under Microsoft are held at Warning, so this Information event must appear in
        // neither output.
        Log.ForContext("SourceContext", "Microsoft.Hosting").Information("held at Warning");
        Log.ForContext("ApiRequestLog", true).ForContext("Headers", "H: 1").ForContext("Body", "b").Information("api event");
        Log.CloseAndFlush();
        Trace.Listeners.Remove(listener);

        // The pattern is anchored at both ends, so the console holds only the debug event, without
        // the Microsoft event or the api event.
        Assert.Matches($@"^\[\d\d:\d\d:\d\d DBG App\] debug event {NL}$", console.ToString());
        // Trace gets the debug event, then the api event with its Headers and Body each on their
        // own line.
        Assert.Matches($@"DBG App\] debug event{NL}.* api event{NL}H: 1{NL}b{NL}$", trace.ToString());
    }

    [Fact]
    public void ProductionWritesDailyFileWithoutApiRequests()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The daily rolling file inserts the date as yyyyMMdd before the extension, which the
        // EndsWith check expects.
        App("Production", $"--Serilog:FilePath={folder}/app-.log");
        Log.Information("file event");
        Log.ForContext("ApiRequestLog", true).Information("api event");
        Log.CloseAndFlush();

        var file = Assert.Single(Directory.GetFiles(folder));
        Assert.EndsWith($"app-{DateTime.Now:yyyyMMdd}.log", file);
        // The file holds only the plain event: api request events never reach it.
        Assert.Matches($@"^\d{{4}}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{{3}} [+-]\d\d:\d\d \[INF\] file event{NL}$", File.ReadAllText(file));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ProductionSendsAllEventsToSeqOnlyWithAKey()
    {
        // Port 0 makes the system choose a free port. The listener is stopped so the HttpListener
        // can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}";
        free.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        var received = new List<string>();
        // The background loop records the path, the API key header and the body of every request
        // Seq would receive, and answers 201.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                received.Add($"{context.Request.Url.AbsolutePath} {context.Request.Headers["X-Seq-ApiKey"]} {body}");
                context.Response.StatusCode = 201;
                context.Response.Close();
            }
        });

        App("Production", $"--Serilog:SeqServerUrl={url}");
        Log.Information("no key");
        Log.CloseAndFlush();
        // Without an API key, no Seq output is set up and nothing is posted.
        Assert.Empty(received);

        App("Production", $"--Serilog:SeqServerUrl={url}", "--Serilog:SeqApiKey=KEY");
        Log.Information("seq event");
        Log.ForContext("ApiRequestLog", true).Information("api event");
        Log.CloseAndFlush();
        // Assert.All passes on an empty list, so the Contains checks below are what prove
        // delivery.
        Assert.All(received, request => Assert.StartsWith("/api/events/raw KEY {", request));
        Assert.Contains("seq event", string.Concat(received));
        // Unlike the file, Seq receives api request events as well.
        Assert.Contains("api event", string.Concat(received));
    }

    [Fact]
    public void SectionAloneDecidesOutputWithoutDefaultSinks()
    {
        // The Custom section is used instead of Serilog, and its Warning minimum drops the
        // Information event.
        var builder = WebApplication.CreateBuilder([
            "--environment=Development", "--Custom:ApplicationName=Shop", "--Custom:MinimumLevel=Warning",
            "--Custom:WriteTo:0:Name=Console", "--Custom:WriteTo:0:Args:outputTemplate={Client}|{Message}{NewLine}"]);
        // With default outputs off, only the section's own console writer runs, so the exact match
        // below rules out the Development defaults.
        builder.Services.AddLogging(builder.Configuration, "Custom", builder.Environment, useDefaultSinks: false);
        var settings = builder.Build().Services.GetRequiredService<IOptions<Settings>>().Value;
        Log.Information("dropped");
        Log.Warning("kept");
        Log.CloseAndFlush();

        Assert.Equal("Shop", settings.ApplicationName);
        // Client takes the ApplicationName from the same section.
        Assert.Equal($"Shop|kept{NL}", console.ToString());
    }

    [Fact]
    public void EventsGetClientAndLogContextWithEmptyPropertiesRemoved()
    {
        App("Production", "--Serilog:WriteTo:0:Name=Console", "--Serilog:WriteTo:0:Args:outputTemplate={Client}|{UserName}{NewLine}");
        using (LogContext.PushProperty("UserName", "bob")) Log.Information("a");
        using (LogContext.PushProperty("UserName", null)) Log.Information("b");
        using (LogContext.PushProperty("UserName", " ")) Log.Information("c");
        Log.CloseAndFlush();

        // With no ApplicationName configured, Client falls back to the entry assembly's name.
        var client = Assembly.GetEntryAssembly().GetName().Name + "|";
        // Null and whitespace user names are removed, and an absent property prints as nothing.
        Assert.Equal($"{client}bob{NL}{client}{NL}{client}{NL}", console.ToString());
    }

    [Fact]
    public void OneSerilogLoggerServesAll()
    {
        var services = App("Development").Services;
        Assert.Same(Log.Logger, services.GetRequiredService<Serilog.ILogger>());
        Assert.Same(services.GetRequiredService<DiagnosticContext>(), services.GetRequiredService<IDiagnosticContext>());
        services.GetRequiredService<ILogger<LoggingTests>>().LogInformation("through ILogger");
        Log.CloseAndFlush();

        // ILogger<T> passes its full type name through as SourceContext.
        Assert.Contains($"INF {typeof(LoggingTests).FullName}] through ILogger", console.ToString());
    }

    [Fact]
    public async Task RequestLoggingWritesOneEventWithUserAndDiagnostics()
    {
        var app = App("Production", "--Serilog:WriteTo:0:Name=Console", "--Serilog:WriteTo:0:Args:outputTemplate={RequestPath} {UserName} {Shop}{NewLine}");
        // Registered ahead of UseRequestLogging, so the user is already set when request logging
        // runs.
        app.Use((context, next) =>
        {
            context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "bob")], "test"));
            return next();
        });
        app.UseRequestLogging();
        app.MapGet("/shop", (IDiagnosticContext diagnostics) => diagnostics.Set("Shop", "open"));
        await app.StartAsync();
        await app.GetTestClient().GetAsync("/shop");
        await app.StopAsync();
        Log.CloseAndFlush();

        // A single line proves the request wrote one event carrying its path, the user and the
        // diagnostic value.
        Assert.Equal($"/shop bob open{NL}", console.ToString());
    }
}
