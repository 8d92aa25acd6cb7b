using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.License
{
    /// <summary>
    /// List with all AtLAS-Products
    /// </summary>
    [CollectionDataContractAttribute]
    // Indicate that a member is a collection that is serializable,
    // similar to DataContractAttribute
    [KnownType(typeof(ATLicenseProduct))]
    // Used by WCF to indicate which other types of list entries can be serialized.
    // Currently, only ATLicenseProduct is serializable.
    public class ATLicenseProductList : List<ATLicenseProduct>
    {
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public ATLicenseProductList()
            : base()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="capacity"></param>
        public ATLicenseProductList(int capacity)
            : base(capacity)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="collection"></param>
        public ATLicenseProductList(IEnumerable<ATLicenseProduct> collection)
            : base(collection)
        { }
        #endregion Constructor

        #region encode/decode
        /// <summary>
        /// Generate ATLicenseProductList from an XML string.
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static ATLicenseProductList FromXml(string xml)
        {
            // XmlSerializer ignores the data contract attributes, which only apply to WCF, and
            // uses the public read/write members of ATLicenseProduct. The string is encoded as
            // UTF-8 before parsing, and malformed XML makes Deserialize throw
            // InvalidOperationException.
            XmlSerializer serializer = new XmlSerializer(typeof(ATLicenseProductList));
            using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                return serializer.Deserialize(memoryStream) as ATLicenseProductList;
            }
        }

        /// <summary>
        /// Generate XML string from ATLicenseProductList.
        /// </summary>
        public override string ToString()
        {
            // ToString is overridden to return the full XML, so any formatting of the list, such
            // as logging or string interpolation, serializes every product. FromXml reverses it.
            XmlSerializer serializer = new XmlSerializer(typeof(ATLicenseProductList));
            using (MemoryStream memoryStream = new MemoryStream())
            {
                serializer.Serialize(memoryStream, this);
                // The bytes are decoded as UTF-8, the encoding FromXml uses for its input.
                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
        }
        #endregion encode/decode
    }
}
