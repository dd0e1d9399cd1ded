/*
 * Runs the built PelnoTix.dll as a child dotnet process in a fresh temp directory against an
 * IpatServer. It then checks the exit code, standard output, the log written in code page 932 and
 * ipatbalance.ini. Each test gets its own server, port and directory, and Dispose removes them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using IpatStub;
using Xunit;

public class PelnoTixTests : IDisposable
{
    internal const string InetId = "ABCDEFGH";
    readonly int port = FreePort();
    readonly IpatServer server;
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    string Output;
    /// <summary>
    /// Reads the first file found under logs.
    /// </summary>
    string Log => File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "logs"))[0], Encoding.GetEncoding(932));
    string Ini => File.ReadAllText(Path.Combine(dir, "ipatbalance.ini"));

    public PelnoTixTests()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        server = new IpatServer(port, InetId, "12345678", "1234", "5678", 100000);
        server.Start();
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(dir, true);
    }

    internal static int FreePort()
    {
        // Binding port 0 lets the system pick a free port, which is released again so the server
        // can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    int Run(string command, string password = "1234", string betFile = null)
    {
        if (betFile != null)
        {
            File.WriteAllText(Path.Combine(dir, "bets.csv"), betFile);
        }
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PelnoTix.dll"));
        info.ArgumentList.Add(command);
        // The ver command takes no credentials.
        if (command != "ver")
        {
            foreach (string arg in new[] { InetId, "12345678", password, "5678" })
            {
                info.ArgumentList.Add(arg);
            }
        }
        if (betFile != null)
        {
            info.ArgumentList.Add("bets.csv");
        }
        info.Environment["IPAT_URL"] = $"http://127.0.0.1:{port}/";
        using (var process = Process.Start(info))
        {
            // Standard output is read to the end before WaitForExit, so the child can never block
            // on a full pipe.
            Output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void BetSendsTheFileAndSavesTheNewBalance()
    {
        Assert.Equal(0, Run("bet", betFile: "20261213,11,05,tan,normal,100,03\n20261213,11,05,umafuku,box,200,010203\n"
            + "20261213,11,05,santan,wheel,100,01-020304,multi\n"));
        // The box of three pairs at 200 costs 600, and the multi wheel's 18 combinations at 100
        // cost 1800.
        Assert.Equal(100000 - 100 - 600 - 1800, server.Balance);
        Assert.Contains("投票成功", Log);
        Assert.Contains("balance=97500", Ini);
    }

    [Fact]
    public void MoneySavesTheBalance()
    {
        Assert.Equal(0, Run("money"));
        Assert.Contains("balance=100000", Ini);
    }

    [Fact]
    public void VerPrintsTheVersion()
    {
        Assert.Equal(0, Run("ver"));
        Assert.Equal(typeof(PelnoTix.Program).Assembly.GetName().Version.ToString(), Output.Trim());
    }

    [Fact]
    public void FailuresEndWithTheirExitCodes()
    {
        Assert.Equal(3, Run("money", password: "9999"));
        // 100100 yen exceeds the 100000 balance, so the server refuses the bet. The run ends with
        // 4 and the balance stays untouched.
        Assert.Equal(4, Run("bet", betFile: "20261213,11,05,tan,normal,100100,03\n"));
        Assert.Contains("購入限度額超過", Log);
        Assert.Equal(100000, server.Balance);
        // This line lacks its horse field, so the run ends with 5.
        Assert.Equal(5, Run("bet", betFile: "20261213,11,05,tan,normal,100\n"));
    }
}
