/*
 * Holds one WIN5 bet, made of a set of horse numbers for each of five legs plus a stake, and turns
 * it into the fixed-width string the client posts in a gnb field. CreateIPATBetString starts three
 * long accumulators at fixed bases and adds one table value per chosen horse through
 * CreateBitData. It then writes the accumulators and the stake as zero-padded uppercase hex. Legs
 * 1 and 2 share the first accumulator, legs 3 and 4 the second, and leg 5 the third. TotalAmount
 * gives the cost as combinations × stake × 100.
 */
using System;

namespace GalroVex.IPAT
{
    public class IPATWIN5BetData : IPATBetDataBase
    {
        private int[] _win1umaban;
        private int[] _win2umaban;
        private int[] _win3umaban;
        private int[] _win4umaban;
        private int[] _win5umaban;
        /// <summary>
        /// Stake count. TotalAmount multiplies it by 100, while the bet string carries it unscaled.
        /// </summary>
        private int _kingaku;

        public IPATWIN5BetData(int[] win1umaban, int[] win2umaban, int[] win3umaban, int[] win4umaban, int[] win5umaban, int kingaku)
        {
            _win1umaban = win1umaban;
            _win2umaban = win2umaban;
            _win3umaban = win3umaban;
            _win4umaban = win4umaban;
            _win5umaban = win5umaban;
            _kingaku = kingaku;
        }

        /// <summary>
        /// The product of the five leg sizes, times the stake, times 100. Picks of 2, 1, 1, 1 and 3
        /// horses with stake 2 give 2×1×1×1×3×2×100 = 1200. Any empty leg makes the total 0.
        /// </summary>
        public override int TotalAmount
        {
            get
            {
                return _win1umaban.Length * _win2umaban.Length * _win3umaban.Length * _win4umaban.Length * _win5umaban.Length * _kingaku*100;
            }
        }

        /// <summary>
        /// Stores renban on the base class, then builds the string from these parts: "10", the
        /// two-digit slot index, "B1", 9, 9 and 5 hex digits for the three accumulators, "00", and
        /// 4 hex digits of the stake. That makes 35 characters for renban below 100.
        /// </summary>
        public override string CreateIPATBetString(int renban)
        {
            this.renban = renban;
            // ToString("00") gives at least two digits, so slot 5 becomes "05", and indices of 100
            // or more make the string longer.
            string postStr = $"10{renban.ToString("00")}B1";
            // Each accumulator starts at its base value, and every CreateBitData result is added
            // to it arithmetically.
            long sairoku1 = 0x1000000000L;
            long sairoku2 = 0x1000000000L;
            long sairoku3 = 0x100000L;
            
            
            // Legs 1 and 2 both feed sairoku1, each using its own table inside CreateBitData.
            for(int i=0; i<_win1umaban.Length; i++)
            {
                sairoku1 += CreateBitData(1, _win1umaban[i]);
            }
            for (int i = 0; i < _win2umaban.Length; i++)
            {
                sairoku1 += CreateBitData(2, _win2umaban[i]);
            }
            for (int i = 0; i < _win3umaban.Length; i++)
            {
                // Legs 3 and 4 feed sairoku2, and leg 5 alone feeds sairoku3 just below.
                sairoku2 += CreateBitData(3, _win3umaban[i]);
            }
            for (int i = 0; i < _win4umaban.Length; i++)
            {
                sairoku2 += CreateBitData(4, _win4umaban[i]);
            }
            for (int i = 0; i < _win5umaban.Length; i++)
            {
                sairoku3 += CreateBitData(5, _win5umaban[i]);
            }

            // Each value is padded with zeros and then cut to its last 9, 9, 5 or 4 characters,
            // which gives a fixed width. Any extra leading digits are dropped. For example, a
            // stake of 10 becomes "000A".
            string charVer1 = "00000000" + Convert.ToString(sairoku1, 16).ToUpper();
            string charVer2 = "00000000" + Convert.ToString(sairoku2, 16).ToUpper();
            string charVer3 = "0000" + Convert.ToString(sairoku3, 16).ToUpper();
            string charVer4 = "000" + Convert.ToString(_kingaku, 16).ToUpper();

            postStr += charVer1.Substring(charVer1.Length - 9) + charVer2.Substring(charVer2.Length - 9) + charVer3.Substring(charVer3.Length - 5);
            // A fixed "00" sits between the horse fields and the stake field.
            postStr += "00";
            postStr += charVer4.Substring(charVer4.Length - 4);


            return postStr;
        }

