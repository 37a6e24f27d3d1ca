using PhoneNumbers;

namespace RalsaVex.Helper
{
    public static class PhoneNumberUtils
    {
        /// <summary>
        /// Returns the national digits of the number in the text, parsed for the region, so
        /// "(770) 263-7111" gives "7702637111"; text that holds no number gives an empty string.
        /// </summary>
        public static string FormatNumber(string text, string region)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }
            try
            {
                var phoneNumberUtil = PhoneNumberUtil.GetInstance();
                return phoneNumberUtil.GetNationalSignificantNumber(phoneNumberUtil.Parse(text, region));
            }
            catch (NumberParseException)
            {
                return "";
            }
        }
    }
}
