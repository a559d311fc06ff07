/*
 * Validation attribute for properties or fields that rejects strings containing any character in
 * InvalidChars.ForRepositoryNames; its error message lists those characters.
 */
using System;
using Codice.CM.Common;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Attributes
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class RepositoryNameAttribute : ValidationAttribute
    {
        public RepositoryNameAttribute()
        {
            ErrorMessage = "A repository name cannot contain any " +
                "of the following characters: " +
                string.Join(", ", InvalidChars.ForRepositoryNames);
        }

        public override bool IsValid(object value)
        {
            // Null and non-string values are reported valid, so this check never enforces that a
            // name is present.
            if (!(value is string str))
            {
                return true;
            }

            return str.IndexOfAny(InvalidChars.ForRepositoryNames) == -1;
        }
    }
}
