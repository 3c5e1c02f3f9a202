/*
 * Six-member enum for JSON value kinds, Object through Null, numbered zero to five.
 */
using System;

namespace SchiesssportManagerW
{
    internal enum SmxJsonKind
    {
        Object, Array, String, Number, Boolean, Null
    }
}