        /// <summary>
        /// Returns the table constant for horse number hanmei (1 to 18) in leg tsuno. Numbers
        /// outside 1 to 18 return 0 and so add nothing to the accumulator. Legs 1 and 3 share one
        /// table and legs 2 and 4 another; any other tsuno, including 5, uses the third table.
        /// </summary>
        private long CreateBitData(int tsuno, int hanmei)
        {
            long sairoku = 0;

            if (1 == tsuno || 3 == tsuno)
            {
                switch (hanmei)
                {
                    case 1:
                        sairoku = 0x1800000000L;
                        break;
                    case 2:
                        sairoku = 0x1400000000L;
                        break;
                    case 3:
                        sairoku = 0x1200000000L;
                        break;
                    case 4:
                        sairoku = 0x1100000000L;
                        break;
                    case 5:
                        sairoku = 0x1080000000L;
                        break;
                    case 6:
                        sairoku = 0x1040000000L;
                        break;
                    case 7:
                        sairoku = 0x1020000000L;
                        break;
                    case 8:
                        sairoku = 0x1010000000L;
                        break;
                    case 9:
                        sairoku = 0x1008000000L;
                        break;
                    case 10:
                        sairoku = 0x1004000000L;
                        break;
                    case 11:
                        sairoku = 0x1002000000L;
                        break;
                    case 12:
                        sairoku = 0x1001000000L;
                        break;
                    case 13:
                        sairoku = 0x1000800000L;
                        break;
                    case 14:
                        sairoku = 0x1000400000L;
                        break;
                    case 15:
                        sairoku = 0x1000200000L;
                        break;
                    case 16:
                        sairoku = 0x1000100000L;
                        break;
                    case 17:
                        sairoku = 0x1000080000L;
                        break;
                    case 18:
                        sairoku = 0x1000040000L;
                        break;
                    default:
                        return 0;
                }
            }
            else if (2 == tsuno || 4 == tsuno)
            {
                switch (hanmei)
                {
                    case 1:
                        sairoku = 0x1000020000L;
                        break;
                    case 2:
                        sairoku = 0x1000010000L;
                        break;
                    case 3:
                        sairoku = 0x1000008000L;
                        break;
                    case 4:
                        sairoku = 0x1000004000L;
                        break;
                    case 5:
                        sairoku = 0x1000002000L;
                        break;
                    case 6:
                        sairoku = 0x1000001000L;
                        break;
                    case 7:
                        sairoku = 0x1000000800L;
                        break;
                    case 8:
                        sairoku = 0x1000000400L;
                        break;
                    case 9:
                        sairoku = 0x1000000200L;
                        break;
                    case 10:
                        sairoku = 0x1000000100L;
                        break;
                    case 11:
                        sairoku = 0x1000000080L;
                        break;
                    case 12:
                        sairoku = 0x1000000040L;
                        break;
                    case 13:
                        sairoku = 0x1000000020L;
                        break;
                    case 14:
                        sairoku = 0x1000000010L;
                        break;
                    case 15:
                        sairoku = 0x1000000008L;
                        break;
                    case 16:
                        sairoku = 0x1000000004L;
                        break;
                    case 17:
                        sairoku = 0x1000000002L;
                        break;
                    case 18:
                        sairoku = 0x1000000001L;
                        break;
                    default:
                        return 0;
                }
            }
            else
            {
                switch (hanmei)
                {
                    case 1:
                        sairoku = 0x180000L;
                        break;
                    case 2:
                        sairoku = 0x140000L;
                        break;
                    case 3:
                        sairoku = 0x120000L;
                        break;
                    case 4:
                        sairoku = 0x110000L;
                        break;
                    case 5:
                        sairoku = 0x108000L;
                        break;
                    case 6:
                        sairoku = 0x104000L;
                        break;
                    case 7:
                        sairoku = 0x102000L;
                        break;
                    case 8:
                        sairoku = 0x101000L;
                        break;
                    case 9:
                        sairoku = 0x100800L;
                        break;
                    case 10:
                        sairoku = 0x100400L;
                        break;
                    case 11:
                        sairoku = 0x100200L;
                        break;
                    case 12:
                        sairoku = 0x100100L;
                        break;
                    case 13:
                        sairoku = 0x100080L;
                        break;
                    case 14:
                        sairoku = 0x100040L;
                        break;
                    case 15:
                        sairoku = 0x100020L;
                        break;
                    case 16:
                        sairoku = 0x100010L;
                        break;
                    case 17:
                        sairoku = 0x100008L;
                        break;
                    case 18:
                        sairoku = 0x100004L;
                        break;
                    default:
                        return 0;
                }
            }

            return sairoku;
        }
    }
}
