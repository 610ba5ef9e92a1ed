/*
 * Loads an SSL certificate from a file and password, and reports whether the certificate can be
 * loaded. GetCertificate relies on the validity check, which opens the file, and then opens it
 * again to return the certificate.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper
{
    public class SslCertificateService
    {
        public SslCertificateService(bool useSSL, string certificateFile, string certificatePassword)
        {
            UseSSL = useSSL;
            CertificateFile = certificateFile;
            CertificatePassword = certificatePassword;
        }

        public bool UseSSL { get; }
        public string CertificateFile { get; }
        public string CertificatePassword { get; }

        public bool CertificateExists { get { return File.Exists(CertificateFile); } }
        /// <summary>
        /// Recomputed on every read, so each access opens and parses the certificate file.
        /// </summary>
        public bool CertificateIsValid { get { return GetCertificateIsValid(); } }

        /// <summary>
        /// Returns null when SSL is off, the check fails, or loading throws. Callers cannot tell
        /// these cases apart.
        /// </summary>
        public X509Certificate2 GetCertificate()
        {
            try
            {
                if (UseSSL && CertificateIsValid)
                {
                    return new X509Certificate2(CertificateFile, CertificatePassword);
                }
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }


        }

        /// <summary>
        /// True whenever SSL is off, without looking at the file. Otherwise it is false for a
        /// missing file or any error while loading the certificate with the password.
        /// </summary>
        private bool GetCertificateIsValid()
        {
            try
            {
                if (!UseSSL)
                {
                    return true;
                }

                if (!CertificateExists)
                {
                    return false;
                }

                var x509 = new X509Certificate2(CertificateFile, CertificatePassword);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
