/*
 * Defines the node types of a query tree; each node dispatches to the matching method of an
 * IATQueryVisitor. A visitor walks a query by calling ReceiveVisitor on a node, which calls back
 * the Visit method for that node's own class, so the visitor handles each kind without casting. A
 * new node class needs its own visitor method. All nodes share the shallow copy in the base class.
 */
namespace CALBEREL.Atlas.Query
{
    /// <summary>
    /// Base of the query nodes: Clone copies the node.
    /// </summary>
    public abstract class ATQueryElementBase : IATQueryElement
    {
        /// <summary>
        /// Each subclass implements this with one call to its own Visit method and passes itself,
        /// so the visitor gets the concrete type.
        /// </summary>
        public abstract void ReceiveVisitor(IATQueryVisitor a_visitor);

        /// <summary>
        /// MemberwiseClone copies the node shallowly: the copy has the same runtime type, and its
        /// reference fields are shared with the original, not copied.
        /// </summary>
        public object Clone() => MemberwiseClone();
    }

    public class ATQuery : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQuery(this);
    }

    /// <summary>
    /// Order elements share the base and its Clone, so they go through the same visitor as the
    /// conditions.
    /// </summary>
    public class ATQueryOrderElement : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryOrderElement(this);
    }

    public class ATQueryElementEqual : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementEqual(this);
    }

    public class ATQueryElementUnequal : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementUnequal(this);
    }

    public class ATQueryElementGreaterOrEqual : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementGreaterOrEqual(this);
    }

    public class ATQueryElementGreater : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementGreater(this);
    }

    public class ATQueryElementLessOrEqual : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementLessOrEqual(this);
    }

    public class ATQueryElementLess : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementLess(this);
    }

    public class ATQueryElementPresent : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementPresent(this);
    }

    public class ATQueryElementSubstring : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementSubstring(this);
    }

    public class ATQueryElementHasDocumentReference : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementHasDocumentReference(this);
    }

    public class ATQueryElementHasOwnDocumentReference : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementHasOwnDocumentReference(this);
    }

    /// <summary>
    /// The logical combinators dispatch the same way as the comparisons. ReceiveVisitor calls only
    /// the one method for this node, so any further walk is up to that visitor method.
    /// </summary>
    public class ATQueryElementAnd : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementAnd(this);
    }

    public class ATQueryElementOr : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementOr(this);
    }

    public class ATQueryElementNot : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementNot(this);
    }

    public class ATQueryElementFullTextSearch : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementFullTextSearch(this);
    }

    /// <summary>
    /// Each address kind gets its own visitor method, so a visitor can treat phone, SIP, XMPP,
    /// email and IM lookups differently.
    /// </summary>
    public class ATQueryElementPhoneNumber : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementPhoneNumber(this);
    }

    public class ATQueryElementSipAddress : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementSipAddress(this);
    }

    public class ATQueryElementXmppAddress : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementXmppAddress(this);
    }

    public class ATQueryElementEmailAddress : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementEmailAddress(this);
    }

    public class ATQueryElementImAddress : ATQueryElementBase
    {
        public override void ReceiveVisitor(IATQueryVisitor a_visitor) => a_visitor.VisitATQueryElementImAddress(this);
    }
}
