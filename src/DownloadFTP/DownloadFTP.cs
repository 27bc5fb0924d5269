/*
 * Downloads one file from an FTP server to a local path. It is configured by --NAME=value
 * arguments taken from the command line or, when --SettingsFile is given, entirely from that
 * file's lines. Main parses the arguments into a shared dictionary, checks them in a fixed order,
 * sets up the optional console copy, error file, log file and SMTP outputs, and then connects with
 * FluentFTP and downloads. Every outcome goes through ConsoleOut, ErrorOut and writeToLog, which
 * read static flags that Main sets, so an option only takes effect for messages issued after it
 * has been parsed. ReplaceTokenArguments fills email and log templates from the same dictionary,
 * and the run's result is carried in Environment.ExitCode rather than returned.
 */
using System;                                   // Default namespace for the little language
using System.Collections.Generic;               // Default namespace for the little language
using System.Linq;                              // Default namespace for the little language
using System.IO;                                // For file reading
using System.Net;
using System.Net.Mail;

using FluentFTP;
using FluentFTP.Exceptions;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

// 17/1/2025 v1.0.1 bugfix on [LocalFileSize]
// 21/1/2025 v1.0.2 fixed up URL tokens for @ which are in username.
// Tweaked tokens enclosed in [] to helps outlook.com doesnt translate url Tokens.
// is a working version.
//  16/2/2025 v1.0.3 log file writing counts errors and doesnt retry if more than 10 in a row.
// 16/2/2025 v1.0.4 write log file bug wrapped in try catch.

/**********************************************************************************
 * 
 * See PrintHelp() for latest usage.
 * 
 * [--SettingsFile=C:\Sales\DownloadSettings.txt]   : If present, multiple args per line ignores anything after \r or \n eg comments.
 * --verbose Optional (NOTE Verbose may be set in the settings file!)
 * 
 * All following URL tokens containing --FTPURL etc are converted to | instead of :
 * THIS IS TO FIX problems where outlook.com doesnt translate email tokens containing URLs (://) to <A HREF=  tags.
 * NOTE Any tokens enclosed in [] will also be converted to | to fix this problem.
 * ie ---FTPUsername is [--FTPUsername]  
 * 
 * --FTPURL Mandatory the ftp URL eg ftp://ftp.google.com/test/report.txt
 * --LOCALURL Mandatory the local URL eg C:/temp/report.txt
 * --FTPusername Mandatory
 * --FTPpassword Mandatory
 * --ErrOutFile Optional if error catch then append out the exception to this file and return error level 1
 * --ConsoleOutFile Optional string of what to display in console.
 * --LOGFile Optional the file to write log output.  Arg tokens replaced using below tokens.
 * --LOGFileFormat Optional, containing argument tokens eg '--FTPURL' replaced with their values
 * --LOGFileMaxLines Optional, limit log file to this number of lines (default 1000).
 * 
 * --EmailOnErrors Optional If Present send email on errors.
 * --EmailOnSuccess If prensent send an email on sucess. 
 * 
 * --EmailHostServer Optional the SMTP Host URL eg mail.bigpond.com
 * --EmailPort Optional the SMTP Host port eg 25 (default)
 * --EmailUserName Optional the SMTP Host account ID (mandatory if EmailOnErrors=Y)
 * --EmailUserPassword Optional the SMTP Host account password (mandatory if EmailOnErrors=Y)
 * --EmailFromAddress Mandatory the email from address (mandatory if EmailOnErrors=Y) 
 * --EmailFromDisplayName Optional
 * --EmailToAddress the email from display name address
 * --EmailErrorSubject Optional (default=Download ERROR!)
 * --EmailSuccessSubject Optional (default=Download Success!)
 * --EmailErrorBody Optional email body when an error occured.(default = error stack)
 * --EmailSuccessBody Optional email body when a success occured. (default = Success!)
 * 
 * Tokens in email subject and body for when an error occurs can include argument values eg --FTPURL 
 * eg "The FTP Download Error! --FTPURL caused this error [ERROR]."
 * Valid EmailBody Tokens are: [ERROR], [DATE], [VBCRLF]
 * 
 * Return Error codes:
 * ERROR_BAD_ARGUMENTS = 2
 * FTP_EXCEPTION = 3 
 * FTP_MISC = 4
 * EMAIL Errors 5
 * **********************************************************************************    
 */
namespace DownloadFTP
{
    /// <summary>
    /// Keeps a text log capped at a line count by rewriting the file without its oldest lines after
    /// every append.
    /// </summary>
    public class LogFile
    {
        private string _path;
        /// <summary>
        /// Upper bound on kept lines; starts at 1000 in the constructor and changes only through
        /// the write-only MaxLines setter.
        /// </summary>
        private long _MaxLines;

        public LogFile(string path)
        {
            _MaxLines = 1000;
            _path = path;
            // if the log file doesnt exist, create it.
            if (!File.Exists(path))
            {
                // CreateText opens a writer, so disposing it at once leaves an empty file and
                // releases the handle for later appends and rewrites. An existing file is kept as
                // it is, so entries carry over from run to run.
                File.CreateText(_path).Dispose();
            }
        }

