/*
 * Bit flags held in a long; None is empty, Unity3D bit 0.
 */
using System;

namespace PlasticPipe5.Codice.CM.Common
{
    [Flags]
    public enum Features : long
    {
        None = 0,
        Unity3D = 1
    }
}
