/*
 * Reads and writes a binary point-of-interest file made of records, each starting with a type byte
 * from 0 to 3. Deleted, Simple and Extended records then carry a 4-byte length that counts the
 * whole record from its type byte. Skipper records are a fixed 21 bytes. Each private _read_
 * helper consumes one record after the caller has read its type byte, leaving the stream on the
 * next type byte. GetFirstPlace, Dump and DumpIntermediateFile share that loop. Writing only emits
 * Simple records, one via WriteSinglePlace or one per place read from an intermediate file.
 */
using System;
using System.IO;
using System.Text;

using Zentevo.Tools.GPS;

namespace Zentevo.Tools.TTN
{
    public class Poi
    {
        /// <summary>
        /// Receives one formatted text line per record from Dump, so callers can send the output to
        /// the console or anywhere else.
        /// </summary>
        public delegate void DumpMethod(string line);

        /// <summary>
        /// Values of the leading type byte of each record; any other byte makes the reading loops
        /// throw.
        /// </summary>
        protected enum RecordType : int
        {
            Deleted = 0,
            Skipper = 1,
            Simple = 2,
            Extended = 3,
        }

        private string _ov2FileName;

        public Poi(string ov2FileName)
        {
          _ov2FileName = ov2FileName;
        }

        /// <summary>
        /// Checks only the first byte of the file, so a file whose first record looks valid passes
        /// even if later records are broken. An empty file gives ReadByte -1, which matches no
        /// member, so the result is false.
        /// </summary>
        public static bool Validate(string ov2FileName)
        {
            if (!File.Exists(ov2FileName))
                return (false);
            FileStream binaryFile = new FileStream(ov2FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            RecordType recordType;
            recordType = (RecordType)binaryFile.ReadByte();
            binaryFile.Close();
            return ((recordType == RecordType.Deleted)
                 || (recordType == RecordType.Skipper)
                 || (recordType == RecordType.Simple)
                 || (recordType == RecordType.Extended));
        }

        /// <summary>
        /// The length includes the type byte and the length field itself, hence the two
        /// subtractions; a length of 20 skips the 15 bytes left after the 5 already read.
        /// </summary>
        private static void _read_RecordType_Deleted(BinaryReader reader)
        {
            int recordLength;
            recordLength = reader.ReadInt32();
            reader.ReadBytes(recordLength - 1 - 4);
        }

        /// <summary>
        /// Consumes a fixed 1 + 4 + 16 = 21-byte record; the first Int32 is read only to step over
        /// it. The two corners are read longitude first, then latitude.
        /// </summary>
        private static Place[] _read_RecordType_Skipper(BinaryReader reader)
        {
            Place[] corner = new Place[2];
            reader.ReadInt32();
            corner[0].longitude = reader.ReadInt32();
            corner[0].latitude = reader.ReadInt32();
            corner[0].name = string.Empty;
            corner[1].longitude = reader.ReadInt32();
            corner[1].latitude = reader.ReadInt32();
            corner[1].name = string.Empty;
            return (corner);
        }

        /// <summary>
        /// The name takes whatever remains after the 13 header bytes; a length of 20 gives 7 name
        /// bytes. Zero bytes are dropped rather than ending the string, so the terminator never
        /// reaches the name.
        /// </summary>
        private static Place _read_RecordType_Simple(BinaryReader reader)
        {
            Place poi = new Place();
            int recordLength;
            recordLength = reader.ReadInt32();
            poi.longitude = reader.ReadInt32();
            poi.latitude = reader.ReadInt32();
            int len = recordLength - 1 - 4 - 4 - 4;
            byte[] bytes = reader.ReadBytes(len);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes)
                if (b != 0)
                    sb.Append((char)b);
            poi.name = sb.ToString();
            return (poi);
        }

