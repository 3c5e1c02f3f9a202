/*
 * Three-member enum; None is zero, so default values read None.
 */
using System.IO.Pipes;
using System.Security.Cryptography;

namespace SchiesssportManagerW
{
    internal enum W6320NetworkInitializationPhase
    {
        None,
        Prepared,
        Completed
    }
}
