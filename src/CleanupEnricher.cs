/*
 * Removes every property whose scalar value is null or blank text from each event, so values such
 * as a missing user name print as nothing.
 */
using System.Linq;
using Serilog.Core;
using Serilog.Events;

namespace Quasar.Common.Logging;

public class CleanupEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // ToList copies the properties first, because removing entries while enumerating the live
        // collection would fail.
        foreach (var (name, value) in logEvent.Properties.ToList())
        {
            if (value is ScalarValue scalar && (scalar.Value is null || scalar.Value is string text && text.IsBlank()))
                logEvent.RemovePropertyIfPresent(name);
        }
    }
}
