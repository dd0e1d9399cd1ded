/*
 * Runs the command-line tool: it checks the command word and its arguments, then hands off to
 * betting, the balance lookup or a version printout. Each failure maps to a numbered exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GalroVex.IPAT;

namespace PelnoTix
{
    partial class Program
    {
        /// <summary>
        /// Process exit codes: 0 means success, and 1 to 5 mean bad arguments, a missing file, a
        /// login failure, an IPAT failure or an unexpected error.
        /// </summary>
        const int ErrorCodeOK = 0;
        const int ErrorCodeInvalidArgument = 1;
        const int ErrorCodeFileNotFound = 2;
        const int ErrorCodeLoginFailure = 3;
        const int ErrorCodeIPATFailure = 4;
        const int ErrorCodeError = 5;
        /// <summary>
        /// Default pause between bet batches, in milliseconds.
        /// </summary>
        const int DefaultWait = 2500;

        static int Main(string[] args)
        {
            // Must run before anything reads or writes with code page 932, such as WriteLog or
            // ParseBetFile.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            try
            {
                if (args.Length < 1)
                {
                    return ErrorCodeInvalidArgument;
                }
                // The command word is matched in lower case.
                if (args[0].ToLower() == "bet")
                {
                    // bet needs the command, four account fields and the bet-file path, so at
                    // least six arguments.
                    if (args.Length < 6)
                    {
                        return ErrorCodeInvalidArgument;
                    }
                    IPATSetting setting;
                    if (!GetIPATAccountFromArgs(args, out setting))
                    {
                        return ErrorCodeInvalidArgument;
                    }
                    string path = args[5];
                    if (!File.Exists(path))
                    {
                        // Returns without writing a log entry.
                        return ErrorCodeFileNotFound;
                    }
                    IPATBetData[] bets;
                    try
                    {
                        bets = ParseBetFile(path).ToArray();
                    }
                    catch
                    {
                        WriteLog("投票失敗", "投票ファイルの読み込みに失敗");
                        return ErrorCodeError;
                    }
                    int wait = DefaultWait;

                    // Options start at the seventh argument, so they are only scanned when one
                    // exists.
                    if (args.Length >= 7)
                    {
                        GetAdditionalBetOptionFromArgs(args, out wait);
                    }
                    // Bet ends the process through Environment.Exit, so the return below is not
                    // reached for bet.
                    Bet(setting, bets, wait).Wait();
                }
                else if (args[0].ToLower() == "money")
                {
                    // money needs only the command and the four account fields.
                    if (args.Length < 5)
                    {
                        return ErrorCodeInvalidArgument;
                    }
                    IPATSetting setting;
                    if (!GetIPATAccountFromArgs(args, out setting))
                    {
                        return ErrorCodeInvalidArgument;
                    }
                    GetAccountAsync(setting).Wait();
                }
                else if (args[0].ToLower() == "ver")
                {
                    var version = Assembly.GetExecutingAssembly().GetName();
                    Console.WriteLine(version.Version);
                    WriteLog("Version", version.Version.ToString());
                }
                else
                {
                    return ErrorCodeInvalidArgument;
                }
                // In practice only the ver command gets here, since bet and money exit inside
                // their own methods.
                return ErrorCodeOK;
            }
            catch (Exception e)
            {
                WriteLog("例外終了", e.Message);
                return ErrorCodeError;
            }
        }
    }
}
