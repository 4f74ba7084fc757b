// Stand-in for the Serilog.Enrichers.AspNetCore.HttpContext package, which no registry here serves:
// only the middleware that Setup.cs calls, pushing each request's enrichers onto Serilog's LogContext.
using System;
using Microsoft.AspNetCore.Builder;
using Serilog.Context;
using Serilog.Core;

namespace Serilog.Enrichers.AspNetCore.HttpContext;

public class SerilogLogContextMiddlewareOptions
{
    public Func<Microsoft.AspNetCore.Http.HttpContext, ILogEventEnricher[]> EnrichersForContextFactory { get; set; }
}

public static class SerilogLogContextMiddlewareExtensions
{
    public static IApplicationBuilder UseSerilogLogContext(
        this IApplicationBuilder app,
        Action<SerilogLogContextMiddlewareOptions> configure
    )
    {
        var options = new SerilogLogContextMiddlewareOptions();
        configure(options);
        return app.Use(async (context, next) =>
        {
            using (LogContext.Push(options.EnrichersForContextFactory(context)))
                await next();
        });
    }
}
