// Stand-in for the MongoDB server, which no registry serves: a small server on 127.0.0.1:27017 speaking the
// wire protocol of MongoDB.Driver (the handshake in OP_QUERY, then OP_MSG), keeping documents in memory, one
// list per database and collection. It answers only the commands and operators that the program's jobs send;
// any other is answered with an error naming it.
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace StandIns
{
    public class MongoStandIn
    {
        private const int OpReply = 1;

        private const int OpQuery = 2004;

        private const int OpMsg = 2013;

        private readonly Dictionary<string, List<BsonDocument>> collections = new Dictionary<string, List<BsonDocument>>();

        public void Start()
        {
            Listener.Listen(27017, Serve);
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new BinaryReader(stream);
                var writer = new BinaryWriter(stream);
                try
                {
                    while (true)
                    {
                        var length = reader.ReadInt32();
                        var requestId = reader.ReadInt32();
                        reader.ReadInt32();
                        var opCode = reader.ReadInt32();
                        var data = reader.ReadBytes(length - 16);
                        var position = 4;
                        byte[] prefix;
                        BsonDocument command;
                        if (opCode == OpQuery)
                        {
                            ReadCString(data, ref position);
                            position += 8;
                            command = ReadDocument(data, ref position);
                            prefix = new byte[20];
                            prefix[16] = 1;
                        }
                        else if (opCode == OpMsg)
                        {
                            command = ReadSections(data, ref position);
                            prefix = new byte[5];
                        }
                        else
                        {
                            throw new NotSupportedException($"unknown opCode {opCode}");
                        }

                        var reply = Execute(command).ToBson();
                        writer.Write(16 + prefix.Length + reply.Length);
                        writer.Write(0);
                        writer.Write(requestId);
                        writer.Write(opCode == OpQuery ? OpReply : OpMsg);
                        writer.Write(prefix);
                        writer.Write(reply);
                    }
                }
                catch (EndOfStreamException)
                {
                }
            }
        }

        private static BsonDocument ReadSections(byte[] data, ref int position)
        {
            var end = (BitConverter.ToInt32(data, 0) & 1) == 1 ? data.Length - 4 : data.Length;
            var command = new BsonDocument();
            while (position < end)
            {
                if (data[position++] == 0)
                {
                    command.Merge(ReadDocument(data, ref position));
                    continue;
                }

                var sectionEnd = position + BitConverter.ToInt32(data, position);
                position += 4;
                var documents = new BsonArray();
                command[ReadCString(data, ref position)] = documents;
                while (position < sectionEnd)
                {
                    documents.Add(ReadDocument(data, ref position));
                }
            }

            return command;
        }

        private static string ReadCString(byte[] data, ref int position)
        {
            var end = Array.IndexOf(data, (byte)0, position);
            var value = Encoding.UTF8.GetString(data, position, end - position);
            position = end + 1;
            return value;
        }

        private static BsonDocument ReadDocument(byte[] data, ref int position)
        {
            var size = BitConverter.ToInt32(data, position);
            var document = BsonSerializer.Deserialize<BsonDocument>(data[position..(position + size)]);
            position += size;
            return document;
        }

        private BsonDocument Execute(BsonDocument command)
        {
            var name = command.GetElement(0).Name;
            try
            {
                lock (collections)
                {
                    return Run(name, command);
                }
            }
            catch (NotSupportedException ex)
            {
                return new BsonDocument { { "ok", 0 }, { "errmsg", ex.Message }, { "code", 59 }, { "codeName", "CommandNotFound" } };
            }
        }

        private BsonDocument Run(string name, BsonDocument command)
        {
            switch (name)
            {
                case "hello":
                case "isMaster":
                case "ismaster":
                    return new BsonDocument
                    {
                        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true }, { "maxBsonObjectSize", 16777216 },
                        { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                        { "logicalSessionTimeoutMinutes", 30 }, { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "ok", 1 }
                    };
                case "endSessions":
                    return new BsonDocument("ok", 1);
                case "find":
                    var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
                    var found = Collection(command, name).Where((a) => Matches(a, command.GetValue("filter", new BsonDocument()).AsBsonDocument));
                    return Cursor(command, name, found.Skip(command.GetValue("skip", 0).ToInt32()).Take(limit == 0 ? int.MaxValue : limit));
                case "aggregate":
                    IEnumerable<BsonDocument> documents = Collection(command, name);
                    foreach (var stage in command["pipeline"].AsBsonArray.Select((a) => a.AsBsonDocument.GetElement(0)))
                    {
                        // Only $match, $skip and $limit stages are run; any other stage gets an
                        // error reply here, while the real server supports many more.
                        documents = stage.Name switch
                        {
                            "$match" => documents.Where((a) => Matches(a, stage.Value.AsBsonDocument)),
                            "$skip" => documents.Skip(stage.Value.ToInt32()),
                            "$limit" => documents.Take(stage.Value.ToInt32()),
                            _ => throw new NotSupportedException($"unknown stage {stage.Name}")
                        };
                    }

                    return Cursor(command, name, documents);
                case "update":
                    return Update(Collection(command, name), command["updates"].AsBsonArray);
                default:
                    throw new NotSupportedException($"no such command: '{name}'");
            }
        }

        private List<BsonDocument> Collection(BsonDocument command, string name)
        {
            var key = $"{command["$db"]}.{command[name]}";
            if (!collections.ContainsKey(key))
            {
                collections[key] = new List<BsonDocument>();
            }

            return collections[key];
        }

        private static BsonDocument Cursor(BsonDocument command, string name, IEnumerable<BsonDocument> documents)
        {
            // The whole result goes into firstBatch with cursor id 0, so getMore is never needed;
            // the real server returns large results in batches behind a live cursor.
            var cursor = new BsonDocument { { "firstBatch", new BsonArray(documents) }, { "id", 0L }, { "ns", $"{command["$db"]}.{command[name]}" } };
            return new BsonDocument { { "cursor", cursor }, { "ok", 1 } };
        }

        private static BsonDocument Update(List<BsonDocument> collection, BsonArray updates)
        {
            var matched = 0;
            var upserted = new BsonArray();
            for (var index = 0; index < updates.Count; index++)
            {
                var update = updates[index].AsBsonDocument;
                var replacement = update["u"].AsBsonDocument;
                // Only whole-document replacements are applied; update operators such as $set,
                // which the real server applies, are refused with an error reply.
                var operation = replacement.Names.FirstOrDefault((a) => a.StartsWith("$"));
                if (operation != null)
                {
                    throw new NotSupportedException($"unknown update operator {operation}");
                }

                var position = collection.FindIndex((a) => Matches(a, update["q"].AsBsonDocument));
                if (position >= 0)
                {
                    replacement["_id"] = collection[position]["_id"];
                    collection[position] = replacement;
                    matched++;
                }
                else if (update.GetValue("upsert", false).ToBoolean())
                {
                    // An upserted replacement must already carry _id, since a missing one throws
                    // and ends the connection; the real server generates an _id instead.
                    collection.Add(replacement);
                    upserted.Add(new BsonDocument { { "index", index }, { "_id", replacement["_id"] } });
                }
            }

            // nModified counts every matched document, even one left unchanged, whereas the real
            // server counts only documents that actually changed.
            return new BsonDocument { { "n", matched + upserted.Count }, { "nModified", matched }, { "upserted", upserted }, { "ok", 1 } };
        }

        private static bool Matches(BsonDocument document, BsonDocument filter)
        {
            return filter.All((a) => a.Name.StartsWith("$") ? throw new NotSupportedException($"unknown operator {a.Name}") : Matches(Values(document, a.Name.Split('.'), 0).ToList(), a.Value));
        }

        private static bool Matches(List<BsonValue> values, BsonValue condition)
        {
            if (condition is BsonDocument operators && operators.ElementCount > 0 && operators.GetElement(0).Name.StartsWith("$"))
            {
                // Only $eq and $in are understood here, and top-level operators such as $and or
                // $or are refused, while the real server accepts them.
                return operators.All((a) => a.Name switch
                {
                    "$eq" => Equal(values, a.Value),
                    "$in" => a.Value.AsBsonArray.Any((b) => Equal(values, b)),
                    _ => throw new NotSupportedException($"unknown operator {a.Name}")
                });
            }

            return Equal(values, condition);
        }

        private static bool Equal(List<BsonValue> values, BsonValue expected)
        {
            return values.DefaultIfEmpty(BsonNull.Value).Any((a) => a.Equals(expected) || (a is BsonArray array && array.Contains(expected)));
        }

        private static IEnumerable<BsonValue> Values(BsonValue value, string[] path, int index)
        {
            if (index == path.Length)
            {
                return new[] { value };
            }

            if (value is BsonArray array)
            {
                return array.SelectMany((a) => Values(a, path, index));
            }

            return value is BsonDocument document && document.TryGetValue(path[index], out var child) ? Values(child, path, index + 1) : Enumerable.Empty<BsonValue>();
        }
    }
}
