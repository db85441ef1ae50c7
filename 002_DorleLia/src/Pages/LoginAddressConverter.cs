using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace DorleLia.Converter
{
    public class LoginAddressConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Takes the first dotted run of four digit groups in values[1] as the host; values[1]
            // must be a string or the cast throws.
            var r = new Regex(@"([0-9]+\.[0-9]+\.[0-9]+\.[0-9]+)").Match((string)values[1]).Groups[1].Value;
            string host = null;

            if (string.IsNullOrEmpty(r))
            {
                // Without such an address, keeps the leading alphanumeric label, e.g. "pbx" from
                // "pbx.example.org" or from "pbx"; yields "" when the text starts otherwise.
                host = new Regex("^([a-zA-Z0-9]+)").Match((string)values[1]).Groups[1].ToString();
            }
            else
            {
                host = r;
            }


            return $"{values[0]} | {host}";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
