/*
 * Bridges a running flight simulator to a network Server. The hidden form opens a SimConnect
 * session on load, and SimConnect signals it through a private window message that DefWndProc
 * turns into ReceiveMessage calls, which fire the registered handlers. Once the session opens, a
 * simulator menu is added and a background thread requests the user aircraft's FlightData every
 * three seconds. Replies go to the server only while the started flag is set. Menu items start and
 * stop the server and send the last activated flight plan. The static simconnect field is shared
 * with the polling thread, and setting it to null ends that thread's loop.
 */
using System;
using Microsoft.FlightSimulator.SimConnect;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Net;
using fsnavmapmodule;

namespace fscabincrewmodule
{
    public partial class main: Form
    {
        private const string versionNumber = "2.0";
        private enum GROUP
        {
            ID_PRIORITY_STANDARD=1900000000
        };

        /// <summary>
        /// Event IDs passed to SimConnect for system events and menu items; the simulator echoes
        /// them back in uEventID, so each value must stay unique.
        /// </summary>
        private enum EVENTS
        {
            CRASHED = 0, 
            PAUSE = 1, 
            SIM = 2,
            MAIN_MENU = 3,
            MENU_START_SERVER = 4,
            MENU_STOP_SERVER = 5,
            FLIGHT_PLAN_ACTIVATED = 6,
            MENU_SEND_FLIGHT_PLAN = 7
        };

        /// <summary>
        /// Polling thread running getData, started in simconnect_OnRecvOpen and aborted on
        /// simulator quit.
        /// </summary>
        private Thread statusReader;
        
        // User-defined win32 event
        const int WM_USER_SIMCONNECT = 0x0402;


        static SimConnect simconnect = null;
        /// <summary>
        /// True between startServer and endServer; it decides both which menu items exist and
        /// whether status data is forwarded.
        /// </summary>
        private bool started = false;
        /// <summary>
        /// Stays null until the simulator reports an activated flight plan, and the Send Flight
        /// Plan item checks for that.
        /// </summary>
        private FlightPlan flightPlan = null;

        /// <summary>
        /// REQUEST_1 tags the periodic aircraft data request and REQUEST_TEXT tags on-screen
        /// messages.
        /// </summary>
        private enum DATA_REQUESTS
        {
            REQUEST_1,
            REQUEST_DIALEG,
            REQUEST_TEXT,
            REQUEST_AIPORTS
        };

        private enum REQUESTS
        {
            FLIGHT_PLAN
        };

        /// <summary>
        /// Single data definition whose fields are added in initDataRequest in the order FlightData
        /// is filled.
        /// </summary>
        private enum DEFINITIONS
        {
            DadesVol,
        }

        // Override DefWndProc, to read and process SimConnect
        // messages sent to this Windows process
        protected override void DefWndProc(ref Message m)
        {
            if (m.Msg == WM_USER_SIMCONNECT)
            {
                if (simconnect != null)
                {
                    // Any failure while dispatching ends the application rather than leaving a
                    // broken session.
                    try
                    {
                        // Receive any dispatched messages, and call the 
                        // assigned event handlers (these are the functions
                        // registered in initDataRequest)
                        simconnect.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                        Application.Exit();
                    }
                }
            }
            else
            {
                // Messages other than the SimConnect one keep normal form handling.
                base.DefWndProc(ref m);
            }
        }

        private void closeConnection()
        {
            if (simconnect != null)
            {
                // Dispose serves the same purpose as SimConnect_Close()
                simconnect.Dispose();
                // Clearing the field makes getData stop at its next check and lets connectarFS
                // open a new session.
                simconnect = null;
            }
        }

