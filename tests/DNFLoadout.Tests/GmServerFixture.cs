/*
 * Starts the built GmServer as a child dotnet process on a free loopback port, using a fixed token
 * and a 30-second cooldown. It blocks until the port accepts TCP, and kills the process on
 * Dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DNFLoadout.Tests;

/// <summary>Starts the game-server stand-in (stubs/GmServer) on a free loopback port.</summary>
public sealed class GmServerFixture : IDisposable
{
    public const string Token = "test-token";
    public const int CooldownSeconds = 30;
    public readonly string Url;
    readonly Process _process;

    public GmServerFixture()
    {
        // Port 0 makes the OS choose a free port; it is read back, then released so the server can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/GmServer/bin/Debug/net10.0/GmServer.dll"));
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{dll}\" --urls {Url} --AdminToken {Token} --CooldownSeconds {CooldownSeconds} --Logging:LogLevel:Default=Warning")
            { UseShellExecute = false })!;
        // Polls every 100 ms; after 100 failed tries, about ten seconds, the SocketException
        // escapes the constructor.
        for (var tries = 0; ; tries++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }
    }

    public void Dispose() => _process.Kill();
}
