/*
 * Drives the built command-line program end to end. Each test writes small ov2, kml or itn files
 * into a fresh temp folder, runs the program through dotnet with chosen arguments, and checks its
 * exit code, its standard output or the files it leaves behind. Run starts the process and
 * captures stdout, and RunOk also requires exit code 0. Simple, WriteOv2 and WriteKml build the
 * input files, either byte by byte or as text. Several tests chain commands, writing a file with
 * ss or cx and then reading it back with gs or dump, so the order of steps within a test matters.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Zentevo.PoiCmd.Tests
{
    /// <summary>
    /// Starts the built program with dotnet, as its users do, in a temp folder of its own.
    /// </summary>
    public class PoiCmdTests : IDisposable
    {
        /// <summary>
        /// Two KML namespace URIs. Files in the first are read without /kmns, while the second
        /// needs /kmns, as Kmns_sets_the_kml_namespace shows.
        /// </summary>
        const string Kml20 = "http://earth.google.com/kml/2.0";
        const string Kml21 = "http://earth.google.com/kml/2.1";

        /// <summary>
        /// Unique per instance. xUnit builds a new class instance for each test, so every test
        /// starts in an empty folder and equal file names never clash between tests.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "poicmd-" + Guid.NewGuid().ToString("N"));

        public PoiCmdTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // The recursive delete removes every file that the program and the helpers wrote
            // during the test.
            Directory.Delete(_dir, true);
        }

        string InDir(string name)
        {
            return Path.Combine(_dir, name);
        }

        /// <summary>
        /// Returns the exit code and hands back all of standard output. Standard error is not
        /// redirected, so text written there never reaches the assertions.
        /// </summary>
        int Run(out string output, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            // The dll is looked up next to the test assembly, so PoiCmd.dll must be present in the
            // test output folder.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PoiCmd.dll"));
            // ArgumentList passes each entry as exactly one argument, so a value containing a
            // space, such as /n:Eiffel Tower, stays whole.
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            // Relative file names in the arguments, like a.ov2, resolve inside this test's own
            // folder.
            info.WorkingDirectory = _dir;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            using (Process process = Process.Start(info))
            {
                // Reading stdout to the end before WaitForExit keeps the child process from
                // blocking on a full pipe buffer.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Fails the test on any non-zero exit code before the output is used.
        /// </summary>
        string RunOk(params string[] args)
        {
            string output;
            Assert.Equal(0, Run(out output, args));
            return output;
        }

        /// <summary>
        /// Writes one Simple record: type byte 2, a total length, then longitude and latitude as
        /// ints, the name, and a zero terminator. The length counts every byte: 1 type + 4 length +
        /// 4 + 4 coordinates + 1 terminator, which is 14 plus the name, so a 12-char name gives 26.
        /// </summary>
        static void Simple(BinaryWriter w, int lat, int lon, string name)
        {
            w.Write((byte)2);
            w.Write(name.Length + 14);
            w.Write(lon);
            w.Write(lat);
            // Each char is narrowed to its low byte, so 'ü' is written as one single byte and the
            // length from name.Length stays exact.
            foreach (char c in name)
                w.Write((byte)c);
            w.Write((byte)0);
        }

        /// <summary>
        /// Deleted, Skipper, two Simple records and an Extended one with two bytes after its id.
        /// </summary>
        string WriteOv2(string name)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(InDir(name))))
            {
                // Deleted record: type 0, length 10, and 5 filler bytes, making 1 + 4 + 5 = 10
                // bytes in all.
                w.Write((byte)0);
                w.Write(10);
                w.Write(new byte[5]);
                // Skipper record: type 1, an int field, then four ints. Dump prints each pair
                // swapped, so 229000, 4885000 comes out as 4885000; 229000.
                w.Write((byte)1);
                w.Write(123);
                foreach (int i in new int[] { 229000, 4885000, 230000, 4886000 })
                    w.Write(i);
                Simple(w, 4885661, 229450, "Eiffel Tower");
                Simple(w, 5251627, 1337770, "Brandenburg Gate");
                // Extended payload: name, NUL, id, NUL, then the two extra bytes. Dump joins the
                // first two as NAME=Harbour;ID=X42 and shows nothing of the trailing bytes.
                byte[] nameAndId = Encoding.ASCII.GetBytes("Harbour\0X42\0\0\0");
                w.Write((byte)3);
                // 13 = 1 type + 4 length + 4 + 4 coordinates; the payload already holds its own
                // terminators.
                w.Write(13 + nameAndId.Length);
                // Longitude 1234567 is written before latitude 4567890, and dump prints them in
                // the reverse order.
                w.Write(1234567);
                w.Write(4567890);
                w.Write(nameAndId);
            }
            return name;
        }

        string WriteKml(string name, string ns)
        {
            // Coordinates are written as longitude,latitude,altitude in degrees. The program
            // reports them times 100000, so 2.2945,48.85661 dumps as 4885661; 229450.
            File.WriteAllText(InDir(name), "<kml xmlns=\"" + ns + "\"><Folder><name>f</name>"
                + "<Placemark><name>Eiffel Tower</name><Point><coordinates>2.2945,48.85661,0</coordinates></Point></Placemark>"
                + "<Placemark><name>Gate</name><Point><coordinates>13.3777,52.51627,0</coordinates></Point></Placemark>"
                + "</Folder></kml>");
            return name;
        }

        [Fact]
        public void Help_and_global_switches()
        {
            string output;
            // With no arguments at all, the program prints its banner and usage and exits with 2.
            Assert.Equal(2, Run(out output));
            Assert.Contains("POICMD - Point Of Interest Command", output);
            Assert.Contains("dump <poifile>", output);

            // /? exits with 1; /nologo drops the banner line but the usage text still appears.
            Assert.Equal(1, Run(out output, "/nologo", "/?"));
            Assert.DoesNotContain("POICMD - Point Of Interest Command", output);
            Assert.Contains("cx <src> <dst>", output);

            // /valuesh and /disclaimer print the symbol names and the disclaimer and also exit
            // with 1.
            Assert.Equal(1, Run(out output, "/nologo", "/valuesh", "/disclaimer"));
            Assert.Contains("Building|GreenCar|RedCar|YellowCar|Flag|Info|", output);
            Assert.Contains("provided \"as is\"", output);

            // /errorlevel makes the program echo its return value. An unknown command and an
            // unknown switch both give 4.
            Assert.Equal(4, Run(out output, "/nologo", "/errorlevel", "bogus"));
            Assert.Contains("Unknown command: bogus", output);
            Assert.Contains("Return value: 4", output);

            Assert.Equal(4, Run(out output, "/nologo", "/bogus"));
            Assert.Contains("Unknown parameter: /bogus", output);
        }

        [Fact]
        public void Dump_lists_every_record_of_ov2_kml_and_itn()
        {
            // Records print in file order, Deleted and Skipper included. Every line ends with a
            // newline, hence the trailing empty string passed to Join.
            Assert.Equal(string.Join(Environment.NewLine,
                "DELETED",
                "SKIPPER; 4885000; 229000; 4886000; 230000",
                "SIMPLE; 4885661; 229450; Eiffel Tower",
                "SIMPLE; 5251627; 1337770; Brandenburg Gate",
                "EXTENDED; 4567890; 1234567; NAME=Harbour;ID=X42", ""),
                RunOk("/nologo", "dump", WriteOv2("a.ov2")));

            string kml = RunOk("/nologo", "dump", WriteKml("a.kml", Kml20));
            Assert.Contains("Eiffel Tower; 4885661; 229450" + Environment.NewLine + "Gate; 5251627; 1337770", kml);

            // ITN lines read longitude|latitude|name|flag|. A flag of 4 on the first line and 3 on
            // the last make dump label them Depature and Destination.
            File.WriteAllText(InDir("a.itn"), "229450|4885661|Eiffel Tower|4|\n1337770|5251627|Gate|3|\n");
            string itn = RunOk("/nologo", "dump", "a.itn");
            Assert.Contains("Depature; 4885661; 229450; Eiffel Tower" + Environment.NewLine + "Destination; 5251627; 1337770; Gate", itn);

            // /t:kmz is accepted as a value but answered with a message and exit code 0.
            Assert.Contains("KMZ is not supported", RunOk("/nologo", "dump", "a.itn", "/t:kmz"));
        }

        [Fact]
        public void Gs_gets_first_or_single_place()
        {
            WriteOv2("a.ov2");
            // The default mode passes over the Deleted and Skipper records and returns the first
            // Simple one.
            string first = RunOk("/nologo", "gs", "a.ov2");
            Assert.Contains("Name:      Eiffel Tower", first);
            Assert.Contains("Latitude:  4885661", first);
            Assert.Contains("Longitude: 229450", first);
            // single reads only the first record, which here is a Deleted one
            Assert.Contains("No POI in a.ov2", RunOk("/nologo", "gs", "a.ov2", "/m:single"));

            WriteKml("a.kml", Kml20);
            // /m:first gives the same place as the default.
            Assert.Contains("Name:      Eiffel Tower", RunOk("/nologo", "gs", "a.kml", "/m:first"));
        }

        [Fact]
        public void Ss_writes_a_single_place_and_o_replaces_it()
        {
            // ss creates the file with one Simple record, so gs /m:single finds a place because
            // that record comes first.
            RunOk("/nologo", "ss", "s.ov2", "/lat:4885661", "/lon:229450", "/n:Eiffel Tower");
            Assert.Contains("Name:      Eiffel Tower", RunOk("/nologo", "gs", "s.ov2", "/m:single"));

            // /o replaces the whole file rather than appending, so dump shows only the new record.
            // Values like -100 and 200 are stored as given.
            RunOk("/nologo", "ss", "s.ov2", "/lat:-100", "/lon:200", "/n:Other", "/o");
            Assert.Equal("SIMPLE; -100; 200; Other" + Environment.NewLine, RunOk("/nologo", "dump", "s.ov2"));
        }

        [Fact]
        public void Ss_writes_a_kml_that_gs_and_dump_read_back()
        {
            RunOk("/nologo", "ss", "p.kml", "/lat:5251627", "/lon:1337770", "/n:Brandenburger Tor");
            // Writing KML divides by 100000: 1337770 becomes 13.3777 and 5251627 becomes 52.51627.
            Assert.Contains("<coordinates>13.3777,52.51627,0</coordinates>", File.ReadAllText(InDir("p.kml")));
            string place = string.Join(Environment.NewLine,
                "Name:      Brandenburger Tor", "Latitude:  5251627", "Longitude: 1337770");
            Assert.Contains(place, RunOk("/nologo", "gs", "p.kml"));
            Assert.Contains(place, RunOk("/nologo", "gs", "p.kml", "/m:single"));
            Assert.Equal("Brandenburger Tor; 5251627; 1337770" + Environment.NewLine, RunOk("/nologo", "dump", "p.kml"));

            string output;
            // An existing destination without /o gives 11, even though /lat and /lon are missing
            // here.
            Assert.Equal(11, Run(out output, "/nologo", "ss", "p.kml", "/n:x"));
            RunOk("/nologo", "ss", "p.kml", "/lat:-100", "/lon:200", "/n:Other", "/o");
            Assert.Equal("Other; -100; 200" + Environment.NewLine, RunOk("/nologo", "dump", "p.kml"));
        }

        [Fact]
        public void Cx_converts_ov2_to_kml_to_itn_to_ov2()
        {
            WriteOv2("a.ov2");
            // The KML folder takes its name from the destination file without its extension.
            // Without /sym, the icon is palette-3 at x 224.
            RunOk("/nologo", "cx", "a.ov2", "b.kml");
            string kml = File.ReadAllText(InDir("b.kml"));
            Assert.Contains("<name>b</name>", kml);
            Assert.Contains("<href>root://icons/palette-3.png</href>", kml);
            Assert.Contains("<x>224</x>", kml);
            Assert.Contains("<coordinates>2.2945,48.85661,0</coordinates>", kml);

            // Each placemark becomes one ITN line, flagged 4 for the first, 1 in between and 3 for
            // the last. The Extended record's joined text travels through KML as a plain name.
            RunOk("/nologo", "cx", "b.kml", "c.itn");
            Assert.Equal("229450|4885661|Eiffel Tower|4|\n1337770|5251627|Brandenburg Gate|1|\n"
                + "1234567|4567890|NAME=Harbour;ID=X42|3|\n", File.ReadAllText(InDir("c.itn")));

            // Converting back to OV2 yields Simple records only, so the Extended place returns as
            // a Simple one named with the joined text.
            RunOk("/nologo", "cx", "c.itn", "d.ov2");
            Assert.Equal(string.Join(Environment.NewLine,
                "SIMPLE; 4885661; 229450; Eiffel Tower",
                "SIMPLE; 5251627; 1337770; Brandenburg Gate",
                "SIMPLE; 4567890; 1234567; NAME=Harbour;ID=X42", ""),
                RunOk("/nologo", "dump", "d.ov2"));
            // No c.itn.temp working file is left behind after the conversion.
            Assert.False(File.Exists(InDir("c.itn.temp")));

            // /o keeps the destination when a type is unsupported, and reads a source before replacing it
            string output;
            File.WriteAllText(InDir("notes.txt"), "keep");
            // A .txt destination is not a supported type, so notes.txt keeps its content even with
            // /o.
            Run(out output, "/nologo", "cx", "a.ov2", "notes.txt", "/o");
            Assert.Equal("keep", File.ReadAllText(InDir("notes.txt")));
            // A .txt source is rejected with a /src message.
            Run(out output, "/nologo", "cx", "notes.txt", "b.kml", "/o");
            Assert.Contains("Invalid command parameter value: /src:txt", output);
            // Source and destination are the same file here. The placemarks survive (checked
            // below), so the source is read in full before it is replaced.
            RunOk("/nologo", "cx", "b.kml", "b.kml", "/o", "/sym:Flag");
            Assert.Contains("<x>160</x>", File.ReadAllText(InDir("b.kml")));
            Assert.Contains("Gate; 5251627; 1337770", RunOk("/nologo", "dump", "b.kml"));
        }

        [Fact]
        public void Cx_to_ov2_keeps_a_non_ascii_name_and_the_records_after_it()
        {
            // The input is built by hand so that a non-ASCII name comes first, and the second
            // record must still be read at its right offset.
            using (BinaryWriter w = new BinaryWriter(File.Create(InDir("z.ov2"))))
            {
                Simple(w, 4737690, 854170, "Zürich");
                Simple(w, 4885661, 229450, "Eiffel Tower");
            }
            // Converting ov2 to ov2 rewrites every record; dump must show Zürich intact with the
            // next record right after it.
            RunOk("/nologo", "cx", "z.ov2", "y.ov2");
            Assert.Equal(string.Join(Environment.NewLine,
                "SIMPLE; 4737690; 854170; Zürich",
                "SIMPLE; 4885661; 229450; Eiffel Tower", ""),
                RunOk("/nologo", "dump", "y.ov2"));
        }

        [Fact]
        public void Cx_sym_names_a_palette_icon_or_else_an_href()
        {
            WriteOv2("a.ov2");
            // /sym:Flag selects palette-4, with the icon cell at x 160, y 128, 32 by 32.
            RunOk("/nologo", "cx", "a.ov2", "flag.kml", "/sym:Flag");
            string flag = File.ReadAllText(InDir("flag.kml"));
            Assert.Contains("<href>root://icons/palette-4.png</href>", flag);
            Assert.Contains("<x>160</x>", flag);
            Assert.Contains("<y>128</y>", flag);
            Assert.Contains("<w>32</w>", flag);
            Assert.Contains("<h>32</h>", flag);

            // A /sym value that is not a symbol name becomes the href itself, with no palette
            // cell.
            RunOk("/nologo", "cx", "a.ov2", "url.kml", "/sym:http://example.com/i.png");
            string url = File.ReadAllText(InDir("url.kml"));
            Assert.Contains("<href>http://example.com/i.png</href>", url);
            Assert.DoesNotContain("<x>", url);
        }

        [Fact]
        public void Kmns_sets_the_kml_namespace()
        {
            // /kmns is a global switch placed before the command. The program echoes the namespace
            // and writes the root element with it.
            string output = RunOk("/nologo", "/kmns:" + Kml21, "cx", WriteOv2("a.ov2"), "b.kml");
            Assert.Contains("Using namespace: " + Kml21, output);
            Assert.Contains("<kml xmlns=\"" + Kml21 + "\">", File.ReadAllText(InDir("b.kml")));
            // Reading needs the same /kmns: the file in the Kml21 namespace parses only when that
            // namespace is given.
            Assert.Contains("Name:      Eiffel Tower", RunOk("/nologo", "/kmns:" + Kml21, "gs", "b.kml"));
            Assert.Contains("Gate; 5251627; 1337770", RunOk("/nologo", "/kmns:" + Kml21, "dump", WriteKml("c.kml", Kml21)));

            // the default namespace finds no Placemark in it
            Assert.Equal(99, Run(out output, "/nologo", "gs", "b.kml"));
            Assert.Contains("FATAL ERROR: No <Placemark> found.", output);
        }

        [Fact]
        public void Net_prints_versions()
        {
            // net takes no values and prints the program version, the runtime version from
            // Environment.Version, and an operating system line.
            string output = RunOk("/nologo", "net");
            Assert.Contains("POICMD:            1.1 Beta2", output);
            Assert.Contains(".NET Framework:    " + Environment.Version, output);
            Assert.Contains("Operating System:  ", output);
        }

        [Fact]
        public void Error_paths_give_their_exit_codes()
        {
            string output;
            // Exit codes by cause: 10 missing file, 11 existing destination, 20 wrong count of
            // values, 21 bad switch value, 4 switch not allowed, 99 fatal read error.
            Assert.Equal(10, Run(out output, "/nologo", "dump", "missing.ov2"));
            Assert.Contains("File missing.ov2 not found.", output);

            WriteOv2("a.ov2");
            Assert.Equal(11, Run(out output, "/nologo", "ss", "a.ov2", "/n:x"));
            // cx onto its own source without /o is refused as an existing file.
            Assert.Equal(11, Run(out output, "/nologo", "cx", "a.ov2", "a.ov2"));
            Assert.Contains("File a.ov2 already exists.", output);

            Assert.Equal(20, Run(out output, "/nologo", "gs", "a.ov2", "b.ov2"));
            Assert.Contains("Invalid number of command values: 2", output);
            // net accepts no values, so one extra value gives 20.
            Assert.Equal(20, Run(out output, "/nologo", "net", "x"));

            Assert.Equal(21, Run(out output, "/nologo", "dump", "a.ov2", "/t:txt"));
            Assert.Contains("Invalid command parameter value: /t:txt", output);
            Assert.Equal(21, Run(out output, "/nologo", "gs", "a.ov2", "/m:last"));

            // /o works with ss and cx, but dump reports it as an unknown parameter.
            Assert.Equal(4, Run(out output, "/nologo", "dump", "a.ov2", "/o"));
            Assert.Contains("Unknown parameter: /o", output);

            // A first byte of 9 matches no record type, so reading stops with a fatal error and
            // exit code 99.
            File.WriteAllBytes(InDir("bad.ov2"), new byte[] { 9, 0, 0, 0 });
            Assert.Equal(99, Run(out output, "/nologo", "dump", "bad.ov2"));
            Assert.Contains("FATAL ERROR: Unknown record type 9", output);
        }
    }
}
