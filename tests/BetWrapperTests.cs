/*
 * Drives BetWrapper against an in-process IpatServer on a free port with 100000 in the account. It
 * checks result codes, flags and amounts, and the balance on both sides.
 */
using System;
using IpatStub;
using RateBusterBet.NET;
using Xunit;

public class BetWrapperTests : IDisposable
{
    static readonly string Zero = new string('0', 18);
    //単勝 3番 100円、馬連ボックス 1-2-3 各200円
    static readonly string Bets = "01213110501" + "001000000000000000" + Zero + Zero + "00001" + "00"
                                + "01213110524" + "111000000000000000" + Zero + Zero + "00002" + "00";
    readonly IpatServer server;
    /// <summary>
    /// This field initializer runs before the constructor body sets IPAT_URL, so these tests rely
    /// on the wrapper reading the URL only when a call is made.
    /// </summary>
    readonly BetWrapper wrapper = new BetWrapper(PelnoTixTests.InetId, "12345678", "5678", "1234");

    public BetWrapperTests()
    {
        int port = PelnoTixTests.FreePort();
        server = new IpatServer(port, PelnoTixTests.InetId, "12345678", "1234", "5678", 100000);
        server.Start();
        Environment.SetEnvironmentVariable("IPAT_URL", $"http://127.0.0.1:{port}/");
    }

    public void Dispose()
    {
        server.Dispose();
    }

    [Fact]
    public void BetBuysEachLine()
    {
        Assert.Equal(0, wrapper.Bet(Bets));
        Assert.Equal(new[] { true, true }, wrapper.ResultFlags);
        Assert.Equal(700, wrapper.KounyuKingaku);
        Assert.Equal(100000 - 700, server.Balance);
        Assert.Equal(server.Balance, wrapper.Balance);
    }

    [Fact]
    public void Win5BetBuysEveryCombination()
    {
        string line = "00000000000" + "110000000000000000" + "001000000000000000" + "000100000000000000"
                    + "000011000000000000" + "000000100000000000" + "0003" + "00";
        Assert.Equal(0, wrapper.Win5Bet(line));
        Assert.Equal(new[] { true }, wrapper.ResultFlags);
        // Legs 1 and 4 have two horses each and the others one, at 3 units: 4 × 3 × 100 = 1200.
        Assert.Equal(2 * 1 * 1 * 2 * 1 * 3 * 100, wrapper.KounyuKingaku);
        Assert.Equal(100000 - 1200, server.Balance);
    }

    [Fact]
    public void GetBalanceReadsTheAccount()
    {
        wrapper.Bet(Bets);
        Assert.Equal(0, wrapper.GetBalance());
        Assert.Equal(server.Balance, wrapper.Balance);
        Assert.Equal(700, wrapper.DayPurchase);
    }

    [Fact]
    public void FailuresReturnTheirCodes()
    {
        Assert.Equal(2, wrapper.Bet(Bets.Substring(0, 100)));
        Assert.Equal(2, wrapper.Win5Bet("0001"));
        Assert.Equal(1, new BetWrapper(PelnoTixTests.InetId, "12345678", "5678", "9999").Bet(Bets));
        // None of the failed calls above may have spent anything.
        Assert.Equal(100000, server.Balance);
    }
}
