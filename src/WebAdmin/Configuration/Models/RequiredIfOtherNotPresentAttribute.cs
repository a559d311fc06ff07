using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    /// <summary>
    /// Passes when this property or the named other property holds a value. It fails only when both
    /// are null or empty strings; an empty array in the other property counts as empty too.
    /// </summary>
    public class RequiredIfOtherNotPresentAttribute : ValidationAttribute
    {
        readonly string mOtherProperty;

        public RequiredIfOtherNotPresentAttribute(string otherProperty)
        {
            mOtherProperty = otherProperty;
        }

        protected override ValidationResult IsValid(
            object value, ValidationContext validationContext)
        {
            var otherProperty = validationContext.ObjectType.GetProperty(mOtherProperty);

            // A misspelled property name fails validation with a message rather than throwing.
            if (otherProperty == null)
                return new ValidationResult(
                    string.Format("Unknown property {0}", mOtherProperty));

            object otherPropertyValue = otherProperty.GetValue(
                validationContext.ObjectInstance, null);

            // A non-string value counts as filled whenever it is non-null, because "as string"
            // yields null, and null differs from string.Empty. An array counts only when it holds
            // an element.
            if ((otherPropertyValue != null && otherPropertyValue as string != string.Empty &&
                    (otherPropertyValue as System.Array)?.Length != 0) ||
                (value != null && value as string != string.Empty))
                return null;

            string errorMessage = ErrorMessage ??
                string.Format(
                    "This field is required if {0} is not filled", mOtherProperty);

            return new ValidationResult(errorMessage);
        }
    }
}
