/*
 * Reads the IPAT account fields and the optional bet settings from the command-line arguments.
 */
using System.Text.RegularExpressions;
using GalroVex.IPAT;

namespace PelnoTix
{
    partial class Program
    {
        /// <summary>
        /// Maps args[1] to args[4] to INET ID, user ID, password and pars, in that order, so args
        /// must have at least five entries. Each must be 3 to 30 word characters. The first one
        /// that fails returns false and leaves setting null.
        /// </summary>
        internal static bool GetIPATAccountFromArgs(string[] args, out IPATSetting setting)
        {
            var reg = new Regex("^\\w{3,30}$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            string inet = null;
            string id = null;
            string pass = null;
            string pars = null;
            setting = null;
            if (reg.IsMatch(args[1]))
            {
                inet = args[1];
            }
            else
            {
                return false;
            }
            if (reg.IsMatch(args[2]))
            {
                id = args[2];
            }
            else
            {
                return false;
            }
            if (reg.IsMatch(args[3]))
            {
                pass = args[3];
            }
            else
            {
                return false;
            }
            if (reg.IsMatch(args[4]))
            {
                pars = args[4];
            }
            else
            {
                return false;
            }
            setting = new IPATSetting()
            {
                INETID = inet,
                Id = id,
                Pars = pars,
                Password = pass
            };
            return true;
        }

        /// <summary>
        /// Scans from args[6] for "-wait:N" with 1 to 5 digits, case-insensitive, so N can be at
        /// most 99999 and int.Parse cannot overflow. Other arguments are ignored, a later match
        /// overrides an earlier one, and with no match the wait stays DefaultWait.
        /// </summary>
        internal static void GetAdditionalBetOptionFromArgs(string[] args, out int wait)
        {
            wait = DefaultWait;
            for (int i = 6; i < args.Length; i++)
            {
                string arg = args[i];
                var regWait= new Regex("^-wait:(\\d{1,5})$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                var m = regWait.Match(arg);
                if (m.Success)
                {
                    wait = int.Parse(m.Groups[1].Value);
                }
            }
        }
    }
}
