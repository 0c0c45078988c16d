// Stands in for a MongoDB server (mongod), which cannot be had on this machine: a small in-memory server speaking
// the MongoDB wire protocol on 127.0.0.1, enough for the real MongoDB.Driver 3.x (GridFS included).
// Usage: mono MongoStandIn.exe PORT   (PORT 0 picks a free port). It prints one line
// "MongoStandIn listening on 127.0.0.1:PORT" once it listens, then serves until the process is killed.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoStandIn
{
    /// <summary>
    /// Accepts TCP connections on the loopback port and serves each one on its own background
    /// thread. Serve reads 16-byte little-endian message headers and their bodies. Handle decodes
    /// an OP_QUERY or OP_MSG into a command document and a database name, runs it through the
    /// shared _server, and frames the returned BSON as an OP_REPLY or OP_MSG whose responseTo is
    /// the request's id. Reply ids come from one counter shared by all connections.
    /// </summary>
    public static class Program
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;

        private static readonly Server _server = new Server();
        private static int _lastConnectionId;
        private static int _lastRequestId;

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: MongoStandIn.exe PORT");
                return 2;
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Console.WriteLine("MongoStandIn listening on 127.0.0.1:" + port);
            Console.Out.Flush();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                int connectionId = Interlocked.Increment(ref _lastConnectionId);
                var thread = new Thread(() => Serve(client, connectionId));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private static void Serve(TcpClient client, int connectionId)
        {
            try
            {
                client.NoDelay = true;
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    var header = new byte[16];
                    while (ReadFully(stream, header, header.Length))
                    {
                        int length = BitConverter.ToInt32(header, 0);
                        int requestId = BitConverter.ToInt32(header, 4);
                        int opCode = BitConverter.ToInt32(header, 12);
                        var body = new byte[length - 16];
                        if (!ReadFully(stream, body, body.Length))
                        {
                            break;
                        }
                        byte[] reply = Handle(opCode, requestId, body, connectionId);
                        if (reply != null)
                        {
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("MongoStandIn: connection " + connectionId + ": " + ex);
            }
        }

        private static byte[] Handle(int opCode, int requestId, byte[] body, int connectionId)
        {
            if (opCode == OpQuery)
            {
                // flags, fullCollectionName, numberToSkip, numberToReturn, query
                int pos = 4;
                string ns = ReadCString(body, ref pos);
                pos += 8;
                BsonDocument query = ReadDocument(body, ref pos);
                if (query.Contains("$query"))
                {
                    query = query["$query"].AsBsonDocument;
                }
                string db = ns.Substring(0, ns.IndexOf('.'));
                byte[] doc = _server.Execute(db, query, connectionId);
                var ms = new MemoryStream();
                var writer = new BinaryWriter(ms);
                writer.Write(16 + 20 + doc.Length);
                writer.Write(Interlocked.Increment(ref _lastRequestId));
                writer.Write(requestId);
                writer.Write(OpReply);
                writer.Write(0);
                writer.Write(0L);
                writer.Write(0);
                writer.Write(1);
                writer.Write(doc);
                return ms.ToArray();
            }
            if (opCode == OpMsg)
            {
                uint flags = BitConverter.ToUInt32(body, 0);
                // When the checksumPresent bit is set, the trailing four bytes are only cut off
                // and never verified, unlike mongod, which checks the CRC-32C.
                int end = body.Length - ((flags & 1) != 0 ? 4 : 0);
                int pos = 4;
                BsonDocument command = null;
                var sequences = new BsonDocument();
                while (pos < end)
                {
                    byte kind = body[pos++];
                    if (kind == 0)
                    {
                        command = ReadDocument(body, ref pos);
                    }
                    else if (kind == 1)
                    {
                        int sectionEnd = pos + BitConverter.ToInt32(body, pos);
                        pos += 4;
                        string identifier = ReadCString(body, ref pos);
                        var documents = new BsonArray();
                        while (pos < sectionEnd)
                        {
                            documents.Add(ReadDocument(body, ref pos));
                        }
                        sequences[identifier] = documents;
                    }
                    else
                    {
                        throw new InvalidDataException("OP_MSG section kind " + kind);
                    }
                }
                command.Merge(sequences, true);
                // A command without $db runs against "admin" in this stub, whereas mongod rejects
                // an OP_MSG that lacks $db.
                string db = command.GetValue("$db", "admin").AsString;
                byte[] doc = _server.Execute(db, command, connectionId);
                if ((flags & 2) != 0)
                {
                    // moreToCome: the client wants no answer.
                    return null;
                }
                var ms = new MemoryStream();
                var writer = new BinaryWriter(ms);
                writer.Write(16 + 5 + doc.Length);
                writer.Write(Interlocked.Increment(ref _lastRequestId));
                writer.Write(requestId);
                writer.Write(OpMsg);
                writer.Write(0);
                writer.Write((byte)0);
                writer.Write(doc);
                return ms.ToArray();
            }
            throw new InvalidDataException("unsupported opCode " + opCode);
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static string ReadCString(byte[] body, ref int pos)
        {
            int start = pos;
            while (body[pos] != 0)
            {
                pos++;
            }
            string text = Encoding.UTF8.GetString(body, start, pos - start);
            pos++;
            return text;
        }

        private static BsonDocument ReadDocument(byte[] body, ref int pos)
        {
            int size = BitConverter.ToInt32(body, pos);
            using (var reader = new BsonBinaryReader(new MemoryStream(body, pos, size)))
            {
                pos += size;
                return BsonSerializer.Deserialize<BsonDocument>(reader);
            }
        }
    }
}
