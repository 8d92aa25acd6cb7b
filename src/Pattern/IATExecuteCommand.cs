namespace CALBEREL.Atlas.Pattern
{
    /// <summary>
    /// build chains for command execution
    /// </summary>
    public interface IATExecuteCommand
    {
        /// <summary>
        /// receive command
        /// </summary>
        void Execute(object a_node, object a_param);
    }
}
