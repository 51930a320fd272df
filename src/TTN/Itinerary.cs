/*
 * Reads and writes itinerary files made of pipe-separated lines "longitude|latitude|name|flags|",
 * each a route point with an integer role flag. _read_Place consumes one line per call and returns
 * an empty Place at end of file, which every reading loop uses as its stop condition. GetPlace
 * scans for the first line with a given flag, and Dump lists every line. The static pair converts
 * to and from the tab-separated intermediate file, assigning departure and destination roles by
 * position when building an itinerary.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using Zentevo.Tools.GPS;

namespace Zentevo.Tools.TTN
{
    /// <summary>
    /// Itinerary file: an index list of poi composed like so:
    /// 
    /// +----------+----------+----------------------------------+-------+
    /// | 0        | 1        | N - 2                            | N - 1 |
    /// +----------+----------+----------------------------------+-------+
    /// | Departue | Next POI | Next POI                         | Next  |
    /// +----------+----------+----------------------------------+-------+
    /// 
    /// Each item has this following format:
    /// 
    /// longitude|latitude|Name of the place|flags|
    /// </summary>
    public class Itinerary
    {
        private string _itnFileName = null;

        // "Flag" enumeration constant value mapping with TomTom itinerary file
        protected enum Flag
        {
            /// <summary>
            /// Flags are compared as whole values with ==, never bit by bit, so Destination's 3
            /// matches only a stored 3.
            /// </summary>
            None        = 0,
            Enabled     = 0x01,
            StopOver    = 0x02,
            Destination = 0x03,
            Depature     = 0x04,
        }

        // Delegate for itinerary to plain text dump
        public delegate void DumpMethod(string line);

        public Itinerary(string itnFileName)
        {
            this._itnFileName = itnFileName;
        }

        /// <summary>
        /// Validates _itnFileName
        /// </summary>
        /// <returns>bool</returns>
        public static bool Validate(string itnFileName)
        {
            // Only existence is checked; the contents are not parsed.
            if (!File.Exists(itnFileName))
                return false;

           return true;
        }
        /// <summary>
        /// The fields follow the line's order, longitude before latitude, and the trailing '|'
        /// makes a fifth, empty token that is ignored. "235222|4885661|Tower|4|" gives longitude
        /// 235222, latitude 4885661, name Tower and flag Depature. A blank or short line throws
        /// instead of being skipped, and a flag number outside the enum is kept as is.
        /// </summary>
        private static Place _read_Place(StreamReader reader, out Itinerary.Flag flag)
        {
            flag = Flag.None;
            Place place = new Place();
            place.latitude = 0;
            place.longitude = 0;
            place.name = null;

            string line = reader.ReadLine();
            if (line != null)
            {
                string[] tokens;
                tokens = line.Split('|');
                place.longitude = int.Parse(tokens[0]);
                place.latitude = int.Parse(tokens[1]);
                place.name = tokens[2];
                flag = (Flag)(int.Parse(tokens[3]));
            }
            
            return place;
        }

        private Place GetPlace(Itinerary.Flag searchFlag)
        {
            using FileStream fs = new FileStream(this._itnFileName,
                                                 FileMode.Open,
                                                 FileAccess.Read,
                                                 FileShare.Read);
            StreamReader reader = new StreamReader(fs, Encoding.Default);

            Place place;
            Itinerary.Flag flag;

            // If no line carries searchFlag, the loop runs to end of file and the returned Place
            // is the empty one, which callers can test with IsEmpty.
            while (!(place = _read_Place(reader, out flag)).IsEmpty)
            {
                if (flag == searchFlag)
                    break;
            }

            fs.Close();

            return place;
        }

        /// <summary>
        /// Gets the departure place in itinerary file
        /// </summary>
        /// <returns></returns>
        public Place GetDepaturePlace()
        {
            return GetPlace(Flag.Depature);
        }

        /// <summary>
        /// Gets the destination place in itinerary file
        /// </summary>
        /// <returns></returns>
        public Place GetDestinationPlace()
        {
            return GetPlace(Flag.Destination);
        }

        /// <summary>
        /// Dumps itinerary file to plain text using provided DumpMethod
        /// </summary>
        /// <param name="dumpMethod">DumpMethod (delegate)</param>
        public void Dump(DumpMethod dumpMethod)
        {
            using FileStream fs = new FileStream(this._itnFileName,
                                                 FileMode.Open,
                                                 FileAccess.Read,
                                                 FileShare.Read);
            StreamReader reader = new StreamReader(fs, Encoding.Default);

            Place place;
            Itinerary.Flag flag;

            while (!(place = _read_Place(reader, out flag)).IsEmpty)
            {
                // Output puts the role first and latitude before longitude, e.g. "Depature;
                // 4885661; 235222; Tower"; an undefined flag prints as its number.
                dumpMethod(string.Format("{0}; {1}; {2}; {3}", flag.ToString(), place.latitude, place.longitude, place.name));
            }

            fs.Close();
        }

        /// <summary>
        /// Writes latitude before longitude on each line, the order Intermediate.ReadPlace reads.
        /// The departure and destination records are surrounded by '#' comment lines and blank
        /// lines, which ReadPlace skips, so only the places survive a trip back through
        /// FromIntermediateFile, where roles are reassigned by position.
        /// </summary>
        public static void DumpIntermediateFile(string srcFileName, string intFileName)
        {
            using FileStream fs = new FileStream(srcFileName,
                                                 FileMode.Open,
                                                 FileAccess.Read,
                                                 FileShare.Read);
            StreamReader reader = new StreamReader(fs, Encoding.Default);

            Place place;
            Itinerary.Flag flag;
            using StreamWriter writer = new StreamWriter(intFileName, false, Encoding.Default);

            writer.WriteLine("# Intermediate poi file created by " + typeof(Itinerary).ToString() + " - www.poitools.example");
            writer.WriteLine(string.Empty);

            while (!(place = _read_Place(reader, out flag)).IsEmpty)
            {
                if (flag == Flag.Depature)
                    writer.WriteLine("# Depature");
                else if (flag == Flag.Destination)
                {
                    writer.WriteLine(string.Empty);
                    writer.WriteLine("# Destination");
                }
                writer.WriteLine(place.name + "\t" + place.latitude.ToString() + "\t" + place.longitude.ToString());
                if (flag == Flag.Depature)
                    writer.WriteLine(string.Empty);
            }

            writer.Flush();
            writer.Close();
            reader.Close();
            fs.Close();
        }

        private static void _write_Place(StreamWriter writer, Place place, Itinerary.Flag flag)
        {
            // A '|' ends every field, including the last: departure 235222, 4885661, "Tower"
            // writes "235222|4885661|Tower|4|" followed by a line feed.
            writer.Write(place.longitude + "|" + place.latitude + "|" + place.name + "|" + (int)flag + "|");
            writer.Write("\n"); // unix line endings
        }

        /// <summary>
        /// CreateNew makes this throw if dstFileName already exists, so an existing itinerary is
        /// never overwritten. All places are buffered first because the last one's role depends on
        /// the count: three places give Depature, Enabled, Destination; two give Depature,
        /// Destination; a single place is only Depature, since index 0 is tested first.
        /// </summary>
        public static void FromIntermediateFile(string intFileName, string dstFileName)
        {
            using Intermediate intermediate = new Intermediate(intFileName);

            using FileStream fs = new FileStream(dstFileName,
                                                 FileMode.CreateNew,
                                                 FileAccess.Write,
                                                 FileShare.Read);
            StreamWriter writer = new StreamWriter(fs, Encoding.Default);

            ArrayList places = new ArrayList();
            while (intermediate.ReadPlace())
                places.Add(intermediate.Place);

            for (int i = 0; i < places.Count; i++)
            {
                Flag flag;
                if (i == 0)
                    flag = Flag.Depature;
                else if (i == places.Count - 1)
                    flag = Flag.Destination;
                else
                    flag = Flag.Enabled;
                _write_Place(writer, (Place)places[i], flag);
            }

            // Closing the writer first flushes its buffered records into fs.
            writer.Close();
            fs.Close();

            intermediate.Close();
        }
    }
}
