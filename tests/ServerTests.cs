/*
 * Runs a Server in-process on its fixed port and connects to it as real TCP clients. The test
 * checks that a client that has closed is dropped while the others still get every status in
 * order, and that the same Server accepts clients again after shutdown and startListening.
 */
using System.IO;
using System.Net.Sockets;
using System.Threading;
using fsnavmapmodule;
using Xunit;

public class ServerTests
{
    static StreamReader Connect()
    {
        TcpClient client = new TcpClient("127.0.0.1", Server.PORT) { ReceiveTimeout = 10000 };
        return new StreamReader(client.GetStream());
    }

    static string ReadUntil(StreamReader reader, string title)
    {
        string line;
        // Skips the "accepted" statuses that SendUntilReceived left queued.
        while (!(line = reader.ReadLine()).StartsWith("STATUS;" + title + ";")) { }
        return line;
    }

    // Sends until every reader has a status waiting, so each client is known to be accepted.
    static void SendUntilReceived(Server server, params StreamReader[] readers)
    {
        FlightData data = new FlightData { title = "accepted" };
        // The loop tries at most 100 times with 50 ms between tries, about 5 seconds, and gives up
        // silently; later reads then fail through ReceiveTimeout.
        for (int i = 0; i < 100; i++)
        {
            server.sendStatus(data);
            Thread.Sleep(50);
            if (System.Array.TrueForAll(readers, r => ((NetworkStream)r.BaseStream).DataAvailable)) return;
        }
    }

    [Fact]
    public void ClosedClientIsDroppedAndAStoppedServerTakesClientsAgain()
    {
        Server server = new Server();
        // Calling shutdown before anything listens must be harmless.
        server.shutdown();
        server.startListening();
        try
        {
            StreamReader gone = Connect(), staying = Connect();
            SendUntilReceived(server, gone, staying);
            gone.Dispose();
            // Writing to a peer that has closed may fail only on a later write, so three statuses
            // are sent, and the staying client must receive all three in order.
            for (int i = 0; i < 3; i++)
            {
                server.sendStatus(new FlightData { title = "after", latitude = i });
            }
            Assert.StartsWith("STATUS;after;0;", ReadUntil(staying, "after"));
            Assert.StartsWith("STATUS;after;1;", staying.ReadLine());
            Assert.StartsWith("STATUS;after;2;", staying.ReadLine());

            server.shutdown();
            // Ends at the close; a client left open would time out here.
            staying.ReadToEnd();
            // A new listener is created, so a late accept from the old one is closed rather than
            // kept.
            server.startListening();
            StreamReader again = Connect();
            SendUntilReceived(server, again);
            Assert.StartsWith("STATUS;accepted;", again.ReadLine());
        }
        finally
        {
            server.shutdown();
        }
    }
}
