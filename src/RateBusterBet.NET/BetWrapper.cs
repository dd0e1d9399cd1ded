/*
 * Parses fixed-width bet strings into IPAT bet records, places them through IPATClient, and
 * reports the outcome as an integer code: 0 success, 1 login error, 2 parse error, 3 other
 * failure, or 9 for an exception in GetBalance. Bet and Win5Bet parse every record first, then
 * send batches of up to 50, with a new client that logs in separately for each batch. Both share
 * ResultFlags, KounyuKingaku and the balance fields, which each call resets or overwrites.
 * GetBalance only logs in and reads account data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GalroVex.IPAT;

namespace RateBusterBet.NET
{
    public class BetWrapper
    {
        /// <summary>
        /// Built once in the constructor and passed to every IPATClient this class creates, so each
        /// batch logs in with the same credentials.
        /// </summary>
        private IPATSetting _setting;

        /// <summary>
        /// One entry per bet in send order, true where IPAT reported success. Cleared at the start
        /// of each parsed Bet or Win5Bet call.
        /// </summary>
        private List<bool> _resultFlags = new List<bool>();
        public List<bool> ResultFlags { get { return _resultFlags; } }

        private int _kounyuKingaku;
        public int KounyuKingaku { get { return _kounyuKingaku; } }

        public BetWrapper(string inetid, string kanyushano, string parsno, string anshono)
        {
            _setting = new IPATSetting
            {
                Id = kanyushano,
                INETID = inetid,
                Pars = parsno,
                Password = anshono,
            };
        }

        /// <summary>
        /// Calling ToArray on the lazy iterator forces every record to parse here, so any Substring
        /// or int.Parse exception becomes code 2 before any network call.
        /// </summary>
        public int Bet(string betString)
        {
            IPATBetData[] parsedBets;
            try
            {
                parsedBets = EnumBet(betString).ToArray();
            }
            catch
            {
                return 2;
            }

            // Batch size is 50. For 120 bets, i takes the values 0, 50 and 100, giving batches of
            // 50, 50 and 20, with a 4000 ms sleep before the second and third.
            int i = 0;
            int interval = 50;

            _resultFlags.Clear();
            _kounyuKingaku = 0;
            int betCount = parsedBets.Length;

            while (i < parsedBets.Length)
            {
                //すぐに実行するとエラーが出るので待つ
                if (i > 0) Thread.Sleep(4000);

                IEnumerable<IPATBetData> bets = parsedBets.Skip(i).Take(interval);

                IPATClient client = new IPATClient(this._setting);

                //投票情報を登録
                try
                {
                    foreach (IPATBetData item in bets)
                    {
                        client.AddBet(item);
                    }
                }
                catch
                {
                    // Appends one false for every parsed bet in the whole call, after any flags
                    // that earlier batches already added.
                    for (int j = 0; j < betCount; j++) _resultFlags.Add(false);
                    return 2; //解析エラー
                }

                //IPATにログイン
                try
                {
                    // Wait() wraps exceptions in an AggregateException. The catch below turns it
                    // into code 3 without adding flags.
                    client.LoginAsync().Wait();

                    if (!string.IsNullOrWhiteSpace(client.Error))
                    {
                        for (int j = 0; j < betCount; j++) _resultFlags.Add(false);
                        return 1; //ログインエラー
                    }
                }
                catch
                {
                    return 3; //その他のエラー
                }

                //投票開始
                try
                {
                    // A response code other than "000" is treated as a failed submission.
                    client.BetAsync(0).Wait();

                    if (client.Response.erc != "000")
                    {
                        Console.WriteLine(client.Error);
                        for (int j = 0; j < betCount; j++) _resultFlags.Add(false);
                        return 3; //投票ページの送信に失敗
                    }

                    // Overwritten after each successful batch, so after several batches it holds
                    // the last batch's figures.
                    _balance = client.Response?.Balance ?? 0;
                    _reminderBetCount = client.Response?.RemaindarBetCount ?? 0;

                    // Only successful bets add their TotalAmount to KounyuKingaku, so the total
                    // counts only accepted bets.
                    foreach (IPATBetDataBase item in client.FinishedBets)
                    {
                        if (item.IsSucceeded)
                        {
                            _resultFlags.Add(true);
                            _kounyuKingaku += item.TotalAmount;
                        }
                        else
                        {
                            _resultFlags.Add(false);
                        }
                    }
                }
                catch
                {
                    return 3; //その他のエラー
                }

                i += interval;
            }
            
            return 0;
        }

        /// <summary>
        /// Same batching, login and flag logic as Bet, but parses 107-character WIN5 records and
        /// submits them for today's date.
        /// </summary>
        public int Win5Bet(string betString)
        {
            IPATWIN5BetData[] parsedBets;
            try
            {
                parsedBets = EnumWin5Bet(betString).ToArray();
            }
            catch
            {
                return 2;
            }

            int i = 0;
            int interval = 50;

            _resultFlags.Clear();
            _kounyuKingaku = 0;
            int betCount = parsedBets.Length;

            while (i < parsedBets.Length)
            {
                //すぐに実行するとエラーが出るので待つ
                if (i > 0) Thread.Sleep(4000);

                IEnumerable<IPATWIN5BetData> bets = parsedBets.Skip(i).Take(interval);

                IPATClient client = new IPATClient(this._setting);

                //投票情報を登録
                try
                {
                    foreach (IPATWIN5BetData item in bets)
                    {
                        client.AddBet(item);
                    }
                }
                catch
                {
                    for (int j = 0; j < betCount; j++) _resultFlags.Add(false);
                    return 2; //解析エラー
                }

                //IPATにログイン
                try
                {
                    client.LoginAsync().Wait();

                    if (!string.IsNullOrWhiteSpace(client.Error))
                    {
                        for (int j = 0; j < betCount; j++) _resultFlags.Add(false);
                        return 1; //ログインエラー
                    }
                }
                catch
                {
                    return 3; //その他のエラー
                }

                //投票開始
                try
                {
                    client.Win5BetAsync(DateTime.Today).Wait();

                    if (client.Response.erc != "000")
                    {
                        Console.WriteLine(client.Error);
                        for (int j = 0; j < betCount; j++) _resultFlags.Add(false);
                        return 3; //投票ページの送信に失敗
                    }

                    _balance = client.Response?.Balance ?? 0;
                    _reminderBetCount = client.Response?.RemaindarBetCount ?? 0;

                    foreach (IPATBetDataBase item in client.FinishedBets)
                    {
                        if (item.IsSucceeded)
                        {
                            _resultFlags.Add(true);
                            _kounyuKingaku += item.TotalAmount;
                        }
                        else
                        {
                            _resultFlags.Add(false);
                        }
                    }
                }
                catch
                {
                    return 3; //その他のエラー
                }

                i += interval;
            }
            
            return 0;
        }

        /// <summary>
        /// Needs no parsed input. It fills all four balance fields, including DayHaraimodosi and
        /// DayPurchase, which only this method sets.
        /// </summary>
        public int GetBalance()
        {
            try
            {
                IPATClient client = new IPATClient(this._setting);

                //IPATにログイン
                client.LoginAsync().Wait();

                if (!string.IsNullOrWhiteSpace(client.Error))
                    return 1; //ログインエラー

                //残高等情報を取得
                client.GetAccountDataAsync().Wait();

                if (!string.IsNullOrWhiteSpace(client.Error))
                    return 3; //その他のエラー

                _balance = client.Response?.Balance ?? 0;
                _reminderBetCount = client.Response?.RemaindarBetCount ?? 0;
                _dayHaraimodosi = client.Response?.DayHaraimodosi ?? 0;
                _dayPurchase = client.Response?.DayPurchase ?? 0;

                return 0;
            }
            catch
            {
                return 9; //その他のエラー
            }
        }

        /// <summary>
        /// Reads consecutive 72-character records. Offsets: 1–2 month, 3–4 day, 5–6 race, 7–8 venue
        /// code, 9 method, 10 ticket type, three 18-flag blocks at 11, 29 and 47, a 5-digit amount
        /// at 65, and a multi flag at 71. A shorter trailing record makes Substring throw, which
        /// Bet reports as 2.
        /// </summary>
        private IEnumerable<IPATBetData> EnumBet(string betString)
        {
            int index = 0;

            // The year comes from the current clock because the record carries only the month and
            // day.
            while (betString.Length > index * 72)
            {
                string line = betString.Substring(index * 72, 72);

                string race = line.Substring(5, 2);

                //開催年月日
                DateTime kaisaiNengappi = new DateTime(DateTime.Now.Year, int.Parse(line.Substring(1, 2)), int.Parse(line.Substring(3, 2)));

                //競馬場
                int keibajoCode = int.Parse(line.Substring(7, 2));

                //購入方式
                int hoshiki = int.Parse(line.Substring(9, 1));

                //馬券種
                int baken = int.Parse(line.Substring(10, 1));

                //金額
                int kingaku = int.Parse(line.Substring(65, 5));

                //第1指定
                int[] daiichi = GetUmabanArray(line.Substring(11, 18)).ToArray();

                //第2指定
                int[] daini = GetUmabanArray(line.Substring(29, 18)).ToArray();

                //第3指定
                int[] daisan = GetUmabanArray(line.Substring(47, 18)).ToArray();

                // For method 0, ticket types 3–5 take the first horse from the first two blocks,
                // and type 7 takes the first from all three. For example, blocks {3} and {7}
                // become daiichi {3, 7}. An empty block here throws IndexOutOfRange, which Bet
                // reports as 2.
                if (hoshiki == 0)
                {
                    if (baken == 3 || baken == 4 || baken == 5)
                    {
                        daiichi = new int[] { daiichi[0], daini[0] };
                    }
                    else if (baken == 7)
                    {
                        daiichi = new int[] { daiichi[0], daini[0], daisan[0] };
                    }
                }
                else if (hoshiki==3 || hoshiki==4 || hoshiki==5)
                {
                    daini = daisan;
                }
                else if (hoshiki==6 && baken==7)
                {
                    daiichi = new int[] { daiichi[0], daini[0] };
                    daini = daisan;
                }

                // Empty selections are passed as null instead of empty arrays.
                if (daiichi.Length == 0)
                    daiichi = null;
                if (daini.Length == 0)
                    daini = null;
                if (daisan.Length == 0)
                    daisan = null;

                // Only the character '1' marks the bet as multi. Any other character means false.
                bool isMulti = line[71] == '1';

                yield return new IPATBetData(race, keibajoCode, kaisaiNengappi, hoshiki, baken, kingaku, daiichi, daini, daisan, isMulti);

                index++;
            }
        }

        /// <summary>
        /// Reads consecutive 107-character records with five 18-flag blocks at 11, 29, 47, 65 and
        /// 83 and a 4-digit amount at 101. The thrown ArgumentExceptions surface when Win5Bet calls
        /// ToArray and become code 2.
        /// </summary>
        private IEnumerable<IPATWIN5BetData> EnumWin5Bet(string betString)
        {
            int index = 0;

            while (betString.Length > index * 107)
            {
                string line = betString.Substring(index * 107, 107);

                //第1指定
                int[] daiichi = GetUmabanArray(line.Substring(11, 18)).ToArray();

                //第2指定
                int[] daini = GetUmabanArray(line.Substring(29, 18)).ToArray();

                //第3指定
                int[] daisan = GetUmabanArray(line.Substring(47, 18)).ToArray();

                //第4指定
                int[] daiyon = GetUmabanArray(line.Substring(65, 18)).ToArray();

                //第5指定
                int[] daigo = GetUmabanArray(line.Substring(83, 18)).ToArray();

                //金額
                int kingaku;
                if (!int.TryParse(line.Substring(101, 4), out kingaku))
                    throw new ArgumentException("金額のパースに失敗しました");

                // WIN5 needs at least one horse in each of the five races, so any empty block
                // rejects the whole string.
                if (daiichi.Length == 0 || daini.Length == 0 || daisan.Length == 0 || daiyon.Length == 0 || daigo.Length == 0)
                    throw new ArgumentException("馬番が選択されていないレースがあります");

                yield return new IPATWIN5BetData(daiichi, daini, daisan, daiyon, daigo, kingaku);

                index++;
            }
        }

        /// <summary>
        /// Yields the 1-based positions of '1' characters and skips any other character. For
        /// example, "010010000000000000" yields 2 and 5.
        /// </summary>
        private IEnumerable<int> GetUmabanArray(string umabanFlag)
        {
            int j = 1;
            foreach (char item in umabanFlag)
            {
                if (item == '1') yield return j;
                j++;
            }
        }

        #region BalanceInfo

        /// <summary>
        /// Updated after each successful batch by Bet and Win5Bet, and by GetBalance. Stays 0 until
        /// one of them succeeds.
        /// </summary>
        private int _balance;
        public int Balance { get { return _balance; } }

        private int _reminderBetCount;
        public int ReminderBetCount { get { return _reminderBetCount; } }

        private int _dayHaraimodosi;
        public int DayHaraimodosi { get { return _dayHaraimodosi; } }

        private int _dayPurchase;
        public int DayPurchase { get { return _dayPurchase; } }

        #endregion
    }
}
