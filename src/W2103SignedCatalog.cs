/*
 * Result of W2103CatalogExchange.Verify: the verified original text, its parsed payload and the
 * lowercase hex SHA-256 of the payload bytes.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml.XPath;
namespace SchiesssportManagerW {
sealed class W2103SignedCatalog {
    internal string OriginalText;
    internal SmxJsonNode Payload;
    internal string PayloadHash;
}
}
