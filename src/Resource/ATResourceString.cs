using System;
using System.Globalization;

namespace CALBEREL.Atlas.Resource
{
    /// <summary>
    /// A text with its format parameters. Value is the text formatted with Params.
    /// </summary>
    [Serializable]
    public class ATResourceString
    {
        private readonly string m_format;

        public ATResourceString(string a_format, params object[] a_params)
        {
            m_format = a_format;
            Params = a_params ?? new object[0];
        }

        public object[] Params { get; }

        public string Value => Params.Length == 0 ? m_format : string.Format(CultureInfo.CurrentCulture, m_format, Params);

        public override string ToString() => Value;
    }
}
