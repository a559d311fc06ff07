/*
 * Attribute holding one OpenAPI operation type, set by the constructor and read back through a
 * get-only property.
 */
using System;
using Microsoft.OpenApi.Models;

namespace WebAdmin.Attributes
{
    public class HiddenMethodAttribute : Attribute
    {

        public HiddenMethodAttribute(OperationType operationType)
        {
            OperationType = operationType;
        }

        public OperationType OperationType { get; }
    }
}
