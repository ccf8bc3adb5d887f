// Stand-in for SQL Server, not a database: listens on localhost port 1433, speaks just as much TDS
// as SqlClient needs to run the stored procedure InsertPending (src/Pending.sql), keeps the
// Pending table in memory and writes each row it stores as one line on standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class SqlServer
{
    static readonly List<string> Pending = new List<string>();

    static void Main()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)).Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                Stream stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = Read(stream, out type)) != null)
                {
                    // A login gets the fixed LoginAck reply without its credentials being read,
                    // unlike SQL Server, which rejects a bad login.
                    if (type == 0x12) Send(stream, new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 1, 0, 0, 0, 0, 0, 2 });
                    else if (type == 0x10) Send(stream, LoginAck());
                    else if (type == 0x03) Send(stream, InsertPending(new BinaryReader(new MemoryStream(message), Encoding.Unicode)));
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }
    }

    //Reads one message of one or more packets; null once the client has closed the connection.
    static byte[] Read(Stream stream, out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            if (!Fill(stream, header)) { type = 0; return null; }
            byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
            if (!Fill(stream, data)) { type = 0; return null; }
            message.Write(data, 0, data.Length);
        } while ((header[1] & 1) == 0);
        type = header[0];
        return message.ToArray();
    }

    static bool Fill(Stream stream, byte[] buffer)
    {
        for (int n, done = 0; done < buffer.Length; done += n)
        {
            if ((n = stream.Read(buffer, done, buffer.Length - done)) == 0) return false;
        }
        return true;
    }

    static void Send(Stream stream, byte[] data)
    {
        int length = data.Length + 8;
        stream.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
        stream.Write(data, 0, data.Length);
    }

    static byte[] LoginAck()
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms, Encoding.Unicode);
        string name = "SqlServer";
        w.Write((byte)0xAD); w.Write((ushort)(10 + 2 * name.Length)); w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0, 0, 4 }); w.Write((byte)name.Length); w.Write(name.ToCharArray()); w.Write(1);
        w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7);
        w.Write((byte)5); w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); w.Write((byte)0);
        Done(w, 0xFD);
        return ms.ToArray();
    }

    static void Done(BinaryWriter w, byte token)
    {
        w.Write(token); w.Write((ushort)0); w.Write((ushort)0); w.Write(0L);
    }

    //Stores the parameters of the RPC as a new row of Pending and answers its id as a one-row result.
    static byte[] InsertPending(BinaryReader r)
    {
        r.BaseStream.Position = r.ReadInt32();
        // The procedure name is used only in the error message, so every RPC is stored as a
        // Pending row whatever procedure it names, unlike SQL Server, which runs the named
        // procedure.
        string procedure = new string(r.ReadChars(r.ReadUInt16()));
        r.ReadUInt16();
        StringBuilder row = new StringBuilder();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = new string(r.ReadChars(r.ReadByte()));
            r.ReadByte();
            // Only the three parameter types handled below are taken; any other throws and the
            // connection closes, whereas SQL Server accepts such parameters.
            byte type = r.ReadByte();
            object value;
            if (type == 0xE7)
            {
                r.ReadBytes(7);
                int length = r.ReadUInt16();
                value = length == 0xFFFF ? "NULL" : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            else if (type == 0x6F && r.ReadByte() == 8 && r.ReadByte() == 8)
            {
                value = new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(r.ReadUInt32() * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss.fff");
            }
            else if (type == 0x26 && r.ReadByte() == 4 && r.ReadByte() == 4)
            {
                value = r.ReadInt32();
            }
            else throw new InvalidDataException(procedure + ": parameter " + name + " has a type this stand-in does not take");
            row.Append(" " + name.TrimStart('@') + "=" + value);
        }
        int id;
        lock (Pending)
        {
            Pending.Add(row.ToString());
            id = Pending.Count;
            Console.WriteLine("Pending Id=" + id + row);
        }
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write((byte)0x81); w.Write((ushort)1); w.Write(0); w.Write((ushort)1); w.Write((byte)0x26); w.Write((byte)4); w.Write((byte)0);
        w.Write((byte)0xD1); w.Write((byte)4); w.Write(id);
        Done(w, 0xFE);
        return ms.ToArray();
    }
}
