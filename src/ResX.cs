using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// The library's texts. Each Ids_X is the text, each Ids_XObj the resource string with its
    /// parameters.
    /// </summary>
    public static class ResX
    {
        public static ATResourceString Ids_ExceptionGetHardwareIdObj(string a_message) => new ATResourceString("Could not determine the hardware id: {0}", a_message);
    }
}
