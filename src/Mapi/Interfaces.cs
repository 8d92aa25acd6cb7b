/*
 * Declares MAPI-related enums for autodiscover protocol, connect and RoH modes, profile server
 * version and type, support kind, an RpcRoh config flag and error codes, plus a session-bound WCF
 * contract whose only operation returns an int.
 */
using System;

using System.ServiceModel;

using CALBEREL.Atlas.Connection;

namespace CALBEREL.Atlas.Mapi
{
    public enum ATAutodiscoverProtocolType
    {
        Other,
        EXCH,
        EXPR,
        EXHTTP,
        WEB
    };

    /// <summary>
    /// Unknown is 0 here and in the RoH enum below, so an unassigned field or default value of
    /// either type reads as Unknown.
    /// </summary>
    public enum ATExchangeConnectType
    {
        Unknown = 0,
        Default,
        RoH
    };

    public enum ATExchangeRoHType
    {
        Unknown = 0,
        None,
        Supported,
        Required,
    };

    /// <summary>
    /// SessionMode.Required makes WCF reject any binding without session support, so this contract
    /// needs a session-capable binding.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required)]
    [ATWcfShieldExceptions(true, true)]
    [ATContract(typeof(IATMapiSupportConnector), null, VerifyTag = false)]
    public interface IATMapiSupportConnector
    {
        /// <summary>
        /// Name fixes the operation name in the contract to this qualified string instead of the
        /// method name, so renaming the method leaves that name unchanged.
        /// </summary>
        [OperationContract(Name = "IATMapiSupportConnector.GetMapiSupport")]
        int GetMapiSupport();
    }

    [Serializable]
    public enum ATMAPIProfileServerVersion
    {
        Unknown,
        Exchange2007,
        Exchange2010,
        Exchange2013
    };

    [Serializable]
    public enum ATMAPIProfileType
    {
        Undefined,
        CreateTemporary,
        CreatePersistent,
        UseExisting,
        UseDefault,
        NotSupported
    };

    [Serializable]
    public enum ATMapiSupportType
    {
        Undefined,
        NotSupported,
        Exchange,
        Outlook,
        OutlookX64
    };

    public enum RpcRohConfigFlag
    {
        Uninitialized = 0,
        Auto          = 1,
        On            = 2,
        Off           = 3
    };

    /// <summary>
    /// Undefined is -1, not 0, so default(MapiSupportError) is Ok rather than Undefined.
    /// </summary>
    public enum MapiSupportError
    {
        Undefined = -1,
        Ok = 0,
        Fail = 16389,
        NotSupported = 458802,
        InvalidArg = 458839
    }

   
}
