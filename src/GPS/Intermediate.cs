using System;
using System.Text;
using System.IO;

namespace Zentevo.Tools.GPS
{
    /// <summary>
    /// intermediate file: a list of poi, one per line, tab separated:
    ///
    /// Name of Place	latitude	longitude
    ///
    /// The name may be omitted. Lines starting with '#' are comments.
    /// </summary>
    class Intermediate : IDisposable
    {
        private Place _place;
        public Place Place
        {
            get { return _place; }
        }

        private StreamReader reader = null;
        public Intermediate(string intFileName)
        {
            // Encoding.Default is the system ANSI code page, the same encoding the intermediate
            // writers use.
            this.reader = new StreamReader(intFileName, Encoding.Default);
        }

        /// <summary>
        /// Reads the first available place into Place property.
        /// This method returns false if no more place is available. (EOF)
        /// </summary>
        /// <returns>true if a valid place was found, false otherwise</returns>
        public bool ReadPlace()
        {
            string line = null;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == string.Empty || line == "\n" || line == "\r\n")
                    continue;
                if (line[0] == '#')
                    continue; // comment
                // Trim has already removed a leading tab, so a line with an empty name ends up
                // with two tokens and is read by the nameless branch.
                string[] tokens = line.Split('\t');
                if (tokens.Length == 3)
                {
                    _place = new Place();
                    _place.name = tokens[0];
                    // Coordinates here are plain integers in the same hundred-thousandths units,
                    // not decimal degrees. Text that is not an integer throws.
                    _place.latitude = System.Convert.ToInt32(tokens[1]);
                    _place.longitude = System.Convert.ToInt32(tokens[2]);
                }
                else if (tokens.Length == 2)
                {
                    _place = new Place();
                    _place.name = string.Empty;
                    _place.latitude = System.Convert.ToInt32(tokens[0]);
                    _place.longitude = System.Convert.ToInt32(tokens[1]);
                }
                else
                    throw new Exception("Invalid intermediate file");
                
                // Returns after the first data line. Any line with other than two or three
                // tab-separated fields stops the read with an exception.
                return true;
            }
            return false; // eof
        }

        /// <summary>
        /// Closes reader
        /// </summary>
        public void Close()
        {
            this.reader.Close();
        }

        /// <summary>
        /// Closes reader, so that a using statement closes it on an exception too
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }
}
