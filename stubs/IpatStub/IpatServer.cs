// Stand-in for JRA's IPAT server, which can't be reached from here. It holds one account and
// serves, on this machine, the pages and JSON answers that GalroVex.IPAT.IPATClient calls,
// each computed from the request and the account. No race is run, so payouts stay 0, and the
// stand-in's life is one day: the running totals (rkn, rhr) are the day's (dkn, dhr).
// Start: dotnet run --project stubs/IpatStub -- PORT INETID ID PASSWORD PARS BALANCE
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace IpatStub
{
    public class IpatServer : IDisposable
    {
        private const int BetsPerDay = 1000;
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _inetId;
        private readonly string _userCode;
        private readonly HashSet<string> _topUh = new HashSet<string>();
        private string _loginUh;
        private string _session;
        private string _wrt;
        private int _pending;

        public int Balance { get; private set; }
        public int DayPurchase { get; private set; }
        public int DayPayout { get; private set; }
        public int RemainingBets { get; private set; } = BetsPerDay;

        public IpatServer(int port, string inetId, string id, string password, string pars, int balance)
        {
            _inetId = inetId;
            _userCode = id + password + pars;
            Balance = balance;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            new IpatServer(int.Parse(args[0]), args[1], args[2], args[3], args[4], int.Parse(args[5])).Start();
            Console.WriteLine($"IPAT stand-in listening on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch
                    {
                        return;
                    }
                    Handle(context);
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
            string answer;
            switch (context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath)
            {
                case "GET /":
                    string uh = NewKey();
                    _topUh.Add(uh);
                    answer = UhPage(uh);
                    break;
                case "POST /pw_080_i.cgi":
                    _loginUh = form["inetid"] == _inetId && _topUh.Remove(form["uh"] ?? "") ? NewKey() : null;
                    answer = UhPage(_loginUh);
                    break;
                case "POST /2017/pw_890_i.cgi":
                    answer = Login(form);
                    break;
                case "POST /2017/pw_891_i.cgi":
                    answer = Vote(form);
                    break;
                case "POST /2017/pw_892_i.cgi":
                    answer = form["reqid"] != "3001" ? Error("004", "不正な要求です")
                        : !IsSession(form) ? Error("002", "ログインし直してください") : Json(Account());
                    break;
                default:
                    context.Response.StatusCode = 404;
                    answer = "";
                    break;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string Login(NameValueCollection form)
        {
            if (form["reqid"] != "1001" || form["inetid"] != _inetId || _loginUh == null || form["uh"] != _loginUh || form["u"] != _userCode)
            {
                return Error("001", "加入者番号・暗証番号・P-ARS番号が正しくありません");
            }
            _loginUh = null;
            _session = NewKey();
            return Json(Account());
        }

        private string Vote(NameValueCollection form)
        {
            string reqid = form["reqid"];
            if (!IsSession(form))
            {
                return Error("002", "ログインし直してください");
            }
            if (reqid != "2001" && reqid != "2002" && reqid != "2101" && reqid != "2102")
            {
                return Error("004", "不正な要求です");
            }
            string name = reqid.StartsWith("20") ? "nb" : "gnb";
            string[] bets = Enumerable.Range(1, 255)
                .Select(i => form[name + i.ToString(name == "nb" ? "D3" : "D2")])
                .Where(b => b != null && b != "0").ToArray();
            if (reqid.EndsWith("1"))
            {
                _pending = bets.Length;
                _wrt = NewKey();
                return Json(new Dictionary<string, object> { { "erc", "000" }, { "erm", "" }, { "nm", _pending.ToString() }, { "wrt", _wrt } });
            }
            int tinp;
            if (_wrt == null || form["wrt"] != _wrt || form["nm"] != _pending.ToString() || bets.Length != _pending || !int.TryParse(form["tinp"], out tinp))
            {
                return Error("003", "投票内容が確認されていません");
            }
            _wrt = null;
            if (tinp > Balance)
            {
                return Error("073", "購入限度額を超えています");
            }
            Balance -= tinp;
            DayPurchase += tinp;
            RemainingBets -= bets.Length;
            var answer = Account();
            answer[name] = bets.Select(b => "000").ToArray();
            return Json(answer);
        }

        private bool IsSession(NameValueCollection form)
        {
            return _session != null && form["inetid"] == _inetId && form["u"] == _session;
        }

        private Dictionary<string, object> Account()
        {
            return new Dictionary<string, object>
            {
                { "erc", "000" }, { "erm", "" }, { "u", _session },
                { "mzj", Balance.ToString() }, { "dkn", DayPurchase.ToString() }, { "dhr", DayPayout.ToString() },
                { "ukn", RemainingBets.ToString() }, { "rkn", DayPurchase.ToString() }, { "rhr", DayPayout.ToString() }
            };
        }

        private static string Error(string erc, string erm)
        {
            return Json(new Dictionary<string, object> { { "erc", erc }, { "erm", erm } });
        }

        private static string Json(Dictionary<string, object> values)
        {
            return JsonSerializer.Serialize(values);
        }

        private static string UhPage(string uh)
        {
            return uh == null ? "<HTML><BODY>INET-IDが正しくありません</BODY></HTML>"
                : $"<HTML><BODY><FORM><INPUT TYPE=HIDDEN NAME=uh VALUE=\"{uh}\"></FORM></BODY></HTML>";
        }

        private static string NewKey()
        {
            return Guid.NewGuid().ToString("N").ToUpper();
        }
    }
}
