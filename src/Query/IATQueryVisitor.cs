namespace CALBEREL.Atlas.Query
{
    /// <summary>
    ///  Query visitor interface.  Allows to iterate over query conditions.
    /// </summary>
    public interface IATQueryVisitor
    {
        /// <summary>
        /// Visit root query
        /// </summary>
        /// <param name="a_query">Query object instance</param>
        void VisitATQuery(ATQuery a_query);

        /// <summary>
        /// Visit order element of the root query
        /// </summary>
        /// <param name="a_query">Query object instance</param>
        void VisitATQueryOrderElement(ATQueryOrderElement a_query);

        /// <summary>
        /// Visit query equal element
        /// </summary>
        /// <param name="a_equal">Query equal element instance</param>
        void VisitATQueryElementEqual(ATQueryElementEqual a_equal);

        /// <summary>
        /// Visit query unequal element
        /// </summary>
        /// <param name="a_unequal">Query unequal element instance</param>
        void VisitATQueryElementUnequal(ATQueryElementUnequal a_unequal);

        /// <summary>
        /// Visit query greater than or equal element
        /// </summary>
        /// <param name="a_greaterOrEqual">Query greater than or equal element instance</param>
        void VisitATQueryElementGreaterOrEqual(ATQueryElementGreaterOrEqual a_greaterOrEqual);

        /// <summary>
        /// Visit query greater than element
        /// </summary>
        /// <param name="a_greaterOrEqual">Query greater than element instance</param>
        void VisitATQueryElementGreater(ATQueryElementGreater a_greaterOrEqual);

        /// <summary>
        /// Visit query less than or equal element
        /// </summary>
        /// <param name="a_lessOrEqual">Query less than or equal element instance</param>
        void VisitATQueryElementLessOrEqual(ATQueryElementLessOrEqual a_lessOrEqual);

        /// <summary>
        /// Visit query less than element
        /// </summary>
        /// <param name="a_lessOrEqual">Query less than element instance</param>
        void VisitATQueryElementLess(ATQueryElementLess a_lessOrEqual);

        /// <summary>
        /// Visit query exists condition element
        /// </summary>
        /// <param name="a_present">Query exists condition element instance</param>
        void VisitATQueryElementPresent(ATQueryElementPresent a_present);

        /// <summary>
        /// Visit query substring condition element
        /// </summary>
        /// <param name="a_substring">Query substring condition element instance</param>
        void VisitATQueryElementSubstring(ATQueryElementSubstring a_substring);

        /// <summary>
        /// Visit query has document reference
        /// </summary>
        /// <param name="a_docRef">Query has document reference condition element instance</param>
        void VisitATQueryElementHasDocumentReference(ATQueryElementHasDocumentReference a_docRef);

        /// <summary>
        /// Visit query has own document reference
        /// </summary>
        /// <param name="a_docRef">Query has own document reference condition element instance</param>
        void VisitATQueryElementHasOwnDocumentReference(ATQueryElementHasOwnDocumentReference a_docRef);

        /// <summary>
        /// Visit query AND condition element
        /// </summary>
        /// <param name="a_and">Query AND condition element instance</param>
        void VisitATQueryElementAnd(ATQueryElementAnd a_and);

        /// <summary>
        /// Visit query OR condition element
        /// </summary>
        /// <param name="a_or">Query OR condition element instance</param>
        void VisitATQueryElementOr(ATQueryElementOr a_or);

        /// <summary>
        /// Visit query NOT condition element
        /// </summary>
        /// <param name="a_not">Query NOT condition element instance</param>
        void VisitATQueryElementNot(ATQueryElementNot a_not);

        /// <summary>
        /// Visit query FullTextSearch condition element
        /// </summary>
        /// <param name="a_fullTextSearch">Query FullTextSearch element instance</param>
        void VisitATQueryElementFullTextSearch(ATQueryElementFullTextSearch a_fullTextSearch);

        /// <summary>
        /// Visit query PhoneNumber condition element
        /// </summary>
        /// <param name="a_phoneNumber">Query PhoneNumber element instance</param>
        void VisitATQueryElementPhoneNumber(ATQueryElementPhoneNumber a_phoneNumber);

        /// <summary>
        /// Visit query SipAddress condition element
        /// </summary>
        /// <param name="a_sipAddress">Query SipAddress element instance</param>
        void VisitATQueryElementSipAddress(ATQueryElementSipAddress a_sipAddress);

        /// <summary>
        /// Visit query XmppAddress condition element
        /// </summary>
        /// <param name="a_xmppAddress">Query XmppAddress element instance</param>
        void VisitATQueryElementXmppAddress(ATQueryElementXmppAddress a_xmppAddress);

        /// <summary>
        /// Visit query EmailAddress condition element
        /// </summary>
        /// <param name="a_emailAddress">Query EmailAddress element instance</param>
        void VisitATQueryElementEmailAddress(ATQueryElementEmailAddress a_emailAddress);

        /// <summary>
        /// Visit query instant messaging address condition element
        /// </summary>
        /// <param name="aTQueryElementImAddress">Query instant messaging address element instance</param>
        void VisitATQueryElementImAddress(ATQueryElementImAddress aTQueryElementImAddress);
    }
}
