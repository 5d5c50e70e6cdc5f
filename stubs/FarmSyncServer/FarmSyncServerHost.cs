// Stand-in for the FarmSync backend: host start-up, token check and the endpoint groups.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace FarmSyncServer;

public sealed class FarmSyncServerHost : IAsyncDisposable
{
    public const string TokenHeader = "X-FarmSync-Token";

    public required WebApplication App { get; init; }
    public required FarmState State { get; init; }
    public required string Url { get; init; }

    /// <summary>
    /// Starts the stand-in. Without "--urls" it listens on a free loopback port; the URL it got is
    /// in <see cref="Url"/>. Tests and stubs/MauiHost start it in-process this way; given the
    /// <paramref name="state"/> of a stopped one, it comes back with that farm and its sign-ins.
    /// </summary>
    public static async Task<FarmSyncServerHost> StartAsync(string[]? args = null, string? dataFile = null,
        FarmState? state = null)
    {
        args ??= [];
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:0");
        state ??= FarmState.Load(dataFile ?? Path.Combine(AppContext.BaseDirectory, "farm.json"));
        builder.Services.AddSingleton(state);
        builder.Services.AddSignalR();

        var app = builder.Build();
        // Every call but sign-in, the version check and the weather icons needs a known token.
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            bool open = path == "/api/auth/login" || path == "/api/app/latest-version"
                        || path.StartsWith("/api/weather/icons/") || !path.StartsWith("/api/");
            if (!open && state.UserFor(ctx.Request.Headers[TokenHeader]) is null)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });
        app.MapFarmEndpoints(state);

        await app.StartAsync();
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!
            .Addresses.First().Replace("[::]", "127.0.0.1").Replace("localhost", "127.0.0.1");
        return new FarmSyncServerHost { App = app, State = state, Url = url };
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
