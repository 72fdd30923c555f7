using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;

namespace fsnavmapmodule
{
    /// <summary>
    /// The flight plan of a simulator .PLN file: departure, destination and the waypoints in file
    /// order.
    /// </summary>
    public class FlightPlan
    {
        public class Waypoint
        {
            public string ident;
            public string type;
            // Decimal degrees, negative to the south and west.
            public double latitude;
            public double longitude;
            // Feet.
            public double altitude;
        }

        // One coordinate of a WorldPosition, such as N41° 17' 49.06"
        private static readonly Regex coordinate = new Regex(@"^\s*([NSEW])\s*(\d+)\D+(\d+)\D+([\d.]+)");

        public readonly string departure;
        public readonly string destination;
        public readonly List<Waypoint> waypoints = new List<Waypoint>();

        public FlightPlan(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(fileName);
            XmlNode plan = doc.SelectSingleNode("/SimBase.Document/FlightPlan.FlightPlan");
            departure = plan.SelectSingleNode("DepartureID")?.InnerText;
            destination = plan.SelectSingleNode("DestinationID")?.InnerText;
            foreach (XmlElement node in plan.SelectNodes("ATCWaypoint"))
            {
                // Latitude, longitude and altitude, e.g. N41° 17' 49.06",E2° 4' 42.23",+000014.00
                string[] position = node.SelectSingleNode("WorldPosition").InnerText.Split(',');
                waypoints.Add(new Waypoint
                {
                    // User waypoints have no ICAO element, only their id.
                    ident = node.SelectSingleNode("ICAO/ICAOIdent")?.InnerText ?? node.GetAttribute("id"),
                    type = node.SelectSingleNode("ATCWaypointType")?.InnerText,
                    latitude = degrees(position[0]),
                    longitude = degrees(position[1]),
                    altitude = double.Parse(position[2], CultureInfo.InvariantCulture)
                });
            }
        }

        private static double degrees(string text)
        {
            Match match = coordinate.Match(text);
            if (!match.Success)
            {
                throw new FormatException("Not a coordinate: " + text);
            }
            double value = int.Parse(match.Groups[2].Value) + int.Parse(match.Groups[3].Value) / 60.0
                + double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) / 3600;
            return match.Groups[1].Value == "S" || match.Groups[1].Value == "W" ? -value : value;
        }
    }
}
