/*
 * Carries a server answer as strings and offers four integer views over some of them.
 */
namespace GalroVex.IPAT
{
    public class IPATResponse
    {
        public string erc { get; set; }
        public string erm { get; set; }
        public string uh { get; set; }
        public string dhr { get; set; }
        public string rhr { get; set; }
        public string dkn { get; set; }
        public string rkn { get; set; }
        public string nm { get; set; }
        public string mzj { get; set; }
        public string u { get; set; }
        public string ukn { get; set; }
        public string wrt { get; set; }
        public string[] nb { get; set; }
        public string[] gnb { get; set; }

        public int Balance { get { return ToInt(mzj); } }
        public int RemaindarBetCount { get { return ToInt(ukn); } }
        public int DayHaraimodosi { get { return ToInt(dhr); } }
        public int DayPurchase { get { return ToInt(dkn); } }

        /// <summary>
        /// Null, empty or non-numeric text, or a number outside the int range, reads as 0, so a
        /// missing value looks the same as a real zero.
        /// </summary>
        private static int ToInt(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : 0;
        }
    }
}
