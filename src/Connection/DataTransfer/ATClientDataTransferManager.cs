using Unity;

namespace CALBEREL.Atlas.Connection.DataTransfer
{
    /// <summary>
    /// Gives the data of the connection to others that connect the same way.
    /// </summary>
    public interface IATClientDataTransferManagerSupport
    {
        void GetConnectionData(out ATServerAddressData a_serverData, out ATClientLoginData a_loginData);
    }

    /// <summary>
    /// The connector's data transfer, as its container offers it.
    /// </summary>
    public interface IATClientDataTransferManager
    {
    }

    public class ATClientDataTransferManager : IATClientDataTransferManager
    {
        private readonly IUnityContainer m_unity;
        private readonly IATClientDataTransferManagerSupport m_support;

        public ATClientDataTransferManager(IUnityContainer a_unity, IATClientDataTransferManagerSupport a_support)
        {
            m_unity = a_unity;
            m_support = a_support;
        }
    }
}