        private void initDataRequest()
        {
            try
            {
                simconnect.OnRecvOpen += new SimConnect.RecvOpenEventHandler(simconnect_OnRecvOpen);
                simconnect.OnRecvQuit += new SimConnect.RecvQuitEventHandler(simconnect_OnRecvQuit);
                simconnect.OnRecvException += new SimConnect.RecvExceptionEventHandler(simconnect_OnRecvException);

                // Fields are added in this order and with these types, so the registered
                // FlightData struct must list matching members in the same order: a 256-char
                // title, five doubles, then three 32-bit ints.
                simconnect.AddToDataDefinition(DEFINITIONS.DadesVol, "Title", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.DadesVol, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.DadesVol, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.DadesVol, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.DadesVol, "AIRSPEED INDICATED", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.DadesVol, "PLANE HEADING DEGREES MAGNETIC", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.DadesVol, "Brake Parking Position", "position", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.DadesVol, "CABIN SEATBELTS ALERT SWITCH", "position", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.DadesVol, "SIM ON GROUND", "Bool", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                // Register the struct so that simconnect knows how to fill it
                simconnect.RegisterDataDefineStruct<FlightData>(DEFINITIONS.DadesVol);

                // Replies to RequestDataOnSimObjectType arrive here, tagged with the request ID
                // sent by getData.
                simconnect.OnRecvSimobjectDataBytype += new SimConnect.RecvSimobjectDataBytypeEventHandler(simconnect_OnRecvSimobjectDataBytype);

                simconnect.SubscribeToSystemEvent(EVENTS.CRASHED, "Crashed");
                simconnect.SubscribeToSystemEvent(EVENTS.SIM, "Sim");
                simconnect.SubscribeToSystemEvent(EVENTS.FLIGHT_PLAN_ACTIVATED, "FlightPlanActivated");

                // Menu selections arrive through OnRecvEvent, while FlightPlanActivated carries a
                // file name and so arrives through OnRecvEventFilename.
                simconnect.OnRecvEvent += new SimConnect.RecvEventEventHandler(simconnect_OnRecvEvent);
                simconnect.OnRecvEventFilename += new SimConnect.RecvEventFilenameEventHandler(simconnect_OnRecvEventFilename);
            }
            catch (COMException ex)
            {
                displayText(ex.Message);
            }
        }

        // This function is used as the event handler for SIMCONNECT_RECV_OPEN - this structure is
        // recieved whenever a connection between the client and the simulation is successfully made
        private void simconnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {

            // Changes only this thread's culture so that numbers format with a dot, for example
            // 1.5 as "1.5" instead of "1,5".
            System.Globalization.CultureInfo customCulture = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
            customCulture.NumberFormat.NumberDecimalSeparator = ".";

            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;

            // Menus are created only after the session is open, and polling starts only then, so
            // every request goes to a live connection.
            createFsMenus();

            statusReader = new Thread(new ThreadStart(getData));
            statusReader.Start();
        }

        // The case where the user closes game
        private void simconnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            // Steps run in order: stop polling, shut the server, release SimConnect, then leave
            // the application.
            statusReader.Abort();
            server.shutdown();
            closeConnection();
            Application.Exit();
        }

        private void simconnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
        {
            // dwException holds the SimConnect exception code; closing the connection afterwards
            // also ends polling.
            displayText("Exception received: " + data.dwException);
            closeConnection();
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Dispose serves the same purpose as SimConnect_Close()
            closeConnection();
        }

        /// <summary>
        /// Created along with the form, but it listens only after the Start Server menu item is
        /// chosen.
        /// </summary>
        Server server = new Server();

        public main()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            connectarFS();
        }

        private void connectarFS()
        {
            // A second call while connected shows an error and closes the existing session instead
            // of opening another.
            if (simconnect == null)
            {	
                try
                {
                    // the constructor is similar to SimConnect_Open in the native API
                    simconnect = new SimConnect("Managed Data Request", this.Handle, WM_USER_SIMCONNECT, null, 0);
                    initDataRequest();
                }
                catch (COMException)
                {
                    // A COMException from the constructor means no simulator accepted the
                    // connection.
                    MessageBox.Show("Unable to connect to FSX. Is it running?", "Error");
                    Application.Exit();
                }
            }
            else
            {
                displayText("Error - try again");
                closeConnection();
            }
        }

        private void startServer()
        {

            string ipLocal = getLocalIP();
            
            server.startListening();
            // Swaps the single Start Server item for Stop Server and Send Flight Plan, so only
            // valid actions are offered.
            simconnect.MenuDeleteSubItem(EVENTS.MAIN_MENU, EVENTS.MENU_START_SERVER);
            simconnect.MenuAddSubItem(EVENTS.MAIN_MENU, "Stop Server", EVENTS.MENU_STOP_SERVER, 0);
            simconnect.MenuAddSubItem(EVENTS.MAIN_MENU, "Send Flight Plan", EVENTS.MENU_SEND_FLIGHT_PLAN, 1);
            started = true;
            mostrarInfoAFS("FS Navigation Map Server Started... You can try to connect using the following IP: "+ipLocal);
        }

