using LORDETEC.Civil3D.Common.Types;
using System;

namespace LORDETEC.Civil3D.Common.Utils
{
    public class StringUtils
    {
        public static string CapitalizeFirstLetter(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input; // Return input as is if null or empty
            }

            // Convert the first character to uppercase and concatenate with the rest of the string
            char firstLetter = char.ToUpper(input[0]);
            return firstLetter + input.Substring(1);
        }

        public static int TryGetActionEnumValue(string input)
        {

            // Enum.TryParse leaves validity at default on failure, so null or unknown text returns
            // 0; matching is case-sensitive here.
            Enum.TryParse(input, out ActionResultType validity);
            return (int)validity;

        }

        public static int TryGetProcessEnumValue(string input)
        {

            // Case-insensitive parse; on failure the result is the default ProcessType, which
            // casts to 0.
            Enum.TryParse(input, true, out ProcessType model);
            return (int)model;

        }

        /// <summary>
        /// Returns false when parsing fails, with result set to the default ActionResultType.
        /// </summary>
        internal static bool TryGetActionEnum(string validityString, out ActionResultType result)
        {
            return Enum.TryParse(validityString, out result);
        }
    }
}
