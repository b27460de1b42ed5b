/*
 * Runs the built client as its own mono process, handing it the drive folder, fixture token,
 * fixture URL and data home through environment variables, then checks only the files it leaves
 * behind. xUnit builds a new instance for each test, so every run gets fresh temp folders for
 * drive output and XDG_DATA_HOME, while the class fixture keeps one FixtureServer process for all
 * four tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace FolioClient.Tests;

/// <summary>Drive mode, with the built client run under mono as a process that exits on its own.</summary>
public sealed class DriveModeTests : IClassFixture<FixtureProcess>
{
    private readonly FixtureProcess _fixture;
    private readonly string _driveDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public DriveModeTests(FixtureProcess fixture) => _fixture = fixture;

    [Fact]
    public void RightTokenCapturesTheSampleLibraryAndLeavesTheTokenNowhere()
    {
        Drive(FixtureProcess.Token, _fixture.Url);
        byte[] png = File.ReadAllBytes(Path.Combine(_driveDir, "01-folio-fixture-home.png"));
        // A PNG file starts with byte 0x89 followed by the letters PNG, so this checks that the
        // screenshot really is a PNG image.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
        Assert.Equal(
            $"title=Sample Library\nurl={_fixture.Url}\nsample_library_seen=True\nsign_in_seen=False\n",
            File.ReadAllText(Path.Combine(_driveDir, "drive-result.txt")));
        Assert.Equal("exit:0\n", File.ReadAllText(Path.Combine(_driveDir, "drive-done.txt")));
        // The token must not appear in any file of the drive folder, the screenshot included.
        Assert.All(Directory.GetFiles(_driveDir), file => Assert.DoesNotContain(FixtureProcess.Token, File.ReadAllText(file)));
        // A token passed through the environment must not be saved as the session token.
        Assert.False(File.Exists(Path.Combine(_dataHome, "MivaRia", "session.token")));
    }

    [Fact]
    public void AnotherTokenCapturesTheSignInPage()
    {
        Drive("another-token", _fixture.Url);
        string result = File.ReadAllText(Path.Combine(_driveDir, "drive-result.txt"));
        Assert.Contains("sample_library_seen=False\nsign_in_seen=True\n", result);
    }

    [Fact]
    public void NothingListeningEndsTheRunWithNavigationFailed()
    {
        // FreeFixtureUrl names a port it has just released, so the client's request finds no
        // listener.
        Drive(FixtureProcess.Token, FixtureProcess.FreeFixtureUrl());
        Assert.Equal("exit:1 navigation-failed\n", File.ReadAllText(Path.Combine(_driveDir, "drive-done.txt")));
        Assert.False(File.Exists(Path.Combine(_driveDir, "01-folio-fixture-home.png")));
    }

    [Fact]
    public void FailedBrowserSetupEndsTheRunWithConnectFailed()
    {
        Directory.CreateDirectory(Path.Combine(_dataHome, "MivaRia"));
        // An empty file named WebView2 takes the place where a data folder would have to be
        // created, so browser setup fails before any page loads.
        File.WriteAllText(Path.Combine(_dataHome, "MivaRia", "WebView2"), "");
        Drive(FixtureProcess.Token, _fixture.Url);
        Assert.Equal("exit:1 connect-failed\n", File.ReadAllText(Path.Combine(_driveDir, "drive-done.txt")));
    }

    private void Drive(string token, string fixtureUrl)
    {
        ProcessStartInfo start = new("mono", $"\"{Path.Combine(FixtureProcess.BinDir, "FolioClient.exe")}\"")
        {
            UseShellExecute = false,
        };
        start.EnvironmentVariables["FOLIO_DRIVE_DIR"] = _driveDir;
        start.EnvironmentVariables["FOLIO_FIXTURE_TOKEN"] = token;
        start.EnvironmentVariables["FOLIO_FIXTURE_URL"] = fixtureUrl;
        start.EnvironmentVariables["XDG_DATA_HOME"] = _dataHome;
        using Process client = Process.Start(start);
        // A run that hangs is killed after 60 seconds, so the test fails instead of blocking the
        // suite.
        if (!client.WaitForExit(60000))
        {
            client.Kill();
            Assert.Fail("the drive run did not exit within a minute");
        }
    }
}
