using System;
using Microsoft.Extensions.DependencyInjection;

namespace TallaVik.Antivirus.ApiClient
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the client with an HttpClient whose base address the function gives when the
        /// client is created.
        /// </summary>
        public static IServiceCollection AddAntivirusApiClient(this IServiceCollection services, Func<IServiceProvider, string> baseAddress)
        {
            services.AddHttpClient<IAntivirusApiClient, AntivirusApiClient>(
                (provider, client) => client.BaseAddress = new Uri(baseAddress(provider)));
            return services;
        }
    }
}
