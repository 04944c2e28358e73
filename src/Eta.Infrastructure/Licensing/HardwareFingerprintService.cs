using System;
using System.Security.Cryptography;
using System.Text;
using System.Management;

namespace Eta.Infrastructure.Licensing;

public class HardwareFingerprintService
{
    /// <summary>
    /// يولد بصمة فريدة وثابتة للجهاز بناءً على الرقم التسلسلي لمذربوطة اللوحة، المعالج، والبايوس.
    /// </summary>
    public string GetHardwareId()
    {
        // The three sources are concatenated with no separator, in the fixed order board,
        // processor, BIOS. Changing the order or the sources changes the hash and breaks every
        // stored HardwareId.
        var hwIdSources = new StringBuilder();

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // 1. Get Motherboard Serial Number
                using (var mbs = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject mo in mbs.Get())
                    {
                        hwIdSources.Append(mo["SerialNumber"]?.ToString()?.Trim());
                    }
                }

                // 2. Get Processor ID
                using (var mbs = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (ManagementObject mo in mbs.Get())
                    {
                        hwIdSources.Append(mo["ProcessorId"]?.ToString()?.Trim());
                    }
                }

                // 3. Get BIOS Serial
                using (var mbs = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (ManagementObject mo in mbs.Get())
                    {
                        hwIdSources.Append(mo["SerialNumber"]?.ToString()?.Trim());
                    }
                }
            }
        }
        catch
        {
            // Fallback to machine name & user name if hardware APIs fail
            hwIdSources.Append(Environment.MachineName);
            // A failure part-way keeps whatever hardware text was already appended, so this
            // fallback text follows it.
            hwIdSources.Append(Environment.UserName);
        }

        // On non-Windows nothing is appended and nothing throws, so the hash comes from the
        // machine name alone.
        if (hwIdSources.Length == 0)
        {
            hwIdSources.Append(Environment.MachineName);
        }

        // Compute SHA256 Hash of the source to get a clean, fixed-length identifier
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(hwIdSources.ToString()));
        // A 32-byte SHA-256 digest becomes 64 uppercase hex characters.
        return Convert.ToHexString(bytes); // Standard Hex string fingerprint
    }
}
