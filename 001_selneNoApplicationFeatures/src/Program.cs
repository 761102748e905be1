/*
 * Builds the gateway host from the GatewaySettings configuration sections and registers its
 * services, then at start-up creates the cache database, starts the proxy manager, records whether
 * signing in succeeded, and runs until the host stops. Only the repository is scoped, and every
 * other service is a singleton. As a result, each scope gets its own database context.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using selneNo.Application.Features;
using selneNo.Application.Features.Handlers;
using selneNo.Domain.Settings;
using selneNo.Infra.Data;
using selneNo.Infra.Helpers;
using selneNo.SignIn;

// ContentRootPath is the executable's folder, so configuration files are looked up there whatever
// the process's working directory is.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.Configure<ServerSettings>(builder.Configuration.GetSection("GatewaySettings:ServerSettings"));
builder.Services.Configure<OrbixSettings>(builder.Configuration.GetSection("GatewaySettings:OrbixSettings"));
builder.Services.Configure<ProxySettings>(builder.Configuration.GetSection("GatewaySettings:ProxySettings"));
// The scoped repository can't be taken straight from the root provider, so it is resolved inside a
// scope below.
builder.Services.AddSingleton<Cache>().AddSingleton<GatewayControlFlowManager>().AddSingleton<ProxyManager>().AddSingleton<ProxyHelper>()
    .AddSingleton<DefaultClientRequestHandler>().AddSingleton<DefaultServerRequestHandler>().AddSingleton<RefusalRequestHandler>()
    .AddSingleton<ClientCacheRequestHandler>().AddSingleton<ServerCacheRequestHandler>()
    .AddScoped<CacheObjectRepository>();

using var host = builder.Build();
// The cache, made with the proxy manager, creates the work folder that holds the database.
var proxyManager = host.Services.GetRequiredService<ProxyManager>();
using (var scope = host.Services.CreateScope())
{
    // EnsureCreated makes cache.db and its table when they are missing and leaves an existing
    // database as it is. Disposing the scope then disposes the context.
    scope.ServiceProvider.GetRequiredService<CacheObjectRepository>().Database.EnsureCreated();
}

proxyManager.Start();
// The sign-in result only sets a status: host.Run below is reached whether signing in succeeds or
// fails.
host.Services.GetRequiredService<GatewayControlFlowManager>()
    .SetAuthenticationStatus(SignInService.SignIn(host.Services.GetRequiredService<IOptions<OrbixSettings>>().Value));
// Blocks until the host is shut down.
host.Run();
