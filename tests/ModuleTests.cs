using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using fsnavmapmodule;
using Microsoft.FlightSimulator.SimConnect;
using Xunit;

// The module and the server tests use fixed ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the built fsnavmapmodule.exe under Mono and plays the simulator console of the SimConnect
// stand-in. The run needs a display (xvfb-run).
public class ModuleTests : IDisposable
{
    readonly TcpListener consoleListener = new TcpListener(IPAddress.Loopback, SimConnect.ConsolePort);
    readonly Process module;
    readonly TcpClient console;
    readonly StreamReader fromModule;

    public ModuleTests()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        // Runs here point the module's LAN probe at this machine.
        string config = Path.Combine(folder, "fsnavmapmodule.exe.config");
        // The edit is made in the copy beside the test binaries; on later runs nothing matches and
        // the file stays as it is.
        File.WriteAllText(config, File.ReadAllText(config).Replace("8.8.8.8", "127.0.0.1"));

        // ReuseAddress lets each test bind the same port again right after the previous test
        // stopped its listener.
        consoleListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        consoleListener.Start();
        module = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "fsnavmapmodule.exe") + "\"") { UseShellExecute = false });
        // The accept can start after the process, since the module's connection waits in the
        // listener's backlog.
        Task<TcpClient> accepted = consoleListener.AcceptTcpClientAsync();
        Assert.True(accepted.Wait(30000), "The module did not connect to the simulator console");
        console = accepted.Result;
        // A read that times out throws IOException, so a silent module makes Expect fail instead
        // of hanging.
        console.ReceiveTimeout = 15000;
        fromModule = new StreamReader(console.GetStream());
        // Expect uses Contains, so earlier lines such as the connected notice are skipped; the
        // module has not yet added any other sub item.
        Expect("menu: FS Navigation Map > Start Server");
    }

    public void Dispose()
    {
        console.Close();
        if (!module.WaitForExit(15000)) module.Kill();
        consoleListener.Stop();
    }

    void Send(string line)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
        console.GetStream().Write(bytes, 0, bytes.Length);
    }

    string Expect(string text)
    {
        string line;
        // Lines are skipped until one contains the text; at end of stream ReadLine returns null
        // and the Contains call throws, which also fails the test.
        while (!(line = fromModule.ReadLine()).Contains(text)) { }
        return line;
    }

    static double Number(string field) => double.Parse(field, CultureInfo.InvariantCulture);

    StreamReader StartServerAndConnect()
    {
        Send("menu Start Server");
        // After Start Server the menu shows Stop Server and Send Flight Plan in its place.
        Expect("menu: FS Navigation Map > Stop Server | Send Flight Plan");
        Assert.EndsWith("using the following IP: 127.0.0.1", Expect("text PRINT_RED"));
        TcpClient client = new TcpClient("127.0.0.1", Server.PORT) { ReceiveTimeout = 10000 };
        return new StreamReader(client.GetStream());
    }

    [Fact]
    public void MenuArrivesAndClosingTheConsoleEndsTheModule()
    {
        console.Close();
        Assert.True(module.WaitForExit(15000), "The module did not end when the simulator quit");
    }

    [Fact]
    public void StartServerSendsStatusAndStopServerClosesClients()
    {
        Send("set Title=Test Plane");
        Send("set Plane Latitude=41.297");
        Send("set Plane Longitude=-2.5");
        // The heading is set in radians; the "R" format keeps π/2 exact, and Server turns it into
        // 90 degrees.
        Send("set PLANE HEADING DEGREES MAGNETIC=" + (Math.PI / 2).ToString("R", CultureInfo.InvariantCulture));
        Send("set SIM ON GROUND=1");
        StreamReader client = StartServerAndConnect();

        string[] status = client.ReadLine().Split(';');
        Assert.Equal(new[] { "STATUS", "Test Plane", "41.297", "-2.5", "0", "0" }, status.Take(6));
        Assert.Equal(90, Number(status[6]), 6);
        // Parking brake and seatbelts were never set, so they give 0; on ground was set to 1.
        Assert.Equal(new[] { "0", "0", "1" }, status.Skip(7));

        Send("menu Stop Server");
        Expect("menu: FS Navigation Map > Start Server");
        // Ends at the close; a client left open would time out here.
        client.ReadToEnd();
    }

    [Fact]
    public void SendFlightPlanSendsTheActivatedPlan()
    {
        StreamReader client = StartServerAndConnect();
        // Receiving the first status shows that the server has accepted this client.
        Assert.StartsWith("STATUS;", client.ReadLine());

        Send("menu Send Flight Plan");
        // No flight plan has been activated yet, so the module must refuse.
        Assert.EndsWith("Flight Plan not ready!", Expect("text PRINT_RED"));

        string plan = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".PLN");
        // MID has no ICAO element, so its ident must come from the id attribute.
        File.WriteAllText(plan, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<SimBase.Document Type=\"AceXML\" version=\"1,0\">"
            + "<FlightPlan.FlightPlan><DepartureID>LEBL</DepartureID><DestinationID>SCEL</DestinationID>"
            + "<ATCWaypoint id=\"LEBL\"><ATCWaypointType>Airport</ATCWaypointType><WorldPosition>N41° 17' 49.06\",E2° 4' 42.23\",+000014.00</WorldPosition><ICAO><ICAOIdent>LEBL</ICAOIdent></ICAO></ATCWaypoint>"
            + "<ATCWaypoint id=\"MID\"><ATCWaypointType>User</ATCWaypointType><WorldPosition>N0° 30' 0.00\",W10° 15' 0.00\",+035000.00</WorldPosition></ATCWaypoint>"
            + "<ATCWaypoint id=\"SCEL\"><ATCWaypointType>Airport</ATCWaypointType><WorldPosition>S33° 23' 35.00\",W70° 47' 8.00\",+001555.00</WorldPosition><ICAO><ICAOIdent>SCEL</ICAOIdent></ICAO></ATCWaypoint>"
            + "</FlightPlan.FlightPlan></SimBase.Document>");
        try
        {
            Send("flightplan " + plan);
            Send("menu Send Flight Plan");
            Expect("text PRINT_RED 10s: Sending Flight Plan");

            string line;
            // Status lines keep arriving before the plan. The plan's lines then come without a
            // break, because sendFlightPlan writes them as one string while the client lock is
            // held.
            while ((line = client.ReadLine()).StartsWith("STATUS;")) { }
            Assert.Equal("FLIGHTPLAN;LEBL;SCEL;3", line);
            // Example for LEBL: 41 + 17/60 + 49.06/3600 = 41.29696 and 2 + 4/60 + 42.23/3600 =
            // 2.07840. For SCEL, S33° 23' 35" is 33.39306 made negative and W70° 47' 8" is
            // 70.78556 made negative.
            var expected = new[] { ("LEBL", "Airport", 41.29696, 2.07840, 14.0), ("MID", "User", 0.5, -10.25, 35000.0), ("SCEL", "Airport", -33.39306, -70.78556, 1555.0) };
            foreach (var (ident, type, latitude, longitude, altitude) in expected)
            {
                string[] waypoint = client.ReadLine().Split(';');
                Assert.Equal(new[] { "WAYPOINT", ident, type }, waypoint.Take(3));
                // Four decimal places are enough to absorb the rounding of the expected values.
                Assert.Equal(latitude, Number(waypoint[3]), 4);
                Assert.Equal(longitude, Number(waypoint[4]), 4);
                Assert.Equal(altitude, Number(waypoint[5]), 4);
            }
        }
        finally
        {
            File.Delete(plan);
        }
    }
}
