/*
 * Runs the built program as a child process against the shared FTP and SMTP servers, then checks
 * its exit code, console streams, output files and mailed messages. Each test gets a fresh working
 * folder that is created with the instance and deleted in Dispose, so relative paths such as
 * out.txt land there. The servers and their mailbox are shared by the whole class, so each mail
 * test uses its own recipient. Ftp and Email build argument lists, Run executes them, and Mail
 * reads back what the SMTP server stored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DownloadFTP.Tests
{
    // Runs the built program as its users do, `dotnet DownloadFTP.dll --NAME=VALUE ...`, in a folder of its own.
    public sealed class ProgramTests : IClassFixture<Servers>, IDisposable
    {
        private readonly Servers servers;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from an empty folder and
        /// no file from one test reaches the next.
        /// </summary>
        private readonly string work = Directory.CreateTempSubdirectory("downloadftp-run").FullName;

        public ProgramTests(Servers servers)
        {
            this.servers = servers;
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        /// <summary>
        /// Every FTP URL targets the fixture's loopback server on its random port, and the tests
        /// compare the program's messages against this same string.
        /// </summary>
        private string Url(string file) => "ftp://127.0.0.1:" + servers.FtpPort + "/" + file;

        /// <summary>
        /// The defaults give a complete, valid download; callers change one part, or filter or
        /// append arguments, to build each failing case.
        /// </summary>
        private string[] Ftp(string file = "report.txt", string password = "secret", string local = "out.txt") => new[]
        {
            "--FTPURL=" + Url(file), "--FTPusername=demo", "--FTPpassword=" + password, "--LOCALURL=" + local
        };

        /// <summary>
        /// A port of 0 selects the fixture's SMTP server; any other value points the program
        /// elsewhere, as the unsent-mail test does.
        /// </summary>
        private string[] Email(string to, int port = 0) => new[]
        {
            "--EmailHostServer=localhost", "--EmailPort=" + (port == 0 ? servers.SmtpPort : port), "--EmailUserName=mailer",
            "--EmailUserPassword=mailpass", "--EmailFromAddress=downloads@example.com", "--EmailToAddress=" + to
        };

        private string Local(string name) => Path.Combine(work, name);

        private (int Code, string Out, string Err) Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true };
            // The program's DLL is found through a type compiled into it, so the tests always run
            // the build they reference.
            info.ArgumentList.Add(typeof(LogFile).Assembly.Location);
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // Points the child's TLS stack at the fixture certificate so the STARTTLS handshake
            // with the local SMTP server can be verified.
            info.Environment["SSL_CERT_FILE"] = servers.CertFile;
            using (Process program = Process.Start(info))
            {
                // Standard error is drained on another task while standard output is read here;
                // reading them one after the other could hang if the program filled the pipe that
                // is not being read.
                var err = program.StandardError.ReadToEndAsync();
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return (program.ExitCode, output, err.Result);
            }
        }

        // The message sent to this address, quoted-printable decoded.
        private string Mail(string to)
        {
            // Reads every message in the mailbox's new folder. Single fails the test if no
            // message, or more than one, went to this recipient, and the trailing newline keeps
            // one address from matching a longer one.
            string raw = Directory.GetFiles(Path.Combine(servers.MailDir, "new")).Select(File.ReadAllText)
                .Single(message => message.Contains("To: " + to + "\n"));
            // First joins soft line breaks, then turns each =XX escape into one character, so =3D
            // becomes =. Each byte maps to one char, so only single-byte text decodes faithfully.
            return Regex.Replace(Regex.Replace(raw, "=\r?\n", ""), "=([0-9A-F]{2})", hex => ((char)Convert.ToByte(hex.Groups[1].Value, 16)).ToString());
        }

        [Fact]
        public void NoArgumentsPrintsErrorAndHelp()
        {
            var run = Run();

            Assert.StartsWith("ERROR: insufficient arguments!", run.Out);
            Assert.Contains("Usage DownloadFTP.exe", run.Out);
        }

        [Theory]
        [InlineData("ftp://", "report.txt", "out.txt")]
        [InlineData("", "report.txt", "out.txt")]
        [InlineData("ftp://", "two words.txt", "out.txt")]
        [InlineData("ftp://", "report.txt", "out=1.txt")]
        public void DownloadsFileFromUrlWithPort(string prefix, string file, string local)
        {
            // The cases cover a URL with no scheme, a file name with a space, and a local name
            // holding '=' that must survive the split of --NAME=VALUE.
            string url = prefix + "127.0.0.1:" + servers.FtpPort + "/" + file;

            var run = Run("--FTPURL=" + url, "--FTPusername=demo", "--FTPpassword=secret", "--LOCALURL=" + local);

            Assert.Equal(0, run.Code);
            Assert.Contains("Success! File " + url + " downloaded to " + local, run.Out);
            Assert.Equal(Servers.Report, File.ReadAllText(Local(local)));
        }

        [Theory]
        [InlineData("--FTPURL")]
        [InlineData("--LOCALURL")]
        [InlineData("--FTPusername")]
        [InlineData("--FTPpassword")]
        [InlineData("--SettingsFile")]
        public void MissingArgumentStopsWithExitTwo(string missing)
        {
            // For --SettingsFile the case points at a file that does not exist; every other case
            // drops just that one argument from a valid set.
            var run = Run(missing == "--SettingsFile" ? Ftp().Append("--SettingsFile=absent.txt").ToArray()
                : Ftp().Where(arg => !arg.StartsWith(missing + "=")).ToArray());

            Assert.Equal(2, run.Code);
            Assert.StartsWith("ERROR: ", run.Err);
            // Exit 2 means the program stopped before any download, so no output file may appear.
            Assert.False(File.Exists(Local("out.txt")));
        }

        [Fact]
        public void SettingsFileReplacesCommandLineArguments()
        {
            File.WriteAllLines(Local("settings.txt"), Ftp());

            // The settings file's lines are used in place of the command line, so the --LOCALURL
            // given here must have no effect.
            var run = Run("--SettingsFile=settings.txt", "--LOCALURL=ignored.txt");

            Assert.Equal(0, run.Code);
            Assert.Equal(Servers.Report, File.ReadAllText(Local("out.txt")));
            Assert.False(File.Exists(Local("ignored.txt")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void VerbosePrintsArgumentsAndSteps(bool inSettingsFile)
        {
            File.WriteAllLines(Local("settings.txt"), inSettingsFile ? Ftp().Append("--verbose") : Ftp());

            // Verbose mode is turned on either from the settings file or from the command line
            // next to --SettingsFile, and both ways must list the arguments and the FTP steps.
            var run = Run(inSettingsFile ? new[] { "--SettingsFile=settings.txt" } : new[] { "--SettingsFile=settings.txt", "--verbose" });

            Assert.Equal(0, run.Code);
            Assert.Contains(inSettingsFile ? "--verbose Verbose mode enabled." : "--SettingsFile = settings.txt", run.Out);
            Assert.Contains("--FTPURL = " + Url("report.txt"), run.Out);
            Assert.Contains("--FTPusername = demo", run.Out);
            Assert.Contains("Connecting to " + Url("report.txt"), run.Out);
            Assert.Contains("Downloading /report.txt", run.Out);
        }

        [Fact]
        public void ConsoleOutFileReplacesOlderFile()
        {
            File.WriteAllText(Local("console.txt"), "older run\r\n");

            var run = Run(Ftp().Append("--ConsoleOutFile=console.txt").ToArray());

            Assert.Equal(0, run.Code);
            // Exact equality shows that the older content was overwritten rather than appended to,
            // and that only the success line is written, with a CRLF ending.
            Assert.Equal("Success! File " + Url("report.txt") + " downloaded to out.txt\r\n", File.ReadAllText(Local("console.txt")));
        }

        [Fact]
        public void ErrOutFileAppendsDatedErrors()
        {
            File.WriteAllText(Local("errors.txt"), "earlier error\r\n");

            // Username and password are left out; the expected error names FTPusername, so that is
            // the first missing argument reported.
            var run = Run("--ErrOutFile=errors.txt", "--FTPURL=" + Url("report.txt"), "--LOCALURL=out.txt");

            Assert.Equal(2, run.Code);
            string[] lines = File.ReadAllLines(Local("errors.txt"));
            Assert.Equal("earlier error", lines[0]);
            // Splitting at the first " : " separates the date prefix from the message, and the
            // limit of 2 keeps any later " : " inside the message.
            string[] dated = lines[1].Split(" : ", 2);
            Assert.True(DateTime.TryParse(dated[0], out _), lines[1]);
            Assert.Equal("ERROR: Missing argument! FTPusername", dated[1]);
        }

        [Fact]
        public void LogFileKeepsOnlyTheLastLines()
        {
            foreach (string local in new[] { "a.txt", "b.txt", "c.txt" })
            {
                // Three runs share a limit of two lines, so the log must end up holding the last
                // two successes in order, with the first run's line dropped.
                Assert.Equal(0, Run(Ftp(local: local).Concat(new[] { "--LOGFile=log.txt", "--LOGFileMaxLines=2" }).ToArray()).Code);
            }

            string[] lines = File.ReadAllLines(Local("log.txt"));
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("Success! File " + Url("report.txt") + " downloaded to b.txt", lines[0]);
            Assert.EndsWith("Success! File " + Url("report.txt") + " downloaded to c.txt", lines[1]);
        }

        [Fact]
        public void LogFileFormatReplacesTokensInEachEntry()
        {
            // Tokens in the format are filled per entry. The expectations below show
            // <--FTPusername> keeping its angle brackets around the value, and [--FTPURL] giving
            // the URL with :// turned into |.
            string[] format = { "--LOGFile=log.txt", "--LOGFileFormat=<--FTPusername> [--FTPURL] [ERROR]" };

            Assert.Equal(0, Run(Ftp().Concat(format).ToArray()).Code);
            Assert.Equal(3, Run(Ftp("absent.txt").Concat(format).ToArray()).Code);

            // Blank lines are dropped before counting, so only the two entries are compared: one
            // success with exit 0 and one failure with exit 3.
            string[] lines = File.ReadAllLines(Local("log.txt")).Where(line => line != "").ToArray();
            Assert.Equal(2, lines.Length);
            Assert.Matches(" : <demo> ftp\\|127\\.0\\.0\\.1:\\d+/report\\.txt .+ Success! File " + Regex.Escape(Url("report.txt")) + " downloaded to out\\.txt$", lines[0]);
            Assert.Matches(" : <demo> ftp\\|127\\.0\\.0\\.1:\\d+/absent\\.txt .+ File download " + Regex.Escape(Url("absent.txt")) + " failed\\. ", lines[1]);
        }

        [Theory]
        [InlineData("absent.txt", "secret")]
        [InlineData("report.txt", "wrong")]
        public void FtpFailureIsReportedLoggedAndExitsThree(string file, string password)
        {
            // A missing remote file and a wrong password both count as an FTP failure, with the
            // same message, exit code and outputs.
            var run = Run(Ftp(file, password).Concat(new[] { "--ErrOutFile=errors.txt", "--LOGFile=log.txt" }).ToArray());

            string failed = "File download " + Url(file) + " failed. ";
            Assert.Equal(3, run.Code);
            Assert.StartsWith(failed, run.Err);
            Assert.Contains(failed, File.ReadAllText(Local("errors.txt")));
            Assert.Contains(failed, File.ReadAllText(Local("log.txt")));
            Assert.False(File.Exists(Local("out.txt")));
        }

        [Fact]
        public void ErrorEmailReplacesTokens()
        {
            // The bare --FTPURL in the subject yields the plain URL, while the bracketed one in
            // the body yields the | form; [VBCRLF] becomes a CRLF line break.
            var run = Run(Ftp("absent.txt").Concat(Email("tokens@example.com")).Concat(new[]
            {
                "--EmailOnErrors", "--EmailErrorSubject=Failed --FTPURL", "--EmailErrorBody=Link [--FTPURL][VBCRLF]Why [ERROR]"
            }).ToArray());

            Assert.Equal(3, run.Code);
            // The check is case-sensitive, so the capitalisation must match the program's message
            // exactly.
            Assert.Contains("Error EMAIl Sent!", run.Out);
            string mail = Mail("tokens@example.com");
            Assert.Contains("Subject: Failed " + Url("absent.txt") + "\n", mail);
            Assert.Contains("Link ftp|127.0.0.1:" + servers.FtpPort + "/absent.txt\r\nWhy File download " + Url("absent.txt") + " failed. ", mail);
        }

        [Fact]
        public void DefaultErrorEmailBodyHoldsTheError()
        {
            // No subject or body options are given, so the program's default error subject and
            // body are what get checked.
            var run = Run(Ftp("absent.txt").Concat(Email("default@example.com")).Append("--EmailOnErrors").ToArray());

            Assert.Equal(3, run.Code);
            string mail = Mail("default@example.com");
            Assert.Contains("Subject: Download ERROR!\n", mail);
            Assert.Contains(" ERROR downloading:File download " + Url("absent.txt") + " failed. ", mail);
        }

        [Fact]
        public void MissingEmailOptionStopsWithExitTwo()
        {
            // SkipLast(1) drops --EmailToAddress, the last Email argument; with --EmailOnSuccess
            // set, the missing option must stop the run before the download.
            var run = Run(Ftp().Concat(Email("unused@example.com").SkipLast(1)).Append("--EmailOnSuccess").ToArray());

            Assert.Equal(2, run.Code);
            Assert.StartsWith("ERROR: Missing argument! --EmailToAddress", run.Err);
            Assert.False(File.Exists(Local("out.txt")));
        }

        [Fact]
        public void SuccessEmailReplacesTokens()
        {
            var run = Run(Ftp().Concat(Email("success@example.com")).Concat(new[]
            {
                "--EmailOnSuccess", "--EmailSuccessSubject=Got [--FTPURL]", "--EmailSuccessBody=Size [LocalFileSize][VBCRLF][ERROR]"
            }).ToArray());

            Assert.Equal(0, run.Code);
            string mail = Mail("success@example.com");
            Assert.Contains("Subject: Got ftp|127.0.0.1:" + servers.FtpPort + "/report.txt\n", mail);
            // [LocalFileSize] is the byte count of the downloaded file, which equals the report's
            // character count because the report is plain ASCII; on success, [ERROR] holds the
            // success message.
            Assert.Contains("Size " + Servers.Report.Length + "\r\nSuccess! File " + Url("report.txt") + " downloaded to out.txt", mail);
        }

        [Fact]
        public void UnsentSuccessEmailExitsFive()
        {
            // FreePort returns a port nothing listens on, so sending fails. Exit 5 reports the
            // mail failure, while the download itself still completes.
            var run = Run(Ftp().Concat(Email("nobody@example.com", Servers.FreePort())).Append("--EmailOnSuccess").ToArray());

            Assert.Equal(5, run.Code);
            Assert.Contains("EMAIl Error: ", run.Out);
            Assert.Equal(Servers.Report, File.ReadAllText(Local("out.txt")));
        }
    }
}