        /// <summary>
        /// Name and id are each read up to a zero byte. Whatever the length says is left over is
        /// then skipped. With length 30, name "Cafe" and id "12": 30 - 5 - 3 - 13 = 9 bytes
        /// skipped. Both strings are packed into one name as NAME=...;ID=....
        /// </summary>
        private static Place _read_RecordType_Extended(BinaryReader reader)
        {
            Place poi = new Place();
            int recordLength;
            recordLength = reader.ReadInt32();
            poi.longitude = reader.ReadInt32();
            poi.latitude = reader.ReadInt32();
            byte v;
            StringBuilder sbName = new StringBuilder();
            while ((v = reader.ReadByte()) != 0)
                sbName.Append((char)v);
            string name = sbName.ToString();
            StringBuilder sbId = new StringBuilder();
            while ((v = reader.ReadByte()) != 0)
                sbId.Append((char)v);
            string id = sbId.ToString();
            int len = recordLength - (name.Length + 1) - (id.Length + 1) - 1 - 4 - 4 - 4;
            reader.ReadBytes(len);
            poi.name = string.Format("NAME={0};ID={1}", name, id);
            return (poi);
        }

        /// <summary>
        /// Looks only at the first record. If that is not a Simple record, an empty Place is
        /// returned, even when a later record is Simple.
        /// </summary>
        public Place GetSinglePlace()
        {
            using FileStream binaryFile = new FileStream(_ov2FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader reader = new BinaryReader(binaryFile);
            Place poi;
            // On an empty file this read runs past the end and the BinaryReader throws.
            byte recordType = reader.ReadByte();
            if (recordType == (byte)RecordType.Simple)
                poi = _read_RecordType_Simple(reader);
            else
                poi = new Place();
            reader.Close();
            binaryFile.Close();
            return (poi);
        }

        /// <summary>
        /// Walks records in order and returns the first Simple one; Deleted, Skipper and Extended
        /// records are read only to advance the stream. If none is found, the initial empty Place
        /// comes back.
        /// </summary>
        public Place GetFirstPlace()
        {
            using FileStream binaryFile = new FileStream(_ov2FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader reader = new BinaryReader(binaryFile);
            Place poi = new Place();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                RecordType recordType;
                recordType = (RecordType)reader.ReadByte();
                switch (recordType)
                {
                    case RecordType.Deleted:
                        _read_RecordType_Deleted(reader);
                        break;
                    case RecordType.Skipper:
                        _read_RecordType_Skipper(reader);
                        break;
                    case RecordType.Simple:
                        poi = _read_RecordType_Simple(reader);
                        break;
                    case RecordType.Extended:
                        _read_RecordType_Extended(reader);
                        break;
                    default:
                        throw (new Exception(string.Format(
                            "Unknown record type {0}", recordType)));
                }
                // poi is assigned only in the Simple branch, so the loop can stop early only after
                // a Simple record.
                if (!poi.IsEmpty)
                    break;
            }
            reader.Close();
            binaryFile.Close();
            return (poi);
        }

        /// <summary>
        /// Writes one Simple record in the same layout _read_RecordType_Simple expects, so the file
        /// reads back as the same name and coordinates.
        /// </summary>
        private static void _write_RecordType_Simple(BinaryWriter writer, Place poi)
        {
            writer.Write((byte)RecordType.Simple);
            // Length is name bytes + 1 terminator + 1 type + 4 length + 4 + 4 coordinates, e.g. a
            // name of 6 chars gives 20, as each char is written as one byte.
            writer.Write(poi.name.Length + 1 + 1 + 4 + 4 + 4);
            writer.Write(poi.longitude);
            writer.Write(poi.latitude);
            // One byte per char, the way _read_RecordType_Simple maps each byte to one char.
            foreach (char c in poi.name)
                writer.Write((byte)c);
            // Terminator byte, counted in the length above; the reader discards it along with any
            // other zero byte.
            writer.Write((byte)0);
        }

        /// <summary>
        /// FileMode.Create replaces any existing file, so the result always holds exactly this one
        /// record.
        /// </summary>
        public void WriteSinglePlace(Place poi)
        {
            FileStream binaryFile = new FileStream(_ov2FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            BinaryWriter writer = new BinaryWriter(binaryFile);
            _write_RecordType_Simple(writer, poi);
            writer.Close();
            binaryFile.Close();
        }

        /// <summary>
        /// Emits one line per record, including deleted and skipper records. An unknown type byte
        /// throws after the earlier lines have already been passed to dumpMethod.
        /// </summary>
        public void Dump(DumpMethod dumpMethod)
        {
            using FileStream binaryFile = new FileStream(_ov2FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader reader = new BinaryReader(binaryFile);
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                RecordType recordType;
                recordType = (RecordType)reader.ReadByte();
                switch (recordType)
                {
                    case RecordType.Deleted:
                        _read_RecordType_Deleted(reader);
                        dumpMethod("DELETED");
                        break;
                    case RecordType.Skipper:
                        Place[] corner = _read_RecordType_Skipper(reader);
                        // Coordinates are printed latitude first, the reverse of the order in
                        // which they are stored in the file.
                        dumpMethod(string.Format("SKIPPER; {0}; {1}; {2}; {3}",
                            corner[0].latitude, corner[0].longitude,
                            corner[1].latitude, corner[1].longitude
                            ));
                        break;
                    case RecordType.Simple:
                        Place poi = _read_RecordType_Simple(reader);
                        dumpMethod(string.Format("SIMPLE; {0}; {1}; {2}",
                            poi.latitude, poi.longitude, poi.name));
                        break;
                    case RecordType.Extended:
                        poi = _read_RecordType_Extended(reader);
                        dumpMethod(string.Format("EXTENDED; {0}; {1}; {2}",
                            poi.latitude, poi.longitude, poi.name));
                        break;
                    default:
                        throw (new Exception(string.Format(
                            "Unknown record type {0}", recordType)));
                }
            }
            reader.Close();
            binaryFile.Close();
        }

        /// <summary>
        /// Copies every Simple and Extended record to a text file as name, latitude and longitude
        /// separated by tabs, after one header line starting with '#'. Deleted and Skipper records
        /// are skipped, and an existing output file is overwritten.
        /// </summary>
        public static void DumpIntermediateFile(string srcFileName, string intFileName)
        {
            using FileStream binaryFile = new FileStream(srcFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader reader = new BinaryReader(binaryFile);
            Place poi;
            using StreamWriter writer = new StreamWriter(intFileName, false,
                Encoding.Default);
            writer.WriteLine("# Intermediate poi file created by " +
                typeof(Poi).ToString() + " - www.poitools.example");
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                RecordType recordType;
                recordType = (RecordType)reader.ReadByte();
                switch (recordType)
                {
                    case RecordType.Deleted:
                        _read_RecordType_Deleted(reader);
                        break;
                    case RecordType.Skipper:
                        _read_RecordType_Skipper(reader);
                        break;
                    case RecordType.Simple:
                        poi = _read_RecordType_Simple(reader);
                        writer.WriteLine(poi.name + "\t" + poi.latitude.ToString()
                            + "\t" + poi.longitude.ToString());
                        break;
                    case RecordType.Extended:
                        // Extended records carry the packed NAME=...;ID=... string as their name,
                        // so the id travels into the text file inside the name column.
                        poi = _read_RecordType_Extended(reader);
                        writer.WriteLine(poi.name + "\t" + poi.latitude.ToString()
                            + "\t" + poi.longitude.ToString());
                        break;
                    default:
                        throw (new Exception(string.Format(
                            "Unknown record type {0}", recordType)));
                }
            }
            writer.Flush();
            writer.Close();
            reader.Close();
            binaryFile.Close();
        }

        /// <summary>
        /// Writes one Simple record per place while the Intermediate reader's ReadPlace returns
        /// true. FileMode.CreateNew throws if dstFileName already exists, so a caller that wants to
        /// replace a file must delete it first.
        /// </summary>
        public static void FromIntermediateFile(string intFileName, string dstFileName)
        {
            using Intermediate inter = new Intermediate(intFileName);

            using FileStream binaryFile = new FileStream(dstFileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            BinaryWriter writer = new BinaryWriter(binaryFile);

            while (inter.ReadPlace())
                _write_RecordType_Simple(writer, inter.Place);

            writer.Close();
            binaryFile.Close();

            inter.Close();
        }
    }
}
