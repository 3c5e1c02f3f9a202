/*
 * Exception that carries only a message and adds no further data.
 */
using System;

namespace SchiesssportManagerW
{
    internal sealed class W6100W2StartupBlockedException : Exception
    {
        internal W6100W2StartupBlockedException(string message) : base(message)
        {
        }
    }
}
