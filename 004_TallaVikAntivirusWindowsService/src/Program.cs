using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting.WindowsServices;
using TallaVik.Antivirus.EndpointProtectionClient;
using TallaVik.Antivirus.WindowsService;
using TallaVik.Antivirus.WindowsService.Helpers;
using TallaVik.Antivirus.WindowsService.Services;

// The name the installer controls the service by.
const string ServiceName = "TallaVikService";
// The app connects to \\.\pipe\TallaVikServiceApi.
const string PipeName = "TallaVikServiceApi";

// The trust helper's run (see ServiceTrustKeeper.StartHelper): no host, just the one job.
if (args.Length > 0 && args[0] == "--restore-trust")
{
    return ServiceTrustHelper.RestoreTrust(args);
}

// A service starts in System32, so the content root is pinned to the executable's folder.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});

builder.Services.AddWindowsService(options => options.ServiceName = ServiceName);
// Run as a service, the host gets this lifetime in place of the plain one, for the custom control
// commands from the installer and the session logons.
if (WindowsServiceHelpers.IsWindowsService())
{
    builder.Services.AddSingleton<IHostLifetime, TallaVikServiceLifetime>();
}

// The API listens on one named pipe only. The pipe's access list lets signed-in users connect;
// the interceptor then checks each caller's signature by the pid taken off the pipe.
builder.WebHost.UseNamedPipes(options =>
{
    options.PipeSecurity = NamedPipeAccessStrategy.GetPublicPipeSecurity();
    // The access list decides who connects; the runtime refuses it beside CurrentUserOnly (default true).
    options.CurrentUserOnly = false;
});
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenNamedPipe(PipeName, listen =>
{
    listen.Protocols = HttpProtocols.Http2;
    listen.UseClientPidCapture();
}));

// One instance of each, shared by the API and the lifetime.
builder.Services.AddSingleton<IEndpointProtectionClient, EndpointProtectionClient>();
builder.Services.AddSingleton<IUpdateArtifactPolicy, UpdateArtifactPolicy>();
builder.Services.AddSingleton<IPublisherVerifier, PublisherVerifier>();
builder.Services.AddSingleton<ISdkManagementService, SdkManagementService>();
builder.Services.AddSingleton<ISparsePackageLaunchService, SparsePackageLaunchService>();
builder.Services.AddSingleton<IUpdateProgressUiService, UpdateProgressUiService>();
builder.Services.AddSingleton<IServiceTrustKeeper, ServiceTrustKeeper>();
builder.Services.AddSingleton<IAppUpdateService, AppUpdateService>();

builder.Services.AddGrpc(options => options.Interceptors.Add<CertificateProtectionInterceptor>());

var app = builder.Build();
app.MapGrpcService<GrpcApiService>();

// The start-up recovery runs in the background once the host runs, so the service reports
// started without waiting for it.
var appUpdate = app.Services.GetRequiredService<IAppUpdateService>();
app.Lifetime.ApplicationStarted.Register(() => Task.Run(appUpdate.RecoverAfterRestartAsync));

app.Run();
return 0;
