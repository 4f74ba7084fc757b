/*
 * Builds the process-wide Serilog logger, registers it for dependency injection, and adds request
 * logging to the ASP.NET Core pipeline. The two shorter AddLogging overloads forward to the full
 * one; the first passes no configuration and the second uses the "Serilog" section. The full
 * overload binds a Settings object, may add default sinks chosen by the environment, and then
 * applies the configuration section on top. It then enriches the logger, assigns it to the static
 * Log.Logger and registers it. UseRequestLogging relies on the DiagnosticContext that AddLogging
 * registers.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Serilog.Extensions.Hosting;
using Serilog.Settings.Configuration;
using Serilog.Enrichers.AspNetCore.HttpContext;
using System.Reflection;

namespace Quasar.Common.Logging;

public static class Setup
{
    /// <summary>
    /// With no configuration, Settings keeps its defaults, so no production file or Seq sink is
    /// added and the logger has only the development sinks or none.
    /// </summary>
    public static IServiceCollection AddLogging(
        this IServiceCollection services,
        IHostEnvironment environment = null,
        bool useDefaultSinks = true
    ) => AddLogging(services, null, environment, useDefaultSinks);

    public static IServiceCollection AddLogging(
        this IServiceCollection services,
        IConfiguration configuration,
        IHostEnvironment environment = null,
        bool useDefaultSinks = true
    ) => AddLogging(services, configuration, "Serilog", environment, useDefaultSinks);

    public static IServiceCollection AddLogging(
        this IServiceCollection services,
        IConfiguration configuration,
        string sectionName,
        IHostEnvironment environment = null,
        bool useDefaultSinks = true
    )
    {
        LoggerConfiguration loggerConfiguration = new LoggerConfiguration();
        var settings = new Settings();
        // A null configuration skips binding, so Settings keeps its default values.
        configuration?.GetSection(sectionName).Bind(settings);

        // Without an environment, or when useDefaultSinks is false, the configuration section
        // alone decides the sinks and levels.
        if (environment != null && useDefaultSinks)
        {
            // The baseline is Information, and the Microsoft and System namespaces are raised to
            // Warning.
            loggerConfiguration
                .MinimumLevel.Information()
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .MinimumLevel.Override("System", LogEventLevel.Warning);

            if (environment.IsDevelopment())
            {
                // In development the baseline drops to Debug, while the Warning overrides for
                // Microsoft and System still apply.
                loggerConfiguration
                    .MinimumLevel.Debug()
                    .WriteTo.Async(a =>
                    {
                        // Two sub-loggers split the stream. Events whose ApiRequestLog property is
                        // True go only to trace with their headers and body, and all other events
                        // go to console and trace.
                        a.Logger(x =>
                        {
                            x.WriteTo.Console(
                                outputTemplate:
                                    "[{Timestamp:HH:mm:ss} {Level:u3} {SourceContext}] {Message} {UserName}{NewLine}{Exception}",
                                theme: null)
                            .WriteTo.Trace(
                                outputTemplate:
                                    "[{Timestamp:HH:mm:ss} {Level:u3} {SourceContext}] {Message} {UserName}{NewLine}{Exception}")
                            .Filter.ByExcluding("ApiRequestLog = True");
                        });
                        a.Logger(x =>
                        {
                            x.WriteTo.Trace(outputTemplate: "{Message}{NewLine}{Headers}{NewLine}{Body}")
                                .Filter.ByIncludingOnly("ApiRequestLog = True");
                        });
                    });
            }
            else if (environment.IsProduction())
            {
                // Production sinks need a file path, or both a Seq URL and a key. For example, a
                // URL with a blank key adds nothing for Seq.
                if (!settings.FilePath.IsBlank()
                    || !(settings.SeqServerUrl.IsBlank() || settings.SeqApiKey.IsBlank()))
                {
                    loggerConfiguration.WriteTo.Async(a =>
                    {
                        a.Logger(x =>
                        {
                            if (!settings.FilePath.IsBlank())
                                x.WriteTo.File(
                                    settings.FilePath,
                                    outputTemplate:
                                        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message}{NewLine}{Exception}",
                                    rollingInterval: RollingInterval.Day
                                );

                            if (!(settings.SeqServerUrl.IsBlank() || settings.SeqApiKey.IsBlank()))
                                x.WriteTo.Seq(settings.SeqServerUrl, apiKey: settings.SeqApiKey);

                            x.Filter.ByExcluding("ApiRequestLog = True");
                        });
                        // API request events go only to Seq and are never written to the file.
                        if (!(settings.SeqServerUrl.IsBlank() || settings.SeqApiKey.IsBlank()))
                        {
                            a.Logger(x =>
                            {
                                x.WriteTo.Seq(settings.SeqServerUrl, apiKey: settings.SeqApiKey);
                                x.Filter.ByIncludingOnly("ApiRequestLog = True");
                            });
                        }
                    });
                }
            }
        }
        // Initialize Serilog with settings from configuration
        if (configuration?.GetSection(sectionName) is { } section)
        {
            services.Configure<Settings>(section);

            // This runs after the defaults so the section can add sinks or override levels. A null
            // SectionName reads the given section itself rather than a child of it.
            loggerConfiguration.ReadFrom.Configuration(section, new ConfigurationReaderOptions { SectionName = null });
        }

        // The Client property uses the configured application name, or the entry assembly's name
        // when that is blank.
        Log.Logger = loggerConfiguration
            .Enrich.WithProperty(
                "Client",
                settings.ApplicationName.IsBlank()
                    ? Assembly.GetEntryAssembly().GetName().Name
                : settings.ApplicationName
            )
            .Enrich.FromLogContext()
            .Enrich.With<CleanupEnricher>()
            .CreateLogger();
        // Log.Logger is static, so each call to AddLogging replaces the logger that earlier
        // callers of Log see.
        services.AddSingleton(Log.Logger);
        services.AddSingleton<ILoggerFactory>(_ => new SerilogLoggerFactory(Log.Logger));

        // Add DiagnosticContext for Serilog request logging
        DiagnosticContext diagCtx = new DiagnosticContext(Log.Logger);
        // One instance is registered under both types, so the request logging middleware and any
        // code that asks for the interface share the same context.
        services.AddSingleton(diagCtx);
        services.AddSingleton<IDiagnosticContext>(diagCtx);

        return services;
    }

    /// <summary>
    /// Adds Serilog request logging to an <see cref="IApplicationBuilder"/>. This applies
    /// <see cref="SerilogLogContextMiddlewareExtensions.UseSerilogLogContext"/> and
    /// <see cref="SerilogApplicationBuilderExtensions.UseSerilogRequestLogging"/> with correct settings.
    /// </summary>
    /// <param name="app">The <see cref="IApplicationBuilder"/>.</param>
    public static IApplicationBuilder UseRequestLogging(this IApplicationBuilder app)
    {
        app.UseSerilogLogContext(options =>
        {
            // The context factory builds enrichers from the value it is given, and their
            // properties are pushed into the log context for the request.
            options.EnrichersForContextFactory = v => v.CreateEnrichers();
        });

        app.UseSerilogRequestLogging();

        return app;
    }
}
