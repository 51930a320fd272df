/*
 * Reads and writes KML point files with XmlDocument, finding elements through the prefix "ge"
 * bound to the namespace of the instance or call. Readers find Placemark elements either directly
 * under the root or inside a first Folder. _read_place turns each one into a Place whose
 * coordinates GpsCalculator scales to integers. Writers build the same shape, with _write_place
 * adding a Placemark that has a name, an optional icon style and a "longitude,latitude,0" point.
 * The static pair converts to and from the tab-separated file that Intermediate reads, the same
 * file Itinerary reads and writes.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using Zentevo.Tools.GPS;

namespace Zentevo.Tools.Google
{
    /// <summary>
    /// Represents a KML (or garmin) poi file (aka Placemark *yummy*)
    /// </summary>
    public class Placemark
    {
        /// <summary>
        /// The file every instance method loads or saves, and the namespace URI bound to "ge" for
        /// queries and given to every element written.
        /// </summary>
        private string _kmlFileName;
        private string _ns;

        // Delegate for kml to plain text dump
        public delegate void DumpMethod(string line);

        /// <summary>
        /// Placemark Constructor
        /// </summary>
        /// <param name="kmlFileName">file name</param>
        /// <param name="ns">file namespace</param>
        public Placemark(string kmlFileName, string ns)
        {
            this._kmlFileName = kmlFileName;
            this._ns = ns;
        }

        /// <summary>
        /// Placemark Constructor
        /// </summary>
        /// <param name="kmlFileName">file name</param>
        public Placemark(string kmlFileName) : this(kmlFileName, "http://earth.google.com/kml/2.0")
        {
        }

        /// <summary>
        /// Validate _kmlFileName
        /// </summary>
        /// <returns>bool</returns>
        public static bool Validate(string kmlFileName)
        {
            if (!File.Exists(kmlFileName))
                return false;

            return false;
        }

        /// <summary>
        /// Reads a place from a &lt;Placemark&gt; node
        /// </summary>
        private static Place _read_place(XmlNode placemark, XmlNamespaceManager nsmgr)
        {
            // A null node, such as a Folder with no Placemark child, throws here, and so does any
            // other element; the name check ignores case but not a prefix.
            if (placemark == null)
                throw new Exception("No <Placemark> found.");
            if (string.Compare(placemark.Name, "Placemark", true) != 0)
                throw new Exception(string.Format("Invalid element: <{0}> (should be <Placemark>)", placemark.Name));

            // Using XmlDocument to read element easily

            // <name>
            XmlNode node_name = placemark.SelectSingleNode("ge:name", nsmgr);
            // Only the first name child counts; SelectSingleNode returns null when the element is
            // absent or lies in a namespace other than the one bound to ge.
            if (node_name == null)
                throw new Exception("Element <name> not found (maybe using wrong namespace or file is corrupt.");

            // <coordinates>
            XmlNode node_coordinates = placemark.SelectSingleNode("ge:Point/ge:coordinates", nsmgr);
            if (node_coordinates == null)
                throw new Exception("Element <coordinates> not found (maybe using wrong namespace or file is corrupt.");
            // The text must split into exactly three parts: "2.35222,48.85661,0" passes, while
            // "2.35222,48.85661" with no altitude, or a list of several points, throws.
            char[] splitter = {','};
            string[] lnglat_alt = node_coordinates.InnerText.Split(splitter);
            if (lnglat_alt.Length != 3)
                throw new Exception("Element <coordinates> contains invalid value(s). (expected: longitude,latitude,altitude)");
            
            Place place = new Place();
            place.name = node_name.InnerText;
            // KML puts longitude before latitude; the altitude part serves only the count check
            // and is then dropped.
            place.longitude = GpsCalculator.ToInt32(GpsCalculator.Format.WGS84, lnglat_alt[0]);
            place.latitude  = GpsCalculator.ToInt32(GpsCalculator.Format.WGS84, lnglat_alt[1]);

            return place;
        }

        /// <summary>
        /// Gets the first place in file
        /// </summary>
        /// <returns>Place</returns>
        public Place GetSinglePlace()
        {
            // Expects the root's very first child to be the Placemark itself; a Folder or even an
            // XML comment in that position makes _read_place throw, unlike GetFirstPlace.
            XmlDocument kml = new XmlDocument();
            kml.Load(this._kmlFileName);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(kml.NameTable);
            nsmgr.AddNamespace("ge", this._ns);

            XmlNode placemark = kml.DocumentElement.FirstChild;

            return _read_place(placemark, nsmgr);
        }

        /// <summary>
        /// Gets the first place in file
        /// </summary>
        /// <returns>Place</returns>
        public Place GetFirstPlace()
        {
            XmlDocument kml = new XmlDocument();
            kml.Load(this._kmlFileName);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(kml.NameTable);
            nsmgr.AddNamespace("ge", this._ns);

            // The root's first child is the first place when it is a Placemark itself, as Dump
            // decides; otherwise it is a container such as a Folder and its first Placemark is
            // taken. If there is none, _read_place throws.
            XmlNode placemark = kml.DocumentElement.FirstChild;
            // This test is case-sensitive and uses the qualified name, so a prefixed
            // "ge:Placemark" is treated as a container.
            if (placemark.Name != "Placemark")
                placemark = placemark.SelectSingleNode("ge:Placemark", nsmgr);

            return _read_place(placemark, nsmgr);
        }

        /// <summary>
        /// One icon choice for _write_style: Name is matched against the requested symbol, HRef
        /// names the palette image, and X, Y, W and H fill the Icon's x, y, w and h elements.
        /// </summary>
        private struct Symbol
        {
            public string Name;
            public int X;
            public int Y;
            public int W;
            public int H;
            public string HRef;

            public Symbol(string name, int x, int y, int w, int h, string href)
            {
                this.Name = name;
                this.X = x;
                this.Y = y;
                this.W = w;
                this.H = h;
                this.HRef = href;
            }
        }

        /// <summary>
        /// Always appends Style/IconStyle/Icon under node and lets the symbol text pick the Icon's
        /// contents. A table name such as "Flag" yields the palette-4 href with x 160, y 128, w 32
        /// and h 32, while any other text, for example an image path, becomes the href alone.
        /// </summary>
        private static void _write_style(XmlDocument xmldoc, XmlNode node, string ns, string symbolInfo)
        {
            // <Style>
            XmlNode node_style = xmldoc.CreateNode(XmlNodeType.Element, "Style", ns);
            node.AppendChild(node_style);

            // <IconStyle>
            XmlNode node_iconstyle = xmldoc.CreateNode(XmlNodeType.Element, "IconStyle", ns);
            node_style.AppendChild(node_iconstyle);

            // <Icon>
            bool found = false;
            XmlNode node_icon = xmldoc.CreateNode(XmlNodeType.Element, "Icon", ns);
            node_iconstyle.AppendChild(node_icon);

            Symbol[] symbols =
            {
                new Symbol("Building",  160, 160, 32, 32, "root://icons/palette-3.png"),
                new Symbol("GreenCar",  192,  32, 32, 32, "root://icons/palette-4.png"),
                new Symbol("RedCar",    224, 224, 32, 32, "root://icons/palette-4.png"),
                new Symbol("YellowCar", 224, 160, 32, 32, "root://icons/palette-4.png"),
                new Symbol("Flag",      160, 128, 32, 32, "root://icons/palette-4.png"),
                new Symbol("Info",       96,  96, 32, 32, "root://icons/palette-3.png"),
                new Symbol("Pin",       224,   0, 32, 32, "root://icons/palette-3.png"),
            };
            // Matching is exact and case-sensitive, so "flag" falls through to the href-only
            // branch; the table names are distinct, so at most one entry is written.
            foreach (Symbol symbol in symbols)
            {
                if (symbol.Name != symbolInfo)
                    continue;

                // <href>
                XmlNode node_href = xmldoc.CreateNode(XmlNodeType.Element, "href", ns);
                node_href.InnerText = symbol.HRef;
                node_icon.AppendChild(node_href);

                // <x>
                XmlNode node_x = xmldoc.CreateNode(XmlNodeType.Element, "x", ns);
                node_x.InnerText = symbol.X.ToString();
                node_icon.AppendChild(node_x);

                // <y>
                XmlNode node_y = xmldoc.CreateNode(XmlNodeType.Element, "y", ns);
                node_y.InnerText = symbol.Y.ToString();
                node_icon.AppendChild(node_y);

                // <w>
                XmlNode node_w = xmldoc.CreateNode(XmlNodeType.Element, "w", ns);
                node_w.InnerText = symbol.W.ToString();
                node_icon.AppendChild(node_w);

                // <h>
                XmlNode node_h = xmldoc.CreateNode(XmlNodeType.Element, "h", ns);
                node_h.InnerText = symbol.H.ToString();
                node_icon.AppendChild(node_h);

                found = true;
            }
            if (!found) // assume href only
            {
                // <href>
                XmlNode node_href = xmldoc.CreateNode(XmlNodeType.Element, "href", ns);
                node_href.InnerText = symbolInfo;
                node_icon.AppendChild(node_href);
            }
        }

        /// <summary>
        /// Appends one Placemark to node with its children in the order name, optional Style,
        /// Point; an empty symbolInfo skips the Style.
        /// </summary>
        private static void _write_place(XmlDocument xmldoc, XmlNode node, string ns, string symbolInfo, Place place)
        {
            // <Placemark>
            XmlNode node_placemark = xmldoc.CreateNode(XmlNodeType.Element, "Placemark", ns);
            node.AppendChild(node_placemark);

            // <name>
            XmlNode node_name = xmldoc.CreateNode(XmlNodeType.Element, "name", ns);
            node_name.InnerText = place.name;
            node_placemark.AppendChild(node_name);

            // <Style>
            if (symbolInfo != string.Empty)
                _write_style(xmldoc, node_placemark, ns, symbolInfo);

            // <Point>
            XmlNode node_point = xmldoc.CreateNode(XmlNodeType.Element, "Point", ns);
            node_placemark.AppendChild(node_point);

            // <coordinates>
            XmlNode node_coordinates = xmldoc.CreateNode(XmlNodeType.Element, "coordinates", ns);
            // Coordinates are written longitude first with altitude 0: longitude 235222 and
            // latitude 4885661 give "2.35222,48.85661,0", which _read_place parses back to the
            // same integers.
            node_coordinates.InnerText = string.Format("{0},{1},0",
                                                       GpsCalculator.ToString(GpsCalculator.Format.WGS84, place.longitude),
                                                       GpsCalculator.ToString(GpsCalculator.Format.WGS84, place.latitude));
            node_point.AppendChild(node_coordinates);
        }

        /// <summary>
        /// Writes the kml file with the one place directly under the root, as GetSinglePlace reads it
        /// </summary>
        /// <param name="poi">Place</param>
        public void WriteSinglePlace(Place poi)
        {
            // The root is created in _ns with no prefix, so its children inherit that default
            // namespace, and the readers' ge queries match when the same namespace is used. Saving
            // replaces any existing file.
            XmlDocument kml = new XmlDocument();

            // <kml>
            XmlNode node_kml = kml.CreateNode(XmlNodeType.Element, "kml", this._ns);
            kml.AppendChild(node_kml);

            // <Placemark> without <Style>
            _write_place(kml, node_kml, this._ns, string.Empty, poi);

            // Save built file
            kml.Save(this._kmlFileName);
        }

        /// <summary>
        /// Dump kml file as plain text using provided DumpMethod
        /// </summary>
        /// <param name="dumpMethod">DumpMethod (delegate)</param>
        public void Dump(DumpMethod dumpMethod)
        {
            // Only two layouts pass. If the root's first child is a Folder, its direct Placemark
            // children are listed; if it is a Placemark, every Placemark child of the root is
            // listed. Lines carry the raw scaled integers, latitude first, e.g. "Tower; 4885661;
            // 235222". A bad Placemark throws after earlier lines have already reached dumpMethod.
            XmlDocument kml = new XmlDocument();
            kml.Load(this._kmlFileName);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(kml.NameTable);
            nsmgr.AddNamespace("ge", this._ns);

            XmlNodeList placemarks;
            // Only the first child decides, and only its own Placemark children are searched, so
            // nested or later Folders are ignored.
            if (kml.DocumentElement.FirstChild.Name == "Folder")
                placemarks = kml.DocumentElement.FirstChild.SelectNodes("ge:Placemark", nsmgr);
            else if (kml.DocumentElement.FirstChild.Name == "Placemark")
                placemarks = kml.DocumentElement.SelectNodes("ge:Placemark", nsmgr);
            else throw new Exception("Invalid KML file.");

            foreach (XmlNode placemark in placemarks)
            {
                Place place = _read_place(placemark, nsmgr);

                dumpMethod(place.name + "; " + place.latitude + "; " + place.longitude);
            }
        }

        /// <summary>
        /// Dumps xml file into intermediate file
        /// </summary>
        /// <param name="srcFileName"></param>
        /// <param name="intFileName"></param>
        /// <param name="ns"></param>
        public static void DumpIntermediateFile(string srcFileName, string intFileName, string ns)
        {
            // Uses the same layout choice as Dump before the output file is opened, so an
            // unrecognised layout throws without creating or truncating intFileName.
            XmlDocument kml = new XmlDocument();
            kml.Load(srcFileName);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(kml.NameTable);
            nsmgr.AddNamespace("ge", ns);

            XmlNodeList placemarks;
            if (kml.DocumentElement.FirstChild.Name == "Folder")
                placemarks = kml.DocumentElement.FirstChild.SelectNodes("ge:Placemark", nsmgr);
            else if (kml.DocumentElement.FirstChild.Name == "Placemark")
                placemarks = kml.DocumentElement.SelectNodes("ge:Placemark", nsmgr);
            else throw new Exception("Invalid KML file.");

            StreamWriter writer = null;
            try
            {
                writer = new StreamWriter(intFileName, false, Encoding.Default);
                // The header starts with '#', which Intermediate.ReadPlace skips as a comment.
                writer.WriteLine("# Intermediate poi file created by " + typeof(Placemark).ToString() + " - www.poitools.example");

                foreach (XmlNode placemark in placemarks)
                {
                    Place place = _read_place(placemark, nsmgr);

                    // Each record becomes name, latitude and longitude separated by tabs, the
                    // three-token form ReadPlace expects. An empty name leaves a leading tab that
                    // ReadPlace trims away, so that line goes through the two-token branch with
                    // the same empty name. A name containing a tab would add tokens and make
                    // ReadPlace throw.
                    writer.WriteLine(place.name + "\t" + place.latitude.ToString() + "\t" + place.longitude.ToString());
                }

                writer.Flush();
            }
            finally
            {
                // A failing Placemark leaves the lines written so far; the finally block still
                // closes the writer so the file is not held open.
                if (writer != null)
                    writer.Close();
            }
        }

        /// <summary>
        /// Builds a complete KML/Garmin POI file from an intermediate file
        /// </summary>
        /// <param name="intFileName"></param>
        /// <param name="dstFileName"></param>
        /// <param name="ns"></param>
        /// <param name="symbol"></param>
        public static void FromIntermediateFile(string intFileName, string dstFileName, string ns, string symbol)
        {
            // Builds the Folder layout that Dump, DumpIntermediateFile and GetFirstPlace read,
            // naming the folder after dstFileName without its extension, e.g. "poi/paris.kml"
            // gives "paris". Every place gets the same symbol, and an empty symbol writes no
            // Style.
            XmlDocument kml = new XmlDocument();

            // <kml>
            XmlNode node_kml = kml.CreateNode(XmlNodeType.Element, "kml", ns);
            kml.AppendChild(node_kml);

            // <Folder>
            XmlNode node_folder = kml.CreateNode(XmlNodeType.Element, "Folder", ns);
            node_kml.AppendChild(node_folder);

            // <name>
            XmlNode node_name = kml.CreateNode(XmlNodeType.Element, "name", ns);
            node_name.InnerText = Path.GetFileNameWithoutExtension(dstFileName);
            node_folder.AppendChild(node_name);

            // <open>
            XmlNode node_open = kml.CreateNode(XmlNodeType.Element, "open", ns);
            // Setting open to 1 asks viewers to show the folder expanded.
            node_open.InnerText = "1";
            node_folder.AppendChild(node_open);

            // Reads intermediate file
            using Intermediate intermediate = new Intermediate(intFileName);
            // The whole document is built in memory and saved only after the last record, so an
            // unparsable intermediate line throws before dstFileName is touched.
            while (intermediate.ReadPlace())
                _write_place(kml, node_folder, ns, symbol, intermediate.Place);
            intermediate.Close();

            // Save built file
            kml.Save(dstFileName);
        }
    }
}
