/*
 * Rejects any input that cannot be parsed as a double with the invariant culture, so a period is
 * the only decimal separator accepted whatever the user's locale; the cultureInfo argument is not
 * used.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace CryptoApp.WPF.FieldsValidators
{
    public class DecimalOnlyValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                string text = (string)value;
                double.Parse(text, CultureInfo.InvariantCulture);

                return new ValidationResult(true, null);
            }
            catch (Exception)
            {
                // A null, non-string or unparsable value ends up here, because either the cast or
                // the parse throws.
                return new ValidationResult(false, "Only decimal values");
            }
        }
    }
}
