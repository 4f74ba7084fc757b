/*
 * Builds a web app whose logging comes from AddLogging and logs each request once, with the
 * endpoint adding a Greeting property to that request's event.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using Quasar.Common.Logging;
using Serilog;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddLogging(builder.Configuration, builder.Environment);

var app = builder.Build();
app.UseRequestLogging();
app.MapGet("/", (ILogger<Program> logger, IDiagnosticContext diagnostics) =>
{
    logger.LogInformation("Greeting requested");
    diagnostics.Set("Greeting", "Hello");
    return "Hello";
});
app.Run();
