/*
 * Declares enums for connectivity-check outcomes, check kinds from several pings to an HTTP GET
 * plus a conclusion, and two result-string formats.
 */
using System.ServiceModel;

using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Connection;

namespace CALBEREL.Atlas.Net
{
    public enum ATConnectivityResultType
    {
        Success,
        ProxyAuthFailure,
        CertificateFailure,
        NoResponse,
        OtherFailure
    };

    public enum ATConnectivityCheckType
    {
        Ping,
        PingV4,
        PingV6,
        HttpGet,
        Conclusion
    };

    public enum ATConnectivityStringFormat
    {
        Default,
        Web
    };
}
