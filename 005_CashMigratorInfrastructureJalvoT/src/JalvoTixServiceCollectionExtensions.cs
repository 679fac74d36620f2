using CashMigrator.Application.Abstractions;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.DependencyInjection;

namespace CashMigrator.Infrastructure.JalvoTix;

public static class JalvoTixServiceCollectionExtensions
{
    public const string HttpClientName = "JalvoTix";

    public static IServiceCollection AddJalvoTixInfrastructure(this IServiceCollection services)
    {
        // The client name must match the one JalvoTixClient passes to CreateClient, or these
        // resilience settings are not applied.
        services.AddHttpClient(HttpClientName)
            .AddStandardResilienceHandler(options =>
            {
                // Up to 3 retries with exponential, jittered delays starting near 1 second (about
                // 1 s, 2 s, 4 s before jitter).
                options.Retry.MaxRetryAttempts = 3;
                options.Retry.Delay = TimeSpan.FromSeconds(1);
                options.Retry.BackoffType = Polly.DelayBackoffType.Exponential;
                options.Retry.UseJitter = true;
                // The profile's timeout, which JalvoTixClient sets on each HttpClient, bounds the
                // whole request; the handler's shorter per-attempt (10 s) and total (30 s) default
                // timeouts would cut a longer one short, so they are not applied.
                options.AttemptTimeout.TimeoutGenerator = options.TotalRequestTimeout.TimeoutGenerator =
                    _ => new ValueTask<TimeSpan>(Timeout.InfiniteTimeSpan);
            });

        // Singletons are possible because the client takes a fresh HttpClient from the factory on
        // each request.
        services.AddSingleton<IJalvoTixClient, JalvoTixClient>();
        services.AddSingleton<IGartatroPreflightService, GartatroPreflightService>();

        return services;
    }
}
