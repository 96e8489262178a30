/*
 * Maps culture codes to integer language ids, and ids to the letter used in SQL column names.
 */
namespace CommunalClass
{
    public class LanguageConvert
    {
        public static int StringToInt(string lan_code)
        {
            // Only the listed exact casings match. Any other code falls back to 0, the English id,
            // and no code yields 2 or 4.
            switch (lan_code)
            {
                case "en-US":
                case "en-us":
                    return 0;
                case "zh-CN":
                case "zh-cn":
                    return 1;
                case "th-TH":
                case "th-th":
                    return 3;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Id 0 and unknown ids both map to an empty suffix.
        /// </summary>
        public static string IntToStringForSqlColumn(int lan_code)
        {
            switch (lan_code)
            {
                case 0:
                    return "";
                case 1:
                    return "C";
                case 2:
                    return "J";
                case 3:
                    return "T";
                case 4:
                    return "V";
                default:
                    return "";
            }
        }
    }
}
