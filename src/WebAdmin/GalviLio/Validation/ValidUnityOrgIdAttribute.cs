/*
 * Restricts a value to a decimal number of at least two digits with no leading zero.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.GalviLio.Validation
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
    public class ValidUnityOrgIdAttribute : RegularExpressionAttribute
    {
        /// <summary>
        /// RegularExpressionAttribute needs the pattern to match the whole string, so "12" passes
        /// while "7", "012" and "12a" fail.
        /// </summary>
        public ValidUnityOrgIdAttribute() : base("[1-9][0-9]+")
        {
        }
    }
}
