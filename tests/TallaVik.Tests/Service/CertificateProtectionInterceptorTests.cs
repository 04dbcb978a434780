/*
 * Checks that CertificateProtectionInterceptor refuses a unary call carrying no client pid with
 * status Unauthenticated and never invokes the handler. The interceptor is driven directly,
 * without a gRPC host. A minimal ServerCallContext subclass supplies a DefaultHttpContext and
 * fixed values for everything else.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using TallaVik.Antivirus.WindowsService;
using TallaVik.WindowsServiceApi;

namespace TallaVik.Tests.Service;

public class CertificateProtectionInterceptorTests
{
    [Fact]
    public async Task CallWithoutAClientPidIsRefusedAsUnauthenticated()
    {
        var interceptor = new CertificateProtectionInterceptor(NullLogger<CertificateProtectionInterceptor>.Instance);
        // Set only by the continuation, so it shows whether the interceptor let the call through.
        var reached = false;

        var error = await Assert.ThrowsAsync<RpcException>(() => interceptor.UnaryServerHandler<EmptyArgs, BoolResponse>(
            new EmptyArgs(),
            new CallContext(new DefaultHttpContext()),
            (_, _) => { reached = true; return Task.FromResult(new BoolResponse { Success = true }); }));

        Assert.Equal(StatusCode.Unauthenticated, error.StatusCode);
        Assert.False(reached);
    }

    /// <summary>
    /// GetHttpContext reads the HttpContext from this user-state key outside a hosted call.
    /// </summary>
    private sealed class CallContext : ServerCallContext
    {
        public CallContext(HttpContext httpContext) => UserState["__HttpContext"] = httpContext;

        protected override string MethodCore => "/TallaVik.WindowsServiceApi.AntivirusControl/ActivateFirewall";
        protected override string HostCore => "localhost";
        protected override string PeerCore => "pipe";
        /// <summary>
        /// With no deadline and no cancellation, nothing but the interceptor's own decision can end
        /// the call.
        /// </summary>
        protected override DateTime DeadlineCore => DateTime.MaxValue;
        protected override Metadata RequestHeadersCore => new();
        protected override CancellationToken CancellationTokenCore => CancellationToken.None;
        protected override Metadata ResponseTrailersCore => new();
        protected override Status StatusCore { get; set; }
        protected override WriteOptions? WriteOptionsCore { get; set; }
        protected override AuthContext AuthContextCore => new(null, new Dictionary<string, List<AuthProperty>>());
        /// <summary>
        /// Propagation is not modelled, so any use of it fails the test with NotSupportedException.
        /// </summary>
        protected override ContextPropagationToken CreatePropagationTokenCore(ContextPropagationOptions? options) => throw new NotSupportedException();
        protected override Task WriteResponseHeadersAsyncCore(Metadata responseHeaders) => Task.CompletedTask;
    }
}
