/*
 * Validation attribute that rejects names containing path, wildcard or pipe characters such as
 * backslash, slash, colon, asterisk or hash.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.DevOps.Models
{
    public class BotNameAttribute : ValidationAttribute
    {
        protected override ValidationResult IsValid(
            object value, ValidationContext validationContext)
        {
            var stringValue = value as string;
            // A value that is not a string becomes null through the cast and passes as well;
            // returning null is the success result.
            if (stringValue == null ||
                stringValue.IndexOfAny(mInvalidChars) == -1)
                return null;

            return new ValidationResult(
                "The name can't contain any of the following characters: \\ / : * ? \" < > | #");
        }

        static char[] mInvalidChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '#' };
    }
}
