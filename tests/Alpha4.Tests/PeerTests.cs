/*
 * Tests a peer program both as a child process and in-process. The child-process tests start the
 * built Alpha4.dll under dotnet, pass a mode on standard input, and talk to it over UDP and TCP on
 * port 9876, killing the process tree when done. The in-process tests take the UDPDiscovery
 * singleton with its UDP listener closed, drive SendHelloTcp and HandleClientAsync against local
 * TCP listeners, and check what ends up in the static Messages.Value. Because of the shared port,
 * the tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alpha4;
using Xunit;

// Port 9876 is shared by the in-process UDPDiscovery and every child process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alpha4.Tests
{
    public class PeerTests
    {
        /// <summary>
        /// The hello is sent as ASCII over both UDP and TCP.
        /// </summary>
        const string TestHello = "{\"command\":\"hello\",\"peer_id\":\"test\"}";
        // Longer than one 1024-byte read, and not all ASCII.
        static readonly string History = "\"a\":{\"peer_id\":\"p2\",\"message\":\"ahoj, jak se máš\"},\"b\":{\"peer_id\":\"p2\",\"message\":\"" + new string('y', 1100) + "\"}";

        // The singleton binds UDP 9876 for the life of this process; free it for the child processes.
        static UDPDiscovery Discovery()
        {
            UDPDiscovery discovery = UDPDiscovery.GetInstance();
            discovery.udpListener.Close();
            return discovery;
        }

        static Process StartProgram(string input)
        {
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Alpha4.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.Environment["ALPHA4_BROADCAST"] = "127.255.255.255";
            Process program = Process.Start(info)!;
            // Reading the redirected output asynchronously keeps the child's stdout pipe drained,
            // so the child cannot stall on a full pipe.
            program.BeginOutputReadLine();
            // The first line of input picks the mode, such as "1" or "serve".
            program.StandardInput.WriteLine(input);
            return program;
        }

        static void Stop(Process program)
        {
            // Kill(true) ends the whole process tree, and the wait lets port 9876 be released
            // before the next test starts.
            program.Kill(true);
            program.WaitForExit();
        }

        // Connects to the program's TCP server once it is up, sends a hello and reads the answer
        // until the server closes the connection.
        static string AskTcp()
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                using TcpClient client = new TcpClient();
                try
                {
                    // A refused connect is retried every 200 ms. After 20 s the exception filter
                    // turns false, so the SocketException escapes and fails the test.
                    client.Connect(IPAddress.Loopback, 9876);
                }
                catch (SocketException) when (waited.ElapsedMilliseconds < 20000)
                {
                    Thread.Sleep(200);
                    continue;
                }
                // Without this timeout, a server that never closes the connection would hang
                // ReadToEnd instead of making it throw.
                client.ReceiveTimeout = 5000;
                NetworkStream stream = client.GetStream();
                stream.Write(Encoding.ASCII.GetBytes(TestHello));
                // ReadToEnd returns only when the server closes the connection. The tests expect
                // an empty reply from a freshly started child.
                return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
            }
        }

        [Fact]
        public void DiscoverModeAnswersUdpHelloAndServesTcp()
        {
            Process program = StartProgram("1");
            try
            {
                using UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                udp.Client.ReceiveTimeout = 500;
                byte[] hello = Encoding.ASCII.GetBytes(TestHello);
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                string? reply = null;
                // There are up to 40 sends, each waiting 500 ms for a reply, which gives the child
                // about 20 s to start. Receive timeouts are swallowed so the loop can send again.
                for (int i = 0; i < 40 && reply == null; i++)
                {
                    udp.Send(hello, hello.Length, new IPEndPoint(IPAddress.Loopback, 9876));
                    try
                    {
                        reply = Encoding.ASCII.GetString(udp.Receive(ref from));
                    }
                    catch (SocketException) { }
                }
                Assert.Equal("{\"status\":\"ok\",\"peer_id\":\"demo-peer1\"}", reply);
                Assert.Equal("", AskTcp());

                // A datagram more than 5 s after the last broadcast makes it broadcast again and
                // start ten receivers; those that get no reply must not stay behind.
                int Rebroadcast()
                {
                    Thread.Sleep(5500);
                    udp.Send(hello, hello.Length, new IPEndPoint(IPAddress.Loopback, 9876));
                    Thread.Sleep(1000);
                    program.Refresh();
                    return program.Threads.Count;
                }
                int threads = Rebroadcast();
                // Each rebroadcast starts ten receivers. If the unanswered ones stayed alive, the
                // second count would exceed the first by far more than 4.
                Assert.InRange(Rebroadcast(), 0, threads + 4);
            }
            finally
            {
                Stop(program);
            }
        }

        [Fact]
        public void ServeModeAnswersTcpClientAndKeepsRunning()
        {
            Process program = StartProgram("serve");
            try
            {
                Assert.Equal("", AskTcp());
                Assert.False(program.HasExited);
            }
            finally
            {
                Stop(program);
            }
        }

        [Fact]
        public async Task SendHelloTcpStoresServedHistoryAndKeepsItOnBadReply()
        {
            UDPDiscovery discovery = Discovery();
            TcpListener peer = new TcpListener(IPAddress.Loopback, 9876);
            peer.Start();
            try
            {
                // Plays the peer: takes the hello, answers with the history and closes.
                (string request, Task hello) Serve(string history)
                {
                    // SendHelloTcp is started before the accept so that the accept has a
                    // connection to take. The endpoint passed names port 1234, yet the accept
                    // succeeds because the connection reaches the listener on 9876.
                    Task hello = discovery.SendHelloTcp(new IPEndPoint(IPAddress.Loopback, 1234));
                    using TcpClient client = peer.AcceptTcpClient();
                    NetworkStream stream = client.GetStream();
                    byte[] buffer = new byte[1024];
                    // A single read of up to 1024 bytes is enough for the short hello.
                    string request = Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                    // The history is written as UTF-8 because it contains non-ASCII text. It is
                    // longer than 1024 bytes, so the reader must gather it over more than one
                    // read.
                    stream.Write(Encoding.UTF8.GetBytes(history));
                    return (request, hello);
                }

                (string request, Task hello) = Serve(History);
                await hello;
                Assert.Equal("{\"command\":\"hello\",\"peer_id\":\"demo-peer1\"}", request);
                Assert.Equal(History, Messages.Value);

                // An entry without peer_id must fail the hello task, and the stored history must
                // stay as it was.
                await Assert.ThrowsAnyAsync<Exception>(() => Serve("{\"c\":{\"message\":\"whole object\"}}").hello);
                Assert.Equal(History, Messages.Value);
            }
            finally
            {
                peer.Stop();
            }
        }

        [Fact]
        public async Task HandleClientAsyncWritesStoredHistory()
        {
            Messages.Value = History;
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            try
            {
                using TcpClient client = new TcpClient();
                // The connect completes against the listener's backlog before the accept, so one
                // thread can do both.
                client.Connect((IPEndPoint)server.LocalEndpoint);
                using TcpClient accepted = server.AcceptTcpClient();
                // The hello is written first, so HandleClientAsync finds it already waiting when
                // it reads.
                client.GetStream().Write(Encoding.ASCII.GetBytes(TestHello));
                await Discovery().HandleClientAsync(accepted);
                Assert.Equal(History, new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd());
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void EntryWithoutMessageThrowsAndKeepsHistory()
        {
            Messages.Value = History;
            // Setting an entry that lacks a message throws NullReferenceException from the setter
            // and leaves the old value in place.
            Assert.Throws<NullReferenceException>(() => Messages.Value = "\"c\":{\"peer_id\":\"p3\"}");
            Assert.Equal(History, Messages.Value);
        }
    }
}
