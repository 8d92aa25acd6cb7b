/*
 * Lists machine kinds as numeric codes, with -1 for Unknown and 0 for Native.
 */
namespace CALBEREL.Atlas.OS
{
    public enum MachineType
    {
        Unknown = -1,
        Native = 0,
        x86 = 0x014c,   // Intel 386.
        Itanium = 0x0200,   // Intel 64
        x64  = 0x8664   //x64
    }
}
