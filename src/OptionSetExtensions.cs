using System.IO;

using NDesk.Options;

namespace FenreLix
{
    public static class OptionSetExtensions
    {
        /// <summary>
        /// Returns the option list that NDesk.Options writes for the help text
        /// </summary>
        public static string GetOptionDescriptions(this OptionSet optionSet)
        {
            using (StringWriter sw = new StringWriter())
            {
                optionSet.WriteOptionDescriptions(sw);
                return sw.ToString();
            }
        }
    }
}
