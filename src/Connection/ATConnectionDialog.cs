using System;
using CALBEREL.Atlas.Connection.Discovery;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// The caller's dialog that asks the user for login data and the server.
    /// </summary>
    public interface IATConnectionDialogHandler
    {
        ATConnectionDialogResult Show(ATConnectionDialogInit a_init);
    }

    [Flags]
    public enum ATConnectionDialogUiOptions
    {
        None = 0,
        ShowGetPassword = 1,
        ShowGetServerAddress = 2,
        AllowAutoAuthentification = 4,
        AllowAutoGetServerAddress = 8,
        AllowAdvancedMode = 16,
        ShowUsernamePasswordForAutoAuthentification = 32,
        AllowEmptyUsername = 64,
        ButtonCancelText = 128
    }

    /// <summary>
    /// None: the user canceled; Failed: the dialog could not be shown or answered.
    /// </summary>
    public enum ATConnectionDialogResultButton
    {
        None,
        Connect,
        Failed
    }

    /// <summary>
    /// What the dialog shows.
    /// </summary>
    public class ATConnectionDialogInit : IDisposable
    {
        public ATClientLoginData LoginData { get; set; }

        public ATServerAddressData ServerAddress { get; set; }

        public IATServerDiscoveryUiSupport ServerDiscoveryUiSupport { get; set; }

        public ATConnectionDialogUiOptions UiOptions { get; set; }

        public string ErrorMessage { get; set; }

        public bool SaveUserPassword { get; set; }

        public bool ShowDummyPassword { get; set; }

        public bool UseServerUrIsOnly { get; set; }

        /// <summary>
        /// Fills an empty Windows user and domain with this session's.
        /// </summary>
        public void AddMissingDataFromWindows()
        {
            if (LoginData == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(LoginData.WindowsUsername))
            {
                LoginData.WindowsUsername = Environment.UserName;
            }
            if (string.IsNullOrEmpty(LoginData.WindowsDomain))
            {
                LoginData.WindowsDomain = Environment.UserDomainName;
            }
        }

        public void Dispose()
        {
            LoginData?.Dispose();
        }
    }

    /// <summary>
    /// What the user chose in the dialog.
    /// </summary>
    public class ATConnectionDialogResult
    {
        public ATConnectionDialogResultButton Button { get; set; }

        public ATClientLoginData LoginData { get; set; }

        public ATServerAddressData ServerAddress { get; set; }

        public bool UserHasPasswordChanged { get; set; }
    }
}
