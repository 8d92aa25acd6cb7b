/*
 * Immutable description of one capture adapter: its index, name, description and loopback flag.
 */
namespace CALBEREL.Atlas.Net
{
    /// <summary>
    /// A capture adapter as the capture tool lists it.
    /// </summary>
    public class ATWinDumpAdapter
    {
        public ATWinDumpAdapter(int a_index, string a_name, string a_description, bool a_isLoopback)
        {
            Index = a_index;
            Name = a_name;
            Description = a_description;
            IsLoopback = a_isLoopback;
        }

        public int Index { get; }

        public string Name { get; }

        public string Description { get; }

        public bool IsLoopback { get; }

        /// <summary>
        /// For example, index 1, name lo, description Loopback and loopback true give '1.lo
        /// (Loopback) [Loopback]'.
        /// </summary>
        public override string ToString() => $"{Index}.{Name} ({Description}){(IsLoopback ? " [Loopback]" : "")}";
    }
}
