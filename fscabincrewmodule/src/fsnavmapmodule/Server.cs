using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace fsnavmapmodule
{
    /// <summary>
    /// The TCP server that the map app connects to over the LAN. Each message is one line of
    /// ';'-separated fields, with numbers in the calling thread's culture.
    /// </summary>
    public class Server
    {
        public const int PORT = 5555;

        private TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        public void startListening()
        {
            lock (clients)
            {
                listener = new TcpListener(IPAddress.Any, PORT);
                listener.Start();
                listener.BeginAcceptTcpClient(acceptClient, listener);
            }
        }

        private void acceptClient(IAsyncResult result)
        {
            TcpListener source = (TcpListener)result.AsyncState;
            try
            {
                TcpClient client = source.EndAcceptTcpClient(result);
                lock (clients)
                {
                    // A client accepted while shutdown ran is not kept.
                    if (source != listener)
                    {
                        client.Close();
                        return;
                    }
                    clients.Add(client);
                }
                source.BeginAcceptTcpClient(acceptClient, source);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// STATUS;title;latitude;longitude;altitude;airspeed;heading in degrees;parking brake;seatbelts;on ground
        /// </summary>
        public void sendStatus(FlightData data)
        {
            send(string.Join(";", "STATUS", data.title, data.latitude, data.longitude, data.altitude, data.airspeed,
                data.heading * 180 / Math.PI, data.parkingBrake, data.seatbelts, data.onGround) + "\n");
        }

        /// <summary>
        /// FLIGHTPLAN;departure;destination;number of waypoints, then one
        /// WAYPOINT;ident;type;latitude;longitude;altitude for each waypoint, in order.
        /// </summary>
        public void sendFlightPlan(FlightPlan plan)
        {
            StringBuilder lines = new StringBuilder();
            lines.Append(string.Join(";", "FLIGHTPLAN", plan.departure, plan.destination, plan.waypoints.Count)).Append('\n');
            foreach (FlightPlan.Waypoint waypoint in plan.waypoints)
            {
                lines.Append(string.Join(";", "WAYPOINT", waypoint.ident, waypoint.type, waypoint.latitude, waypoint.longitude, waypoint.altitude)).Append('\n');
            }
            send(lines.ToString());
        }

        private void send(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            lock (clients)
            {
                foreach (TcpClient client in clients.ToArray())
                {
                    try
                    {
                        client.GetStream().Write(bytes, 0, bytes.Length);
                    }
                    catch (Exception e) when (e is IOException || e is InvalidOperationException)
                    {
                        // The client went away; the others still get their message.
                        client.Close();
                        clients.Remove(client);
                    }
                }
            }
        }

        /// <summary>
        /// Closes the listener and every client. Harmless when nothing listens.
        /// </summary>
        public void shutdown()
        {
            lock (clients)
            {
                if (listener != null)
                {
                    listener.Stop();
                    listener = null;
                }
                foreach (TcpClient client in clients)
                {
                    client.Close();
                }
                clients.Clear();
            }
        }
    }
}
