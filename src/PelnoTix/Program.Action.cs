/*
 * Places bets or reads the account balance through the IPAT client, logging each outcome and
 * ending the process with an exit code. Bet sends the bets in batches of up to 255. For each batch
 * it builds a new client, logs in and submits, then saves the reported balance. GetAccountAsync
 * logs in once, fetches account data and saves the balance. Both methods call Environment.Exit on
 * every path, so they, not Main, decide the process exit code.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalroVex.IPAT;

namespace PelnoTix
{
    partial class Program
    {
        internal static async Task Bet(IPATSetting setting, IPATBetData[] bets, int wait)
        {
            try
            {
                // Steps in batches of 255: 600 bets go out as 255, 255 and 90, with two pauses
                // between them.
                for (int i = 0; i < bets.Length; i += 255)
                {
                    // Pauses only between batches, never before the first; Thread.Sleep blocks the
                    // thread for wait milliseconds.
                    if (i > 0)
                        Thread.Sleep(wait);
                    var reqBets = bets.Skip(i).Take(255);
                    // Each batch gets its own client and its own login.
                    var client = new IPATClient(setting);
                    foreach (var bet in reqBets)
                        client.AddBet(bet);
                    if (!await client.LoginAsync())
                    {
                        WriteLog("認証失敗", "");
                        // Exit stops the whole run, so batches already sent stay placed and later
                        // ones are never sent.
                        Environment.Exit(ErrorCodeLoginFailure);
                        return;
                    }
                    if (!await client.BetAsync(0))
                    {
                        // Two response codes get their own log text; any other failure logs the
                        // server message, the code and the wait.
                        if (client.Response.erc == "029")
                        {
                            WriteLog("投票失敗", "締め切り");
                        }
                        else if (client.Response.erc == "073")
                        {
                            WriteLog("投票失敗", "購入限度額超過");
                        }
                        else
                        {
                            WriteLog("投票失敗", $"{client?.Response?.erm}({client?.Response?.erc}) wait:{wait / 1000f}秒");
                        }
                        Environment.Exit(ErrorCodeIPATFailure);
                        return;
                    }
                    // The wait is logged in seconds, so the default 2500 shows as 2.5.
                    WriteLog("投票成功", $"IPAT残高({client?.Response?.Balance.ToString()}) wait:{wait / 1000f}秒");
                    // Saved after every batch, so the file holds the balance from the latest
                    // successful batch.
                    SaveBalance(client);
                    client = null;
                }
                // Reached after the last batch, and at once when bets is empty.
                Environment.Exit(ErrorCodeOK);
            }
            catch
            {
                WriteLog("投票失敗", "不明な原因");
                Environment.Exit(ErrorCodeError);
            }
        }

        internal static async Task GetAccountAsync(IPATSetting setting)
        {
            try
            {
                var client = new IPATClient(setting);
                if (!await client.LoginAsync())
                {
                    WriteLog("認証失敗", "");
                    Environment.Exit(ErrorCodeLoginFailure);
                    return;
                }
                if (!await client.GetAccountDataAsync())
                {
                    WriteLog("口座情報取得失敗", "");
                    Environment.Exit(ErrorCodeIPATFailure);
                    return;
                }
                SaveBalance(client);
                Environment.Exit(ErrorCodeOK);
            }
            catch
            {
                Environment.Exit(ErrorCodeError);
            }
        }
    }
}
