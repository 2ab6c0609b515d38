// A small in-memory stand-in for a MongoDB server, for development and tests, not the real database.
// It speaks just enough of the wire protocol (OP_QUERY handshake, OP_MSG commands) for MongoDB.Driver.
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoServer
{
    public static class Program
    {
        private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
        private static readonly Dictionary<string, List<BsonDocument>> collections = new();
        private static int nextConnectionId;
        private static int nextRequestId;

        public static async Task Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 27017;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"MongoServer listening on 127.0.0.1:{port}");
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client, Interlocked.Increment(ref nextConnectionId)));
            }
        }

        private static async Task Serve(TcpClient client, int connectionId)
        {
            using (client)
            {
                try
                {
                    client.NoDelay = true;
                    NetworkStream stream = client.GetStream();
                    var header = new byte[16];
                    while (true)
                    {
                        await stream.ReadExactlyAsync(header);
                        int length = BitConverter.ToInt32(header, 0);
                        int requestId = BitConverter.ToInt32(header, 4);
                        int opCode = BitConverter.ToInt32(header, 12);
                        var body = new byte[length - 16];
                        await stream.ReadExactlyAsync(body);
                        byte[] reply = opCode switch
                        {
                            OpQuery => HandleQuery(body, requestId, connectionId),
                            OpMsg => HandleMsg(body, requestId, connectionId),
                            _ => throw new InvalidDataException($"unsupported opCode {opCode}"),
                        };
                        if (reply != null)
                        {
                            await stream.WriteAsync(reply);
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (Exception e)
                {
                    Console.WriteLine($"connection {connectionId}: {e.Message}");
                }
            }
        }

        private static byte[] HandleQuery(byte[] body, int requestId, int connectionId)
        {
            int pos = 4;
            string ns = ReadCString(body, ref pos);
            pos += 8;
            BsonDocument query = ReadDocument(body, ref pos);
            if (query.Contains("$query"))
            {
                query = query["$query"].AsBsonDocument;
            }
            query["$db"] = ns.Split('.')[0];
            var prefix = new byte[20];
            prefix[16] = 1;
            return Reply(OpReply, requestId, prefix, Execute(query, connectionId));
        }

        private static byte[] HandleMsg(byte[] body, int requestId, int connectionId)
        {
            int flags = BitConverter.ToInt32(body, 0);
            int end = (flags & 1) != 0 ? body.Length - 4 : body.Length;
            int pos = 4;
            BsonDocument command = null;
            while (pos < end)
            {
                byte kind = body[pos++];
                if (kind == 0)
                {
                    command = ReadDocument(body, ref pos);
                    continue;
                }
                int sectionEnd = pos + BitConverter.ToInt32(body, pos);
                pos += 4;
                string id = ReadCString(body, ref pos);
                var docs = new BsonArray();
                while (pos < sectionEnd)
                {
                    docs.Add(ReadDocument(body, ref pos));
                }
                command[id] = docs;
            }
            BsonDocument result = Execute(command, connectionId);
            return (flags & 2) != 0 ? null : Reply(OpMsg, requestId, new byte[5], result);
        }

        private static byte[] Reply(int opCode, int responseTo, byte[] prefix, BsonDocument result)
        {
            byte[] doc = result.ToBson();
            var w = new BinaryWriter(new MemoryStream());
            w.Write(16 + prefix.Length + doc.Length);
            w.Write(Interlocked.Increment(ref nextRequestId));
            w.Write(responseTo);
            w.Write(opCode);
            w.Write(prefix);
            w.Write(doc);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static string ReadCString(byte[] buffer, ref int pos)
        {
            int end = Array.IndexOf(buffer, (byte)0, pos);
            string s = System.Text.Encoding.UTF8.GetString(buffer, pos, end - pos);
            pos = end + 1;
            return s;
        }

        private static BsonDocument ReadDocument(byte[] buffer, ref int pos)
        {
            int size = BitConverter.ToInt32(buffer, pos);
            using var reader = new BsonBinaryReader(new MemoryStream(buffer, pos, size));
            pos += size;
            return BsonSerializer.Deserialize<BsonDocument>(reader);
        }

        private static BsonDocument Execute(BsonDocument command, int connectionId)
        {
            string name = command.GetElement(0).Name;
            try
            {
                switch (name)
                {
                    case "hello":
                    case "isMaster":
                        return new BsonDocument
                        {
                            { "helloOk", true },
                            { name == "hello" ? "isWritablePrimary" : "ismaster", true },
                            { "maxBsonObjectSize", 16 * 1024 * 1024 },
                            { "maxMessageSizeBytes", 48000000 },
                            { "maxWriteBatchSize", 100000 },
                            { "localTime", DateTime.UtcNow },
                            { "logicalSessionTimeoutMinutes", 30 },
                            { "connectionId", connectionId },
                            { "minWireVersion", 0 },
                            { "maxWireVersion", 21 },
                            { "ok", 1 },
                        };
                    case "find":
                        return Find(command);
                    case "update":
                        return Update(command);
                    default:
                        // Commands such as insert, delete and ping, which a MongoDB server
                        // supports, all get this CommandNotFound error here.
                        return Error(59, "CommandNotFound", $"no such command: '{name}'");
                }
            }
            catch (Exception e)
            {
                return Error(2, "BadValue", e.Message);
            }
        }

        private static BsonDocument Error(int code, string codeName, string message)
        {
            return new BsonDocument { { "ok", 0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };
        }

        private static string Namespace(BsonDocument command)
        {
            return command["$db"].AsString + "." + command[0].AsString;
        }

        private static List<BsonDocument> Collection(string ns)
        {
            return collections.TryGetValue(ns, out List<BsonDocument> docs) ? docs : collections[ns] = new List<BsonDocument>();
        }

        private static BsonDocument Find(BsonDocument command)
        {
            string ns = Namespace(command);
            BsonDocument filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            var batch = new BsonArray();
            lock (collections)
            {
                batch.AddRange(Collection(ns).Where(d => Matches(d, filter)));
            }
            // Every match goes back in firstBatch with cursor id 0, so getMore is never needed.
            // Unlike a MongoDB server, this ignores limit, skip, sort, projection and batchSize in
            // the command.
            var cursor = new BsonDocument { { "firstBatch", batch }, { "id", 0L }, { "ns", ns } };
            return new BsonDocument { { "cursor", cursor }, { "ok", 1 } };
        }

        private static BsonDocument Update(BsonDocument command)
        {
            var upserted = new BsonArray();
            int n = 0, modified = 0;
            lock (collections)
            {
                List<BsonDocument> docs = Collection(Namespace(command));
                BsonArray updates = command["updates"].AsBsonArray;
                for (int i = 0; i < updates.Count; i++)
                {
                    BsonDocument update = updates[i].AsBsonDocument;
                    BsonDocument query = update["q"].AsBsonDocument;
                    BsonDocument replacement = update["u"].AsBsonDocument;
                    // Update operators such as $set, which a MongoDB server supports, end here as
                    // a BadValue reply. Entries earlier in the same batch have already been
                    // applied by then.
                    if (replacement.Names.Any(k => k.StartsWith('$')))
                    {
                        throw new NotSupportedException("only replacement updates are supported");
                    }
                    int index = docs.FindIndex(d => Matches(d, query));
                    if (index >= 0)
                    {
                        // An _id in the replacement is dropped and the stored one is kept. A
                        // MongoDB server instead rejects a replacement whose _id differs from the
                        // stored document's.
                        replacement.Remove("_id");
                        replacement.InsertAt(0, new BsonElement("_id", docs[index]["_id"]));
                        n++;
                        modified += docs[index].Equals(replacement) ? 0 : 1;
                        docs[index] = replacement;
                    }
                    else if (update.GetValue("upsert", false).ToBoolean())
                    {
                        if (!replacement.Contains("_id"))
                        {
                            BsonValue id = query.GetValue("_id", null);
                            replacement.InsertAt(0, new BsonElement("_id", id != null && !id.IsBsonDocument ? id : ObjectId.GenerateNewId()));
                        }
                        docs.Add(replacement);
                        n++;
                        upserted.Add(new BsonDocument { { "index", i }, { "_id", replacement["_id"] } });
                    }
                }
            }
            var result = new BsonDocument { { "n", n }, { "nModified", modified }, { "ok", 1 } };
            if (upserted.Count > 0)
            {
                result["upserted"] = upserted;
            }
            return result;
        }

        private static bool Matches(BsonDocument doc, BsonDocument filter)
        {
            foreach (BsonElement condition in filter)
            {
                // Fields are looked up only at the top level, so a dotted path such as "a.b" never
                // reaches a nested value. An array field matches only an equal array, not one of
                // its elements. A MongoDB server handles both cases.
                BsonValue value = doc.GetValue(condition.Name, BsonNull.Value);
                if (condition.Value is BsonDocument ops && ops.ElementCount > 0 && ops.GetElement(0).Name.StartsWith('$'))
                {
                    foreach (BsonElement op in ops)
                    {
                        // Only $gt is accepted, and only between numbers. A MongoDB server has
                        // many more operators, and its $gt also compares strings, dates and other
                        // values of one type.
                        if (op.Name != "$gt")
                        {
                            throw new NotSupportedException($"unsupported operator {op.Name}");
                        }
                        if (!value.IsNumeric || !op.Value.IsNumeric || value.CompareTo(op.Value) <= 0)
                        {
                            return false;
                        }
                    }
                }
                else if (!SameValue(value, condition.Value))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool SameValue(BsonValue a, BsonValue b)
        {
            return a.IsNumeric && b.IsNumeric ? a.CompareTo(b) == 0 : a.Equals(b);
        }
    }
}
