using System;

namespace CALBEREL.Atlas.Query
{
    /// <summary>
    /// AT Query element interface.  Declares elements in the query structure and declares the visitor pattern accept function.
    /// </summary>
    public interface IATQueryElement
    {
        /// <summary>
        /// Accept visitor
        /// </summary>
        /// <param name="a_visitor">Visitor instance</param>
        void ReceiveVisitor(IATQueryVisitor a_visitor);

        /// <summary>
        /// Required by <see cref="ICloneable"/> interface.  Must be implemented instead of <see cref="ICloneable"/> implementation.
        /// </summary>
        /// <returns>Clone of this query condition element</returns>
        object Clone();
    }
}
