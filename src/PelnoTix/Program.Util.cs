/*
 * Writes the shared log and the balance file used by the bet and money commands.
 */
using System;
using System.IO;
using System.Text;
using GalroVex.IPAT;

namespace PelnoTix
{
    partial class Program
    {
        /// <summary>
        /// Appends "HH:mm:ss,description,detail" to logs/YYYYMMDD.log under the working directory.
        /// The folder is created on first use, the file is written in CP932 and a new file starts
        /// each day.
        /// </summary>
        internal static void WriteLog(string description, string detail)
        {
            if (!Directory.Exists("logs"))
            {
                Directory.CreateDirectory("logs");
            }
            DateTime now = DateTime.Now;
            using (var stream = new FileStream(Path.Combine("logs", $"{now.Year:0000}{now.Month:00}{now.Day:00}.log"), FileMode.Append, FileAccess.Write))
            using (var writer = new StreamWriter(stream, Encoding.GetEncoding(932)))
            {
                writer.WriteLine($"{now.Hour:00}:{now.Minute:00}:{now.Second:00},{description},{detail}");
            }
        }

        internal static void SaveBalance(IPATClient client)
        {
            // FileMode.Create replaces any previous contents, so the file only ever holds the
            // latest balance, as a [money] section.
            using (var stream = new FileStream("ipatbalance.ini", FileMode.Create))
            using (var writer = new StreamWriter(stream, Encoding.UTF8))
            {
                writer.WriteLine("[money]");
                // The "G" format follows the current culture, so the time's layout depends on the
                // machine.
                writer.WriteLine($"time={DateTime.Now:G}");
                writer.WriteLine($"balance={client?.Response.Balance}");
            }
        }
    }
}
