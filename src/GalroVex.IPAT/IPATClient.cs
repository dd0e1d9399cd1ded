/*
 * Logs in to the IPAT web service in three requests, then sends queued bets in batches and reads
 * account data, all as form-encoded POSTs. Every reply is merged into the one shared Response
 * object by SetResponse. Later requests read uh, u, nm and wrt from that object, so LoginAsync
 * must succeed before BetAsync, Win5BetAsync or GetAccountDataAsync is called. Bets queued with
 * AddBet go out up to 255 at a time. After each accepted batch the matching bet objects receive
 * their results, move to FinishedBets and leave the queue, and the method calls itself after a
 * four-second pause until the queue is empty. Any failure returns false and leaves a message in
 * Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GalroVex.IPAT
{
    public class IPATClient
    {
        /// <summary>
        /// Base URL, read from the IPAT_URL environment variable on every access and falling back
        /// to the public site. The other page URLs are appended to it directly, so an override
        /// needs a trailing slash.
        /// </summary>
        private static string inetIdPageUrl => Environment.GetEnvironmentVariable("IPAT_URL") ?? "https://www.ipat.jra.go.jp/";
        private static string loginPageUrl => inetIdPageUrl + "pw_080_i.cgi";
        private static string ipatMainUrl => inetIdPageUrl + "2017/pw_890_i.cgi";
        private static string ipatBetUrl => inetIdPageUrl + "2017/pw_891_i.cgi";
        private static string ipatAccountUrl => inetIdPageUrl + "2017/pw_892_i.cgi";
        /// <summary>
        /// Number of bet slots written into every bet request. Unused slots are sent as "0", so
        /// each request carries exactly this many nbNNN or gnbNN fields.
        /// </summary>
        private const int betOneShotCount = 255;
        private const int win5OneShotCount = 255;

        /// <summary>
        /// Bets waiting to be sent, in the order they were added. Batches are always taken from the
        /// front.
        /// </summary>
        private List<IPATBetDataBase> bets;
        /// <summary>
        /// Bets whose batch the server accepted, with their results already applied.
        /// </summary>
        private List<IPATBetDataBase> finishedBets;

        public IPATSetting Setting { get; private set; }
        public string Error { get; private set; }
        public IEnumerable<IPATBetDataBase> FinishedBets { get => finishedBets; }
        /// <summary>
        /// Accumulated server state. The object is never replaced; SetResponse only updates it
        /// field by field.
        /// </summary>
        public IPATResponse Response { get; } = new IPATResponse();

        public IPATClient(IPATSetting setting)
        {
            Setting = setting;
            bets = new List<IPATBetDataBase>();
            finishedBets = new List<IPATBetDataBase>();
        }

        /// <summary>
        /// Only queues the bet; nothing is sent until BetAsync or Win5BetAsync runs.
        /// </summary>
        public void AddBet(IPATBetDataBase bet)
        {
            bets.Add(bet);
        }

        /// <summary>
        /// Runs three steps in order, and each step posts the uh value stored by the step before
        /// it. On the first failure it sets Error and returns false without trying the later steps.
        /// It returns true only when the third reply's erc is "000".
        /// </summary>
        public async Task<bool> LoginAsync()
        {
            bool isError = false;

            //処理①
            try
            {
                // The first page is HTML, so uh is scraped from it with GetUhString rather than
                // parsed as JSON.
                var inet = new HttpClient();

                var res = await inet.GetAsync(inetIdPageUrl);
                string responseContent = await res.Content.ReadAsStringAsync();
                string uhstr = GetUhString(responseContent);

                // A page without a uh field counts as a failure. The null uh is still passed to
                // SetResponse, which then keeps the previous uh.
                if (string.IsNullOrWhiteSpace(uhstr))
                {
                    isError = true;
                }

                // Besides uh, this also overwrites erc and erm with the new object's null values.
                SetResponse(new IPATResponse() { uh = uhstr });
            }
            catch
            {
                isError = true;
            }

            if (isError)
            {
                Error = "最初のページの取得に失敗しました";
                return false;
            }

            //処理②
            try
            {
                var val = new Dictionary<string, string>();
                val.Add("inetid", Setting.INETID);
                val.Add("uh", Response.uh);
                val.Add("g", "010");
                var postValue = new FormUrlEncodedContent(val);
                var inet = new HttpClient();
                var res = await inet.PostAsync(loginPageUrl, postValue);
                string responseContent = await res.Content.ReadAsStringAsync();
                // The second page is HTML too. Its uh replaces the one from the first step and is
                // the value the third step posts.
                string uhstr = GetUhString(responseContent);

                if (string.IsNullOrWhiteSpace(uhstr))
                {
                    isError = true;
                }

                SetResponse(new IPATResponse() { uh = uhstr });
            }
            catch
            {
                isError = true;
            }
            

            if (isError)
            {
                Error = "ログインページの取得に失敗しました";
                return false;
            }
            
            //処理③
            try
            {
                var val = new Dictionary<string, string>();
                val.Add("reqid", "1001");
                val.Add("inetid", Setting.INETID);
                val.Add("uh", Response.uh);
                // Id, Password and Pars are joined with no separators into the single u field.
                val.Add("u", Setting.Id + Setting.Password + Setting.Pars);
                var postValue = new FormUrlEncodedContent(val);

                var inet = new HttpClient();
                var res = await inet.PostAsync(ipatMainUrl, postValue);
                string responseContent = await res.Content.ReadAsStringAsync();
                // From this step on the server answers in JSON. Its u and other fields become the
                // session values that the bet and account requests later read from Response.
                var erResp = JsonConvert.DeserializeObject<IPATResponse>(responseContent);
                SetResponse(erResp);
                // Any erc other than "000" counts as a login failure. erm is not copied into Error
                // here.
                if (Response.erc == "000")
                {
                    isError = false;
                }
                else
                {
                    isError = true;
                }
            }
            catch
            {
                isError = true;
            }
            

            if (isError)
            {
                Error = "IPATアプリへのログインに失敗しました";
                return false;
            }

            return true;
        }

        /// <summary>
        /// wait is a delay in milliseconds. Thread.Sleep blocks the calling thread instead of
        /// yielding.
        /// </summary>
        public async Task<bool> BetAsync(int wait = 0)
        {
            if (wait > 0)
            {
                Thread.Sleep(wait);
            }

            bool isError = false;

            IPATBetDataBase[] betDatas;

            //処理④
            try
            {
                // The first request (reqid 2001) posts the whole batch so that the server returns
                // nm and wrt, which the confirming request needs.
                var val = new Dictionary<string, string>
                {
                    { "reqid", "2001" },
                    { "inetid", Setting.INETID },
                    { "uh", Response.uh },
                    { "u", Response.u }
                };
                // The total amount this returns is not needed for the first request.
                SetPostValues(val);
                var postValue = new FormUrlEncodedContent(val);

                var inet = new HttpClient();
                var res = await inet.PostAsync(ipatBetUrl, postValue);
                string responseContent = await res.Content.ReadAsStringAsync();
                var erResp = JsonConvert.DeserializeObject<IPATResponse>(responseContent);
                SetResponse(erResp);
                // A non-"000" erc puts the server's erm into Error; an exception puts its message
                // there instead.
                if (Response.erc == "000")
                {
                    //NOP
                }
                else
                {
                    isError = true;
                    Error = $"投票確認ページへの遷移に失敗しました - {Response.erm}";
                }
            }
            catch (Exception ex)
            {
                isError = true;
                Error = $"投票確認ページへの遷移に失敗しました - {ex.Message}";
            }

            if (isError)
            {
                return false;
            }
            
            //処理⑤
            try
            {
                // The second request (reqid 2002) posts the same batch again, together with nm and
                // wrt from the first reply, and adds tinp.
                var val = new Dictionary<string, string>
                {
                    { "reqid", "2002" },
                    { "inetid", Setting.INETID },
                    { "uh", Response.uh },
                    { "u", Response.u },
                    { "nm", Response.nm },
                    { "wrt", Response.wrt }
                };
                // tinp is the sum of TotalAmount over the batch. For example, two bets of 600 and
                // 200 give "800".
                int tinp = SetPostValues(val);
                val.Add("tinp", tinp.ToString());

                var postValue = new FormUrlEncodedContent(val);

                var inet = new HttpClient();
                var res = await inet.PostAsync(ipatBetUrl, postValue);
                string responseContent = await res.Content.ReadAsStringAsync();
                var erResp = JsonConvert.DeserializeObject<IPATResponse>(responseContent);
                SetResponse(erResp);
                if (Response.erc == "000")
                {
                    //NOP
                }
                else
                {
                    isError = true;
                    Error = $"投票に失敗しました{Response.erm}";
                }
            }
            catch(Exception ex)
            {
                isError = true;
                Error = $"投票に失敗しました{ex.Message}";
            }

            if (isError)
            {
                return false;
            }
            
            // This batch must match the one SetPostValues posted: the first min(255, count) queued
            // bets, in the same order.
            betDatas = bets.Take(Math.Min(betOneShotCount, bets.Count)).ToArray();
            // nb in the reply is matched to the posted bets by index, so nb[i] belongs to
            // betDatas[i]. If this reply carries no nb, SetResponse keeps the array from an
            // earlier reply.
            for (int i = 0; i < Response.nb.Length; i++)
            {
                betDatas[i].SetResult(Response.nb[i]);
            }

            finishedBets.AddRange(betDatas);
            // Bets are removed only after the batch succeeds, so a failed batch stays queued and
            // is sent again on the next call.
            bets.RemoveRange(0, Math.Min(betOneShotCount, bets.Count));

            // With 600 queued bets this sends 255, then 255, then 90, pausing 4000 ms before each
            // follow-up. The result becomes false as soon as any batch fails.
            return bets.Count <= 0 || await BetAsync(4000);
        }

        /// <summary>
        /// Follows the same two-request flow as BetAsync, but uses reqid 2101/2102, gnb fields and
        /// gnb results. kaisaibi only supplies the weekday code.
        /// </summary>
        public async Task<bool> Win5BetAsync(DateTime kaisaibi, int wait = 0)
        {
            if (wait > 0)
            {
                Thread.Sleep(wait);
            }

            IPATBetDataBase[] betDatas;

            // DayOfWeek runs from Sunday = 0 to Saturday = 6, so ybcd is "1" for Sunday through
            // "7" for Saturday.
            string ybcd = ((int)kaisaibi.DayOfWeek + 1).ToString();
            bool isError = false;

            //処理④
            try
            {
                // ts is sent as "1" in both WIN5 requests, and both carry the same ybcd.
                var val = new Dictionary<string, string>
                {
                    { "reqid", "2101" },
                    { "inetid", Setting.INETID },
                    { "uh", Response.uh },
                    { "u", Response.u },
                    { "ybcd", ybcd },
                    { "ts", "1" }
                };
                SetWin5PostValues(val);

                var postValue = new FormUrlEncodedContent(val);

                var inet = new HttpClient();
                var res = await inet.PostAsync(ipatBetUrl, postValue);
                string responseContent = await res.Content.ReadAsStringAsync();
                var erResp = JsonConvert.DeserializeObject<IPATResponse>(responseContent);
                SetResponse(erResp);
                if (Response.erc == "000")
                {
                    //NOP
                }
                else
                {
                    isError = true;
                    Error = $"投票確認ページへの遷移に失敗しました - {Response.erm}";
                }
            }
            catch (Exception ex)
            {
                isError = true;
                Error = $"投票確認ページへの遷移に失敗しました - {ex.Message}";
            }

            if (isError)
            {
                return false;
            }
            
            //処理⑤
            try
            {
                var val = new Dictionary<string, string>
                {
                    { "reqid", "2102" },
                    { "inetid", Setting.INETID },
                    { "uh", Response.uh },
                    { "u", Response.u },
                    { "nm", Response.nm },
                    { "wrt", Response.wrt },
                    { "ybcd", ybcd },
                    { "ts", "1" }
                };
                // Here tinp is the sum of each WIN5 bet's TotalAmount.
                int tinp = SetWin5PostValues(val);
                val.Add("tinp", tinp.ToString());

                var postValue = new FormUrlEncodedContent(val);

                var inet = new HttpClient();
                var res = await inet.PostAsync(ipatBetUrl, postValue);
                string responseContent = await res.Content.ReadAsStringAsync();
                var erResp = JsonConvert.DeserializeObject<IPATResponse>(responseContent);
                SetResponse(erResp);
                if (Response.erc == "000")
                {
                    //NOP
                }
                else
                {
                    isError = true;
                    Error = $"投票に失敗しました{Response.erm}";
                }
            }
            catch (Exception ex)
            {
                isError = true;
                Error = $"投票に失敗しました{ex.Message}";
            }

            if (isError)
            {
                return false;
            }
            
            // This is the same front-of-queue slice that SetWin5PostValues posted.
            betDatas = bets.Take(Math.Min(win5OneShotCount, bets.Count)).ToArray();
            // The loop runs over gnb, so it sets results for as many bets as the reply has gnb
            // entries.
            for (int i = 0; i < Response.gnb.Length; i++)
            {
                betDatas[i].SetResult(Response.gnb[i]);
            }

            finishedBets.AddRange(betDatas);
            bets.RemoveRange(0, Math.Min(win5OneShotCount, bets.Count));
            return bets.Count <= 0 || await Win5BetAsync(kaisaibi, 4000);
        }

        /// <summary>
        /// Needs the session u from LoginAsync. On a non-"000" erc, the server's erm becomes Error.
        /// </summary>
        public async Task<bool> GetAccountDataAsync()
        {
            try
            {
                var val = new Dictionary<string, string>();
                val.Add("reqid", "3001");
                val.Add("inetid", Setting.INETID);
                val.Add("uh", Response.uh);
                val.Add("u", Response.u);
                val.Add("reqk", "1");
                var postValue = new FormUrlEncodedContent(val);

                var inet = new HttpClient();
                var res = await inet.PostAsync(ipatAccountUrl, postValue);
                string responseContent = await res.Content.ReadAsStringAsync();
                var erResp = JsonConvert.DeserializeObject<IPATResponse>(responseContent);
                SetResponse(erResp);
                if (Response.erc != "000")
                {
                    Error = Response.erm;
                    return false;
                }

                return true;
            }
            catch
            {
                Error = "アカウント情報取得に失敗しました。";
                return false;
            }
        }


        /// <summary>
        /// Merges a reply into Response. erc and erm are always overwritten, even with null, while
        /// every other field is copied only when the reply carries it. As a result, uh, u, nm and
        /// wrt persist across requests whose replies leave them out. A null res throws
        /// NullReferenceException, which the callers' catch blocks turn into a failure.
        /// </summary>
        private void SetResponse(IPATResponse res)
        {
            Response.erc = res.erc;
            Response.erm = res.erm;
            if (res.uh != null)
            {
                Response.uh = res.uh;
            }
            if (res.dhr != null)
            {
                Response.dhr = res.dhr;
            }
            if (res.rhr != null)
            {
                Response.rhr = res.rhr;
            }
            if (res.dkn != null)
            {
                Response.dkn = res.dkn;
            }
            if (res.rkn != null)
            {
                Response.rkn = res.rkn;
            }
            if (res.nm != null)
            {
                Response.nm = res.nm;
            }
            if (res.mzj != null)
            {
                Response.mzj = res.mzj;
            }
            if (res.u != null)
            {
                Response.u = res.u;
            }
            if (res.ukn != null)
            {
                Response.ukn = res.ukn;
            }
            if (res.wrt != null)
            {
                Response.wrt = res.wrt;
            }
            if (res.nb != null)
            {
                Response.nb = res.nb;
            }
            if (res.gnb != null)
            {
                Response.gnb = res.gnb;
            }
        }

        /// <summary>
        /// Finds the first text matching NAME=uh VALUE="..." (case-insensitive, with a single space
        /// between the two parts) and returns what is inside the quotes. Returns null when nothing
        /// matches. For example, html containing name=uh value="abc" yields "abc".
        /// </summary>
        internal static string GetUhString(string html)
        {
            Regex r = new Regex("NAME\\=uh VALUE=\"([^\"]*)\"", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Match m = r.Match(html);
            string val = null;
            if (m.Success)
            {
                val = m.Groups[1].Value;
            }
            return val;
        }

        /// <summary>
        /// Adds the fields nb001 to nb255. The first min(255, count) queued bets get their bet
        /// strings, each built with its zero-based slot index, and the remaining slots get "0".
        /// Returns the sum of TotalAmount over the included bets. Call it only once per dictionary,
        /// because Dictionary.Add throws on a duplicate key.
        /// </summary>
        private int SetPostValues(Dictionary<string, string> postVal)
        {
            int totalAmount = 0;
            for (int i = 0; i < betOneShotCount; i++)
            {
                if (i < bets.Count)
                {
                    postVal.Add($"nb{i + 1:D3}", bets[i].CreateIPATBetString(i));
                    totalAmount += bets[i].TotalAmount;
                }
                else
                {
                    postVal.Add($"nb{i + 1:D3}", "0");
                }
            }

            return totalAmount;
        }

        /// <summary>
        /// Works like SetPostValues but names the fields gnb01 to gnb255. D2 pads only up to two
        /// digits, so slots 100 and above become gnb100 to gnb255.
        /// </summary>
        private int SetWin5PostValues(Dictionary<string, string> postVal)
        {
            int totalAmount = 0;
            for (int i = 0; i < win5OneShotCount; i++)
            {
                if (i < bets.Count)
                {
                    postVal.Add($"gnb{i + 1:D2}", bets[i].CreateIPATBetString(i));
                    totalAmount += bets[i].TotalAmount;
                }
                else
                {
                    postVal.Add($"gnb{i + 1:D2}", "0");
                }
            }

            return totalAmount;
        }
    }
}
