/*
 * Holds a client process id as a connection feature for the interceptor to read.
 */
using Microsoft.AspNetCore.Http;

namespace TallaVik.Antivirus.WindowsService
{
    public class ClientProcessFeature : IClientProcessFeature
    {
        public int ClientPid { get; }
        public ClientProcessFeature(int pid) { ClientPid = pid; }
    }
}
