// STAND-IN, not the simulator's SimConnect library: it holds only what the module calls. Its
// simulator is a line console on loopback TCP: a person runs `nc -l 127.0.0.1 4500` (ConsolePort)
// before starting the module. Lines typed there:
//   menu <item text>          selects that item of the menu the module built (OnRecvEvent)
//   flightplan <path>         activates that flight plan file (OnRecvEventFilename)
//   set <variable>=<value>    sets a simulation variable, by its AddToDataDefinition name
// The console shows the menu after each change and each Text call; closing it quits the simulator.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE { INT32, FLOAT64, STRING256 }
    public enum SIMCONNECT_SIMOBJECT_TYPE { USER }
    public enum SIMCONNECT_TEXT_TYPE { PRINT_RED }

    public class SIMCONNECT_RECV { }
    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { }
    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { public uint dwException; }
    public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV { public uint uEventID; }
    public class SIMCONNECT_RECV_EVENT_FILENAME : SIMCONNECT_RECV_EVENT { public string szFileName; }
    public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public object[] dwData;
    }

    public class SimConnect : IDisposable
    {
        public const int ConsolePort = 4500;
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        // dwException of a MenuDeleteSubItem whose item is not in the menu.
        public const uint EXCEPTION_MENU_ITEM_NOT_FOUND = 1;

        public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
        public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
        public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
        public delegate void RecvEventFilenameEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME data);
        public delegate void RecvSimobjectDataBytypeEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data);

        public event RecvOpenEventHandler OnRecvOpen;
        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvExceptionEventHandler OnRecvException;
        public event RecvEventEventHandler OnRecvEvent;
        public event RecvEventFilenameEventHandler OnRecvEventFilename;
        public event RecvSimobjectDataBytypeEventHandler OnRecvSimobjectDataBytype;

        class MenuEntry
        {
            public string Text;
            public uint EventId;
            public List<MenuEntry> SubItems = new List<MenuEntry>();
        }

        class Variable
        {
            public string Name;
            public SIMCONNECT_DATATYPE Type;
        }

        static readonly MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);

        readonly object sync = new object();
        readonly TcpClient console;
        readonly StreamWriter writer;
        readonly Control window;
        readonly Message userMessage;
        readonly Queue<Action> messages = new Queue<Action>();
        readonly List<MenuEntry> menu = new List<MenuEntry>();
        readonly Dictionary<uint, List<Variable>> definitions = new Dictionary<uint, List<Variable>>();
        readonly Dictionary<uint, Type> structs = new Dictionary<uint, Type>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, uint> systemEvents = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        volatile bool disposed;

        /// <summary>
        /// hEventHandle and ConfigIndex are ignored here, and messages are signalled only through
        /// the window, unlike SimConnect, which also sets the given event handle when messages
        /// arrive and uses the config index to choose the connection.
        /// </summary>
        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            try
            {
                console = new TcpClient("127.0.0.1", ConsolePort);
            }
            catch (SocketException e)
            {
                throw new COMException("No simulator console on port " + ConsolePort + ": " + e.Message);
            }
            writer = new StreamWriter(console.GetStream()) { AutoFlush = true };
            window = Control.FromHandle(hWnd);
            userMessage = Message.Create(hWnd, (int)UserEventWin32, IntPtr.Zero, IntPtr.Zero);
            Show(szName + " connected");
            Post(() => OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN()));
            new Thread(ReadConsole) { IsBackground = true }.Start();
        }

        public void ReceiveMessage()
        {
            Action message;
            lock (sync)
            {
                if (messages.Count == 0) return;
                message = messages.Dequeue();
            }
            message();
        }

        public void Dispose()
        {
            disposed = true;
            console.Close();
        }

        /// <summary>
        /// UnitsName and fEpsilon are ignored, so a value typed with set is stored as given, unlike
        /// SimConnect, which converts each variable into the requested units.
        /// </summary>
        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            lock (sync)
            {
                List<Variable> definition;
                if (!definitions.TryGetValue(Id(DefineID), out definition))
                {
                    definition = definitions[Id(DefineID)] = new List<Variable>();
                }
                definition.Add(new Variable { Name = DatumName, Type = DatumType });
            }
        }

        public void RegisterDataDefineStruct<T>(Enum dwID)
        {
            lock (sync) structs[Id(dwID)] = typeof(T);
        }

        public void SubscribeToSystemEvent(Enum EventID, string SystemEventName)
        {
            lock (sync) systemEvents[SystemEventName] = Id(EventID);
        }

        /// <summary>
        /// Answers with a new instance of the struct registered for the definition, its fields filled
        /// in declaration order from the definition's variables.
        /// </summary>
        public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
        {
            if (disposed) throw new COMException("The connection is closed");
            object data;
            lock (sync)
            {
                // The radius and the object type are ignored and the answer always holds one
                // object, unlike SimConnect, which can send one message for each object found
                // within a nonzero radius.
                Type structType = structs[Id(DefineID)];
                List<Variable> definition = definitions[Id(DefineID)];
                FieldInfo[] fields = structType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .OrderBy(f => f.MetadataToken).ToArray();
                data = Activator.CreateInstance(structType);
                for (int i = 0; i < fields.Length && i < definition.Count; i++)
                {
                    object value;
                    // A variable never set from the console gives 0, 0.0 or an empty string here,
                    // unlike the simulator, which reports the variable's current value.
                    fields[i].SetValue(data, values.TryGetValue(definition[i].Name, out value) ? value : ToValue(definition[i].Type, null));
                }
            }
            uint request = Id(RequestID);
            Post(() => OnRecvSimobjectDataBytype?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE { dwRequestID = request, dwData = new[] { data } }));
        }

        /// <summary>
        /// dwData is dropped and SIMCONNECT_RECV_EVENT here has no dwData field, unlike SimConnect,
        /// whose event records carry it.
        /// </summary>
        public void MenuAddItem(string szMenuItem, Enum MenuEventID, uint dwData)
        {
            lock (sync) menu.Add(new MenuEntry { Text = szMenuItem, EventId = Id(MenuEventID) });
            ShowMenu();
        }

        public void MenuAddSubItem(Enum MenuEventID, string szMenuItem, Enum SubMenuEventID, uint dwData)
        {
            lock (sync) menu.First(m => m.EventId == Id(MenuEventID)).SubItems.Add(new MenuEntry { Text = szMenuItem, EventId = Id(SubMenuEventID) });
            ShowMenu();
        }

        public void MenuDeleteSubItem(Enum MenuEventID, Enum SubMenuEventID)
        {
            int removed;
            lock (sync) removed = menu.Where(m => m.EventId == Id(MenuEventID)).Sum(m => m.SubItems.RemoveAll(s => s.EventId == Id(SubMenuEventID)));
            if (removed == 0)
            {
                Post(() => OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION { dwException = EXCEPTION_MENU_ITEM_NOT_FOUND }));
            }
            else
            {
                ShowMenu();
            }
        }

        public void Text(SIMCONNECT_TEXT_TYPE type, float fTimeSeconds, Enum EventID, object pDataSet)
        {
            // The text becomes one console line and fTimeSeconds is only printed, unlike
            // SimConnect, which shows the text in the simulator for that many seconds.
            Show("text " + type + " " + fTimeSeconds.ToString(CultureInfo.InvariantCulture) + "s: " + pDataSet);
        }

        static uint Id(Enum id)
        {
            return Convert.ToUInt32(id);
        }

        static object ToValue(SIMCONNECT_DATATYPE type, string value)
        {
            switch (type)
            {
                case SIMCONNECT_DATATYPE.INT32: return value == null ? 0 : int.Parse(value, CultureInfo.InvariantCulture);
                case SIMCONNECT_DATATYPE.FLOAT64: return value == null ? 0.0 : double.Parse(value, CultureInfo.InvariantCulture);
                default: return value ?? "";
            }
        }

        /// <summary>
        /// Queues a message and posts the user message to the window, whose DefWndProc then calls
        /// ReceiveMessage on its own thread. Mono has no PostMessage, so the window's WndProc is
        /// reached through BeginInvoke.
        /// </summary>
        void Post(Action message)
        {
            lock (sync) messages.Enqueue(message);
            try
            {
                window.BeginInvoke((MethodInvoker)(() => wndProc.Invoke(window, new object[] { userMessage })));
            }
            catch (InvalidOperationException)
            {
                // The window is gone: nobody is left to receive.
            }
        }

        void ReadConsole()
        {
            try
            {
                StreamReader reader = new StreamReader(console.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Command(line.Trim());
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            if (!disposed) Post(() => OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV()));
        }

        void Command(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "menu":
                    MenuEntry item;
                    lock (sync) item = menu.SelectMany(m => new[] { m }.Concat(m.SubItems))
                        .FirstOrDefault(m => m.Text.Equals(argument, StringComparison.OrdinalIgnoreCase));
                    if (item == null) Show("No menu item: " + argument);
                    else Post(() => OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = item.EventId }));
                    break;
                case "flightplan":
                    uint eventId;
                    bool subscribed;
                    lock (sync) subscribed = systemEvents.TryGetValue("FlightPlanActivated", out eventId);
                    if (!subscribed) Show("Nothing subscribed to FlightPlanActivated");
                    else Post(() => OnRecvEventFilename?.Invoke(this, new SIMCONNECT_RECV_EVENT_FILENAME { uEventID = eventId, szFileName = argument }));
                    break;
                case "set":
                    Set(argument);
                    break;
                default:
                    Show("Unknown command. Use: menu <item text> | flightplan <path> | set <variable>=<value>");
                    break;
            }
        }

        void Set(string assignment)
        {
            int equals = assignment.IndexOf('=');
            string name = equals < 0 ? assignment : assignment.Substring(0, equals).Trim();
            lock (sync)
            {
                Variable variable = definitions.Values.SelectMany(d => d)
                    .FirstOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (variable == null || equals < 0)
                {
                    Show("Unknown variable: " + name + " (use set <variable>=<value>)");
                    return;
                }
                string value = assignment.Substring(equals + 1).Trim();
                try
                {
                    values[variable.Name] = ToValue(variable.Type, value);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    Show("Not a " + variable.Type + " value: " + value);
                }
            }
        }

        void ShowMenu()
        {
            lock (sync) Show("menu: " + string.Join("; ", menu.Select(m => m.Text + " > " + string.Join(" | ", m.SubItems.Select(s => s.Text)))));
        }

        void Show(string line)
        {
            lock (writer)
            {
                try
                {
                    writer.WriteLine(line);
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }
    }
}
