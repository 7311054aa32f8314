/*
 * Relays a frequency from UDP datagrams to WebSocket clients. A listener thread reads each
 * datagram on port 12040 as ASCII text into the shared message field. A server thread parses that
 * text as XML, takes a frequency from a Freq or FREQUENCY child, and sends each connected client a
 * dds line and an if offset. The threads take turns through two AutoResetEvents: the server sets
 * WaitOne and blocks on WaitTwo once per client, and the listener sets WaitTwo after each datagram
 * and then blocks on WaitOne.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.Runtime.CompilerServices;

using System.Xml;

using Fleck;

public class TCI_Server
{
    private const int  listenPort = 12040;
    private static string message = "TCI server connected";
    static string freq = "14000000";
    /// <summary>
    /// Holds the last dds line sent to each connection, so an unchanged value is not sent again;
    /// being a weak table, an entry goes away with its connection object.
    /// </summary>
    static ConditionalWeakTable<IWebSocketConnection, string> old_freq_dds = new ConditionalWeakTable<IWebSocketConnection, string>();

    //https://docs.microsoft.com/en-us/dotnet/api/system.threading.autoresetevent.set?redirectedfrom=MSDN&view=net-5.0
    static AutoResetEvent WaitOne = new AutoResetEvent(false);
    static AutoResetEvent WaitTwo = new AutoResetEvent(false);

    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign or spaces, and the value must fit an int
    /// and have at least five characters, so the later Substring(0, Length - 5) and Convert.ToInt32
    /// on freq cannot throw.
    /// </summary>
    private static bool IsFrequency(string value)
    {
        return value.Length >= 5
            && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _);
    }
    static void StartListener()
    {
        // Waits for the server's first signal before binding the port.
        WaitOne.WaitOne();
        
        bool done = false;
        UdpClient listener = new UdpClient(listenPort);
        IPEndPoint groupEP = new IPEndPoint(IPAddress.Any, listenPort);

        try
        {
            while (!done)
            {
                // Blocks until a datagram arrives and overwrites groupEP with the sender's
                // address.
                byte[] bytes = listener.Receive(ref groupEP);
                
                message = Encoding.ASCII.GetString(bytes, 0, bytes.Length);

                // Hands the new text to the server thread, then sleeps until the server finishes
                // one client and signals again.
                WaitTwo.Set();
                WaitOne.WaitOne();

            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.ToString());
        }
        finally
        {
            listener.Close();
        }
    }

    //Vital to track all sockets
    static void Server()
    {

        FleckLog.Level = LogLevel.Warn;
        var allSockets = new List<IWebSocketConnection>();
        // Copies the list under the lock, so open and close callbacks can change it while a copy
        // is being iterated.
        List<IWebSocketConnection> Sockets() { lock (allSockets) return allSockets.ToList(); }
        var server = new WebSocketServer("ws://0.0.0.0:40001");
        server.Start(socket =>
        {
           socket.OnOpen = () =>
            {
                Console.WriteLine("Client connected to TCI server");
                lock (allSockets) allSockets.Add(socket);
            };
            socket.OnClose = () =>
            {
                Console.WriteLine("Disconnected.");
                lock (allSockets) allSockets.Remove(socket);
            };
            socket.OnMessage = message =>
            {
                Console.WriteLine(message);
                // This message is the client's text, not the static field; any incoming text makes
                // every client receive the current freq unchanged.
                Sockets().ForEach(s => s.Send(freq));
            };
        });

        while (true)
        {

            Thread.Sleep(100);
            string current_msg_dds = "";

            // The startup text is not XML, so it is swapped for an empty element; freq then keeps
            // 14000000 until a datagram sets it.
            if (message == "TCI server connected")
            {
                message = "<blank></blank>";
            }
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            XmlElement root = null;
            try
            {
                // On malformed XML, root stays null and the previous freq is reused.
                xmldoc.LoadXml(message);
                root = xmldoc.DocumentElement;
            }
            catch (XmlException e)
            {
                Console.WriteLine(e.Message);
            }
            string radio_freq;

            foreach (var socket in Sockets())
            {
                if (root != null)
                {
                    foreach (XmlNode node in root)
                    {
                        if (node.Name == "Freq") //digital modes
                        {
                            // A zero is appended, so "1407400" becomes "14074000".
                            string candidate = node.InnerText + "0";
                            if (IsFrequency(candidate))
                            {
                                freq = candidate;
                            }
                            
                        }
                        else if (node.Name == "FREQUENCY") //first node name value
                        {
                            string candidate = node.InnerText + "0";
                            if (IsFrequency(candidate))
                            {
                                freq = candidate;
                            }

                        }
                    }
                }

                // Keeps all but the last five digits and appends 40000: "14074000" gives
                // "14040000".
                current_msg_dds = "dds:0," + freq.Substring(0, freq.Length - 5) + "40000";
                radio_freq =  freq.Substring(0, freq.Length - 5) + "40000";
                
               // The dds line is sent only when the tuned value differs from the last one sent to this client.
               // The if offset is sent every time.
               old_freq_dds.TryGetValue(socket, out string old_dds);
               if (current_msg_dds != old_dds) {
                    socket.Send(current_msg_dds);
               }
                // The offset is freq minus the tuned value: 14074000 - 14040000 = 34000.
                socket.Send("if:0,0," + (Convert.ToInt32(freq) - Convert.ToInt32(radio_freq)).ToString()); 
                
                old_freq_dds.AddOrUpdate(socket, current_msg_dds);
                // Handshake per client: each client after the first waits for a fresh datagram,
                // and with no clients the loop only polls every 100 ms.
                WaitOne.Set();
                WaitTwo.WaitOne();
                
            }
            
        }
    } 

    static void Main(string[] args)
    {
        Console.WriteLine("Waiting for connection");

        Thread Listener = new Thread(() => StartListener());
        Listener.Start();
        Thread Payload = new Thread(() => Server());
        Payload.Start();
        
        //Jumpstart
        WaitOne.Set();
        // Main waits for the first datagram, then Join keeps it alive while both threads run.
        WaitTwo.WaitOne();
       
        Listener.Join();
        Payload.Join();
    }
}
