using System;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// Marks a service contract of the library, with an optional tag.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public class ATContractAttribute : Attribute
    {
        public ATContractAttribute(Type a_contract, string a_tag)
        {
            Contract = a_contract;
            Tag = a_tag;
        }

        public Type Contract { get; }

        public string Tag { get; }

        public bool VerifyTag { get; set; }
    }

    /// <summary>
    /// Marks a service contract whose exceptions are passed to the client as faults.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public class ATWcfShieldExceptionsAttribute : Attribute
    {
        public ATWcfShieldExceptionsAttribute(bool a_shieldExceptions, bool a_includeExceptionDetails)
        {
            ShieldExceptions = a_shieldExceptions;
            IncludeExceptionDetails = a_includeExceptionDetails;
        }

        public bool ShieldExceptions { get; }

        public bool IncludeExceptionDetails { get; }
    }
}
