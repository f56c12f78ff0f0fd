/*
 * Fails a value that is null or whose string form is empty; whitespace-only text passes because
 * only zero length is checked.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace CryptoApp.WPF.FieldsValidators
{
    public  class NotEmptyValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null || String.IsNullOrEmpty(value.ToString()))
            {
                return new ValidationResult(false, "Cannot be empty");
            }

            return new ValidationResult(true, null);
        }
    }
}
