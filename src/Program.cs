/*
 * Uploads one local file to an SFTP server, using settings read from the application's appSettings
 * configuration. Main parses the settings and passes them to SFtpUpload. SFtpUpload connects with
 * either private-key or password authentication and trusts the server only if its host key matches
 * the configured fingerprint. It changes to the destination folder and writes the file under a
 * shortened name.
 */
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Configuration;

namespace SFMS_Passwordless
{
    class Program
    {
        static void Main(string[] args)
        {
           
            string sourceFile = ConfigurationManager.AppSettings["SourceFile"];
            string destinationFolder = ConfigurationManager.AppSettings["DestinationFolder"];
            // int.Parse and bool.Parse run outside SFtpUpload's try block, so a missing or
            // malformed Port or IsPasswordlessConnectivity setting ends the program with an
            // unhandled exception.
            int port = int.Parse(ConfigurationManager.AppSettings["Port"]);
            string username = ConfigurationManager.AppSettings["Username"];
            string password = ConfigurationManager.AppSettings["Password"];
            string hostname = ConfigurationManager.AppSettings["Hostname"];
            bool isPasswordlessConnectivity = bool.Parse(ConfigurationManager.AppSettings["IsPasswordlessConnectivity"]);
            string privateKeyFilePath = ConfigurationManager.AppSettings["PrivateKeyFilePath"];
            string passphrase = ConfigurationManager.AppSettings["Passphrase"]; // Optional, if your key is encrypted
            string hostKeyFingerprint = ConfigurationManager.AppSettings["HostKeyFingerprint"];

            SFtpUpload(sourceFile, destinationFolder, port, username, password, hostname, isPasswordlessConnectivity, privateKeyFilePath, passphrase, hostKeyFingerprint);
        }

        public static void SFtpUpload(string sourcefile, string destinationFolder, int port, string username, string password, string hostname, bool isPasswordlessconnectivity, string privateKeyFilePath, string passphrase, string hostKeyFingerprint)
        {

            try
            {
                // The remote name keeps only the text before the first underscore. For example,
                // "report_final.csv" becomes "report", and the extension is added back later to
                // give "report.csv". A name without "_" makes IndexOf return -1, so Remove throws
                // and the catch block handles it.
                string fileName = System.IO.Path.GetFileName(sourcefile).Remove(System.IO.Path.GetFileName(sourcefile).IndexOf("_"));
                string fileExtension = System.IO.Path.GetExtension(sourcefile);
                // Trusts only the server whose host key has the configured SHA256 fingerprint
                // (as ssh-keygen -l prints it, without "SHA256:").
                EventHandler<HostKeyEventArgs> checkHostKey = (sender, e) => e.CanTrust = e.FingerPrintSHA256 == hostKeyFingerprint;
                // Key authentication ignores the password setting, and password authentication
                // ignores the key path and passphrase.
                if (isPasswordlessconnectivity)
                {
                   
                    // Load the private key
                    var keyFile = string.IsNullOrEmpty(passphrase)
                        ? new PrivateKeyFile(privateKeyFilePath)
                        : new PrivateKeyFile(privateKeyFilePath, passphrase);

                    // A port of 0 selects the SftpClient constructor without a port, which
                    // connects on the library's default SSH port.
                    if (port != 0)
                    {
                        using (var sftp = new SftpClient(hostname, port, username, new PrivateKeyFile[] { keyFile }))
                        {
                            // The handler must be attached before Connect, because the host key
                            // arrives during the connection handshake. If CanTrust is false,
                            // Connect fails.
                            sftp.HostKeyReceived += checkHostKey;
                            sftp.Connect();
                            // Changing directory first lets the upload use a bare file name
                            // relative to the destination folder.
                            sftp.ChangeDirectory(destinationFolder);

                            using (var fileStream = new System.IO.FileStream(sourcefile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                            {
                                // Data is sent in chunks of 4 KiB.
                                sftp.BufferSize = 4 * 1024;
                                sftp.UploadFile(fileStream, fileName + fileExtension);
                            }

                            sftp.Disconnect();
                        }
                    }
                    else
                    {
                        using (var sftp = new SftpClient(hostname, username, new PrivateKeyFile[] { keyFile }))
                        {
                            sftp.HostKeyReceived += checkHostKey;
                            sftp.Connect();
                            sftp.ChangeDirectory(destinationFolder);

                            using (var fileStream = new System.IO.FileStream(sourcefile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                            {
                                sftp.BufferSize = 4 * 1024;
                                sftp.UploadFile(fileStream, fileName + fileExtension);
                            }

                            sftp.Disconnect();
                        }
                    }
                       
                }
                else
                {
                    // Port 0 selects the default SSH port here too.
                    using (var sftp = new SftpClient(hostname, port != 0 ? port : 22, username, password))
                    {
                        sftp.HostKeyReceived += checkHostKey;
                        sftp.Connect();
                        sftp.ChangeDirectory(destinationFolder);

                        using (var fileStream = new System.IO.FileStream(sourcefile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            sftp.BufferSize = 4 * 1024;
                            sftp.UploadFile(fileStream, fileName + fileExtension);
                        }

                        sftp.Disconnect();
                    }

                }
                // This line is reached only when the connect, directory change and upload all
                // complete without throwing.
                Console.WriteLine("File uploaded successfully.");
            }
            catch (Exception ex)
            {
                // Failures are printed, and the process ends with exit code 1.
                Console.Error.WriteLine("SFtpUpload(): Error in Uploading File to SFTP server.  Error: " + ex.Message);
                // Setting ExitCode lets SFtpUpload return normally, and the process then exits
                // with code 1 once Main finishes.
                Environment.ExitCode = 1;
            }
        }
    }
}
