using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace FolioClient.Tests;

/// <summary>The fixture stand-in, run as a process on a free loopback port.</summary>
public sealed class FixtureProcess : IDisposable
{
    public const string Token = "right-token";
    private Process _process;

    public FixtureProcess()
    {
        Url = FreeFixtureUrl();
        Start();
    }

    public string Url { get; }

    /// <summary>The folder that holds the built client and the fixture stand-in.</summary>
    public static string BinDir => AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>A fixture URL on a loopback port that nothing listens on.</summary>
    public static string FreeFixtureUrl()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/folio-fixture/";
    }

    public void Start()
    {
        ProcessStartInfo start = new("mono", $"\"{Path.Combine(BinDir, "FixtureServer.exe")}\" {new Uri(Url).Port} {Token}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        _process = Process.Start(start);
        _process.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
