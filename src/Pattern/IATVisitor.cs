//////////////////////////////////////////////////////////////////////
//IVisitor pattern
//////////////////////////////////////////////////////////////////////
namespace CALBEREL.Atlas.Pattern
{
    /// <summary>
    /// declaration of the concrete Visitor classes
    /// define an Visit action for each of the concrete Element classes
    /// 
    /// The visitor pattern is a way for separating an algorithm from an 
    /// object structure on which it operates to less an implementation 
    /// from control flow logic in classes.
    /// Even in the GoF Book the implementation isn't done in the same class, 
    /// so base the work is to build two independent class hierarchys.
    /// Advantage:  easier and clearer control flow
    /// Disadvantage: more complex structure
    /// </summary>
    public interface IATVisitor
    {
        /// <summary>
        /// Node, parameter and result are all untyped. Implementations must cast and check types
        /// themselves, and a wrong type shows only at run time.
        /// </summary>
        object Visite(object a_node, object a_param);
    }
}
