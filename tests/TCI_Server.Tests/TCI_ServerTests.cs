using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Xunit;

// Each test runs the built program as its own process. Its ports are fixed, so the tests stay in
// one class and run one after the other.
public class TCI_ServerTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private static readonly Uri Server = new Uri("ws://127.0.0.1:40001");
    private readonly BlockingCollection<string> console = new BlockingCollection<string>();
    private readonly Process program;

    public TCI_ServerTests()
    {
        program = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "TCI_Server.dll"))
        {
            RedirectStandardOutput = true
        });
        program.OutputDataReceived += (sender, e) => { if (e.Data != null) console.Add(e.Data); };
        program.BeginOutputReadLine();
    }

    public void Dispose()
    {
        program.Kill(true);
        program.WaitForExit();
    }

    // Reads the console until a line holds the text.
    private void Expect(string text)
    {
        string line = "";
        while (!line.Contains(text))
        {
            Assert.True(console.TryTake(out line, Timeout), "The console printed no line with: " + text);
        }
    }

    // Sends a frequency report once the listener has bound its port.
    private void Report(string text)
    {
        SpinWait.SpinUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == 12040), Timeout);
        using var udp = new UdpClient();
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        udp.Send(bytes, bytes.Length, "127.0.0.1", 12040);
    }

    private static async Task<string> Receive(ClientWebSocket client)
    {
        var buffer = new byte[256];
        using var cancel = new CancellationTokenSource(Timeout);
        WebSocketReceiveResult result = await client.ReceiveAsync(buffer, cancel.Token);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    // Connects the first client once the server listens; it is sent the tuned default frequency.
    private async Task<ClientWebSocket> Connect()
    {
        var client = new ClientWebSocket();
        for (DateTime end = DateTime.Now + Timeout; client.State != WebSocketState.Open; await Task.Delay(50))
        {
            try
            {
                await client.ConnectAsync(Server, default);
            }
            catch (WebSocketException) when (DateTime.Now < end)
            {
                client = new ClientWebSocket();
            }
        }
        Assert.Equal("dds:0,14040000", await Receive(client));
        Assert.Equal("if:0,0,-40000", await Receive(client));
        return client;
    }

    // A <FREQUENCY> report of 702500 moves the tuned frequency: the client gets the new dds line.
    private async Task RetuneTo7025000(ClientWebSocket client)
    {
        Report("<x><FREQUENCY>702500</FREQUENCY></x>");
        Assert.Equal("dds:0,7040000", await Receive(client));
        Assert.Equal("if:0,0,-15000", await Receive(client));
    }

    [Fact]
    public async Task StartsAndServesAClient()
    {
        Expect("Waiting for connection");
        await Connect();
        Expect("Client connected to TCI server");
    }

    [Fact]
    public async Task RelaysFreqAndFrequencyReports()
    {
        ClientWebSocket client = await Connect();
        Report("<blank></blank>"); // the first report after start only wakes Main's "Jumpstart" wait
        Report("<RadioInfo><Freq>1407400</Freq></RadioInfo>");
        Assert.Equal("if:0,0,34000", await Receive(client)); // no dds line: the tuned value is unchanged
        var second = new ClientWebSocket();
        await second.ConnectAsync(Server, default);
        await RetuneTo7025000(client);
        await RetuneTo7025000(second); // a second client gets it too
    }

    [Fact]
    public async Task AnswersClientTextWithTheRawFrequency()
    {
        ClientWebSocket client = await Connect();
        await client.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, default);
        Expect("hello");
        Assert.Equal("14000000", await Receive(client));
    }

    [Fact]
    public async Task ServesANewClientAfterADisconnect()
    {
        ClientWebSocket first = await Connect();
        await first.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
        Expect("Disconnected.");
        var second = new ClientWebSocket();
        await second.ConnectAsync(Server, default);
        Report("<blank></blank>");
        await RetuneTo7025000(second);
    }

    [Fact]
    public async Task KeepsTheLastGoodFrequencyOnABadReport()
    {
        ClientWebSocket client = await Connect();
        Report("<blank></blank>");
        await RetuneTo7025000(client);
        // Not XML; too short for IsFrequency; not digits only.
        foreach (string report in new[] { "not xml", "<r><Freq>12</Freq></r>", "<r><Freq>-70250</Freq></r>" })
        {
            Report(report);
            Assert.Equal("if:0,0,-15000", await Receive(client));
        }
        Expect("Data at the root level is invalid");
    }
}
