/*
 * Marker attribute for controllers or actions that InternalApiConvention places in the "internal"
 * API group.
 */
using System;

namespace WebAdmin
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    sealed class InternalApiAttribute : Attribute
    {
        public InternalApiAttribute()
        {
        }
    }
}
