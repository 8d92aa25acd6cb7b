using System;

namespace CALBEREL.Atlas.License
{
    /// <summary>
    /// Product license information
    /// </summary>
    [Serializable]
    public class ATLicensePackageInfo
    {
        /// <summary>
        /// Product version
        /// </summary>
        public string Version { get; private set; }
        /// <summary>
        /// License number
        /// </summary>
        public string LicenseNumber { get; private set; }
        /// <summary>
        /// Computer key (hardware id)
        /// </summary>
        public string ComputerIdentifier { get; private set; }
        /// <summary>
        /// E-Mail information of the customer
        /// </summary>
        public string EMail { get; private set; }
        /// <summary>
        /// License info string (German)
        /// </summary>
        public string InfoTextDe { get; private set; }
        /// <summary>
        /// License info string (English)
        /// </summary>
        public string InfoTextEn { get; private set; }
        /// <summary>
        /// License warning string (German)
        /// </summary>
        public string WarningTextDe { get; private set; }
        /// <summary>
        /// License warning string (English)
        /// </summary>
        public string WarningTextEn { get; private set; }
        /// <summary>
        /// Customer data
        /// </summary>
        public ATLicensePackageInfoCustomerData CustomerData { get; private set; }
        /// <summary>
        /// Computer system id
        /// <remarks>
        /// With this, it is checked that the license applies to the product version
        /// and system on which it is to be installed.
        /// For example, kernel version, register width and operating system are checked.
        /// </remarks>
        /// </summary>
        public string SystemId { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="version"></param>
        /// <param name="licenseNumber"></param>
        /// <param name="computerIdentifier"></param>
        /// <param name="eMail"></param>
        /// <param name="infoTextDe"></param>
        /// <param name="infoTextEn"></param>
        /// <param name="warningTextDe"></param>
        /// <param name="warningTextEn"></param>
        /// <param name="customerData"></param>
        /// <param name="systemId"></param>
        public ATLicensePackageInfo(
            string version,
            string licenseNumber,
            string computerIdentifier,
            string eMail,
            string infoTextDe,
            string infoTextEn,
            string warningTextDe,
            string warningTextEn,
            ATLicensePackageInfoCustomerData customerData,
            string systemId)
        {
            // Values are stored as given, without checks, so any may be null. The private setters
            // mean they are set only here and stay unchanged afterwards.
            Version = version;
            LicenseNumber = licenseNumber;
            ComputerIdentifier = computerIdentifier;
            EMail = eMail;
            InfoTextDe = infoTextDe;
            InfoTextEn = infoTextEn;
            WarningTextDe = warningTextDe;
            WarningTextEn = warningTextEn;
            // Stored by reference.
            CustomerData = customerData;
            SystemId = systemId;
        }
    }

    /// <summary>
    /// Customer data
    /// </summary>
    [Serializable]
    public class ATLicensePackageInfoCustomerData
    {
        /// <summary>
        /// Customer name
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Customer address
        /// </summary>
        public string StreetAndHouseNo { get; private set; }
        /// <summary>
        /// Customer address
        /// </summary>
        public string ZipCode { get; private set; }
        /// <summary>
        /// Customer address
        /// </summary>
        public string City { get; private set; }
        /// <summary>
        /// Customer address
        /// </summary>
        public string Country { get; private set; }
      
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="streetAndHouseNo"></param>
        /// <param name="zipCode"></param>
        /// <param name="city"></param>
        /// <param name="country"></param>
        public ATLicensePackageInfoCustomerData(
            string name,
            string streetAndHouseNo,
            string zipCode,
            string city,
            string country
            )
        {
            // Stored as given without validation; null is accepted for each field.
            Name = name;
            StreetAndHouseNo = streetAndHouseNo;
            ZipCode = zipCode;
            City = city;
            Country = country;
        }
    }

    /// <summary>
    /// Exception class for errors while determining the hardware id
    /// </summary>
    [Serializable]
    public class ATHardwareIdException : ATException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ATHardwareIdException()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        public ATHardwareIdException(string message, Exception exception)
            : base(ResX.Ids_ExceptionGetHardwareIdObj(message), exception)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message"></param>
        public ATHardwareIdException(string message)
            : base(message)
        {
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="innerException"></param>
        public ATHardwareIdException(Exception innerException)
            : base(innerException)
        {
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public ATHardwareIdException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
