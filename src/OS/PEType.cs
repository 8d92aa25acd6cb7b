/*
 * Lists executable types as small ordinal codes, with 0 meaning unknown.
 */
namespace CALBEREL.Atlas.OS
{
    public enum PEType
    {
        Unknown = 0,   // unknown 
        i286 = 1,
        i386 = 2,
        x64  = 3
    }
}
