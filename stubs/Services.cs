// Stand-in for the phone system's API: namespace markers, the licence (which always refuses) and the
// interface of the services the host starts.
using System;
using System.Threading.Tasks;

namespace TCX.PSCom
{
    public static class PsComNamespaceMarker { }
}

namespace TCXLicenseWrapper
{
    public sealed class License
    {
        /// <summary>This stand-in holds no licence: the company directory is never licensed.</summary>
        public bool IsCompanyDirectoryLicensed() => false;
    }
}

namespace OptionalServicesLib
{
    public interface IOptionalService
    {
        Task Start(Func<TCXLicenseWrapper.License> license);
        Task Stop();
    }
}
