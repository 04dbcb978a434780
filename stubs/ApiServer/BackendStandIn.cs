// Stands in for the product's backend: a small HTTP server on localhost serving the routes that
// TallaVik.Antivirus.ApiClient calls. It prints each registration and event it receives, and
// streams the installer artifact from the file it was given (not-found when there is none).
using TallaVik.Antivirus.ApiClient;

namespace ApiServer;

public static class BackendStandIn
{
    public static WebApplication Create(int port, string? artifactPath, TextWriter output)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://localhost:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        app.MapPost(ApiRoutes.Devices, (DeviceRegistration registration) =>
        {
            output.WriteLine(registration);
            return Results.Ok();
        });

        app.MapPost(ApiRoutes.Events, (InstallerEvent installerEvent) =>
        {
            output.WriteLine(installerEvent);
            return Results.Ok();
        });

        app.MapGet(ApiRoutes.Installers, (string artifactType, string channel, string customerId) =>
        {
            output.WriteLine($"Installer request {{ ArtifactType = {artifactType}, Channel = {channel}, CustomerId = {customerId} }}");
            return File.Exists(artifactPath)
                ? Results.File(Path.GetFullPath(artifactPath), "application/octet-stream")
                : Results.NotFound();
        });

        return app;
    }
}
