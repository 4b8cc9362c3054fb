/*
 * Runs the built uploader end to end, as a user would. Each test goes through Run. Run writes an
 * appSettings config beside Program.dll, starts the program with dotnet, and returns its stdout,
 * stderr and exit code. AssertUploaded adds checks on the file that arrives in the server's upload
 * folder. Every test rewrites the same config file and shares the upload folder, so they depend on
 * running one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SFMS_Passwordless.Tests
{
    // Runs the built program against the server that sftp-server.sh starts, as a user does.
    public class ProgramTests
    {
        const string UploadFolder = "/home/sftpuser/upload/";
        /// <summary>
        /// Climbs three folders from the output directory to find keys. The trailing slash lets key
        /// paths be joined by plain concatenation.
        /// </summary>
        static readonly string Keys = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../keys/"));
        /// <summary>
        /// Read once when the type initializes. Trim drops a trailing newline so the value matches
        /// exactly.
        /// </summary>
        static readonly string HostKeyFingerprint = File.ReadAllText(Keys + "host_fingerprint").Trim();

        // Writes the settings beside Program.dll, runs it on a new source file and returns what it printed.
        static (string Output, string Error, int ExitCode) Run(string fileName, string uploadedName, string port, string password, string passwordless, string privateKeyFilePath, string passphrase, string hostKeyFingerprint)
        {
            string source = Path.Combine(Path.GetTempPath(), fileName);
            File.WriteAllText(source, "contents of " + fileName);
            // Removes any earlier upload so a leftover file cannot satisfy the content check.
            File.Delete(UploadFolder + uploadedName);
            string Add(string key, string value) => $"<add key=\"{key}\" value=\"{value}\" />";
            // Overwrites the config on every run, so each test sees only its own settings.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Program.dll.config"), "<configuration><appSettings>"
                + Add("SourceFile", source) + Add("DestinationFolder", "upload") + Add("Port", port) + Add("Username", "sftpuser")
                + Add("Password", password) + Add("Hostname", "localhost") + Add("IsPasswordlessConnectivity", passwordless)
                + Add("PrivateKeyFilePath", privateKeyFilePath) + Add("Passphrase", passphrase) + Add("HostKeyFingerprint", hostKeyFingerprint) + "</appSettings></configuration>");
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Program.dll")) { RedirectStandardOutput = true, RedirectStandardError = true };
            using var process = Process.Start(start)!;
            // Both streams are read to the end before WaitForExit, so the captured text is
            // complete when the exit code is read.
            string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (output, error, process.ExitCode);
        }

        static void AssertUploaded(string fileName, string uploadedName, string port, string passwordless, string privateKeyFilePath, string passphrase)
        {
            // Passwordless runs get the password "wrong", so a success shows the key did the
            // authenticating.
            var result = Run(fileName, uploadedName, port, passwordless == "true" ? "wrong" : "sftppass", passwordless, privateKeyFilePath, passphrase, HostKeyFingerprint);
            Assert.Equal("", result.Error);
            // Trim removes the line ending after the message.
            Assert.Equal("File uploaded successfully.", result.Output.Trim());
            Assert.Equal(0, result.ExitCode);
            Assert.Equal("contents of " + fileName, File.ReadAllText(UploadFolder + uploadedName));
        }

        /// <summary>
        /// The upload name keeps the text before the first underscore plus the extension:
        /// "password_01_a.csv" becomes "password.csv".
        /// </summary>
        [Fact]
        public void PasswordUploadKeepsNameBeforeFirstUnderscore() =>
            AssertUploaded("password_01_a.csv", "password.csv", "2222", "false", "", "");

        [Fact]
        public void UnencryptedKeyUploadsOnGivenPort() =>
            AssertUploaded("plainkey_01.csv", "plainkey.csv", "2222", "true", Keys + "id_plain", "");

        /// <summary>
        /// Port "0" must still reach the server, and "secret" unlocks id_pass.
        /// </summary>
        [Fact]
        public void PassphraseKeyWithPortZeroUsesDefaultPort() =>
            AssertUploaded("passkey_01.txt", "passkey.txt", "0", "true", Keys + "id_pass", "secret");

        [Fact]
        public void FailureIsPrintedToStandardErrorWithExitCodeOne()
        {
            // A source name without an underscore is expected to fail.
            var result = Run("nounderscore.csv", "nounderscore.csv", "2222", "sftppass", "false", "", "", HostKeyFingerprint);
            Assert.Equal("", result.Output);
            Assert.StartsWith("SFtpUpload(): Error in Uploading File to SFTP server.  Error: ", result.Error);
            Assert.Equal(1, result.ExitCode);
            // The check confirms that a failure leaves nothing behind on the server.
            Assert.False(File.Exists(UploadFolder + "nounderscore.csv"));
        }

        [Fact]
        public void ServerWithAnotherHostKeyIsRefused()
        {
            // The fingerprint "wrong" cannot match the server's key, so the connection is refused
            // before any upload.
            var result = Run("otherhost_01.csv", "otherhost.csv", "2222", "sftppass", "false", "", "", "wrong");
            Assert.StartsWith("SFtpUpload(): Error in Uploading File to SFTP server.  Error: ", result.Error);
            Assert.False(File.Exists(UploadFolder + "otherhost.csv"));
        }
    }
}
