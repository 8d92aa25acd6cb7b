/*
 * Lists the three client login modes in a fixed order, as a new array on each call.
 */
namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// Class of login mode helper.
    /// </summary>
    public static class ATClientLoginModeHelper
    {
        /// <summary>
        /// Returns a fresh array each time, so callers may change it without affecting later calls.
        /// </summary>
        public static ATClientLoginMode[] GetAll()
        {
            return new []
                       {
                           ATClientLoginMode.WindowsIntegrated,
                           ATClientLoginMode.WindowsWithUserCredentials,
                           ATClientLoginMode.Atlas
                       };
        }
    }
}
