namespace CALBEREL.Atlas.Exceptions
{
    /// <summary>
    /// Namespace of the library's exceptions, imported by the remoting files.
    /// </summary>
    internal static class ATExceptionsNamespace
    {
    }
}

namespace CALBEREL.Atlas.Shell
{
    /// <summary>
    /// Namespace of the shell helpers, imported by ATSID.
    /// </summary>
    internal static class ATShellNamespace
    {
    }
}

namespace CALBEREL.Atlas.WCF
{
    /// <summary>
    /// Namespace of the WCF helpers, imported by the connection settings manager.
    /// </summary>
    internal static class ATWcfNamespace
    {
    }
}
