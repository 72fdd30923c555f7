using System.Runtime.InteropServices;

namespace fsnavmapmodule
{
    /// <summary>
    /// The user aircraft's snapshot. SimConnect fills the fields in the order and with the types of
    /// the AddToDataDefinition calls in main.initDataRequest.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct FlightData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string title;
        public double latitude;
        public double longitude;
        public double altitude;
        public double airspeed;
        // Magnetic heading in radians.
        public double heading;
        public int parkingBrake;
        public int seatbelts;
        public int onGround;
    }
}
