/*
 * Starts the server as a separate dotnet process on a free loopback port and blocks in the
 * constructor until that port accepts a TCP connection, exposing its base address as Origin.
 * Dispose kills the whole process tree, so each instance should be disposed after use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Moonmail2.Tests
{
    /// <summary>The servers stand-in (stubs/Server) as a process of its own on a free localhost port.</summary>
    public sealed class ServerProcess : IDisposable
    {
        readonly Process process;
        public string Origin { get; }

        public ServerProcess()
        {
            // The test project builds the server beside its own output: tests/Moonmail2.Tests -> stubs/Server.
            string dir = AppContext.BaseDirectory
                .Replace(Path.Combine("tests", "Moonmail2.Tests"), Path.Combine("stubs", "Server"))
                .Replace("Moonmail2.Tests", "Server");
            // Port 0 lets the OS choose a free port. The listener is stopped before the server
            // binds it, so another process could take the port in between.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Origin = "http://127.0.0.1:" + port;
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(dir, "Server.dll")}\" --urls {Origin}")
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            process = Process.Start(start);
            // Both streams are redirected, so they are read asynchronously and discarded;
            // otherwise a full pipe buffer could stall the server.
            process.OutputDataReceived += (_, e) => { };
            process.ErrorDataReceived += (_, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var until = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                // Retries every 100 ms. Once 30 seconds pass or the server exits, the filter fails
                // and the SocketException leaves the constructor.
                try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return; } }
                catch (SocketException) when (DateTime.UtcNow < until && !process.HasExited) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the process has already exited; that case
            // is ignored.
            try { process.Kill(true); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
