using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.X509;

namespace Eta.Infrastructure.HardwareToken
{
    /// <summary>
    /// Produces a detached CMS signature with a certificate from the current user's store. The
    /// token session stays open and logged in until signing returns.
    /// </summary>
    public class Pkcs11TokenSigner
    {
        /// <summary>
        /// Probed in this order, and the first file found wins.
        /// </summary>
        private static readonly string[] CandidateDrivers = new[]
        {
            "eps2003csp11.dll",
            "ngp11v211.dll",
            "eTPKCS11.dll",
            "OcsCryptolib_pkcs11.dll"
        };

        /// <summary>PKCS#11 module used when a caller passes no custom driver (e.g. /usr/lib/softhsm/libsofthsm2.so).</summary>
        public string? DriverPath { get; set; }

        /// <summary>
        /// Searches common installation paths for the hardware token driver
        /// </summary>
        public static string? FindInstalledDriver(string? customDriverPath = null)
        {
            // A custom path is used only if the file exists. Otherwise the search falls through to
            // the candidates.
            if (!string.IsNullOrWhiteSpace(customDriverPath) && File.Exists(customDriverPath))
            {
                return customDriverPath;
            }

            string systemDir = Environment.SystemDirectory;
            
            foreach (var driver in CandidateDrivers)
            {
                string fullPath = Path.Combine(systemDir, driver);
                if (File.Exists(fullPath))
                {
                    return fullPath;
                }
            }

            // Bare file names are checked relative to the current working directory.
            foreach (var driver in CandidateDrivers)
            {
                if (File.Exists(driver))
                {
                    return driver;
                }
            }

            // When nothing is found, the bare first name is returned, so the failure surfaces when
            // Sign tries to load the library.
            return CandidateDrivers[0]; // Fallback to first candidate
        }

        /// <summary>
        /// Signs the provided data hash using the connected hardware token (USB) over PKCS#11.
        /// Retrieves target token signing certificate (e.g. from Egypt Trust or MCDR),
        /// fulfills token session login, and packages signatures into PKCS#7 CMS SignedCms detached bytes.
        /// </summary>
        public string Sign(byte[] data, string tokenPin, string? customDriver = null)
        {
            // The customDriver argument takes precedence over the DriverPath property.
            string driverPath = FindInstalledDriver(customDriver ?? DriverPath);

            // Load library and request active slots
            var factories = new Pkcs11InteropFactories();
            using (IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, driverPath, AppType.MultiThreaded))
            {
                // Only the first slot with a token present is used. With several tokens attached,
                // the choice follows the driver's slot order.
                ISlot? slot = library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault();
                if (slot == null)
                {
                    throw new InvalidOperationException("لم يتم العثور على فلاشة التوقيع الإلكتروني (USB Token). تأكد من توصيل الفلاشة بالجهاز.");
                }

                // The PIN is sent as UTF-8 bytes, and a rejected PIN throws from Login before the
                // certificate store is read.
                using (ISession session = slot.OpenSession(SessionType.ReadWrite))
                {
                    // Login with token PIN
                    session.Login(CKU.CKU_USER, Encoding.UTF8.GetBytes(tokenPin));

                    // Find user certificate in Windows certificate store
                    using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.ReadOnly);
                        X509Certificate2? foundCert = null;

                        // Only a currently valid certificate with its private key, issued by Egypt Trust or MCDR
                        foreach (var cert in store.Certificates)
                        {
                            // The first match in store order wins. Matching is a substring test on
                            // the upper-cased issuer, and validity is checked against local time.
                            string issuer = cert.Issuer.ToUpperInvariant();
                            if ((issuer.Contains("MCDR") || issuer.Contains("EGYPT")) && cert.HasPrivateKey && cert.NotBefore <= DateTime.Now && DateTime.Now <= cert.NotAfter)
                            {
                                foundCert = cert;
                                break;
                            }
                        }

                        if (foundCert == null)
                        {
                            throw new InvalidOperationException("لم يتم العثور على شهادة التوقيع الإلكتروني المعتمدة (Egypt Trust أو MCDR) في مخزن شهادات Windows.");
                        }

                        // Wrap input data into detached SignedCms container (PKCS#7 / CADES format)
                        var contentInfo = new ContentInfo(new Oid("1.2.840.113549.1.7.5"), data);
                        // Detached means the signature does not carry the data, so a verifier must
                        // supply the same bytes.
                        var signedCms = new SignedCms(contentInfo, detached: true);

                        // Calculate SHA-256 fingerprint of signing certificate
                        using (var sha256 = SHA256.Create())
                        {
                            // The hash covers the certificate's full DER encoding, as the ESS
                            // certificate ID requires.
                            byte[] certHash = sha256.ComputeHash(foundCert.RawData);

                            // Create standard ESS SigningCertificateV2 reference
                            var essCertIdV2 = new EssCertIDv2(
                                new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(new DerObjectIdentifier("2.16.840.1.101.3.4.2.1")), // OID for SHA256
                                certHash
                            );

                            var signingCertV2 = new SigningCertificateV2(new[] { essCertIdV2 });

                            // Configure CMS signer
                            var cmsSigner = new CmsSigner(foundCert)
                            {
                                DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1") // SHA-256 OID
                            };

                            // Add the mandatory signing-time attribute
                            cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));

                            // Add Egypt ETA standard OID 1.2.840.113549.1.9.16.2.47 (id-aa-signingCertificateV2)
                            cmsSigner.SignedAttributes.Add(new AsnEncodedData(
                                new Oid("1.2.840.113549.1.9.16.2.47"),
                                signingCertV2.GetEncoded()
                            ));

                            // Compute token signature
                            signedCms.ComputeSignature(cmsSigner);

                            // Return base64 encoded detached CMS bytes
                            return Convert.ToBase64String(signedCms.Encode());
                        }
                    }
                }
            }
        }
    }
}
