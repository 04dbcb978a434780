/*
 * Exposes the service's controls over gRPC. The protection, firewall, blocking page and license
 * calls each forward the request to the SDK management service and wrap its result in an already
 * completed task. The update call starts ApplySparsePackageUpdateAsync in the background. It
 * answers only after that update signals its progress window is up, so the reply does not carry
 * the update's outcome.
 */
using TallaVik.WindowsServiceApi;
using Grpc.Core;

namespace TallaVik.Antivirus.WindowsService.Services
{
    public class GrpcApiService : AntivirusControl.AntivirusControlBase
    {
        private readonly ISdkManagementService _sdkManagement;
        private readonly IAppUpdateService _appUpdate;
        private readonly ILogger<GrpcApiService> _logger;

        public GrpcApiService(ISdkManagementService sdkManagement, IAppUpdateService appUpdate, ILogger<GrpcApiService> logger)
        {
            _sdkManagement = sdkManagement;
            _appUpdate = appUpdate;
            _logger = logger;
        }

        /// <summary>
        /// The activate and deactivate handlers all follow one pattern: the SDK method's bool
        /// becomes BoolResponse.Success, and nothing is thrown or caught here.
        /// </summary>
        public override Task<BoolResponse> ActivateNetProtection(EmptyArgs request, ServerCallContext context)
        {
            var success = _sdkManagement.ActivateNetProtection();
            return Task.FromResult(new BoolResponse { Success = success });
        }

        public override Task<BoolResponse> ActivateRealtimeProtection(EmptyArgs request, ServerCallContext context)
        {
            var success = _sdkManagement.ActivateRealtimeProtection();
            return Task.FromResult(new BoolResponse { Success = success });
        }

        public override Task<BoolResponse> ActivateFirewall(EmptyArgs request, ServerCallContext context)
        {
            var success = _sdkManagement.ActivateFirewall();
            return Task.FromResult(new BoolResponse { Success = success });
        }

        public override Task<BoolResponse> DeactivateNetProtection(EmptyArgs request, ServerCallContext context)
        {
            var success = _sdkManagement.DeactivateNetProtection();
            return Task.FromResult(new BoolResponse { Success = success });
        }

        public override Task<BoolResponse> DeactivateRealtimeProtection(EmptyArgs request, ServerCallContext context)
        {
            var success = _sdkManagement.DeactivateRealtimeProtection();
            return Task.FromResult(new BoolResponse { Success = success });
        }

        public override Task<BoolResponse> DeactivateFirewall(EmptyArgs request, ServerCallContext context)
        {
            var success = _sdkManagement.DeactivateFirewall();
            return Task.FromResult(new BoolResponse { Success = success });
        }

        public override Task<BoolResponse> ApplyFirewallInspectAnswer(InspectAnswer request, ServerCallContext context)
        {
            var success = _sdkManagement.ApplyFirewallInspectAnswer(request);
            return Task.FromResult(new BoolResponse { Success = success });
        }

        public override Task<BoolResponse> UpdateNetProtectionBlockingPage(PageInfo request, ServerCallContext context)
        {
            var success = _sdkManagement.UpdateNetProtectionBlockingPage(request);
            return Task.FromResult(new BoolResponse { Success = success });
        }

        /// <summary>
        /// The license result is passed through unchanged as Outcome.
        /// </summary>
        public override Task<LicenseUpdateResponse> UpdateSdkLicense(LicenseFileInfo request, ServerCallContext context)
        {
            var outcome = _sdkManagement.UpdateSdkLicense(request);
            return Task.FromResult(new LicenseUpdateResponse { Outcome = outcome });
        }


        public override async Task<BoolResponse> ApplySparsePackageUpdate(SparsePackageUpdateRequest request, ServerCallContext context)
        {
            // The client pid comes from a per-connection feature. When that feature is absent the
            // pid is 0, and the update then skips the pid wait and only scans for app processes by
            // name.
            var clientPid = context.GetHttpContext().Features.Get<IClientProcessFeature>()?.ClientPid ?? 0;
            _logger.LogInformation("[UpdateDiag] ApplySparsePackageUpdate RPC received. clientPid={ClientPid}, InstallDir={InstallDir}, TempFilesPath={TempFilesPath}",
                clientPid, request.InstallDir, request.TempFilesPath);

            // RunContinuationsAsynchronously keeps the update flow's TrySetResult from running
            // this RPC's continuation on the update's own thread.
            var progressWindowStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            // The update task is discarded; its result is not observed here, and it keeps running
            // after this RPC has answered.
            _ = Task.Run(async () => await _appUpdate.ApplySparsePackageUpdateAsync(
                request.TempFilesPath, request.InstallDir, clientPid, request.Installer1BundlePath, progressWindowStarted));

            // Answer only once the progress UI is up, so the user is not left without a window
            // when the previous version exits.
            await progressWindowStarted.Task;

            // Success only means the update was started and its window shown, not that it will
            // succeed.
            return new BoolResponse { Success = true };
        }
    }
}
