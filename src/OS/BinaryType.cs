namespace CALBEREL.Atlas.OS
{
    //   GetBinaryType returns a value that indicates the type of an executable 
    public enum BinaryType : uint
    {
        /// <summary>
        /// Members are listed out of value order, and the numbers matter, not the order. Zero is
        /// SCS_32BIT_BINARY, so an unset value reads as a 32-bit binary.
        /// </summary>
        SCS_32BIT_BINARY = 0,
        SCS_64BIT_BINARY = 6,       //Platform is x64
        SCS_DOS_BINARY = 1,         //An MS-DOS-based application was started.
        SCS_OS216_BINARY = 5,
        SCS_PIF_BINARY = 3,
        SCS_POSIX_BINARY = 4,       //A POSIX-based application was started.
        SCS_WOW_BINARY = 2          //A 16-bit Windows-based application was started.
    }
}
