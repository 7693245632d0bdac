using System;
using System.IO;
using System.Text;

namespace Obdalia.Pub.Map
{
    /// <summary>
    /// Reads the values an SPJ map file is made of. Integers are 4 bytes little-endian, floats are
    /// 8-byte doubles, booleans one byte, strings a 4-byte length then that many UTF-8 bytes, and
    /// delimited strings are lines ended by CR LF. The file starts with the integer 1330202189
    /// ("MFIO") and a version integer 1.
    /// </summary>
    public static class LegacyIO
    {
        private static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            int iRead = 0;
            while (iRead < count)
            {
                int n = stream.Read(bytes, iRead, count - iRead);
                if (n <= 0)
                {
                    throw new EndOfStreamException("Unexpected end of SPJ data");
                }
                iRead += n;
            }
            return bytes;
        }

        public static int SPJReadInteger(Stream stream)
        {
            return BitConverter.ToInt32(ReadBytes(stream, 4), 0);
        }

        public static double SPJReadFloat(Stream stream)
        {
            return BitConverter.ToDouble(ReadBytes(stream, 8), 0);
        }

        public static bool SPJReadBoolean(Stream stream)
        {
            return ReadBytes(stream, 1)[0] != 0;
        }

        public static string SPJReadString(Stream stream)
        {
            int iLength = SPJReadInteger(stream);
            if (iLength < 0 || iLength > stream.Length - stream.Position)
            {
                throw new InvalidDataException("Invalid string length " + iLength);
            }
            return Encoding.UTF8.GetString(ReadBytes(stream, iLength));
        }

        /// <summary>
        /// Reads one line; returns "" at the end of the stream.
        /// </summary>
        public static string SPJReadDelimString(Stream stream)
        {
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n')
            {
                line.WriteByte((byte)b);
            }
            return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
        }

        /// <summary>
        /// Reads an integer count followed by that many strings.
        /// </summary>
        public static string[] SPJReadArray(Stream stream)
        {
            int iCount = SPJReadInteger(stream);
            if (iCount < 0 || iCount > stream.Length - stream.Position)
            {
                throw new InvalidDataException("Invalid array length " + iCount);
            }
            string[] values = new string[iCount];
            for (int i = 0; i < iCount; i++)
            {
                values[i] = SPJReadString(stream);
            }
            return values;
        }

        /// <summary>
        /// Escapes a value for use inside a C# string literal.
        /// </summary>
        public static string FormatForCSharp(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in value ?? "")
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
