/*
 * Checks IPATBetData pricing method by method and its string layout, then parses a CSV ticket file
 * with PelnoTix's Program.ParseBetFile. Amount fixes every field except method, type, horses and
 * multi, and uses a unit of 1, so each expected value is the combination count × 100.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GalroVex.IPAT;
using PelnoTix;
using Xunit;

public class BetDataTests
{
    static readonly DateTime Day = new DateTime(2026, 12, 13);

    static int Amount(int hoshiki, int shikibetsu, int[] uma1, int[] uma2 = null, int[] uma3 = null, bool multi = false)
    {
        return new IPATBetData("11", 5, Day, hoshiki, shikibetsu, 1, uma1, uma2, uma3, multi).TotalAmount;
    }

    [Fact]
    public void NormalAndBoxBuyEveryCombinationOnce()
    {
        Assert.Equal(100, Amount(0, 7, new[] { 1, 2, 3 }));
        Assert.Equal(100, Amount(0, 8, new[] { 3 }, new[] { 1 }, new[] { 2 }));
        int[] four = { 1, 2, 3, 4 };
        // A box of four gives 6 unordered or 12 ordered pairs, and 4 unordered or 24 ordered
        // triples.
        Assert.Equal(600, Amount(2, 4, four));
        Assert.Equal(600, Amount(2, 3, four));
        Assert.Equal(1200, Amount(2, 6, four));
        Assert.Equal(400, Amount(2, 7, four));
        Assert.Equal(2400, Amount(2, 8, four));
    }

    [Fact]
    public void FormationCountsDistinctCombinationsWithoutRepeatedHorses()
    {
        // [1,2] × [1,2,3] forms 1-2, 1-3, 2-1 and 2-3 (1-1 is skipped), and 2-1 folds into 1-2,
        // leaving 3.
        Assert.Equal(300, Amount(1, 4, new[] { 1, 2 }, new[] { 1, 2, 3 }));
        Assert.Equal(200, Amount(1, 6, new[] { 1, 2 }, new[] { 1, 2 }));
        Assert.Equal(400, Amount(1, 7, new[] { 1, 2 }, new[] { 1, 2, 3 }, new[] { 1, 2, 3, 4 }));
        Assert.Equal(800, Amount(1, 8, new[] { 1, 2 }, new[] { 1, 2, 3 }, new[] { 1, 2, 3, 4 }));
    }

    [Fact]
    public void WheelPairsTheAxesWithThePartners()
    {
        Assert.Equal(200, Amount(3, 4, new[] { 1 }, new[] { 1, 2, 3 }));
        Assert.Equal(600, Amount(3, 7, new[] { 1 }, new[] { 2, 3, 4, 5 }));
        Assert.Equal(300, Amount(6, 7, new[] { 1, 2 }, new[] { 3, 4, 5 }));
        // Method 4 puts the axis second, [[2,3,4],[1],[2,3,4]], giving 3 × 2 = 6.
        Assert.Equal(600, Amount(4, 8, new[] { 1 }, new[] { 2, 3, 4 }));
        Assert.Equal(300, Amount(7, 8, new[] { 1 }, new[] { 2 }, new[] { 3, 4, 5 }));
    }

    [Fact]
    public void MultiPutsTheAxesInEveryPlace()
    {
        Assert.Equal(300, Amount(3, 6, new[] { 1 }, new[] { 2, 3, 4 }));
        // Multi lets the axis take either place, which doubles 3 ordered pairs to 6.
        Assert.Equal(600, Amount(3, 6, new[] { 1 }, new[] { 2, 3, 4 }, multi: true));
        Assert.Equal(1800, Amount(3, 8, new[] { 1 }, new[] { 2, 3, 4 }, multi: true));
        Assert.Equal(1800, Amount(6, 8, new[] { 1 }, new[] { 2 }, new[] { 3, 4, 5 }, multi: true));
    }

    [Fact]
    public void BetStringEncodesTheBet()
    {
        var bet = new IPATBetData("11", 5, Day, 3, 6, 3, new[] { 1 }, new[] { 2, 18 }, null, true);
        Assert.Equal("002" + "05" + "20261213" + "11" + "6" + "3" + "1" + "20000" + "10001" + "00000" + "00003", bet.CreateIPATBetString(2));
    }

    [Fact]
    public void ParseBetFileReadsEachLineAndRejectsAnUnknownType()
    {
        // Makes the code-page encodings, which .NET lacks by default, available before the file is
        // parsed.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "20261213,01,05,tan,normal,100,03\n20261213,02,05,waku,normal,200,3-5\n"
            + "20261213,11,05,sanfuku,wheel12,100,01-02-030405\n20261213,11,05,santan,wheel2,100,07-0809,multi\n"
            + "20261213,11,05,waku,formation,100,12-345\n");
        // The expected values are one combination at 100, one at 200, then 3, 6 and 6 combinations
        // at 100.
        Assert.Equal(new[] { 100, 200, 300, 600, 600 }, Program.ParseBetFile(path).Select(b => b.TotalAmount));
        File.WriteAllText(path, "20261213,01,05,sanren,normal,100,03\n");
        // ToArray forces the whole file to be read inside the assertion, so an unknown type throws
        // there even if parsing is deferred.
        Assert.Throws<InvalidDataException>(() => Program.ParseBetFile(path).ToArray());
        File.Delete(path);
    }
}
