/*
 * Holds a server address, its discovery access type and whether automatic server discovery is
 * used. ServerAddressWithAccessType is not stored: its getter combines address and access type
 * through ATServerBindingInfoBuilder, and its setter splits such a string back into both.
 * Persisting that one string is therefore enough to restore both parts, as the config manager does
 * with its ServerUri value.
 */
namespace CALBEREL.Atlas.Connection
{
  using CALBEREL.Atlas.Connection.Discovery;
  using System;

  public class ATServerAddressData
  {
    public ATServerAddressData(Uri a_serveraddress)
    {
      ServerAddressWithAccessType = a_serveraddress.ToString();
    }

    public ATServerAddressData(string a_serveraddress)
    {
      ServerAddressWithAccessType = a_serveraddress;
    }

    public ATServerAddressData()
    {
    }

    public bool AutoServerDiscovery { get; set; }

    public string ServerAddress { get; set; }

    public ATServerDiscoveryAccessType AccessType { get; set; }

    public string ServerAddressWithAccessType { get
      {
        return ATServerBindingInfoBuilder.CreateBindingInformation(
          ServerAddress,
          AccessType);
      } set
      {
        CALBEREL.Atlas.Connection.Discovery.ATServerDiscoveryAccessType accessType;
        string serverAddress;
        ATServerBindingInfoBuilder.CreateAddressFromBindingInformation(value, out serverAddress, out accessType);
        ServerAddress = serverAddress;
        AccessType = accessType;
      }
    }

    /// <summary>
    /// Runs ServerAddress, not the combined string, through the split again and builds the Uri from
    /// the extracted address part only.
    /// </summary>
    public Uri CreateUri()
    {
      CALBEREL.Atlas.Connection.Discovery.ATServerDiscoveryAccessType accessType;
      string serverAddress;
      ATServerBindingInfoBuilder.CreateAddressFromBindingInformation(ServerAddress, out serverAddress, out accessType);
      return ATServerAddressHelper.CreateUri(serverAddress);
    }

    /// <summary>
    /// Copies the three stored properties; the combined string follows from them.
    /// </summary>
    public ATServerAddressData Clone()
    {
      var clone = new ATServerAddressData()
      {
        AccessType = this.AccessType,
        ServerAddress = this.ServerAddress,
        AutoServerDiscovery = this.AutoServerDiscovery,
      };

      return clone;
    }

    /// <summary>
    /// Compares only ServerAddress, ordinally and case-sensitively, and AutoServerDiscovery, so
    /// AccessType plays no part. a_other must not be null.
    /// </summary>
    public bool AreUrisEqual(ATServerAddressData a_other)
    {
      if (String.Equals(this.ServerAddress, a_other.ServerAddress) && this.AutoServerDiscovery == a_other.AutoServerDiscovery)
        return true;
      else
        return false;
    }

    public override string ToString()
    {
      return "ServerAddress: " + this.ServerAddress + System.Environment.NewLine + 
        "AccessType: " + this.AccessType.ToString() + System.Environment.NewLine +
        "AutoServerDiscovery: " + this.AutoServerDiscovery.ToString() + System.Environment.NewLine +
        "ServerAddress: " + this.ServerAddress + System.Environment.NewLine + 
        "ServerAddressWithAccessType: " + this.ServerAddressWithAccessType;
    }
  }
}
