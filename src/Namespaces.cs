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