        /// <summary>
        /// A new limit takes effect at the next Append, which trims the file down to it even if the
        /// lines were written under a larger limit.
        /// </summary>
        public long MaxLines
        {
            set
            {
                _MaxLines = value;
            }
        }

        /// <summary>
        /// The line is written only if the file still exists, but trimFile runs either way and
        /// reads the file, so a file removed after construction makes this throw; writeToLog
        /// catches that and retries.
        /// </summary>
        public void Append(string line)
        {
            if (File.Exists(_path))
            {
                // Each call adds exactly one line terminator, so a message that already ends in
                // "\r\n" leaves an empty line, and ReadAllLines counts that line toward the limit.
                File.AppendAllText(_path, line + "\r\n");
            }
            // after writing to log, see if we need to trim excess lines
            trimFile();
        }

        /// <summary>
        /// Reads the whole file on every call, so its cost grows with the file. Example: with a
        /// limit of 1000 and a file of 1003 lines, skipFileLen is 3, the three oldest lines at the
        /// front are dropped, and 1000 lines are written back.
        /// </summary>
        private  void trimFile()
        {
            string[] lines = File.ReadAllLines(_path);
            long fileLen = lines.Count();

            if (fileLen > _MaxLines)
            {
                int skipFileLen = (int)(fileLen - _MaxLines);

                List<string> keptLines = lines.ToList();

                // delete the n elemnts from front.
                keptLines.RemoveRange(0, skipFileLen);

                // write back to file
                File.WriteAllLines(_path, keptLines.ToArray());
            }
        }
    }

    /// <summary>
    /// All state lives in static fields that Main fills; the helper methods read those fields, so
    /// they behave as configured only once Main's parsing has reached the matching option.
    /// </summary>
    internal sealed class Program
    {

        /// <summary>
        /// Keys are the exact, case-sensitive text before the first '=', for example "--FTPURL";
        /// flags written without '=' map to null. The whole dictionary is replaced when a settings
        /// file is read, and ReplaceTokenArguments uses it as the source of template tokens.
        /// </summary>
        static private Dictionary<string, string> arguments;

        static bool argVerbose = false;
        static string argWorkingDirectory = "";
        static string argFTP_url = "";
        static string argFTP_username = "";
        static string argFTP_password = "";
        static string argLocal_path = "";
        static string argErrOutFile = "";
        static string argConsoleOutFile = "";
        /// <summary>
        /// Set true only on the same step that creates oLogFile, so writeToLog reaches the log
        /// object only when it exists.
        /// </summary>
        static bool doLogToFile = false;
        static string argLogFile = "";
        static string argLogFileFormat = "";
        /// <summary>
        /// Matches LogFile's own default, so a failed parse leaves both at 1000.
        /// </summary>
        static int argLOGFileMaxLines = 1000;
        static string argSettingsFile = "";

        /// <summary>
        /// ErrorOut and ConsoleOut copy messages to files only while these are true; messages
        /// raised before the option is parsed reach the console alone.
        /// </summary>
        static bool doErrOutFile = false;
        static bool doConsoleOutFile = false;

        static LogFile oLogFile;

        // email stuff
        static bool argEmailOnErrors = false;
        static bool argEmailOnSuccess = false;

        static string argEmailHostServer = "";
        /// <summary>
        /// Stays 25 unless --EmailPort converts to an integer.
        /// </summary>
        static int argEmailPort = 25;
        static string argEmailUserName = "";
        static string argEmailUserPassword = "";
        static string argEmailFromAddress = "";
        static string argEmailFromDisplayName = "";
        static string argEmailToAddress = "";

        static string argEmailErrorSubject = "";
        static string argEmailSuccessSubject = "";
        static string argEmailErrorBody = "";
        static string argEmailSuccessBody = "";

        /// <summary>
        /// Created only when an email option is on; ErrorOut checks emailMessage for null, so
        /// errors raised before that point send no mail.
        /// </summary>
        static SmtpClient Smtp_Server;
        static MailMessage emailMessage;

        /// <summary>
        /// One more than the count of consecutive failed log writes. It starts at 1 and is reset to
        /// 0 after a good write, and once it exceeds 10 writeToLog stops trying.
        /// </summary>
        private static long logWaitCount = 1;
        /// <summary>
        /// Message of the last failed log write, printed when writeToLog gives up.
        /// </summary>
        private static string errMessage = "";

