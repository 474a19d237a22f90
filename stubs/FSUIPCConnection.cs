// Stand-in for the FSUIPC client library and the flight simulator behind it (both need Windows and a running sim).
// The simulator is a 64 KB in-memory offset table: a value set on an Offset is written at the next Process(),
// then every offset reads back what the table holds. Open() loads the optional state file named by FSUIPC_STATE
// (lines "offset type value", e.g. "0x0570 long 1234").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace FSUIPC
{
    public static class FSUIPCConnection
    {
        internal static readonly byte[] table = new byte[0x10000];
        internal static readonly List<IOffset> offsets = new List<IOffset>();
        private static bool open = false;

        public static void Open()
        {
            string stateFile = Environment.GetEnvironmentVariable("FSUIPC_STATE");
            if (!string.IsNullOrEmpty(stateFile))
            {
                foreach (string line in File.ReadAllLines(stateFile))
                {
                    string[] parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 3)
                    {
                        load(Convert.ToInt32(parts[0], 16), parts[1], parts[2]);
                    }
                }
            }
            open = true;
        }

        public static void Close()
        {
            open = false;
        }

        public static void Process()
        {
            if (!open)
            {
                throw new InvalidOperationException("FSUIPC connection is not open");
            }
            lock (offsets)
            {
                foreach (IOffset offset in offsets) offset.write();
                foreach (IOffset offset in offsets) offset.read();
            }
        }

        private static void load(int address, string type, string text)
        {
            IFormatProvider invariant = CultureInfo.InvariantCulture;
            switch (type)
            {
                case "byte": put(address, byte.Parse(text, invariant)); break;
                case "sbyte": put(address, sbyte.Parse(text, invariant)); break;
                case "short": put(address, short.Parse(text, invariant)); break;
                case "ushort": put(address, ushort.Parse(text, invariant)); break;
                case "int": put(address, int.Parse(text, invariant)); break;
                case "uint": put(address, uint.Parse(text, invariant)); break;
                case "long": put(address, long.Parse(text, invariant)); break;
                case "double": put(address, double.Parse(text, invariant)); break;
                case "string": Encoding.ASCII.GetBytes(text + "\0").CopyTo(table, address); break;
                default: throw new FormatException("Unknown type " + type + " in FSUIPC_STATE");
            }
        }

        internal static void put<T>(int address, T value)
        {
            Unsafe.WriteUnaligned(ref table[address], value);
        }
    }

    internal interface IOffset
    {
        void write();
        void read();
    }

    public class Offset<T> : IOffset
    {
        private readonly int address;
        private readonly int length;
        private T value;
        private bool changed = false;

        public Offset(int address, int length = 0)
        {
            this.address = address;
            this.length = length;
            lock (FSUIPCConnection.offsets)
            {
                FSUIPCConnection.offsets.Add(this);
            }
        }

        public T Value
        {
            get { return value; }
            set { this.value = value; changed = true; }
        }

        void IOffset.write()
        {
            if (!changed) return;
            changed = false;
            FSUIPCConnection.put(address, value);
            // The FSUIPC library does not print when it writes an offset; this stub logs every
            // write to Console, so under the tests these lines land in the captured console text.
            Console.WriteLine("sim: 0x" + address.ToString("X4") + " <- " + value);
        }

        void IOffset.read()
        {
            if (typeof(T) == typeof(string))
            {
                string text = Encoding.ASCII.GetString(FSUIPCConnection.table, address, length);
                value = (T)(object)text.Split('\0')[0];
            }
            else
            {
                value = Unsafe.ReadUnaligned<T>(ref FSUIPCConnection.table[address]);
            }
        }
    }
}
