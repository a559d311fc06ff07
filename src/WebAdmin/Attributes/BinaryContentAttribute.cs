/*
 * Marker attribute for methods; it carries no data, only its presence counts.
 */
using System;

namespace WebAdmin.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class BinaryContentAttribute : Attribute
    {
    }
}
