#!/bin/bash
# Stand-in for the certificate creation Mono 6.8 lacks (CreateBrowserCertificateLocked in
# src/W6100MultiUser.cs needs CertificateRequest): makes <product root>/DATEN/w-browser-key.dat as
# EnsureBrowserCertificateLocked reads it, a self-signed certificate with its key for localhost,
# 127.0.0.1 and the machine name, as PKCS#12 with an empty password, protected for the current user
# (under Mono in $HOME/.config/.mono, so run it as the user who starts the program). Does nothing
# when the key file exists.   Usage: bash stubs/make-browser-key.sh <product root>
set -euo pipefail
key="${1:?product root}/DATEN/w-browser-key.dat"
[ -e "$key" ] && exit 0
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
cat > "$tmp/k.cs" <<'CS'
using System; using System.IO; using System.Security.Cryptography; using System.Security.Cryptography.X509Certificates; using System.Text;
class K
{
    static void Main(string[] a)
    {
        if (a.Length == 0) { Console.Write(Environment.MachineName + " " + Environment.MachineName.ToLowerInvariant()); return; }
        byte[] pfx = File.ReadAllBytes(a[0]);
        if (!new X509Certificate2(pfx, "").HasPrivateKey) throw new InvalidDataException("PKCS#12 ohne Schlüssel");
        File.WriteAllBytes(a[1], ProtectedData.Protect(pfx, Encoding.UTF8.GetBytes("SchiesssportManagerW|Mehrplatz|Generation3|HTTPS-1"), DataProtectionScope.CurrentUser));
    }
}
CS
mcs -nologo -r:System.Security -out:"$tmp/k.exe" "$tmp/k.cs"
read -r name host <<< "$(mono "$tmp/k.exe")"
# As the program makes it: RSA 2048, SHA-256, five years, server use only (openssl 3.0 cannot
# date it a day back).
printf '[req]\ndistinguished_name=dn\nx509_extensions=ext\n[dn]\n[ext]\nbasicConstraints=critical,CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=critical,serverAuth\nsubjectAltName=DNS:localhost,IP:127.0.0.1,DNS:%s\n' "$host" > "$tmp/req.cnf"
openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -quiet -out "$tmp/key.pem"
openssl req -x509 -config "$tmp/req.cnf" -key "$tmp/key.pem" -sha256 -subj "/CN=W-Browser-$name" -days 1825 -out "$tmp/cert.pem"
openssl pkcs12 -export -inkey "$tmp/key.pem" -in "$tmp/cert.pem" -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out "$tmp/w.pfx"
mkdir -p "$(dirname "$key")"
mono "$tmp/k.exe" "$tmp/w.pfx" "$key.new" && mv "$key.new" "$key"
