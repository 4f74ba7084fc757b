/*
 * Provides the blank-text test the cleanup enricher relies on, and builds per-request enrichers
 * that tag events with the current user's name.
 */
using Microsoft.AspNetCore.Http;
using Serilog.Core;
using Serilog.Core.Enrichers;

namespace Quasar.Common.Logging;

public static class Extensions
{
    public static bool IsBlank(this string value) => string.IsNullOrWhiteSpace(value);

    public static ILogEventEnricher[] CreateEnrichers(this HttpContext context) =>
        [new PropertyEnricher("UserName", context.User.Identity.Name)];
}
