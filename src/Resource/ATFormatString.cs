using System.Globalization;

namespace CALBEREL.Atlas.Resource
{
    /// <summary>
    /// A format text with its arguments; ToString gives the formatted text.
    /// </summary>
    public class ATFormatString
    {
        private readonly string m_format;
        private readonly object[] m_args;

        public ATFormatString(string a_format, params object[] a_args)
        {
            m_format = a_format;
            m_args = a_args;
        }

        public override string ToString() => m_args == null || m_args.Length == 0 ? m_format : string.Format(CultureInfo.CurrentCulture, m_format, m_args);
    }
}
