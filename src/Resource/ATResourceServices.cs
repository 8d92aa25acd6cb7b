using System.Globalization;
using CALBEREL.Atlas.Connection;
using Unity;

namespace CALBEREL.Atlas.Resource
{
    public static class ATResourceServices
    {
        /// <summary>
        /// The culture in which the library's texts are shown.
        /// </summary>
        public static CultureInfo CurrentResourceCultureInfo => CultureInfo.CurrentUICulture;
    }

    /// <summary>
    /// Culture of the user of a connector's container.
    /// </summary>
    public static class ATClientResourceLanguageMultipleUnity
    {
        /// <summary>
        /// The culture of the user logged in through the container's connection, else the current
        /// resource culture.
        /// </summary>
        public static CultureInfo GetUserCultureFromUnity(IUnityContainer a_unity)
        {
            CultureInfo culture = null;
            if (a_unity != null && a_unity.IsRegistered(typeof(IATClientConnectionStateInfo), null))
            {
                culture = ((IATClientConnectionStateInfo)a_unity.Resolve(typeof(IATClientConnectionStateInfo), null)).UserInfo?.Culture;
            }
            return culture ?? ATResourceServices.CurrentResourceCultureInfo;
        }
    }
}
