/*
 * Runs a console tool that reads, writes and converts point-of-interest files. Main scans the
 * arguments in order, handles global switches as it meets them, and hands off to the first command
 * word it finds. Each command checks its count of values and its switches, then picks a file
 * format from the extension unless a /t:, /src: or /dst: switch overrides it. Every exit path goes
 * through Return, which maps a ReturnValue to the process exit code and echoes it when /errorlevel
 * is present. The static s_kmNamespace is shared by all kml handling and can be changed by /kmns:
 * before the command runs.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Zentevo.Tools.Command;
using Zentevo.Tools.TTN;
using Zentevo.Tools.GPS;
using Zentevo.Tools.Google;

namespace Zentevo.PoiCmd
{
    class ClassMain
    {
        /// <summary>
        /// Process exit codes. Usage errors sit in the single digits, file problems at 10 and 11,
        /// command value errors at 20 and 21, and any caught exception at 99.
        /// </summary>
        enum ReturnValue : int
        {
            OK = 0,
            NothingDone = 1,
            NoParameters = 2,
            UnknownParameter = 4,
            FileNotFound = 10,
            FileAlreadyExists = 11,
            InvalidNumberCommandValues = 20,
            InvalidCommandParamValue = 21,
            Exception = 99
        }

        static void Help()
        {
            Console.WriteLine("      -- Parameter(s) --");
            Console.WriteLine("/?                  This help");
            Console.WriteLine("/values?            Help for <values> used in commands and parameters ");
            Console.WriteLine("/disclaimer         Displays important copyright and user information");
            Console.WriteLine("/nologo             Suppresses displaying application information");
            Console.WriteLine("/errorlevel         Displays POICMD return value");
            Console.WriteLine("/kmns:<ns>          Namespace for .kml or .kmz files");
            Console.WriteLine();
            Console.WriteLine("      -- Commands and their parameter(s) --");
            Console.WriteLine("dump <poifile>      Dump complete poi file");
            Console.WriteLine("                      /t:<type>   Type of the poi file");
            Console.WriteLine("gs <poifile>        Get single POI from poi file");
            Console.WriteLine("                      /t:<type>   Type of the poi file");
            Console.WriteLine("                      /m:<method> Method used to retrieve POI");
            Console.WriteLine("ss <poifile>        Create poi file with a single POI");
            Console.WriteLine("                      /lat:<LAT>  Latitude");
            Console.WriteLine("                      /lon:<LON>  Longitude");
            Console.WriteLine("                      /n:<name>   Name for the POI");
            Console.WriteLine("                      /t:<type>   Type of the poi file");
            Console.WriteLine("                      /o          Overwrite existing file");
            Console.WriteLine("cx <src> <dst>      Convert between poi file formats");
            Console.WriteLine("                      /src:<type> Type of source poi file");
            Console.WriteLine("                      /dst:<type> Type of destination poi file");
            Console.WriteLine("                      /o          Overwrite <dst> if exists");
            Console.WriteLine("                      /sym:<sym>  Symbol to use for pois");
            Console.WriteLine();
        }

        static void HelpValues()
        {
            Console.WriteLine("      -- Parameter/Command Values --");
            Console.WriteLine("<poifile>           POI file");
            Console.WriteLine("                      .ov2  TomTom Navigator Overlay file");
            Console.WriteLine("                      .itn  TomTom Navigator Itinerary file");
            Console.WriteLine("                      .kml  Google Earth placemark file");
            Console.WriteLine("<ns>                Namespace for Google Earth placemark files");
            // Shows the namespace's current value, so a /kmns: given earlier on the command line
            // is what gets printed.
            Console.WriteLine("                      Default: " + s_kmNamespace);
            Console.WriteLine("                      Change this value at your own risk!");
            Console.WriteLine();
            Console.WriteLine("      -- Command Parameter Values --");
            Console.WriteLine("<type>              Type of POI specified in <poifile>");
            Console.WriteLine("                      ov2, kml, itn");
            Console.WriteLine("<method>            Method name");
            Console.WriteLine("                      gs: first|single");
            Console.WriteLine("<LAT>               Latitude in WGS84 format");
            Console.WriteLine("<LON>               Longitude in WGS84 format");
            Console.WriteLine("<sym>               Symbol");
            Console.WriteLine("                      cx: Building|GreenCar|RedCar|YellowCar|Flag|Info|");
            Console.WriteLine("                          Pin|url to image");
        }
        static void Header()
        {
            Console.WriteLine("POICMD - Point Of Interest Command Version 1.1 Beta2");
            Console.WriteLine("Copyright (c) 2005-2007 by Jon Sample - www.poitools.example");
            Console.WriteLine("All rights reserved.");
            Console.WriteLine();
            Console.WriteLine("Usage: POICMD [parameter(s)] [<command> [command option(s)]]");
            Console.WriteLine();
        }

        static void Disclaimer()
        {
            Console.WriteLine("This software is provided \"as is\" without warranty of any kind. The");
            Console.WriteLine("author disclaims all warranties, either express or implied, including the");
            Console.WriteLine("warranties of merchantability and fitness for a particular purpose. In no");
            Console.WriteLine("event shall the author be liable for any damages whatsoever including direct,");
            Console.WriteLine("indirect, incidental, consequential, loss of business profits or special");
            Console.WriteLine("damages.");
            Console.WriteLine("");
            Console.WriteLine("Even though POICMD is freeware, it is not in the public domain, I reserve all");
            Console.WriteLine("rights to it. You may freely distribute copies of POICMD as long as you do so");
            Console.WriteLine("in an unmodified form and include all files and documentation that are");
            Console.WriteLine("present in the original archive. You may not charge for the distribution of");
            Console.WriteLine("POICMD other than a reasonable fee to cover your distribution costs.");
        }

        /// <summary>
        /// Prints a message for the code, using info as the detail, then falls through to the plain
        /// overload for the exit code. OK, NothingDone and NoParameters print only a blank line.
        /// </summary>
        static int Return(ParameterList paramList, ReturnValue returnValue, string info)
        {
            switch (returnValue)
            {
                case ReturnValue.OK:
                    Console.WriteLine();
                    break;
                case ReturnValue.NothingDone:
                    Console.WriteLine();
                    break;
                case ReturnValue.NoParameters:
                    Console.WriteLine();
                    break;
                case ReturnValue.UnknownParameter:
                    Console.WriteLine(string.Format("Unknown parameter: {0}", info));
                    break;
                case ReturnValue.FileNotFound:
                    Console.WriteLine(string.Format("File {0} not found.", info));
                    break;
                case ReturnValue.FileAlreadyExists:
                    Console.WriteLine(string.Format("File {0} already exists.", info));
                    break;
                case ReturnValue.InvalidNumberCommandValues:
                    Console.WriteLine(string.Format("Invalid command parameter value: {0}", info));
                    break;
                case ReturnValue.InvalidCommandParamValue:
                    Console.WriteLine("Invalid command parameter value: {0}", info);
                    break;
                case ReturnValue.Exception:
                    Console.WriteLine("FATAL ERROR: " + info);
                    break;
                default:
                    break;
            }
            return Return(paramList, returnValue);
        }

        /// <summary>
        /// When /errorlevel was given anywhere in the arguments, the numeric code is printed after
        /// a blank line; the code is returned either way.
        /// </summary>
        static int Return(ParameterList paramList, ReturnValue returnValue)
        {
            if (paramList.Has("/errorlevel"))
            {
                Console.WriteLine();
                Console.WriteLine(string.Format("Return value: {0}", (int)returnValue));
            }
            return (int)returnValue;
        }

        /// <summary>
        /// Reports how many values the command received. For example, "cx a.ov2" prints 1, because
        /// cx needs both a source and a destination.
        /// </summary>
        static int ReturnInvalidCommandValuesCount(ParameterList paramList, string[] commandValues)
        {
            Console.WriteLine(string.Format("Invalid number of command values: {0}", commandValues.Length));
            return Return(paramList, ReturnValue.InvalidNumberCommandValues);
        }

        /// <summary>
        /// Turns the extension into a bare lower-case type name: "Places.OV2" becomes ".OV2", then
        /// ".ov2", then "ov2". A name without an extension yields an empty string, which then
        /// matches no format and is reported as "/t:".
        /// </summary>
        static string GetFileExtensionLowerCase(string filename)
        {
            string s = Path.GetExtension(filename);
            s = s.ToLower();
            s = s.Replace(".", string.Empty);
            return s;
        }

        #region 'dump'
        /// <summary>
        /// Every switch after dump must be accepted as /t:, which updates t. The scan stops at the
        /// first one that is not, returns it in unknown and gives false. On success unknown is
        /// empty.
        /// </summary>
        static bool dump_CommandParamValues(string[] commandParams, ref string t, out string unknown)
        {
            foreach(string s in commandParams)
                if (!Parameter.StartsWith(s, "/t:", ref t))
                {
                    unknown = s;
                    return false;
                }
            unknown = string.Empty;
            return true;
        }
        /// <summary>
        /// Needs exactly one value, the file. The type starts as the file's extension and a /t:
        /// switch replaces it, so "dump list.txt /t:ov2" reads list.txt as ov2.
        /// </summary>
        static int DumpPlaces(ParameterList paramList, string[] commandValues, string[] commandParams)
        {
            if (commandValues.Length != 1)
                return (ReturnInvalidCommandValuesCount(paramList, commandValues));

            try
            {
                string poifile = commandValues[0];
                string t = GetFileExtensionLowerCase(poifile);

                // The existence check comes before switch parsing, so a missing file is reported
                // even when the switches are also wrong.
                if (!File.Exists(poifile))
                    return (Return(paramList, ReturnValue.FileNotFound, poifile));

                string unknown;
                if (!dump_CommandParamValues(commandParams, ref t, out unknown))
                    return (Return(paramList, ReturnValue.UnknownParameter, unknown));

                if (t == "ov2")
                {
                    Poi p = new Poi(poifile);
                    p.Dump(new Poi.DumpMethod(Console.WriteLine));
                }
                else if (t == "kml")
                {
                    Zentevo.Tools.Google.Placemark p = new Zentevo.Tools.Google.Placemark(poifile, s_kmNamespace);
                    p.Dump(new Zentevo.Tools.Google.Placemark.DumpMethod(Console.WriteLine));
                }
                else if (t == "kmz")
                    Console.WriteLine("KMZ is not supported at the moment.");
                else if (t == "itn")
                {
                    Itinerary p = new Itinerary(poifile);
                    p.Dump(new Itinerary.DumpMethod(Console.WriteLine));
                }
                else
                    return (Return(paramList, ReturnValue.InvalidCommandParamValue, "/t:" + t));
            }
            catch (Exception ex)
            {
                // Any exception from a reader, such as an unknown record type, becomes exit code
                // 99 with its message.
                return (Return(paramList, ReturnValue.Exception, ex.Message));
            }
            return (Return(paramList, ReturnValue.OK));
        }
        #endregion

        #region 'gs'
        /// <summary>
        /// Accepts /t: and /m: in any order and any number of times; the first switch matching
        /// neither ends the scan as unknown.
        /// </summary>
        static bool gs_CommandParamValues(string[] commandParams, ref string t, ref string m, out string unknown)
        {
            foreach (string s in commandParams)
                if (!Parameter.StartsWith(s, "/t:", ref t) && !Parameter.StartsWith(s, "/m:", ref m))
                {
                    unknown = s;
                    return false;
                }
            unknown = string.Empty;
            return true;
        }
        /// <summary>
        /// Same checks and type choice as dump, plus a method that defaults to "first" when no /m:
        /// is given.
        /// </summary>
        static int GetSinglePoi(ParameterList paramList, string[] commandValues, string[] commandParams)
        {
            if (commandValues.Length != 1)
                return (ReturnInvalidCommandValuesCount(paramList, commandValues));

            try
            {
                string poifile = commandValues[0];
                string t = GetFileExtensionLowerCase(poifile);
                string m = "first";

                if (!File.Exists(poifile))
                    return (Return(paramList, ReturnValue.FileNotFound, poifile));

                string unknown;
                if (!gs_CommandParamValues(commandParams, ref t, ref m, out unknown))
                    return (Return(paramList, ReturnValue.UnknownParameter, unknown));

                Place poi;
                if (t == "ov2")
                {
                    Poi pois = new Poi(poifile);
                    // For ov2, "first" scans the whole file for the first Simple record, while
                    // "single" reads only the first record.
                    if (m == "first")
                        poi = pois.GetFirstPlace();
                    else if (m == "single")
                        poi = pois.GetSinglePlace();
                    else
                        return (Return(paramList, ReturnValue.InvalidCommandParamValue, "/m:" + m));
                }
                else if (t == "kml")
                {
                    // As in dump, this reader is given the namespace, so a /kmns: value set
                    // earlier on the command line takes effect here.
                    Zentevo.Tools.Google.Placemark pois = new Zentevo.Tools.Google.Placemark(poifile, s_kmNamespace);
                    if (m == "first")
                        poi = pois.GetFirstPlace();
                    else if (m == "single")
                        poi = pois.GetSinglePlace();
                    else
                        return (Return(paramList, ReturnValue.InvalidCommandParamValue, "/m:" + m));
                }
                else if (t == "kmz")
                {
                    // kmz gives an empty Place, so "No POI" is printed after the notice and the
                    // result is still OK.
                    poi = new Place();
                    Console.WriteLine("KMZ is not supported at the moment.");
                }
                else
                    return (Return(paramList, ReturnValue.InvalidCommandParamValue, "/t:" + t));

                // An empty Place, whether from no matching record or from kmz, is reported as "No
                // POI" rather than as an error.
                if (poi.IsEmpty)
                    Console.WriteLine(string.Format("No POI in {0}", poifile));
                else
                {
                    Console.WriteLine("Name:      " + poi.name);
                    Console.WriteLine("Latitude:  " + poi.latitude.ToString());
                    Console.WriteLine("Longitude: " + poi.longitude.ToString());
                }
            }
            catch (Exception ex)
            {
                return (Return(paramList, ReturnValue.Exception, ex.Message));
            }

            return (Return(paramList, ReturnValue.OK));
        }
        #endregion

        #region 'ss'
        /// <summary>
        /// Collects /lat:, /lon:, /n:, /t: and the bare /o flag; anything else stops the scan as
        /// unknown.
        /// </summary>
        static bool ss_CommandParamValues(string[] commandParams, ref int lat, ref int lon, ref string n, ref string t, ref bool o, out string unknown)
        {
            foreach (string s in commandParams)
                if (!Parameter.StartsWith(s, "/lat:", ref lat) && !Parameter.StartsWith(s, "/lon:", ref lon) && !Parameter.StartsWith(s, "/n:", ref n) && !Parameter.StartsWith(s, "/t:", ref t) && !Parameter.Is(s, "/o", ref o))
                {
                    unknown = s;
                    return false;
                }
            unknown = string.Empty;
            return true;
        }
        /// <summary>
        /// Builds a single Place from the switches, with latitude and longitude 0 and an empty name
        /// when those switches are missing. The file does not have to exist beforehand.
        /// </summary>
        static int SetSinglePoi(ParameterList paramList, string[] commandValues, string[] commandParams)
        {
            if (commandValues.Length != 1)
                return (ReturnInvalidCommandValuesCount(paramList, commandValues));

            try
            {
                string poifile = commandValues[0];
                int lat = 0;
                int lon = 0;
                string n = string.Empty;
                string t = GetFileExtensionLowerCase(poifile);
                bool o = false;

                string unknown;
                if (!ss_CommandParamValues(commandParams, ref lat, ref lon, ref n, ref t, ref o, out unknown))
                    return (Return(paramList, ReturnValue.UnknownParameter, unknown));

                // The existence check runs only after the switches are parsed, because /o decides
                // whether an existing file may be replaced.
                if (!o && File.Exists(poifile))
                    return (Return(paramList, ReturnValue.FileAlreadyExists, poifile));

                Place poi = new Place();
                poi.name = n;
                poi.latitude = lat;
                poi.longitude = lon;
                // The ov2 writer opens with FileMode.Create, so with /o an existing file is simply
                // overwritten.
                if (t == "ov2")
                {
                    Poi pois = new Poi(poifile);
                    pois.WriteSinglePlace(poi);
                }
                else
                {
                    // kml is written like ov2; kmz prints a notice, writes nothing and still ends
                    // with OK.
                    if (t == "kml")
                        new Zentevo.Tools.Google.Placemark(poifile, s_kmNamespace).WriteSinglePlace(poi);
                    else if (t == "kmz")
                        Console.WriteLine("KMZ is not supported at the moment.");
                    else
                        return (Return(paramList, ReturnValue.InvalidCommandParamValue, "/t:" + t));
                }
            }
            catch (Exception ex)
            {
                return (Return(paramList, ReturnValue.Exception, ex.Message));
            }

            return (Return(paramList, ReturnValue.OK));
        }
        #endregion

        #region 'cx'
        /// <summary>
        /// Collects /src:, /dst:, /sym: and the bare /o flag; the first switch matching none of
        /// them is returned as unknown.
        /// </summary>
        static bool cx_CommandParamValues(string[] commandParams, ref string src, ref string dst, ref bool o, ref string sym, out string unknown)
        {
            foreach (string s in commandParams)
                if (!Parameter.StartsWith(s, "/src:", ref src) && !Parameter.StartsWith(s, "/dst:", ref dst) && !Parameter.Is(s, "/o", ref o) && !Parameter.StartsWith(s, "/sym:", ref sym))
                {
                    unknown = s;
                    return false;
                }
            unknown = string.Empty;
            return true;
        }
        /// <summary>
        /// Converts in two steps: the source is dumped to a temporary intermediate file, and the
        /// destination is then built from that file. Any supported source type can therefore reach
        /// any supported destination type.
        /// </summary>
        static int ConvertPoi(ParameterList paramList, string[] commandValues, string[] commandParams)
        {
            if (commandValues.Length != 2)
                return (ReturnInvalidCommandValuesCount(paramList, commandValues));

            try
            {
                string srcpois = commandValues[0];
                string dstpois = commandValues[1];
                string src = GetFileExtensionLowerCase(srcpois);
                string dst = GetFileExtensionLowerCase(dstpois);
                bool o = false;
                // Symbol used for every point when the destination is kml and no /sym: is given;
                // the other writers do not receive it.
                string sym = "Pin";

                string unknown;
                if (!cx_CommandParamValues(commandParams, ref src, ref dst, ref o, ref sym, out unknown))
                    return (Return(paramList, ReturnValue.UnknownParameter, unknown));

                // Refuses to touch an existing destination unless /o is given; the delete that
                // makes overwriting possible comes later.
                if (!o && File.Exists(dstpois))
                    return (Return(paramList, ReturnValue.FileAlreadyExists, dstpois));

                // The temporary file sits next to the source with ".temp" appended, so "pois.ov2"
                // uses "pois.ov2.temp".
                string intFilename = srcpois + ".temp";

                // Removes a leftover temporary file so the conversion starts from an empty
                // intermediate file.
                if (File.Exists(intFilename))
                    File.Delete(intFilename);

                // An unsupported source type returns here, before any destination file is deleted
                // or written.
                if (src == "ov2")
                    Poi.DumpIntermediateFile(srcpois, intFilename);
                else if (src == "kml")
                    Zentevo.Tools.Google.Placemark.DumpIntermediateFile(srcpois, intFilename, s_kmNamespace);
                else if (src == "itn")
                    Itinerary.DumpIntermediateFile(srcpois, intFilename);
                else
                    return (Return(paramList, ReturnValue.InvalidCommandParamValue, "/src:" + src));

                // The old destination is deleted only now that the source has been read, and only
                // for a known type, because the ov2 and itn writers open with FileMode.CreateNew
                // and would throw if the file still existed.
                if (File.Exists(dstpois) && (dst == "ov2" || dst == "kml" || dst == "itn"))
                    File.Delete(dstpois);

                // Each writer reads the same intermediate file; only the kml writer also takes the
                // namespace and the symbol.
                if (dst == "ov2")
                    Poi.FromIntermediateFile(intFilename, dstpois);
                else if (dst == "kml")
                    Zentevo.Tools.Google.Placemark.FromIntermediateFile(intFilename, dstpois, s_kmNamespace, sym);
                else if (dst == "itn")
                    Itinerary.FromIntermediateFile(intFilename, dstpois);
                else
                    return (Return(paramList, ReturnValue.InvalidCommandParamValue, "/dst:" + dst));
                // Reached only after the destination has been written without an exception.
                File.Delete(intFilename);
            }
            catch (Exception ex)
            {
                // Exceptions from either the dump or the write step end up here with code 99.
                return (Return(paramList, ReturnValue.Exception, ex.Message));
            }

            return (Return(paramList, ReturnValue.OK));
        }
        #endregion

        #region 'net'
        /// <summary>
        /// Takes no values and prints the tool version together with the runtime and operating
        /// system versions from Environment. Help does not list this command.
        /// </summary>
        static int InternalCommand_net(ParameterList paramList, string[] commandValues)
        {
            if (commandValues.Length != 0)
                return (ReturnInvalidCommandValuesCount(paramList, commandValues));

            Console.WriteLine();
            Console.WriteLine("POICMD:            1.1 Beta2");
            Console.WriteLine(".NET Framework:    " + Environment.Version);
            Console.WriteLine("Operating System:  " + Environment.OSVersion);
            return (Return(paramList, ReturnValue.OK));
        }
        #endregion

        /// <summary>
        /// Shared by every kml and kmz path, and replaced for the rest of the run by a /kmns:
        /// switch met before the command.
        /// </summary>
        static string s_kmNamespace = "http://earth.google.com/kml/2.0";

        [STAThread]
        static int Main(string[] args)
        {
            ParameterList paramList = new ParameterList(args);

            if (!paramList.Has("/nologo"))
                Header();

            string[] commandValues;
            string[] commandParams;

            // With no arguments at all, the header (unless /nologo was given, and here it cannot
            // be) and the help are shown, and the exit code is 2.
            if (paramList.Count == 0)
            {
                Help();
                return (Return(paramList, ReturnValue.NoParameters));
            }

            // Arguments are handled left to right. Switches print their output and the loop moves
            // on. The first command word returns straight away with its handler's result, so later
            // arguments go to that command.
            for (int idx = 0; idx < paramList.Count; idx++)
            {
                string s = paramList.List[idx];

                if (Parameter.Is(s, "/?") || Parameter.Is(s, "/h"))
                    Help();
                else if (Parameter.Is(s, "/values?") || Parameter.Is(s, "/valuesh"))
                    HelpValues();
                else if (Parameter.Is(s, "/nologo") || Parameter.Is(s, "/errorlevel"))
                    continue;
                else if (Parameter.Is(s, "/disclaimer"))
                    Disclaimer();
                else if (Parameter.StartsWith(s, "/kmns:", ref s_kmNamespace))
                    Console.WriteLine("Using namespace: " + s_kmNamespace);
                else if (Parameter.Is(s, "dump", idx, out commandValues, out commandParams))
                    return (DumpPlaces(paramList, commandValues, commandParams));
                else if (Parameter.Is(s, "gs", idx, out commandValues, out commandParams))
                    return (GetSinglePoi(paramList, commandValues, commandParams));
                else if (Parameter.Is(s, "ss", idx, out commandValues, out commandParams))
                    return (SetSinglePoi(paramList, commandValues, commandParams));
                else if (Parameter.Is(s, "cx", idx, out commandValues, out commandParams))
                    return (ConvertPoi(paramList, commandValues, commandParams));
                else if (Parameter.Is(s, "net", idx, out commandValues, out commandParams))
                    return (InternalCommand_net(paramList, commandValues));
                else
                {
                    // Unknown switches and unknown commands both end the run with UnknownParameter
                    // (4); only the printed message differs.
                    if (s.StartsWith("/"))
                    {
                        Console.WriteLine(string.Format("Unknown parameter: {0}", s));
                        return (Return(paramList, ReturnValue.UnknownParameter));
                    }
                    else
                    {
                        Console.WriteLine(string.Format("Unknown command: {0}", s));
                        return (Return(paramList, ReturnValue.UnknownParameter));
                    }
                }
            }

            // Reached when the arguments held only switches and no command, for example "/nologo
            // /?", which gives exit code 1.
            return (Return(paramList, ReturnValue.NothingDone));
        }
    }
}
