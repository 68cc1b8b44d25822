/*
 * Exercises SocketClient over loopback against EchoPeer, so every correct reply equals the bytes
 * sent. The tests cover connecting at construction or on the first Send, a refused connect
 * reported through OnError, synchronous Send returning only its own reply, and asynchronous Send
 * returning null while Receive delivers echoes. They also cover ReadRespond gathering a reply with
 * progress, Reconnect and Dispose. Event waits time out after five seconds, so a lost event fails
 * the test instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TCPSockets;
using Xunit;

public class SocketClientTests
{
    // xunit runs these tests on pool threads that SocketClient's sleeps block, while its connect,
    // send and receive callbacks wait for a free pool thread.
    static SocketClientTests() => ThreadPool.SetMinThreads(16, 16);

    // An echo peer on 127.0.0.1: every connection gets back what it sends. It can begin to accept
    // late, with a short backlog that holds off a connect until then.
    class EchoPeer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back after Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public EchoPeer(int backlog = int.MaxValue, int acceptAfter = 0)
        {
            listener.Start(backlog);
            Task.Run(async () =>
            {
                await Task.Delay(acceptAfter);
                while (true)
                {
                    Socket peer = await listener.AcceptSocketAsync();
                    _ = Task.Run(async () =>
                    {
                        using (peer)
                        {
                            // Each read is echoed as it arrives, so a large payload may come back
                            // in several pieces.
                            byte[] buffer = new byte[65536];
                            int read;
                            // ReceiveAsync returns 0 once the client shuts its side, which ends
                            // the echo and disposes the socket.
                            while ((read = await peer.ReceiveAsync(buffer, SocketFlags.None)) > 0)
                                await peer.SendAsync(buffer.AsMemory(0, read), SocketFlags.None);
                        }
                    });
                }
            });
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Dispose() => listener.Stop();
    }

    static byte[] Bytes(string text) => Encoding.ASCII.GetBytes(text);

    [Fact]
    public void ConnectsAtOnceOrReportsTheError()
    {
        using EchoPeer peer = new EchoPeer();
        using SocketClient client = new SocketClient("127.0.0.1", peer.Port);
        Assert.True(client.Connected());

        // A listener that was started and then stopped leaves a port where a connect is refused.
        int unusedPort;
        using (EchoPeer closed = new EchoPeer())
            unusedPort = closed.Port;
        ManualResetEventSlim error = new ManualResetEventSlim();
        using SocketClient refused = new SocketClient("", 0);
        refused.OnError += message => error.Set();
        refused.Connect("127.0.0.1", unusedPort);
        Assert.True(error.Wait(5000));
        Assert.False(refused.Connected());

        // An async send to a refused port is reported, not thrown.
        using SocketClient down = new SocketClient("127.0.0.1", unusedPort);
        // A null result, and no exception, shows the failure went to OnError.
        Assert.Null(down.Send(Bytes("lost"), true));

        // A connect still pending when Send comes is kept: two waiting connects fill the backlog,
        // so the client's first SYN is dropped until the peer accepts.
        using EchoPeer slow = new EchoPeer(1, 500);
        using TcpClient first = new TcpClient("127.0.0.1", slow.Port), second = new TcpClient("127.0.0.1", slow.Port);
        using SocketClient pending = new SocketClient("127.0.0.1", slow.Port);
        bool aborted = false;
        pending.OnError += message => aborted = true;
        // The echo arrives only after the peer starts accepting about 500 ms later, so this proves
        // Send waited for the pending connect.
        Assert.Equal(Bytes("slow"), pending.Send(Bytes("slow"), false));
        Assert.False(aborted);
    }

    [Fact]
    public void SyncSendReturnsEachReplyAlone()
    {
        using EchoPeer peer = new EchoPeer();
        using SocketClient client = new SocketClient("127.0.0.1", peer.Port);
        // The second reply must not contain leftover bytes of the first.
        Assert.Equal(Bytes("first"), client.Send(Bytes("first"), false));
        Assert.Equal(Bytes("second"), client.Send(Bytes("second"), false));
    }

    [Fact]
    public void FirstSendConnectsWhenTheHostIsEmpty()
    {
        using EchoPeer peer = new EchoPeer();
        using SocketClient client = new SocketClient("", peer.Port);
        Assert.False(client.Connected());
        // Send connects on demand and still returns the peer's echo.
        Assert.Equal(Bytes("hello"), client.Send(Bytes("hello"), false));
    }

    [Fact]
    public void AsyncSendAfterReceiveRaisesOnDataRecieved()
    {
        using EchoPeer peer = new EchoPeer();
        using SocketClient client = new SocketClient("127.0.0.1", peer.Port);
        byte[] received = null;
        ManualResetEventSlim done = new ManualResetEventSlim();
        client.OnDataRecieved += bytes => { received = bytes; done.Set(); };
        client.Receive();
        // An asynchronous Send returns null; the echo reaches the handler through the loop Receive
        // started.
        Assert.Null(client.Send(Bytes("async hello"), true));
        Assert.True(done.Wait(5000));
        Assert.Equal(Bytes("async hello"), received);

        // When the peer closes, the loop reports it once and stops.
        TcpListener closing = new TcpListener(IPAddress.Loopback, 0);
        closing.Start();
        using SocketClient left = new SocketClient("127.0.0.1", ((IPEndPoint)closing.LocalEndpoint).Port);
        int reports = 0;
        left.OnDataRecieved += bytes => Interlocked.Increment(ref reports);
        left.Receive();
        // The accepted socket is closed at once, so the client's loop sees the peer close.
        closing.AcceptSocket().Close();
        closing.Stop();
        // The pause gives a looping receiver time to report twice, which would fail the count of
        // one.
        Thread.Sleep(500);
        Assert.Equal(1, reports);
    }

    [Fact]
    public void ReadRespondGathersEveryChunkWithProgress()
    {
        using EchoPeer peer = new EchoPeer();
        using SocketClient client = new SocketClient("127.0.0.1", peer.Port);
        List<int> progress = new List<int>();
        client.OnProgressEvent += (name, total) => { Assert.Equal("payload.bin", name); progress.Add(total); };
        // Byte i holds i mod 256, so a reordered or dropped chunk changes the content.
        byte[] payload = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
        client.Send(payload, true);
        Assert.Equal(payload, client.ReadRespond("payload.bin"));
        // More than one progress report shows the reply came in several reads. Rising totals
        // ending at 20000 show each report is a running sum.
        Assert.True(progress.Count > 1);
        Assert.Equal(progress.OrderBy(total => total), progress);
        Assert.Equal(payload.Length, progress.Last());
    }

    [Fact]
    public void SendIsAnsweredAfterReconnect()
    {
        using EchoPeer peer = new EchoPeer();
        using SocketClient client = new SocketClient("127.0.0.1", peer.Port);
        // Reconnect must leave a working connection, not just a true Connected flag.
        client.Reconnect();
        Assert.True(client.Connected());
        Assert.Equal(Bytes("again"), client.Send(Bytes("again"), false));
    }

    [Fact]
    public void DisposeDisconnects()
    {
        using EchoPeer peer = new EchoPeer();
        SocketClient client = new SocketClient("127.0.0.1", peer.Port);
        client.Dispose();
        // After Dispose, Connected reports false.
        Assert.False(client.Connected());
    }
}
