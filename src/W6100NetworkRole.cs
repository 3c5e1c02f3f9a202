/*
 * Four-member enum; Local is zero and the default value.
 */
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    internal enum W6100NetworkRole
    {
        Local,
        Server,
        Client,
        Unavailable
    }
}
