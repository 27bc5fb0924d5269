/*
 * Starts an FTP server and a STARTTLS SMTP server as child processes on free loopback ports, and
 * creates the files and certificate they use under one temporary root. The constructor writes the
 * served files, generates a self-signed certificate and key, then starts each server and waits
 * until its port accepts connections. Dispose kills both process trees before deleting the root,
 * including the stored mail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace DownloadFTP.Tests
{
    // The real FTP server (python3-pyftpdlib) and SMTP server with STARTTLS (python3-aiosmtpd),
    // started with Debian's python3 on free loopback ports, and a certificate for localhost that the program trusts.
    public sealed class Servers : IDisposable
    {
        /// <summary>
        /// The CRLF endings are part of the content, so tests compare the downloaded text exactly.
        /// </summary>
        public const string Report = "line one\r\nline two\r\n";

        public readonly string Root = Directory.CreateTempSubdirectory("downloadftp").FullName;
        public readonly int FtpPort = FreePort();
        public readonly int SmtpPort = FreePort();
        private readonly List<Process> processes = new List<Process>();

        public string MailDir => Path.Combine(Root, "mail");
        public string CertFile => Path.Combine(Root, "cert.pem");

        public Servers()
        {
            string ftpFolder = Directory.CreateDirectory(Path.Combine(Root, "ftp")).FullName;
            File.WriteAllText(Path.Combine(ftpFolder, "report.txt"), Report);
            // A second copy under a name with a space lets tests check URL handling of such names.
            File.WriteAllText(Path.Combine(ftpFolder, "two words.txt"), Report);

            string keyFile = Path.Combine(Root, "key.pem");
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                // The certificate is marked as a certificate authority so it can act as its own
                // trust root when named in SSL_CERT_FILE. Its validity window starts a day early
                // to tolerate clock differences.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    File.WriteAllText(CertFile, cert.ExportCertificatePem());
                }
                File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
            }

            Start(FtpPort, "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", FtpPort.ToString(), "-u", "demo", "-P", "secret", "-d", ftpFolder);
            Start(SmtpPort, "-m", "aiosmtpd", "-n", "-l", "127.0.0.1:" + SmtpPort, "--tlscert", CertFile, "--tlskey", keyFile,
                "-c", "aiosmtpd.handlers.Mailbox", MailDir);
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port, and the listener is stopped so a
        /// server can bind that port.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Start(int port, params string[] args)
        {
            var info = new ProcessStartInfo("/usr/bin/python3", args) { RedirectStandardOutput = true, RedirectStandardError = true };
            Process server = Process.Start(info);
            processes.Add(server);
            // Both output streams are read asynchronously so a server never blocks on a full pipe.
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // Polls every 100 ms. After 100 failures, or once the server has exited, the exception
            // filter no longer matches, and the SocketException escapes and fails setup.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (tries < 100 && !server.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            foreach (Process server in processes)
            {
                // Kill(true) ends the whole process tree, and WaitForExit lets the files be
                // released before the root is deleted.
                server.Kill(true);
                server.WaitForExit();
            }
            Directory.Delete(Root, true);
        }
    }
}
