/*
 * Gives connection code named access to three localized resource strings, each method returning
 * its ResX entry object as an ATResourceString.
 */
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.Connection
{
  public static class ATConnectionResourceHelper
  {
    public static ATResourceString Create_InvalidTicket() => ResX.Ids_Connection_DataTransfer_InvalidTicketObj;
    public static ATResourceString Create_Connection_InvalidSASLicenseDate() => ResX.Ids_Connection_InvalidSASLicenseDateObj;
    public static ATResourceString Create_Connection_OnlyLocalClientsAllowedObj() => ResX.Ids_Connection_OnlyLocalClientsAllowedObj;
  }
}
