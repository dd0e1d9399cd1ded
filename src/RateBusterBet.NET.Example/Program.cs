/*
 * Queries the balance, then makes a normal purchase and a WIN5 purchase through BetWrapper,
 * printing each result code with the wrapper's state after the call.
 */
using System;
using RateBusterBet.NET;

namespace RateBusterBet.NET.Example
{
    class Program
    {
        //dotnet run --project src/RateBusterBet.NET.Example -- INETID ID PASSWORD PARS
        static void Main(string[] args)
        {
            // PASSWORD and PARS are passed swapped, because BetWrapper takes PARS third and the
            // password fourth, as BetWrapperTests also shows.
            var wrapper = new BetWrapper(args[0], args[1], args[3], args[2]);
            Console.WriteLine($"GetBalance: {wrapper.GetBalance()} Balance={wrapper.Balance}");

            //12月13日 11R 競馬場05: 単勝 3番 100円、馬連ボックス 1-2-3 各200円
            string zero = new string('0', 18);
            // Each line has 11 header digits, three 18-digit horse fields with a 1 at each chosen
            // horse, a 5-digit count of 100-yen units and 2 more digits. The box line costs 3 ×
            // 200 = 600, so the bet totals 700.
            string bets = "01213110501" + "001000000000000000" + zero + zero + "00001" + "00"
                        + "01213110524" + "111000000000000000" + zero + zero + "00002" + "00";
            Print("Bet", wrapper.Bet(bets), wrapper);

            //WIN5: 1-2 / 3 / 4 / 5-6 / 7 各100円
            string win5 = "00000000000" + "110000000000000000" + "001000000000000000" + "000100000000000000"
                        + "000011000000000000" + "000000100000000000" + "0001" + "00";
            // The WIN5 line holds five horse fields, one per leg, giving 2 × 1 × 1 × 2 × 1 = 4
            // combinations at 100 each.
            Print("Win5Bet", wrapper.Win5Bet(win5), wrapper);
        }

        static void Print(string name, int result, BetWrapper wrapper)
        {
            Console.WriteLine($"{name}: {result} ResultFlags=[{string.Join(", ", wrapper.ResultFlags)}] KounyuKingaku={wrapper.KounyuKingaku} Balance={wrapper.Balance}");
        }
    }
}
