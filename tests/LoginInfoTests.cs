// logininfo runs as its own process (its Main ends in Environment.Exit), each run in a temporary
// folder of its own, against the stand-in grid with regions Home and Target.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>
/// Starts one grid on a free port for the whole test class through IClassFixture, and the tests
/// that pass uri log in to it; Dispose kills that process when the class is done.
/// </summary>
public class GridFixture : IDisposable
{
    public string URI;
    Process grid;

    public GridFixture()
    {
        int port = LoginInfoTests.FreePort();
        grid = LoginInfoTests.StartGrid(port);
        URI = "http://127.0.0.1:" + port + "/";
    }

    public void Dispose()
    {
        grid.Kill();
    }
}

public class LoginInfoTests : IClassFixture<GridFixture>
{
    string uri;

    public LoginInfoTests(GridFixture fixture)
    {
        uri = fixture.URI;
    }

    /// <summary>
    /// Binding to port 0 lets the system choose an unused loopback port; the listener is stopped at
    /// once, so the grid started afterwards can take that number for its HTTP listener and its UDP
    /// socket.
    /// </summary>
    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static Process Start(string dll, string args, string dir)
    {
        // Runs the built dll from the test output folder through dotnet, with stdout redirected so
        // that StartGrid and Run can read what it prints.
        ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, dll) + " " + args);
        info.WorkingDirectory = dir;
        info.RedirectStandardOutput = true;
        return Process.Start(info);
    }

    public static Process StartGrid(int port)
    {
        // The grid's arguments are the port, first name Test, last name User, password secret,
        // then the regions Home and Target; the grid sends a start in an unknown region to the
        // first of them, Home.
        Process grid = Start("Grid.dll", port + " Test User secret Home Target", Path.GetTempPath());
        grid.StandardOutput.ReadLine(); // it says so once it listens
        return grid;
    }

    static string NewFolder()
    {
        return Directory.CreateTempSubdirectory().FullName;
    }

    // Runs logininfo in dir, doing meanwhile while it runs; returns its exit code and output.
    static (int, string) Run(string dir, string args, Action meanwhile = null)
    {
        // meanwhile runs right after the start, while logininfo is still working; stdout is read
        // to its end before WaitForExit, so a full pipe cannot stall the child.
        Process login = Start("logininfo.dll", args, dir);
        if (meanwhile != null) meanwhile();
        string output = login.StandardOutput.ReadToEnd();
        login.WaitForExit();
        return (login.ExitCode, output);
    }

    [Fact]
    public void FewerThanFiveArgumentsPrintTheUsage()
    {
        (int code, string output) = Run(NewFolder(), "Test User secret Target");
        // With only four arguments, only the usage text is checked; the exit code is not.
        Assert.Contains("Usage: logininfo firstname lastname password simname login-server-url [retry]", output);
    }

    [Fact]
    public void RetryCountNotANumberExits4BeforeAnyLogin()
    {
        (int code, string output) = Run(NewFolder(), "Test User secret Target " + uri + " twice");
        Assert.Equal(4, code);
        Assert.Contains("Retry failed: twice", output);
        // No "Login" text in the output shows that the retry count is rejected before any login
        // attempt.
        Assert.DoesNotContain("Login", output);
    }

    [Fact]
    public void ArrivesInTheRegionAskedAndWritesLogintime()
    {
        string dir = NewFolder();
        (int code, string output) = Run(dir, "Test User secret Target/128/128/25 " + uri);
        Assert.Equal(0, code);
        Assert.Contains("Teleported [Target]", output);
        string[] lines = File.ReadAllLines(Path.Combine(dir, "logintime.txt"));
        // The first line of logintime.txt is a year/month/day hour:minute:second stamp, and the
        // second is the region arrived in.
        Assert.Matches(@"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d$", lines[0]);
        Assert.Equal("Target", lines[1]);
    }

    [Fact]
    public void BareRegionNameArrivesThere()
    {
        string dir = NewFolder();
        (int code, string output) = Run(dir, "Test User secret Home " + uri);
        Assert.Equal(0, code);
        Assert.Contains("Teleported [Home]", output);
        Assert.True(File.Exists(Path.Combine(dir, "logintime.txt")));
    }

    [Fact]
    public void RegionTheGridLacksExits2()
    {
        string dir = NewFolder();
        (int code, string output) = Run(dir, "Test User secret Nowhere/128/128/25 " + uri);
        Assert.Equal(2, code);
        // The grid puts a region it lacks into Home, so logininfo reports Home as where it is
        // instead of Nowhere.
        Assert.Contains("Cannot teleport [Nowhere] now [Home]", output);
        Assert.False(File.Exists(Path.Combine(dir, "logintime.txt")));
    }

    [Fact]
    public void WrongPasswordExits1()
    {
        string dir = NewFolder();
        (int code, string output) = Run(dir, "Test User wrong Target/128/128/25 " + uri);
        Assert.Equal(1, code);
        Assert.False(File.Exists(Path.Combine(dir, "logintime.txt")));
    }

    [Fact]
    public void ExceptionDuringLoginExits3()
    {
        string dir = NewFolder();
        // A folder named logintime.txt makes writing that file fail, and the exception has to come
        // out as exit code 3.
        Directory.CreateDirectory(Path.Combine(dir, "logintime.txt"));
        (int code, string output) = Run(dir, "Test User secret Target/128/128/25 " + uri);
        Assert.Equal(3, code);
    }

    [Fact]
    public void RetriesUntilTheGridAnswers()
    {
        // Nothing listens on this port when logininfo starts, so its first login fails; meanwhile
        // starts a grid there after five seconds, well within the 60-second retry wait, so the
        // retry with count 2 reaches it.
        int port = FreePort();
        Process grid = null;
        (int code, string output) = Run(NewFolder(), "Test User secret Target/128/128/25 http://127.0.0.1:" + port + "/ 2", () => {
            Thread.Sleep(5000);
            grid = StartGrid(port);
        });
        // grid is set by now, because Run calls meanwhile before it returns.
        grid.Kill();
        Assert.Contains("Retry wait 60sec:...", output);
        Assert.Equal(0, code);
    }
}
