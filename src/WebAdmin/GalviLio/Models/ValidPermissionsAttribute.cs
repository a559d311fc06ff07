/*
 * Checks that a value is a list of strings and that each entry names a Permissions member,
 * ignoring case. Null values, non-lists, blank entries and the two aliases are rejected. The error
 * names every rejected entry and the sorted valid names, which exclude the same aliases.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

using Codice.CM.Common;

namespace WebAdmin.GalviLio.Models
{
    public class ValidPermissionsAttribute : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (value == null)
            {
                return new ValidationResult("Permissions list cannot be null.");
            }

            // Only a List<string> passes; other collections, such as arrays, are rejected here.
            if (!(value is List<string> permissions))
            {
                return new ValidationResult("Invalid permissions value - must be a list of strings.");
            }

            List<string> invalidPermissions = new();
            foreach (string permission in permissions)
            {
                // The blank check runs first, so the alias check never calls Equals on null.
                if (string.IsNullOrWhiteSpace(permission) ||
                    IsPermissionsAlias(permission) ||
                    !Enum.TryParse(permission, ignoreCase: true, out Permissions permissionEnum))
                {
                    invalidPermissions.Add(permission);
                }
            }

            // One bad entry fails the whole list; an empty list passes.
            if (invalidPermissions.Any())
            {
                return new ValidationResult(
                    $"Invalid permission(s): {string.Join(", ", invalidPermissions)}. Valid permissions are: {string.Join(", ", GetValidPermissionNames())}");
            }

            return ValidationResult.Success;
        }

        private static IEnumerable<string> GetValidPermissionNames()
        {
            return Enum.GetNames(typeof(Permissions))
                .Where(name => !IsPermissionsAlias(name))
                .OrderBy(name => name);
        }

        private static bool IsPermissionsAlias(string permission)
        {
            // Permission aliases are not accepted as individual permissions
            return permission.Equals("NO_PERMISSIONS")
                || permission.Equals("ALL_PERMISSIONS");
        }
    }
}
