/*
 * Runs peer discovery over UDP and history exchange over TCP, all on port 9876. SendData
 * broadcasts a hello and starts the TCP server on its own thread. It then loops, replying to each
 * received datagram and, at most every 5 s, broadcasting again and starting receivers for the
 * replies. Each replying peer gets a TCP hello from SendHelloTcp, which stores the peer's whole
 * answer in Messages.Value. HandleClientAsync answers incoming TCP connections with that same
 * stored string, and the shared instance comes from GetInstance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;



namespace Alpha4
{

    public class UDPDiscovery
    {
        /// <summary>
        /// Unbound until its first Send, so its replies leave from a port the system picks rather
        /// than 9876.
        /// </summary>
        public UdpClient udpServer { get; set; } = new UdpClient();
        /// <summary>
        /// Also unbound at first; it sends the hello broadcasts and receives the replies to them on
        /// the port its first Send picks.
        /// </summary>
        public UdpClient udpBroadcast { get; set; } = new UdpClient();
        /// <summary>
        /// Bound to 9876 when the instance is built; it receives the broadcasts and probes sent by
        /// peers.
        /// </summary>
        public UdpClient udpListener { get; set; } = new UdpClient(9876);
        /// <summary>
        /// Overwritten by each Receive with the sender's address, which SendData then uses as the
        /// reply target.
        /// </summary>
        public IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 9876);
        private List<TcpClient> tcpClients = new List<TcpClient>();
        /// <summary>
        /// Sent as the UDP reply to every datagram received on udpListener.
        /// </summary>
        byte[] discoveryResponse = Encoding.ASCII.GetBytes("{\"status\":\"ok\",\"peer_id\":\"demo-peer1\"}");
        /// <summary>
        /// Used both as the UDP broadcast and as the TCP hello body in SendHelloTcp.
        /// </summary>
        byte[] discoveryBroadcast = Encoding.ASCII.GetBytes("{\"command\":\"hello\",\"peer_id\":\"demo-peer1\"}");
        /// <summary>
        /// Read once at class initialisation; IPAddress.Parse in SendData throws if the variable
        /// holds no valid address.
        /// </summary>
        static string broadcastAddress = Environment.GetEnvironmentVariable("ALPHA4_BROADCAST") ?? "172.31.255.255";

        private static UDPDiscovery singletonInstance;

        /// <summary>
        /// Creates the instance on the first call and returns that same instance on every later
        /// call; the argument plays no part.
        /// </summary>
        public static UDPDiscovery GetInstance(CommandMessage message = null)
        {
            if (singletonInstance == null)
            {
                singletonInstance = new UDPDiscovery();
            }
            return singletonInstance;

        }

        /// <summary>
        /// Blocks for as long as the receive loop in SendData runs.
        /// </summary>
        public void Discover()
        {
            try
            {
                SendData();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }


        public void SendData()
        {
            try
            {
                //Handshake
                udpBroadcast.EnableBroadcast = true;
                // Announces to the broadcast address set in ALPHA4_BROADCAST (172.31.255.255 by
                // default); peers on other subnets never receive it.
                udpBroadcast.Send(discoveryBroadcast, discoveryBroadcast.Length, new IPEndPoint(IPAddress.Parse(broadcastAddress), 9876));
                // StartServer has no await before its accept loop, so it runs synchronously and
                // holds this thread; called inline, it would keep the loop below from ever
                // starting.
                Thread t1 = new Thread(() => {
                    StartServer();
                });
                t1.Start();
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                List<string?> receivedMessages = new List<string?>();
                while (true)
                {
                    //Wait for discover

                    try
                    {
                        Console.WriteLine("Waiting for broadcast");
                        // Blocks until a datagram arrives, so the 5 s check runs only after a
                        // receive: datagrams at 3 s and 7 s give no rebroadcast at 3 s and one at
                        // 7 s, then the stopwatch restarts.
                        byte[] receiveBytes = udpListener.Receive(ref remoteIpEndPoint);
                        Console.WriteLine($"Received broadcast from {remoteIpEndPoint} :");
                        Console.WriteLine($" {Encoding.ASCII.GetString(receiveBytes, 0, receiveBytes.Length)}");

                        Console.WriteLine("send response");
                        // Sent from udpServer, so the peer sees a source port other than 9876.
                        udpServer.Send(discoveryResponse, discoveryResponse.Length, remoteIpEndPoint);

                        if (stopwatch.ElapsedMilliseconds > 5000)
                        {
                            // One token shared by the ten receivers; it cancels all of them 5 s
                            // after this point.
                            CancellationTokenSource cts = new CancellationTokenSource();
                            cts.CancelAfter(TimeSpan.FromSeconds(5));

                            Console.WriteLine("--- Sending data to broadcast ---");
                            Console.WriteLine($"{discoveryBroadcast} Line 68");
                            udpBroadcast.Send(discoveryBroadcast, discoveryBroadcast.Length,
                                new IPEndPoint(IPAddress.Parse(broadcastAddress), 9876));
                            // Ten receivers all read the same broadcast socket, so each reply is
                            // taken by one thread; those that get no reply give up after 5 s.
                            int n_of_responses = 10;
                            Thread[] threads = new Thread[n_of_responses];
                            for (int i = 0; i < n_of_responses; i++)
                            {
                                // Each thread returns at the first await inside
                                // waitForBroadcastResponses, and the rest runs as a task that
                                // nothing awaits.
                                threads[i] = new Thread(() => { waitForBroadcastResponses(cts.Token); });
                                threads[i].Start();
                            }

                            stopwatch.Restart();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure inside one pass, including a failed send, is logged and the
                        // loop goes on to the next receive.
                        Console.WriteLine($"timeout: {ex}");
                    }
                }
            }catch(Exception ex) { 
                // Reached only when a step before the loop fails, such as parsing the broadcast
                // address or the first send; the method then returns.
                Console.WriteLine($"Error sending or receiving data: {ex}");
            }
        }

        /// <summary>
        /// Takes one datagram from udpBroadcast, or ends with cancellation if the token fires
        /// first, then contacts its sender over TCP.
        /// </summary>
        private async Task waitForBroadcastResponses(CancellationToken token)
        {
            UdpReceiveResult received = await udpBroadcast.ReceiveAsync(token);
            IPEndPoint remoteIpEndPoint = received.RemoteEndPoint;
            byte[] receiveBytes = received.Buffer;
            Console.WriteLine($"Received on Status from {remoteIpEndPoint} : " +
                              $"{Encoding.ASCII.GetString(receiveBytes, 0, receiveBytes.Length)}" +
                              $" Line 74");
            // Not awaited, so any exception from SendHelloTcp stays inside its task.
            SendHelloTcp(remoteIpEndPoint);
        }

        /// <summary>
        /// Accepts clients forever on TCP 9876 and passes each to HandleClientAsync without
        /// awaiting, so the next accept begins once that handler yields at its read.
        /// </summary>
        public async Task StartServer()
        {
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Any, 9876);
                listener.Start();
                Console.WriteLine($" TCP Server is running... Line 96"); 
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();

                    Console.WriteLine($"----------------------- TCP Client connected...  TCP Server is running... Line 102 "); 
                    HandleClientAsync(client);
                }
            }catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
            
        }
        /// <summary>
        /// Reads a single chunk of at most 1024 bytes only to log it, sends the stored history,
        /// then disposes the stream. Disposing closes the connection, which is what lets
        /// ReadToEndAsync in SendHelloTcp finish.
        /// </summary>
        public async Task HandleClientAsync(TcpClient client)
        {
            using (NetworkStream stream = client.GetStream())
            {
                
                byte[] buffer  = new byte[1024];
                int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);

                Console.WriteLine($"Waiting for TCP data... Line 113 ");

                string message = Encoding.ASCII.GetString(buffer, 0, bytesRead);
                
                Console.WriteLine("Received Tcp: Line 116 "+ message);


                try
                {
                    // Messages.Value starts empty, so before any history arrives the peer gets
                    // zero bytes followed by the close.
                    byte[] responseData = Encoding.UTF8.GetBytes(Messages.Value);
                    Console.WriteLine("**********TCP data sent status ok**********");
                    
                    await stream.WriteAsync(responseData, 0, responseData.Length);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    throw;
                }
            }
        }
        /// <summary>
        /// Connects to the peer that answered the broadcast, sends the hello, and stores everything
        /// the peer returns as the new history.
        /// </summary>
        public async Task SendHelloTcp(IPEndPoint sendRemoteIpEndPoint)
        {
            Console.WriteLine($"{sendRemoteIpEndPoint.Address} {sendRemoteIpEndPoint.Port}");
            // The UDP reply came from the peer's sending port, not its TCP server, so the port is
            // changed in place to 9876, where StartServer listens.
            sendRemoteIpEndPoint.Port = 9876;
            Console.WriteLine("Sending TCP Hello...");
            TcpClient tcpClient = new TcpClient();

            try
            {
                tcpClient.Connect(sendRemoteIpEndPoint);
                
                using (NetworkStream stream = tcpClient.GetStream())
                {
                    Console.WriteLine("#############TCP Hello Sent###########");
                    await stream.WriteAsync(discoveryBroadcast, 0, discoveryBroadcast.Length);
                    
                    // Reads until the peer closes the connection, so a long or split history
                    // arrives whole.
                    string response = await new StreamReader(stream, Encoding.UTF8).ReadToEndAsync();
                    
                    Console.WriteLine(response);
                    // The setter parses before storing; if parsing throws, the old history stays
                    // and the exception reaches the catch below.
                    Messages.Value = response;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }

            Console.WriteLine("TEST END TCP Hello...");
        }
        /// <summary>
        /// Closes the UDP clients and the tracked TCP clients; nothing is ever added to tcpClients.
        /// </summary>
        public void Close()
        {
            udpServer.Close();
            udpBroadcast.Close();
            udpListener.Close();
            foreach (var client in tcpClients)
            {
                client.Close();
            }
        }
        /// <summary>
        /// Reads one chunk from the client, then answers with a new_message command whose
        /// message_id is the current Unix time in milliseconds; 12345 ms after the epoch gives
        /// message_id 12345.
        /// </summary>
        public async Task SendTcp(TcpClient client)
        {
            using (NetworkStream stream = client.GetStream())
            {
                byte[] buffer = new byte[1024];
                int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                string message = Encoding.ASCII.GetString(buffer, 0, bytesRead);
                Console.WriteLine("Received: " + message);

                long currentTimeMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                try
                {
                    byte[] responseData = Encoding.ASCII.GetBytes($"{{\"command\":\"new_message\",\"message_id\":\"{currentTimeMillis}\",\"message\":\"test zprava demo\"}}");
                    Console.WriteLine("**********TCP data message privin zprava demo**********");
                    await stream.WriteAsync(responseData, 0, responseData.Length);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    throw;
                }
            }
        }
        
        /// <summary>
        /// Listens on TCP 9876 through a raw socket with a backlog of 10. For each connection it
        /// reads once into a 100_000-byte buffer shared by all connections and tries to read the
        /// text as a Message; the result is not kept.
        /// </summary>
        public void HandleTCPHandshake()
        {
            using Socket tcpServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            tcpServer.Bind(new IPEndPoint(IPAddress.Any, 9876));
            tcpServer.Listen(10);

            Console.WriteLine($"TCP socket listening on {tcpServer.LocalEndPoint}");

            byte[] data = new byte[100_000];

            try
            {
                while (true)
                {
                    // Wait for TCP connection
                    Console.WriteLine("Waiting for TCP connection");

                    using Socket connectedTCP = tcpServer.Accept();

                    // connectedTCP is disposed at the end of each loop pass, which closes the
                    // connection after its single read.
                    IPEndPoint remoteEndPoint = (IPEndPoint)connectedTCP.RemoteEndPoint;

                    Console.WriteLine($"TCP Connection from {remoteEndPoint}");

                    // One Receive per connection, so a payload split across packets is parsed from
                    // its first part only.
                    int received = connectedTCP.Receive(data);

                    try
                    {
                        Message? handshake = JsonConvert.DeserializeObject<Message>(Encoding.UTF8.GetString(data, 0, received));
                    }
                    catch (JsonException ex)
                    {
                        // Bad JSON is logged and the loop accepts the next connection; any other
                        // exception leaves the loop through the outer catch.
                        Console.WriteLine($"TCP Handshake Error: {ex}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"TCP Handshake Error: {ex}");
            }


        }

        /// <summary>
        /// Parses like Messages.parseJson, wrapping the text in braces and expecting each value to
        /// hold a message member. It only prints and stores nothing.
        /// </summary>
        public void parseJson(string json){
            JObject root = JObject.Parse("{"+json+"}");

            // Iterate over all properties of the root object
            foreach (var property in root.Properties())
            {
                string key = property.Name; // Dynamic key
                string message = property.Value["message"].ToString(); // Extract the nested "message"

                Console.WriteLine($"Key: {key}, Value: {message}");
            }
        }


    }

    
}
