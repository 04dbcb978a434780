/*
 * Rejects any unary gRPC call whose calling process fails SecurityValidator.ValidateClient before
 * the handler runs. The process id comes from an IClientProcessFeature stored on the HTTP
 * connection's features. A missing feature yields Unauthenticated, while a failed or untrusted
 * check yields PermissionDenied.
 */
using TallaVik.Antivirus.WindowsService.Helpers;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Microsoft.AspNetCore.Http;

namespace TallaVik.Antivirus.WindowsService
{
    public class CertificateProtectionInterceptor : Interceptor
    {
        private readonly ILogger<CertificateProtectionInterceptor> _logger;

        public CertificateProtectionInterceptor(ILogger<CertificateProtectionInterceptor> logger)
        {
            _logger = logger;
        }

        public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
            TRequest request,
            ServerCallContext context,
            UnaryServerMethod<TRequest, TResponse> continuation)
        {
            HttpContext httpContext = context.GetHttpContext();
            IClientProcessFeature? processFeature = httpContext.Features.Get<IClientProcessFeature>();

            // Without the feature there is no pid to check, so the call is refused rather than
            // allowed through unchecked.
            if (processFeature == null)
            {
                _logger.LogWarning("Rejected {Method}: connection security context missing", context.Method);
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Connection security context missing"));
            }

            int pid = processFeature.ClientPid;
            ClientTrustResult result;

            // A throwing validator counts as a rejection; the exception is logged but clients see
            // only a generic status message.
            try
            {
                result = SecurityValidator.ValidateClient(pid);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Rejected {Method} from pid {Pid}: client validation failed", context.Method, pid);
                throw new RpcException(new Status(StatusCode.PermissionDenied, "Error process signature"));
            }

            if (!result.IsTrusted)
            {
                _logger.LogWarning("Rejected {Method} from pid {Pid}: {Reason}", context.Method, pid, result.Reason);
                throw new RpcException(new Status(StatusCode.PermissionDenied, "Invalid process signature"));
            }
            
            // Reached only when the feature exists and the pid is trusted.
            return await continuation(request, context);
        }
    }
}
