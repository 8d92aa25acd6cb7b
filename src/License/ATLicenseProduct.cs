/*
 * Data contract for one licensed product: its name and its count, both serialized.
 */
using System.Runtime.Serialization;

namespace CALBEREL.Atlas.License
{
    /// <summary>
    /// One licensed product.
    /// </summary>
    [DataContract]
    public class ATLicenseProduct
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int Count { get; set; }
    }
}
