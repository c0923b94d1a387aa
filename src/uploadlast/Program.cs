/*
 * Parses command-line switches into an AppArguments instance, checks that every required value is
 * present and that the keep count is positive, then hands the settings to UploadLast to send the
 * newest local file. A parse error, a help request or a failed check goes through ShowHelp, which
 * prints usage and ends the process. Later checks and the upload therefore run only when every
 * earlier check passed.
 */
using Mono.Options;
using System;

namespace uploadlast
{
    class Program
    {
        static void Main(string[] args)
        {
            var appArguments = new AppArguments();
            bool showHelp = false;

            // Options ending in '=' need a value; the others are flags whose callback gets a
            // non-null value when present. The typed callback for k converts its text to int, and
            // text that can't be converted surfaces as an OptionException.
            var p = new OptionSet()
            {
                { "?|h|help", "Displays this help.", v => showHelp = v != null },
                { "d|dir=", "Local folder. Last modified file will be uploaded.", v => appArguments.LocalFolder = v},
                { "r|remote=", "Remote server URI, including full path. For example: ftp://ftp.server.net/folder1/folder2/.", v => appArguments.RemoteUri = v},
                { "u|user=", "Username.", v => appArguments.User = v},
                { "p|password=", "Password.", v => appArguments.Password = v},
                { "k|keep=", "Number of files to keep on FTP server.", (int v) => appArguments.KeepFiles = v},
                { "t|timestamp", "Add current time to uploaded file name.", v => appArguments.AddTimeStamp = v!= null},
            };

            try
            {
                p.Parse(args);
            }
            catch (OptionException e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine();
                ShowHelp(null, p);
            }

            if (showHelp)
                ShowHelp(null, p);

            if (String.IsNullOrEmpty(appArguments.LocalFolder))
                ShowHelp("Specify local folder.", p);

            if (String.IsNullOrEmpty(appArguments.RemoteUri))
                ShowHelp("Specify remote server URI.", p);

            if (String.IsNullOrEmpty(appArguments.User))
                ShowHelp("Missing username.", p);

            if (String.IsNullOrEmpty(appArguments.Password))
                ShowHelp("Missing password.", p);

            // The default of 10 passes this check, so it only catches a zero or negative value
            // given with -k.
            if (appArguments.KeepFiles < 1)
                ShowHelp("`Keep' parameter must be greater than zero.", p);

            UploadLast uploadLast = new UploadLast(appArguments);
            uploadLast.UploadLastFile();
        }

        static void ShowHelp(string Message, OptionSet OptionSet)
        {
            if (!string.IsNullOrEmpty(Message))
                Console.WriteLine(Message + Environment.NewLine);
            Console.WriteLine("Usage: " + Environment.NewLine + AppDomain.CurrentDomain.FriendlyName + " -d local folder -r remote server URI -u username -p password [-k integer] [-t]");
            Console.WriteLine();
            Console.WriteLine("Arguments:");
            OptionSet.WriteOptionDescriptions(Console.Out);
            Console.WriteLine(Environment.NewLine + "This program contains following components:" + Environment.NewLine + "NDesk.Options parser: http://ndesk.org/Options");

            // Exit code -1 is returned even when help was asked for, and control never comes back
            // to Main.
            Environment.Exit(-1);
        }
    }
}
