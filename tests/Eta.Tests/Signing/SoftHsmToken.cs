/*
 * Builds a throwaway signing token for the tests. The constructor writes a SoftHSM2 config under a
 * fresh temp folder, exports its path to both the managed and the native environment, and
 * initializes a token with softhsm2-util, throwing if the tool exits non-zero. It then creates a
 * self-signed CA, issues a 30-day leaf certificate from it, and puts the leaf with its private key
 * in the current user's personal store. Signer hands out a Pkcs11TokenSigner bound to the module
 * path. RemoveFromStore and AddToStore let a test hide the certificate for a while, and Dispose
 * removes it and deletes the folder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Eta.Infrastructure.HardwareToken;

namespace Eta.Tests.Signing;

/// <summary>
/// Stands in for the USB signing token: a SoftHSM2 token (own config and token folder in a temp dir,
/// PIN <see cref="Pin"/>) plus an "Egypt Trust"-issued certificate with its key in CurrentUser/My,
/// where <see cref="Pkcs11TokenSigner.Sign"/> looks for it. Removes both on dispose.
/// </summary>
public sealed class SoftHsmToken : IDisposable
{
    public const string Pin = "1234";
    public const string Module = "/usr/lib/softhsm/libsofthsm2.so";
    /// <summary>
    /// Holds the SoftHSM2 config file and the tokens directory for this instance; Dispose deletes
    /// it recursively.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("eta-softhsm-").FullName;
    public X509Certificate2 Certificate { get; }

    [DllImport("libc.so.6")] private static extern int setenv(string name, string value, int overwrite);

    // Pkcs11Interop imports dlopen from "libdl"; glibc >= 2.34 ships only libdl.so.2 (no dev symlink).
    static SoftHsmToken() => NativeLibrary.SetDllImportResolver(typeof(Net.Pkcs11Interop.Common.CKR).Assembly,
        (name, asm, path) => name == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);

    public SoftHsmToken()
    {
        var conf = Path.Combine(Dir, "softhsm2.conf");
        Directory.CreateDirectory(Path.Combine(Dir, "tokens"));
        File.WriteAllText(conf, $"directories.tokendir = {Dir}/tokens\nobjectstore.backend = file\nlog.level = ERROR\n");
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
        setenv("SOFTHSM2_CONF", conf, 1); // the native module reads the C environment
        // --free puts the token in the first free slot. Both pipes are read to the end before
        // WaitForExit so the child cannot stall on a full pipe, and their text becomes the
        // exception message.
        using (var p = Process.Start(new ProcessStartInfo("softhsm2-util", $"--init-token --free --label eta-test --pin {Pin} --so-pin 87654321") { RedirectStandardOutput = true, RedirectStandardError = true })!)
        {
            string err = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("softhsm2-util: " + err);
        }

        var now = DateTimeOffset.UtcNow;
        using var caKey = RSA.Create(2048);
        var caReq = new CertificateRequest("CN=Egypt Trust Sealing CA, O=Egypt Trust, C=EG", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Makes the issuer a CA with critical basic constraints and no path-length limit, so the
        // leaf it signs has a CA certificate as its issuer.
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caReq.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=ETA Test Taxpayer, O=Test Co, C=EG", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Both validity periods start in the past so the certificates are already valid when
        // created; the 8 random bytes become the serial number.
        using var leaf = req.Create(ca, now.AddHours(-1), now.AddDays(30), RandomNumberGenerator.GetBytes(8));
        using var withKey = leaf.CopyWithPrivateKey(key);
        // Reloading the PKCS#12 export with PersistKeySet keeps the private key persisted with the
        // certificate once it is added to the store.
        Certificate = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        AddToStore();
    }

    public Pkcs11TokenSigner Signer() => new() { DriverPath = Module };

    public void AddToStore() => WithStore(s => s.Add(Certificate));
    public void RemoveFromStore() => WithStore(s => s.Remove(Certificate));

    /// <summary>
    /// Opens CurrentUser/My read-write for one action and disposes the store afterwards.
    /// </summary>
    private static void WithStore(Action<X509Store> act)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        act(store);
    }

    public void Dispose()
    {
        RemoveFromStore();
        Certificate.Dispose();
        Directory.Delete(Dir, true);
    }
}