        private string getLocalIP()
        {
            string localIP;
            // Connecting a UDP socket sends no packets; it only makes the operating system choose
            // the local interface that would route to ProbeAddress, whose address is then read
            // back.
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
            {
                socket.Connect(fsnavmapmodule.Properties.Settings.Default.ProbeAddress, 65530);
                IPEndPoint endPoint = (IPEndPoint)socket.LocalEndPoint;
                localIP = endPoint.Address.ToString();
            }
            return localIP;

        }
        private void endServer()
        {
            // Guards against removing menu items that were never added when the server is not
            // running.
            if (started)
            {
                started = false;
                simconnect.MenuDeleteSubItem(EVENTS.MAIN_MENU, EVENTS.MENU_STOP_SERVER);
                simconnect.MenuDeleteSubItem(EVENTS.MAIN_MENU, EVENTS.MENU_SEND_FLIGHT_PLAN);
                simconnect.MenuAddSubItem(EVENTS.MAIN_MENU, "Start Server", EVENTS.MENU_START_SERVER, 0);
                server.shutdown();
            }
        }

        private void createFsMenus()
        {
            // Add Menu and Submenu
            simconnect.MenuAddItem("FS Navigation Map", EVENTS.MAIN_MENU, 0);
            // Item ID MENU_START_SERVER comes back through simconnect_OnRecvEvent when the user
            // picks it.
            simconnect.MenuAddSubItem(EVENTS.MAIN_MENU, "Start Server", EVENTS.MENU_START_SERVER, 0);
        }

        private static void getData()
        {
            // Runs on statusReader. Each pass only queues a request, and the reply is handled
            // later on the form's thread when the next SimConnect message is dispatched.
            while (true)
            {
                if (simconnect == null) break;
                try
                {
                    simconnect.RequestDataOnSimObjectType(DATA_REQUESTS.REQUEST_1, DEFINITIONS.DadesVol, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
                }
                catch (Exception)
                {
                    // A throwing request, such as one on a closed session, ends the thread
                    // quietly.
                    return;
                }
                // Sets the polling interval: roughly one status update every three seconds.
                Thread.Sleep(3000);
            }
        }

        void mostrarInfoAFS(string missatge)
        {
            // Defaults to showing the message for 10 seconds.
            mostrarInfoAFS(missatge, 10);
        }
        void mostrarInfoAFS(string missatge, int temps)
        {
            // Shows red text in the simulator window for temps seconds, tagged with REQUEST_TEXT.
            simconnect.Text(SIMCONNECT_TEXT_TYPE.PRINT_RED, temps, DATA_REQUESTS.REQUEST_TEXT, missatge);
        }

        private void simconnect_OnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT recEvent)
        {
            EVENTS evt = (EVENTS)recEvent.uEventID;
            // Only the three menu IDs are acted on; subscribed system events such as Crashed or
            // Sim fall through unhandled.
            switch (evt)
            {
                case EVENTS.MENU_START_SERVER:
                    startServer();
                    break;
                case EVENTS.MENU_STOP_SERVER:
                    endServer();
                    break;
                case EVENTS.MENU_SEND_FLIGHT_PLAN:
                    if(flightPlan !=null)
                    {
                        server.sendFlightPlan(flightPlan);
                        mostrarInfoAFS("Sending Flight Plan to FS, it can take a few seconds...");
                    }else
                    {
                        mostrarInfoAFS("Flight Plan not ready!");
                    }
                    break;
            }
        }

        private void simconnect_OnRecvEventFilename(SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME recEvent)
        {
            EVENTS evt = (EVENTS)recEvent.uEventID;
            switch (evt)
            {
                case EVENTS.FLIGHT_PLAN_ACTIVATED:
                    // Replaces any earlier plan, so Send Flight Plan always uses the most recently
                    // activated file.
                    flightPlan = new FlightPlan(recEvent.szFileName);
                    break;
            }
        }
        // Handle sim client data coming from the sim
        private void simconnect_OnRecvSimobjectDataBytype(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
        {
            DATA_REQUESTS request = (DATA_REQUESTS)data.dwRequestID;
            switch (request)
            {
                case DATA_REQUESTS.REQUEST_1:
                    // We are only expecting a single struct
                    FlightData s = (FlightData)data.dwData[0];

                    // Data keeps arriving while the server is stopped but is dropped until started
                    // is set.
                    if (!started) break;
                    server.sendStatus(s);
                    
                    break;
                

                default:
                    displayText("Unknown request ID: " + data.dwRequestID);
                    break;
            }
            return;
        }

        private void displayText(string s)
        {
            MessageBox.Show(s);
        }
    }
}