        /// <summary>
        /// Exit codes come out as 0 on success, 2 for a missing or bad argument, 3 for a reported
        /// error, 5 when the success email fails and 8 when the error email fails. Most argument
        /// failures call ErrorOut, which sets 3, and then overwrite that with 2.
        /// </summary>
        [STAThread()]
        public static void Main(String[] args)
        {

            // version 1.3 Read command line arguments in from the command line in the form --ARGUMENTNAME=ARGUMENT.
            string[] CommandLine = Environment.GetCommandLineArgs();

            // GetCommandLineArgs puts the executable path at index 0, so a count of 1 means no
            // arguments at all; help is printed and the exit code stays 0.
            if (CommandLine.Count() <= 1)
            {
                Console.WriteLine("ERROR: insufficient arguments!");
                PrintHelp();
                return;
            }

            // The executable path does not start with "--", so ParseArguments drops it.
            arguments = ParseArguments(CommandLine);


            // --verbose on the command line also shows the settings file read below.
            argVerbose = arguments.ContainsKey("--verbose");

            // if there is a settings file, read it in.
            if (arguments.ContainsKey("--SettingsFile"))
            {
                // Unlike most values, this path is not stripped of quotes before File.Exists
                // checks it.
                argSettingsFile = arguments["--SettingsFile"];
                // ensure it exists
                if (!File.Exists(argSettingsFile))
                {
                    // doErrOutFile is not set yet, so this goes to stderr only. ErrorOut sets the
                    // exit code to 3, and the next line replaces it with 2.
                    ErrorOut("ERROR: SettingsFile  could not be found - " + argSettingsFile);
                    Environment.ExitCode = 2;
                    return;
                }

                if (argVerbose == true)
                {
                    ConsoleOut("--SettingsFile = " + argSettingsFile);
                }
                try
                {
                    // read in any args from the settings file...
                    CommandLine = File.ReadAllLines(argSettingsFile);
                }

                catch (Exception ex)
                {
                    // No override follows, so the exit code stays at the 3 that ErrorOut set.
                    ErrorOut("Error reading settings file " + argSettingsFile + " " + ex.Message);
                    return;
                }

                // replace with settings file args, being careful not to read in the original app filename.
                arguments.Clear();
                // Every command-line argument is discarded here except the verbose flag already
                // captured above. Each line of the file is parsed as one argument by the same
                // rules, and lines that do not start with "--" are skipped.
                arguments = ParseArguments(CommandLine);

            }

            // Checked again so that verbose can also come from the settings file; nothing in the
            // code turns argVerbose off once it is set.
            if (arguments.ContainsKey("--verbose"))
            {
                ConsoleOut("--verbose Verbose mode enabled.");
                argVerbose = true;
            }

            if (argVerbose == true)
            {
                ConsoleOut("Entering " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
            }

            if (arguments.ContainsKey("--ErrOutFile"))
            {
                doErrOutFile = true;
                // Trim('"') strips only surrounding double quotes. Spaces after the '=' stay in
                // the value.
                argErrOutFile = arguments["--ErrOutFile"].Trim('"');
                if (argVerbose == true)
                {
                    ConsoleOut("--ErrOutFile = " + argErrOutFile);
                }
            }

            if (arguments.ContainsKey("--ConsoleOutFile"))
            {
                doConsoleOutFile = true;
                argConsoleOutFile = arguments["--ConsoleOutFile"].Trim('"');
                // overwrite existing console output file??
                if (File.Exists(argConsoleOutFile) == true)
                {
                    try
                    {
                        // Deleting the file makes each run's console copy start fresh, since
                        // ConsoleOut only appends. If the delete fails, the exit code becomes 2
                        // but the run continues and appends to the old file.
                        File.Delete(argConsoleOutFile);
                    }
                    catch (Exception ex)
                    {
                        ErrorOut("ERROR: deleting existing ConsoleOutFile  = " + argConsoleOutFile + " - ! " + "\r\n" + ex.Message);
                        Environment.ExitCode = 2;
                    }
                }

                if (argVerbose == true)
                {
                    ConsoleOut("--ConsoleOutFile = " + argConsoleOutFile);
                }
            }

            // does logging kick in?
            if (arguments.ContainsKey("--LOGFile"))
            {
                doLogToFile = true;
                argLogFile = arguments["--LOGFile"].Trim('"');
                // The constructor creates the log file at this point, even if a later argument
                // check ends the run.
                oLogFile = new LogFile(argLogFile);
                if (argVerbose == true)
                {
                    ConsoleOut("--LOGFile= " + argLogFile);
                }
            }

            if (arguments.ContainsKey("--LOGFileMaxLines"))
            {
                try
                {
                    // Conversions.ToInteger throws on text that is not numeric, and so does the
                    // assignment when --LOGFile was not given and oLogFile is still null. Either
                    // way the catch resets the value to 1000, and the LogFile keeps its own
                    // default.
                    argLOGFileMaxLines = Conversions.ToInteger(arguments["--LOGFileMaxLines"].Trim('"'));
                    oLogFile.MaxLines = argLOGFileMaxLines;
                }
                catch (Exception)
                {
                    argLOGFileMaxLines = 1000; // default when error

                }

                if (argVerbose == true)
                {
                    ConsoleOut("--LOGFileMaxLines= " + Convert.ToString(argLOGFileMaxLines));
                }
            }

            if (arguments.ContainsKey("--LOGFileFormat"))
            {
                // When set, writeToLog writes this template, with its tokens filled, in place of
                // the message it receives.
                argLogFileFormat = arguments["--LOGFileFormat"].Trim('"');
                if (argVerbose == true)
                {
                    ConsoleOut("--LOGFileFormat= " + argLogFileFormat);
                }
            }

            // now that we have all the settings in place, carry on to process the copy.
            if (arguments.ContainsKey("--FTPURL"))
            {
                // The mandatory values are checked in the order FTPURL, LOCALURL, FTPusername,
                // FTPpassword. Only the first missing one is reported, with exit code 2.
                argFTP_url = arguments["--FTPURL"].Trim('"');
                if (argVerbose == true)
                {
                    ConsoleOut("--FTPURL = " + argFTP_url);
                }
            }
            else
            {
                ErrorOut("ERROR: Missing argument! --FTPURL ");
                Environment.ExitCode = 2;
                return;
            }

            // optional local url can be "" ie current directory.    
            if (arguments.ContainsKey("--LOCALURL"))
            {
                argLocal_path = arguments["--LOCALURL"].Trim('"');
                if (argVerbose == true)
                {
                    ConsoleOut("--LOCALURL = " + argLocal_path);
                }
            }
            else
            {
                ErrorOut("ERROR: Missing argument! --LOCALURL");
                Environment.ExitCode = 2;
                return;
            }

            if (arguments.ContainsKey("--FTPusername"))
            {
                // Username and password are not stripped of quotes, so any quotes become part of
                // the credential sent to the server.
                argFTP_username = arguments["--FTPusername"];
                if (argVerbose == true)
                {
                    ConsoleOut("--FTPusername = " + argFTP_username);
                }
            }
            else
            {
                ErrorOut("ERROR: Missing argument! FTPusername");
                Environment.ExitCode = 2;
                return;
            }

            if (arguments.ContainsKey("--FTPpassword"))
            {
                argFTP_password = arguments["--FTPpassword"];
                if (argVerbose == true)
                {
                    ConsoleOut("--FTPpassword = " + argFTP_password);
                }
            }
            else
            {
                ErrorOut("ERROR: Missing argument! --FTPpassword");
                Environment.ExitCode = 2;
                return;
            }

            //--EmailOnErrors 
            if (arguments.ContainsKey("--EmailOnErrors"))
                {
                    // The key's presence alone turns this on; any value after '=' is ignored.
                    argEmailOnErrors = true;
                    if (argVerbose == true)
                    {
                        ConsoleOut("--EmailOnErrors = " + Convert.ToString(argEmailOnErrors));
                }
                }

            //--EmailOnSuccess 
            if (arguments.ContainsKey("--EmailOnSuccess"))
                {
                    argEmailOnSuccess = true;
                    if (argVerbose == true)
                    {
                        ConsoleOut("--EmailOnSuccess = " + Convert.ToString(argEmailOnSuccess));
                    }
                }

            // if either of the email options turn on
            if ((argEmailOnErrors == true) || (argEmailOnSuccess == true))
                {
                    // EmailHostServer
                    if (arguments.ContainsKey("--EmailHostServer"))
                    {
                        // The email settings are checked only when one of the two email flags is
                        // on; otherwise they are ignored even if present.
                        argEmailHostServer = arguments["--EmailHostServer"].Trim('"');
                        if (argVerbose == true)
                        {
                            ConsoleOut("--EmailHostServer = " + argEmailHostServer);
                        }
                    }
                    else
                    {
                        ErrorOut("ERROR: Missing argument! ----EmailHostServer ");
                        Environment.ExitCode = 2;
                        return;
                    }

                    // EmailPort OPTIONAL
                    if (arguments.ContainsKey("--EmailPort"))
                    {
                        try
                        {
                            // Same conversion as the log limit; text that does not convert falls
                            // back to 25.
                            argEmailPort = Conversions.ToInteger(arguments["--EmailPort"].Trim('"'));
                        }
                        catch (Exception)
                        {
                            argEmailPort = 25;
                        }
                        if (argVerbose == true)
                        {
                            ConsoleOut("--EmailPort = " + Convert.ToString(argEmailPort));
                        }
                    }

                    // EmailUserName
                    if (arguments.ContainsKey("--EmailUserName"))
                    {
                        argEmailUserName = arguments["--EmailUserName"].Trim('"');
                        if (argVerbose == true)
                        {
                            ConsoleOut("--EmailUserName = " + argEmailUserName);
                        }
                    }
                    else
                    {
                        ErrorOut("ERROR: Missing argument! --EmailUserName");
                        Environment.ExitCode = 2;
                        return;
                    }

                    // EmailUserPassword
                    if (arguments.ContainsKey("--EmailUserPassword"))
                    {
                        argEmailUserPassword = arguments["--EmailUserPassword"].Trim('"');
                        if (argVerbose == true)
                        {
                            ConsoleOut("--EmailUserPassword = " + argEmailUserPassword);
                        }
                    }
                    else
                    {
                        ErrorOut("ERROR: Missing argument! --EmailUserPassword");
                        Environment.ExitCode = 2;
                        return;
                    }

                    // EmailFromAddress
                    if (arguments.ContainsKey("--EmailFromAddress"))
                    {
                        argEmailFromAddress = arguments["--EmailFromAddress"].Trim('"');
                        if (argVerbose == true)
                        {
                            ConsoleOut("--EmailFromAddress = " + argEmailFromAddress);
                        }
                    }
                    else
                    {
                        ErrorOut("ERROR: Missing argument! --EmailFromAddress");
                        Environment.ExitCode = 2;
                        return;
                    }

                    // EmailFromDisplayName
                    if (arguments.ContainsKey("--EmailFromDisplayName"))
                    {
                        argEmailFromDisplayName = arguments["--EmailFromDisplayName"].Trim('"');
                        if (argVerbose == true)
                        {
                            ConsoleOut("--EmailFromDisplayName = " + argEmailFromDisplayName);
                        }
                    }
                    else
                    {
                        // An empty display name lets MailAddress show the bare address.
                        argEmailFromDisplayName = "";
                    }

                    // EmailToAddress
                    if (arguments.ContainsKey("--EmailToAddress"))
                    {
                        argEmailToAddress = arguments["--EmailToAddress"].Trim('"');
                        if (argVerbose == true)
                        {
                            ConsoleOut("--EmailToAddress = " + argEmailToAddress);
                        }
                    }
                    else
                    {
                        ErrorOut("ERROR: Missing argument! --EmailToAddress");
                        Environment.ExitCode = 2;
                        return;
                    }

                    // EmailErrorSubject
                    if (arguments.ContainsKey("--EmailErrorSubject"))
                    {
                        argEmailErrorSubject = arguments["--EmailErrorSubject"].Trim('"');
                        if (argVerbose == true)
                        {
                            ConsoleOut("--EmailErrorSubject= " + argEmailErrorSubject);
                        }
                    }
                    else
                    {
                        // This default subject contains no tokens, so ReplaceTokenArguments leaves
                        // it unchanged.
                        argEmailErrorSubject = "Download ERROR!";
                    }

                    // EmailSuccessSubject
                    if (arguments.ContainsKey("--EmailSuccessSubject"))
                    {
                        argEmailSuccessSubject = arguments["--EmailSuccessSubject"].Trim('"');
                        if (argVerbose == true)
                        {
                            ConsoleOut("--EmailSuccessSubject= " + argEmailSuccessSubject);
                        }
                    }
                    else
                    {
                        argEmailSuccessSubject = "Download Success!";
                    }

                    // EmailErrorBody
                    if (arguments.ContainsKey("--EmailErrorBody"))
                    {
                        argEmailErrorBody = arguments["--EmailErrorBody"].Trim('"');
                        if (argVerbose == true)
                        {
                            ConsoleOut("--EmailErrorBody= " + argEmailErrorBody);
                        }
                    }
                    else
                    {
                        // The timestamp is fixed when the arguments are parsed, not when the mail
                        // is sent, and [ERROR] is the placeholder that ErrorOut fills with the
                        // error message.
                        argEmailErrorBody = DateTime.Now.ToString("g") + " ERROR downloading:[ERROR]";
                    }

                    // EmailSuccessBody
                    if (arguments.ContainsKey("--EmailSuccessBody"))
                    {
                        argEmailSuccessBody = arguments["--EmailSuccessBody"].Trim('"');
                        if (argVerbose == true)
                        {
                            ConsoleOut("--EmailSuccessBody= " + argEmailSuccessBody);
                        }
                    }
                    else
                    {
                        argEmailSuccessBody = "Success!";
                    }

                    // set up email.
                    Smtp_Server = new SmtpClient();

                    Smtp_Server.UseDefaultCredentials = false;
                    Smtp_Server.Credentials = new NetworkCredential(argEmailUserName, argEmailUserPassword);
                    Smtp_Server.Port = argEmailPort;
                    // SSL is always on, so the chosen host and port must accept an encrypted SMTP
                    // connection or every send fails in EmailResult.
                    Smtp_Server.EnableSsl = true;
                    Smtp_Server.Host = argEmailHostServer;

                    emailMessage = new MailMessage();
                    emailMessage.From = new MailAddress(argEmailFromAddress, argEmailFromDisplayName);
                    // MailAddressCollection.Add accepts a comma-separated list, so several
                    // recipients can be given in one value.
                    emailMessage.To.Add(argEmailToAddress);
                    emailMessage.IsBodyHtml = false;

                }
            // workout the file to copy
            Uri ftpuri;

            try
            {
                ftpuri = new Uri(argFTP_url);
            }
            catch (Exception)
            {
                try
                {
                    // v 1.31 allow URL without ftp:// prefix for convienience so this works
                    // with other programs defaults.
                    ftpuri = new Uri("ftp://" + argFTP_url);
                }
                catch (Exception)
                {
                    ErrorOut("ERROR: Bad ftp URI! --FTPURL");
                    Environment.ExitCode = 2;
                    return;
                }
            }

            // For that example Host is "ftp.example.com" and PathAndQuery is "/test/report.txt";
            // Port is 21, the ftp scheme default, when the URL gives none.
            string server = ftpuri.Host;
            // Unescaping turns sequences such as "%20" back into spaces, so the server receives
            // the literal file name.
            string fileName = Uri.UnescapeDataString(ftpuri.PathAndQuery);

            // The using block disposes the client on every return path, including both catches,
            // which closes the connection.
            using (var client = new FtpClient(server, argFTP_username, argFTP_password, ftpuri.Port))
            {
                try
                {

                    if (argVerbose == true)
                    {
                        ConsoleOut( "Connecting to " + argFTP_url);
                    }
                    // A failed connect throws into the catches below: FluentFTP's own FtpException
                    // goes to the first, and other exceptions such as network errors go to the
                    // general one.
                    client.Connect();
                    if (argVerbose == true)
                    {
                        ConsoleOut("Connected " + argFTP_url);
                    }

                    if (argVerbose == true)
                    {
                        ConsoleOut("Downloading " + fileName);
                    }

                    // Written straight to the console, so it appears even without --verbose and is
                    // not copied to the ConsoleOutFile.
                    Console.WriteLine( "argLocal_path="+argLocal_path);

                    // FluentFTP's DownloadFile takes the local path first and the remote path
                    // second.
                    client.DownloadFile(argLocal_path.Trim('"'), fileName);

                    // Printed whether or not verbose is on.
                    ConsoleOut("Success! File "+argFTP_url+" downloaded to " + argLocal_path);

                    // log success if active
                    writeToLog(DateTime.Now.ToString("g") + " Success! File " + argFTP_url + " downloaded to " + argLocal_path);
                    // Set before the email is sent, so a failed success email replaces this 0 with
                    // the 5 that EmailResult returns.
                    Environment.ExitCode = 0;

                    // send the success email if wanted, the success message standing for [ERROR].
                    if (argEmailOnSuccess == true)
                    {
                        string successDetails = "Success! File " + argFTP_url + " downloaded to " + argLocal_path;
                        // The same MailMessage built during setup is reused, with its subject and
                        // body filled from the success templates.
                        emailMessage.Subject = ReplaceTokenArguments(arguments, argEmailSuccessSubject, successDetails);
                        emailMessage.Body = ReplaceTokenArguments(arguments, argEmailSuccessBody, successDetails);
                        Environment.ExitCode = EmailResult(Smtp_Server, emailMessage);
                    }
                    return;
                }
                catch (FtpException errs)
                {
                    // The "\r\n" appended for the log combines with LogFile's own terminator and
                    // leaves an empty line after the entry.
                    string fileDetails = "File download " + argFTP_url + " failed. " + errs.Message;
                    writeToLog(DateTime.Now.ToString("g") + " " + fileDetails + "\r\n");

                    // ErrorOut sets the exit code to 3, or to 8 when the error email cannot be
                    // sent.
                    ErrorOut(fileDetails);
                    return;
                }

                catch (Exception ex)
                {
                    // log an error
                    string fileDetails = "File download failed unknown - " + argFTP_url + " " + ex.Message;
                    // Same log entry format as the FtpException path, so both failure kinds look
                    // alike in the log.
                    writeToLog(DateTime.Now.ToString("g") + " " + fileDetails + "\r\n");

                    ErrorOut(fileDetails);
                    return;
                }
            }
        }


        /// <summary>
        /// Printed only when there are no arguments. The text is fixed, so it must be kept in step
        /// with the parsing in Main by hand.
        /// </summary>
        private static void PrintHelp()
        {
            Console.WriteLine("Usage DownloadFTP.exe [--SettingsFile=C:\\Sales\\DownloadSettings.txt] [--verbose] --FTPURL=ftp://ftp.world.com/file.txt --FTPusername=johndoe@gmail.com --FTPpassword=passw --LOCALURL=C:\\users\\JohnDoe\\Documents\\file.txt  [--ConsoleOutFile=STD.txt] [--ErrOutFile=Error.txt]");

            Console.WriteLine("--SettingsFile (Optional)if present, use this text file for arguments line by line.");
            Console.WriteLine("--verbose(Optional)if present, console output includes steps in the download.");
            Console.WriteLine("--FTPURL=the ftp URL starting ftp://");
            Console.WriteLine("--FTPusername=username of the ftp account.");
            Console.WriteLine("--FTPpassword=password of the ftp account.");
            Console.WriteLine("--LOCALURL=the URL location on the local machine eg file.txt or C:/.../file.txt");
            Console.WriteLine("--ErrOutFile=(Optional)if present, append error text to this file.");
            Console.WriteLine("--ConsoleOutFile=(Optional)if present, send console text to this file.");
            Console.WriteLine("--LOGFile=(Optional)if present, log result to this file.");
            Console.WriteLine("--LOGFileFormat=containing argument tokens eg '--FTPURL' replaced with their values");
            Console.WriteLine("--LOGFileMaxLines=Limit log file to this number of lines (default 1000).");

            Console.WriteLine("NOTE if --SettingsFile is specified, email settings may be used as below...");
            Console.WriteLine("--EmailOnErrors=(Optional)if present, send email on error.");

            Console.WriteLine("--EmailOnSuccess=(Optional)if present, send email on success.");
            Console.WriteLine("--EmailHostServer=the SMTP Host URL eg mail.bigpond.com");
            Console.WriteLine("--EmailPort=the SMTP Host port eg 25");
            Console.WriteLine("--EmailUserName=the SMTP Host account ID eg johndoe@gmail.com");
            Console.WriteLine("--EmailUserPassword=the SMTP Host account password.");
            Console.WriteLine("--EmailFromAddress=the email from address eg johndoe@gmail.com");

            Console.WriteLine("--EmailFromDisplayName=the email from display name address eg John Doe");
            Console.WriteLine("--EmailToAddress=the email from display name address eg janedoe@gmail.com");
            Console.WriteLine("--EmailErrorSubject=the email subject for errors eg Error Download!");
            Console.WriteLine("--EmailSuccessSubject=the email subject containing argument tokens eg '--FTPURL' replaced with their values");
            Console.WriteLine("--EmailErrorBody=the email body for errors containing argument tokens eg '--FTPURL' replaced with their values");
            Console.WriteLine("--EmailSuccessBody=the email subject on success containing argument tokens eg '--FTPURL' replaced with their values");
            Console.WriteLine("NOTE tokens in email subject and body can include [DATE]-current date, [ERROR]-errorTxt, [VBCRLF]-carriage return.");
            Console.WriteLine("NOTE argument URL tokens eg --FTPURL when surrounded [--FTPURL] are 'fixed' to show up in outlook.com by replacing :// with |");
            Console.WriteLine("ERRORLEVELS:");
            Console.WriteLine("ERROR_BAD_ARGUMENTS = 2");
            Console.WriteLine("FTP_EXCEPTION = 3");
            Console.WriteLine("FTP_MISC = 4");
            Console.WriteLine("EMAIL_ERROR = 5");
        }

        /// <summary>
        /// Sends synchronously. Any exception from connecting, logging in or delivery is caught,
        /// printed on stdout and turned into 5; 0 means the mail was accepted. Callers either store
        /// the result in the exit code or map it to their own.
        /// </summary>
        private static int EmailResult(SmtpClient theClient, MailMessage theEmail)
        {
            try
            {
                theClient.Send(theEmail);
            }

            catch (Exception ex)
            {
                Console.WriteLine("EMAIl Error: " + ex.Message);

                return 5;
            }

            return 0;
        }

        /// <summary>
        /// Every message reaches stdout; the file copy is added only once Main has parsed
        /// --ConsoleOutFile.
        /// </summary>
        private static void ConsoleOut(string message)
        {
            Console.WriteLine(message);

            // do the optional log file...
            if(doConsoleOutFile == true)
            {
                File.AppendAllText(argConsoleOutFile, message+"\r\n");
            }
        }

        /// <summary>
        /// Writes the message to stderr, optionally appends it with a timestamp to the error file,
        /// optionally emails it, and always sets the exit code. Callers that need a different code
        /// set it after this returns.
        /// </summary>
        private static void ErrorOut(string message)
        {

            Console.Error.WriteLine(message);
            // do the optional error log file...
            if (doErrOutFile == true)
            {
                try
                {
                    File.AppendAllText(argErrOutFile, DateTime.Now.ToString("g") + " : " + message + "\r\n");
                }
                catch (Exception ex)
                {
                    // A failed append is reported on stdout and not rethrown.
                    Console.WriteLine("Error appending to error file " + argErrOutFile + " " + ex.Message);
                    // continue to complete program.
                }
                // if the error writing to the output file then silently fail. don't want to break everything
            }

            // if the send email on error is set.
            if (argEmailOnErrors == true && emailMessage != null)
            {
                // fixup email subject + body etc

                // replace Arg tokens and 'errorToken' with argument
                argEmailErrorSubject = ReplaceTokenArguments(arguments, argEmailErrorSubject, message);
                // The subject template is overwritten with its filled text, and the same happens
                // to the body. Main calls ErrorOut at most once after email setup, because each
                // such call is followed by a return.
                emailMessage.Subject = argEmailErrorSubject;

                // replace Arg tokens and 'errorToken' with argument
                argEmailErrorBody = ReplaceTokenArguments(arguments, argEmailErrorBody, message);
                emailMessage.Body = argEmailErrorBody;

                if (EmailResult(Smtp_Server, emailMessage) != 0)
                {
                    // 8 when the error email fails and 3 when it is sent; the caller's return
                    // follows in both cases.
                    Environment.ExitCode = 8;
                    return;
                }
                else
                {
                    Environment.ExitCode = 3;
                    Console.WriteLine("Error EMAIl Sent!");
                    return;
                }
            }
            // User wants errors only, no email, exit with error code
            else
            {
                // Without email, every reported error ends with exit code 3 unless the caller
                // overrides it.
                Environment.ExitCode = 3;
                return;
            }
        }

        /// <summary>
        /// Retries a failed write by sleeping one second and calling itself. Starting from 1,
        /// attempts run with counts 1 through 10; the tenth failure raises the count to 11, and the
        /// next call prints the last error and stops. That is ten attempts and about ten seconds.
        /// </summary>
        private static void writeToLog(string message)
        {
            // bail if count invalid
            if (logWaitCount > 10)
            {
                // Once the count is above 10, every later call ends here, because only a
                // successful write resets the count.
                Console.WriteLine("Error appending to log file " + argLogFile + " " + errMessage+ " repeat count ("+logWaitCount+")");
                return;
            }

            // The failure limit is checked first, so a run without logging still passes that check
            // and then does nothing.
            if (doLogToFile == true)
            {
                try
                {
                    // with --LOGFileFormat the entry is the format with its tokens replaced, the message standing for [ERROR].
                    oLogFile.Append( DateTime.Now.ToString("g") + " : " + (argLogFileFormat == "" ? message : ReplaceTokenArguments(arguments, argLogFileFormat, message)));
                    // Setting the count to 0 rather than 1 gives the next call one extra attempt
                    // before it gives up.
                    logWaitCount = 0;
                }
                // If something goes wrong trying to write to the log file, don't really care (well we do but cant do anything about it, so just move on)
                catch (Exception ex)
                {
                    logWaitCount += 1;
                    errMessage = ex.Message;
                    System.Threading.Thread.Sleep(1000);
                    // The recursion depth is bounded by the count check at the top, so it never
                    // goes deeper than about ten calls.
                    writeToLog(message);
                    // continue to complete program.
                }
            }
        }

        /// <summary>
        /// Fills a template in a fixed order: argument tokens first, then [DATE], [ERROR], [VBCRLF]
        /// and [LocalFileSize]. Because [ERROR] is filled after the argument tokens, argument names
        /// inside the error text stay literal, while a [VBCRLF] or [LocalFileSize] inside it is
        /// still expanded. Keys are applied in dictionary order, so where one key is a prefix of
        /// another, such as --LOGFile inside --LOGFileFormat, the shorter key replaces part of the
        /// longer token if it comes first.
        /// </summary>
        private static string ReplaceTokenArguments(Dictionary<string, string> args, string InText, string errorToken)
        {
            string retText = InText;

            // iterate thru all the command line arguments and replace tokens with their counterpart.
            foreach (string Arg in args.Keys)
            {
                string newArg = Arg;
                // String is judged to be a command line argument ONLY if they start with a "--"
                newArg = newArg.Trim();
                // Every key ParseArguments stores already starts with "--" and is trimmed, so this
                // check passes for all of them.
                if (newArg.StartsWith("--"))
                {
                    // replace [--STUFF] first, (instead of using --STUFF) because email has problems replacing --XXX if 
                    // the value version of --XXX has a URL in it and doesnt know how to make the HREF!!!!! Outlook.com forcing us to this.
                    string lookForToken = "[" + newArg + "]";
                    // A Sigh of relief if there is no indication of a fix needed so just blindly replace as usual...
                    if (retText.IndexOf(lookForToken) != -1)
                    {
                        retText = retText.Replace(lookForToken, args[newArg].Replace("://", "|"));
                    }
                    else
                    {
                        // For a flag stored with a null value, String.Replace with null removes
                        // the token from the text.
                        retText = retText.Replace(newArg, args[newArg]);
                    }
                }
            }

            // now do the other stuff flagged by the Tokens if they exist.

            // Date
            if (retText.IndexOf("[DATE]") != -1)
            {
                retText = retText.Replace("[DATE]", DateTime.Now.ToString("g"));
            }

            // Error
            if (retText.IndexOf("[ERROR]") != -1)
            {
                // Receives the error message from ErrorOut, the success details from Main and the
                // log message from writeToLog.
                retText = retText.Replace("[ERROR]", errorToken);
            }

            // Newline/CR
            if (retText.IndexOf("[VBCRLF]") != -1)
            {
                retText = retText.Replace("[VBCRLF]", "\r\n");
            }
            // LocalFileSize 
            if ((retText.IndexOf("[LocalFileSize]") != -1) && (args.ContainsKey("--LOCALURL")) && (File.Exists(args["--LOCALURL"])))
            {
                // FileSystem.FileLen gives the size in bytes. The raw --LOCALURL value is used, so
                // a quoted path fails File.Exists and the token stays in the text.
                retText = retText.Replace("[LocalFileSize]", Conversions.ToString(FileSystem.FileLen(args["--LOCALURL"])));
            }

            return retText;
        }

        private static Dictionary<string, string> ParseArguments(string[] CommandLine)
        {
            // version 1.3 Read command line arguments in from the command line in the form --ARGUMENTNAME=ARGUMENT.

            Dictionary<string, string> args = new Dictionary<string, string>();
            foreach (string Arg in CommandLine)
            {
                string newArg = Arg;
                // String is judged to be a command line argument ONLY if they start with a "--"
                if (newArg.Trim().StartsWith("--"))
                {
                    // Split the arguments based on the equal sign
                    string[] Split = newArg.Split(new char[] { '=' }, 2);
                    // The key is trimmed but the value is kept exactly as written, including
                    // spaces and quotes; callers strip quotes where they need to.
                    if (Split.Length == 2)
                    {
                        // Dictionary value conveniently gives us default behaviour of replacing args on duplicate.
                        args[Split[0].Trim()] = Split[1];
                    }
                    else
                    {
                        // A flag given twice simply stores null again, and a later "--KEY=value"
                        // replaces that null.
                        args[newArg.Trim()] = null;
                    }
                }
            }

            return args;
        }
    }

    
}
