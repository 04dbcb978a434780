/*
 * Serves the antivirus control gRPC contract by forwarding each call to one of two injected
 * services. Protection toggles, firewall answers, blocking-page updates and license updates call
 * ISdkManagementService synchronously. Their results are wrapped in an already completed task, so
 * no work continues after the method returns. The two update calls are awaited on
 * IAppUpdateService and reply with the reject reason it yields. Before that, the sparse package
 * path identifies the calling process from the HTTP connection. No state is held between calls
 * beyond the injected dependencies.
 */
namespace TallaVik.Antivirus.WindowsService.Services;

using Grpc.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TallaVik.WindowsServiceApi;

public class GrpcApiService : AntivirusControl.AntivirusControlBase
{
    private readonly ISdkManagementService _sdkManagement;
    private readonly IAppUpdateService _appUpdate;
    private readonly ILogger<GrpcApiService> _logger;

    public GrpcApiService(
        ISdkManagementService sdkManagement,
        IAppUpdateService appUpdate,
        ILogger<GrpcApiService> logger)
    {
        _sdkManagement = sdkManagement;
        _appUpdate = appUpdate;
        _logger = logger;
    }

    /// <summary>
    /// The SDK call runs on the request thread, and nothing here catches an exception it throws, so
    /// the exception escapes this method.
    /// </summary>
    public override Task<BoolResponse> ActivateNetProtection(EmptyArgs request, ServerCallContext context)
    {
        bool result = _sdkManagement.ActivateNetProtection();
        return Task.FromResult(new BoolResponse { Success = result });
    }

    public override Task<BoolResponse> ActivateRealtimeProtection(EmptyArgs request, ServerCallContext context)
    {
        bool result = _sdkManagement.ActivateRealtimeProtection();
        return Task.FromResult(new BoolResponse { Success = result });
    }

    public override Task<BoolResponse> ActivateFirewall(EmptyArgs request, ServerCallContext context)
    {
        bool result = _sdkManagement.ActivateFirewall();
        return Task.FromResult(new BoolResponse { Success = result });
    }

    public override Task<BoolResponse> DeactivateNetProtection(EmptyArgs request, ServerCallContext context)
    {
        bool result = _sdkManagement.DeactivateNetProtection();
        return Task.FromResult(new BoolResponse { Success = result });
    }

    public override Task<BoolResponse> DeactivateRealtimeProtection(EmptyArgs request, ServerCallContext context)
    {
        bool result = _sdkManagement.DeactivateRealtimeProtection();
        return Task.FromResult(new BoolResponse { Success = result });
    }

    public override Task<BoolResponse> DeactivateFirewall(EmptyArgs request, ServerCallContext context)
    {
        bool result = _sdkManagement.DeactivateFirewall();
        return Task.FromResult(new BoolResponse { Success = result });
    }

    /// <summary>
    /// The request message is passed through unchanged; reading its fields is left to the SDK
    /// service.
    /// </summary>
    public override Task<BoolResponse> ApplyFirewallInspectAnswer(InspectAnswer request, ServerCallContext context)
    {
        bool result = _sdkManagement.ApplyFirewallInspectAnswer(request);
        return Task.FromResult(new BoolResponse { Success = result });
    }

    public override Task<BoolResponse> UpdateNetProtectionBlockingPage(PageInfo request, ServerCallContext context)
    {
        bool result = _sdkManagement.UpdateNetProtectionBlockingPage(request);
        return Task.FromResult(new BoolResponse { Success = result });
    }

    /// <summary>
    /// The license outcome is copied into the response as is, so the client sees exactly the value
    /// the SDK service chose.
    /// </summary>
    public override Task<LicenseUpdateResponse> UpdateSdkLicense(LicenseFileInfo request, ServerCallContext context)
    {
        LicenseUpdateResult result = _sdkManagement.UpdateSdkLicense(request);
        return Task.FromResult(new LicenseUpdateResponse { Outcome = result });
    }

    public override async Task<UpdateStartResponse> ApplySparsePackageUpdate(SparsePackageUpdateRequest request, ServerCallContext context)
    {
        // Resolve the caller PID before the first await.
        HttpContext httpContext = context.GetHttpContext();
        // When the connection carries no client process feature, the PID falls back to 0, and the
        // update service receives it like any other value.
        int clientPid = httpContext.Features.Get<IClientProcessFeature>()?.ClientPid ?? 0;

        _logger.LogInformation(
            "[UpdateDiag] ApplySparsePackageUpdate RPC received. clientPid={ClientPid}, InstallDir={InstallDir}, TempFilesPath={TempFilesPath}",
            clientPid, request.InstallDir, request.TempFilesPath);

        // The argument order differs from the log line: the temp files path comes before the
        // install directory here.
        UpdateRejectReason reason = await _appUpdate.StartSparsePackageUpdateAsync(
            request.TempFilesPath, request.InstallDir, clientPid, request.Installer1BundlePath);
        return ToResponse(reason);
    }

    public override async Task<UpdateStartResponse> ApplyInstaller1Update(Installer1UpdateRequest request, ServerCallContext context)
    {
        _logger.LogInformation("ApplyInstaller1Update RPC received. BundlePath={BundlePath}", request.BundlePath);
        // Unlike the sparse update, no caller PID is resolved or passed along.
        UpdateRejectReason reason = await _appUpdate.StartInstaller1UpdateAsync(request.BundlePath);
        return ToResponse(reason);
    }

    private static UpdateStartResponse ToResponse(UpdateRejectReason reason)
        => new() { Reason = reason };
}
