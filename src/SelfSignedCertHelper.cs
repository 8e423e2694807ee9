/*
 * Returns a TLS certificate with a private key for the portal, reusing a password-protected PFX on
 * disk when it is still usable. Otherwise it creates a 2048-bit RSA key in a new CSP key
 * container, encodes the subject name, and has crypt32 self-sign a certificate linked to that key.
 * The result is exported to PFX, written to the given path when possible, and returned loaded from
 * the PFX bytes. Any failure along the creation path makes the method return null.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SchoolBellSystem
{
    public static class SelfSignedCertHelper
    {
        /// <summary>
        /// Length plus pointer, used to pass the encoded subject name to the native call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CRYPTOAPI_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Tells CertCreateSelfSignCertificate which provider and key container hold the signing
        /// key.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CRYPT_KEY_PROV_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pwszContainerName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pwszProviderName;
            public int dwProvType;
            public int dwFlags;
            public int cProvParam;
            public IntPtr rgProvParam;
            public int dwKeySpec;
        }

        /// <summary>
        /// Field order must match the native SYSTEMTIME layout, with day-of-week third.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            public short wYear;
            public short wMonth;
            public short wDayOfWeek;
            public short wDay;
            public short wHour;
            public short wMinute;
            public short wSecond;
            public short wMilliseconds;
        }

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CertStrToName(int dwCertEncodingType, string pszX500, int dwStrType, IntPtr pvReserved, [Out] byte[] pbEncoded, ref int pcbEncoded, IntPtr ppszError);

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern IntPtr CertCreateSelfSignCertificate(IntPtr hProvOrNCryptKey, ref CRYPTOAPI_BLOB pSubjectIssuerBlob, int dwFlags, ref CRYPT_KEY_PROV_INFO pKeyProvInfo, IntPtr pSignatureAlgorithm, ref SYSTEMTIME pStartTime, ref SYSTEMTIME pEndTime, IntPtr pExtensions);

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertFreeCertificateContext(IntPtr pCertContext);

        public static X509Certificate2 GetOrCreatePortalCertificate(string pfxPath)
        {
            // 1. First, attempt to load existing certificate to prevent unnecessary recreation
            try
            {
                if (File.Exists(pfxPath))
                {
                    X509Certificate2 existing = new X509Certificate2(pfxPath, "SchoolBellSecurePortal",
                        X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    // The cached file is reused only if it expires more than seven days from now
                    // and carries a private key; otherwise a new certificate is made and
                    // overwrites it.
                    if (existing.NotAfter > DateTime.Now.AddDays(7) && existing.HasPrivateKey)
                    {
                        return existing;
                    }
                }
            }
            catch {}

            // 2. Generate a fresh self-signed X.509 certificate programmatically (No OpenSSL needed!)
            try
            {
                // A GUID in "N" format adds 32 hex digits, so each run uses a new container name.
                string containerName = "SchoolBellPortalSSL_" + Guid.NewGuid().ToString("N");
                CspParameters csp = new CspParameters();
                csp.ProviderType = 24; // PROV_RSA_AES
                csp.ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
                csp.KeyContainerName = containerName;
                csp.KeyNumber = 1; // AT_KEYEXCHANGE
                csp.Flags = CspProviderFlags.NoFlags;

                // Creating the provider with these parameters generates the key inside the named
                // container.
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048, csp))
                {
                    rsa.PersistKeyInCsp = true;

                    string x500 = "CN=SchoolBellPortal, O=Example School Systems";
                    int nameByteSize = 0;
                    // With a null buffer, the first call only reports the required byte count in
                    // nameByteSize; the second call fills the array.
                    CertStrToName(0x1, x500, 0x00000003, IntPtr.Zero, null, ref nameByteSize, IntPtr.Zero);

                    byte[] nameBytes = new byte[nameByteSize];
                    CertStrToName(0x1, x500, 0x00000003, IntPtr.Zero, nameBytes, ref nameByteSize, IntPtr.Zero);

                    // Pinned so pbData stays valid during the native call; released in the
                    // finally.
                    GCHandle nameHandle = GCHandle.Alloc(nameBytes, GCHandleType.Pinned);
                    try
                    {
                        CRYPTOAPI_BLOB subjectBlob = new CRYPTOAPI_BLOB();
                        subjectBlob.cbData = nameBytes.Length;
                        subjectBlob.pbData = nameHandle.AddrOfPinnedObject();

                        // Container, provider, type and key spec repeat the CspParameters values,
                        // so the certificate is bound to the key just generated.
                        CRYPT_KEY_PROV_INFO keyProvInfo = new CRYPT_KEY_PROV_INFO();
                        keyProvInfo.pwszContainerName = containerName;
                        keyProvInfo.pwszProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
                        keyProvInfo.dwProvType = 24;
                        keyProvInfo.dwFlags = 0;
                        keyProvInfo.cProvParam = 0;
                        keyProvInfo.rgProvParam = IntPtr.Zero;
                        keyProvInfo.dwKeySpec = 1;

                        // The start is two days before now, so the certificate already counts as
                        // valid on a clock running slightly behind.
                        DateTime startDt = DateTime.UtcNow.AddDays(-2);
                        DateTime endDt = DateTime.UtcNow.AddYears(10); // 10 years of validity

                        SYSTEMTIME stStart = ToSystemTime(startDt);
                        SYSTEMTIME stEnd = ToSystemTime(endDt);

                        // The dates are passed as UTC SYSTEMTIME values; a zero return means
                        // creation failed, and the method falls through to return null.
                        IntPtr certCtx = CertCreateSelfSignCertificate(IntPtr.Zero, ref subjectBlob, 0, ref keyProvInfo,
                            IntPtr.Zero, ref stStart, ref stEnd, IntPtr.Zero);

                        if (certCtx != IntPtr.Zero)
                        {
                            try
                            {
                                X509Certificate2 cert = new X509Certificate2(certCtx);
                                byte[] pfxData = cert.Export(X509ContentType.Pfx, "SchoolBellSecurePortal");
                                
                                // Persist PFX certificate file for subsequent executions
                                try
                                {
                                    string dir = Path.GetDirectoryName(pfxPath);
                                    // A bare file name gives an empty directory, and then nothing
                                    // is created.
                                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                                    // A failed write is ignored; the certificate is still
                                    // returned, and the next call will generate a new one.
                                    File.WriteAllBytes(pfxPath, pfxData);
                                }
                                catch {}

                                rsa.PersistKeyInCsp = false; // Drop the temporary key container on dispose
                                // The result is rebuilt from the exported PFX bytes, not from
                                // certCtx, which is freed in the finally below.
                                return new X509Certificate2(pfxData, "SchoolBellSecurePortal",
                                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                            }
                            finally
                            {
                                CertFreeCertificateContext(certCtx);
                            }
                        }
                    }
                    finally
                    {
                        nameHandle.Free();
                    }
                }
            }
            catch {}
            // Reached when loading and generation both fail.
            return null;
        }

        private static SYSTEMTIME ToSystemTime(DateTime dt)
        {
            // Copies the fields as given; the caller passes UTC times.
            return new SYSTEMTIME
            {
                wYear = (short)dt.Year,
                wMonth = (short)dt.Month,
                wDay = (short)dt.Day,
                wDayOfWeek = (short)dt.DayOfWeek,
                wHour = (short)dt.Hour,
                wMinute = (short)dt.Minute,
                wSecond = (short)dt.Second,
                wMilliseconds = (short)dt.Millisecond
            };
        }
    }
}
