// Stand-in for SQL Server: a small TDS server on 127.0.0.1 that speaks what Mono's SqlClient needs
// and executes the cleaner's statements for real. Each database is a folder under the data folder,
// each table a <table>.tsv file in it (column names, then a line per row).
// Usage: mono SqlServer.exe <data folder> [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace LanvoTro.Cleaner.Stubs
{
    internal class SqlServer
    {
        private static readonly object Lock = new object();
        private readonly TcpClient client;
        private readonly string dataFolder;
        private string loginDatabase;
        private string database;
        private readonly MemoryStream reply = new MemoryStream();

        private SqlServer(TcpClient client, string dataFolder)
        {
            this.client = client;
            this.dataFolder = dataFolder;
        }

        private static void Main(string[] args)
        {
            var dataFolder = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(Path.Combine(dataFolder, "master"));
            var port = args.Length > 1 ? int.Parse(args[1]) : 1433;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}, data in {1}", port, dataFolder);
            while (true)
            {
                var session = new SqlServer(listener.AcceptTcpClient(), dataFolder);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }

        private void Run()
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var message = ReadMessage(stream, out var type, out var reset);
                        // A pooled connection that is reused goes back to its login database.
                        if (reset)
                            database = loginDatabase;
                        reply.SetLength(0);
                        // One lock makes every session's requests run one at a time, whereas SQL
                        // Server runs sessions concurrently.
                        lock (Lock)
                        {
                            if (type == 0x12)
                                reply.Write(new byte[] { 0, 0, 0x0B, 0, 6, 1, 0, 0x11, 0, 1, 0xFF, 0x0F, 0, 0x07, 0xD0, 0, 0, 2 }, 0, 18);
                            else if (type == 0x10)
                                Login(message);
                            else if (type == 0x01)
                                Execute(Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), new Dictionary<string, string>());
                            else if (type == 0x03)
                                Rpc(message);
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type, out bool reset)
        {
            var message = new MemoryStream();
            var header = ReadExactly(stream, 8);
            type = header[0];
            reset = (header[1] & 0x08) != 0;
            while (true)
            {
                var payload = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
                header = ReadExactly(stream, 8);
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] data)
        {
            const int size = 4096 - 8;
            var offset = 0;
            for (var packet = 1; ; packet++)
            {
                var length = Math.Min(size, data.Length - offset);
                var last = offset + length == data.Length;
                var header = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packet, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
                if (last)
                    return;
            }
        }

        private static int HeadersLength(byte[] message) => BitConverter.ToInt32(message, 0);

        private void Login(byte[] message)
        {
            // Only the database name is read from the login packet, so any user name and password
            // are accepted here, unlike SQL Server, which checks them.
            var name = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            name = name.Length == 0 ? "master" : name;
            if (!DatabaseExists(name))
            {
                Error(4060, 11, $"Cannot open database \"{name}\" requested by the login. The login failed.");
                Done(0x02, 0);
                return;
            }

            loginDatabase = database = name;
            // The collation ENVCHANGE, without which the client fails on parameters.
            reply.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 }, 0, 11);
            EnvChangeDatabase(name, "master");
            var program = "SqlServer stand-in";
            Token(0xAD, w =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0, 0, 0x04 });
                BVarChar(w, program);
                w.Write(new byte[] { 0x0F, 0, 0x07, 0xD0 });
            });
            Done(0, 0);
        }

        /// <summary>
        /// sp_executesql: the statement, the declarations, then the parameters.
        /// </summary>
        private void Rpc(byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.ReadBytes(HeadersLength(message));
            reader.ReadBytes(6);
            var values = new List<KeyValuePair<string, string>>();
            while (reader.BaseStream.Position < message.Length)
            {
                var name = new string(reader.ReadChars(reader.ReadByte()));
                reader.ReadByte();
                if (reader.ReadByte() != 0xE7)
                    throw new InvalidDataException("Only nvarchar parameters are supported");
                var maxLength = reader.ReadUInt16();
                reader.ReadBytes(5);
                values.Add(new KeyValuePair<string, string>(name, maxLength == 0xFFFF ? ReadPlp(reader) : ReadNVarChar(reader)));
            }

            var parameters = values.Skip(2).ToDictionary(p => p.Key.TrimStart('@'), p => p.Value, StringComparer.OrdinalIgnoreCase);
            Execute(values[0].Value, parameters);
        }

        private static string ReadNVarChar(BinaryReader reader)
        {
            var length = reader.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
        }

        private static string ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
                return null;
            var data = new MemoryStream();
            for (var chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
                data.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
            return Encoding.Unicode.GetString(data.ToArray());
        }

        private void Execute(string sql, Dictionary<string, string> parameters)
        {
            // Statements are told apart only by semicolons outside quotes and parentheses, whereas
            // SQL Server also separates statements that have no semicolon.
            var statements = Split(sql, ';').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            for (var i = 0; i < statements.Count; i++)
            {
                try
                {
                    var count = ExecuteStatement(statements[i], parameters);
                    Done((i < statements.Count - 1 ? 0x01 : 0) | (count >= 0 ? 0x10 : 0), Math.Max(count, 0));
                }
                catch (SqlError error)
                {
                    Error(error.Number, 16, error.Message);
                    Done(0x02, 0);
                    return;
                }
            }
            if (statements.Count == 0)
                Done(0, 0);
        }

        /// <summary>
        /// Returns the rows affected, or -1 for a statement that counts none.
        /// </summary>
        private int ExecuteStatement(string sql, Dictionary<string, string> parameters)
        {
            const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            const string name = @"\[?(\w+)\]?";
            const string table = @"((?:\[?dbo\]?\.)?\[?\w+\]?)";
            Match m;
            if ((m = Regex.Match(sql, @"^IF\s+(DB_ID|OBJECT_ID)\s*\(\s*N?'([^']*)'\s*\)\s+IS\s+(NOT\s+)?NULL\s+(.+)$", options)).Success)
            {
                var exists = m.Groups[1].Value.Equals("DB_ID", StringComparison.OrdinalIgnoreCase) ? DatabaseExists(m.Groups[2].Value) : File.Exists(TablePath(m.Groups[2].Value));
                // Only DB_ID and OBJECT_ID tests followed by a single statement are understood,
                // while SQL Server allows any condition and BEGIN...END blocks.
                return exists == m.Groups[3].Success ? ExecuteStatement(m.Groups[4].Value, parameters) : -1;
            }
            if ((m = Regex.Match(sql, @"^USE\s+" + name + "$", options)).Success)
            {
                RequireDatabase(m.Groups[1].Value, true);
                EnvChangeDatabase(m.Groups[1].Value, database);
                database = m.Groups[1].Value;
                return -1;
            }
            if ((m = Regex.Match(sql, @"^CREATE\s+DATABASE\s+" + name + "$", options)).Success)
            {
                RequireDatabase(m.Groups[1].Value, false);
                Directory.CreateDirectory(DatabasePath(m.Groups[1].Value));
                return -1;
            }
            if ((m = Regex.Match(sql, @"^DROP\s+DATABASE\s+" + name + "$", options)).Success)
            {
                RequireDatabase(m.Groups[1].Value, true);
                Directory.Delete(DatabasePath(m.Groups[1].Value), true);
                return -1;
            }
            if ((m = Regex.Match(sql, @"^ALTER\s+DATABASE\s+" + name + @"\s+MODIFY\s+NAME\s*=\s*" + name + "$", options)).Success)
            {
                RequireDatabase(m.Groups[1].Value, true);
                RequireDatabase(m.Groups[2].Value, false);
                // The folder is moved even while other sessions use the database, whereas SQL
                // Server refuses a rename unless it can lock the database exclusively.
                Directory.Move(DatabasePath(m.Groups[1].Value), DatabasePath(m.Groups[2].Value));
                return -1;
            }
            if ((m = Regex.Match(sql, @"^CREATE\s+TABLE\s+" + table + @"\s*\((.*)\)$", options)).Success)
            {
                if (File.Exists(TablePath(m.Groups[1].Value)))
                    throw new SqlError(2714, $"There is already an object named '{m.Groups[1].Value}' in the database.");
                // Column types and NULL rules are dropped and only names are kept, so lengths and
                // NOT NULL are never enforced, as SQL Server would enforce them on INSERT.
                var columns = Split(m.Groups[2].Value, ',').Select(c => c.Trim().Split(' ')[0].Trim('[', ']'));
                File.WriteAllText(TablePath(m.Groups[1].Value), string.Join("\t", columns) + "\n");
                return -1;
            }
            if ((m = Regex.Match(sql, @"^DROP\s+TABLE\s+" + table + "$", options)).Success)
            {
                File.Delete(RequireTable(m.Groups[1].Value));
                return -1;
            }
            if ((m = Regex.Match(sql, @"^INSERT\s+INTO\s+" + table + @"\s*\(([^)]*)\)\s*VALUES\s*\((.*)\)$", options)).Success)
            {
                var path = RequireTable(m.Groups[1].Value);
                var names = Split(m.Groups[2].Value, ',').Select(c => c.Trim().Trim('[', ']')).ToList();
                var values = Split(m.Groups[3].Value, ',').Select(v => Value(v.Trim(), parameters)).ToList();
                // Both kinds of mismatch raise error 109 here, while SQL Server raises 110 when
                // the values outnumber the columns.
                if (names.Count != values.Count)
                    throw new SqlError(109, "There are more columns in the INSERT statement than values specified in the VALUES clause.");
                var row = File.ReadLines(path).First().Split('\t')
                    .Select(c => names.FindIndex(n => n.Equals(c, StringComparison.OrdinalIgnoreCase)))
                    .Select(i => i < 0 || values[i] == null ? @"\N" : Escape(values[i]));
                File.AppendAllText(path, string.Join("\t", row) + "\n");
                return 1;
            }
            // Any statement outside the forms above fails with error 102, whereas SQL Server runs
            // the full T-SQL language.
            throw new SqlError(102, $"Incorrect syntax near '{sql.Split(' ')[0]}'.");
        }

        private static string Value(string text, Dictionary<string, string> parameters)
        {
            if (text.StartsWith("@"))
                return parameters.TryGetValue(text.Substring(1), out var value) ? value : throw new SqlError(137, $"Must declare the scalar variable \"{text}\".");
            if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                return null;
            var literal = Regex.Match(text, @"^N?'(.*)'$", RegexOptions.Singleline);
            return literal.Success ? literal.Groups[1].Value.Replace("''", "'") : text;
        }

        /// <summary>
        /// Tabs, line breaks and backslashes are escaped so that each row stays one line.
        /// </summary>
        private static string Escape(string value)
        {
            return value.Replace(@"\", @"\\").Replace("\t", @"\t").Replace("\n", @"\n").Replace("\r", @"\r");
        }

        /// <summary>
        /// Splits at the separator outside quotes and parentheses.
        /// </summary>
        private static IEnumerable<string> Split(string text, char separator)
        {
            var depth = 0;
            var quoted = false;
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '\'')
                    quoted = !quoted;
                else if (!quoted && c == '(')
                    depth++;
                else if (!quoted && c == ')')
                    depth--;
                else if (!quoted && depth == 0 && c == separator)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return text.Substring(start);
        }

        private string DatabasePath(string name) => Path.Combine(dataFolder, name);

        /// <summary>
        /// Only names made of word characters are found, while SQL Server also allows other
        /// characters, such as spaces, in bracketed names.
        /// </summary>
        private bool DatabaseExists(string name) => Regex.IsMatch(name, @"^\w+$") && Directory.Exists(DatabasePath(name));

        private void RequireDatabase(string name, bool exists)
        {
            if (exists && !DatabaseExists(name))
                throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            if (!exists && DatabaseExists(name))
                throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
        }

        private string TablePath(string name)
        {
            var table = Regex.Replace(name, @"^\[?dbo\]?\.", "", RegexOptions.IgnoreCase).Trim('[', ']');
            return Path.Combine(DatabasePath(database), table + ".tsv");
        }

        private string RequireTable(string name)
        {
            var path = TablePath(name);
            return File.Exists(path) ? path : throw new SqlError(208, $"Invalid object name '{name}'.");
        }

        private void Token(byte type, Action<BinaryWriter> write)
        {
            var body = new MemoryStream();
            write(new BinaryWriter(body, Encoding.Unicode));
            var writer = new BinaryWriter(reply);
            writer.Write(type);
            writer.Write((ushort)body.Length);
            writer.Write(body.ToArray());
        }

        private static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private void EnvChangeDatabase(string newName, string oldName)
        {
            Token(0xE3, w =>
            {
                w.Write((byte)1);
                BVarChar(w, newName);
                BVarChar(w, oldName);
            });
        }

        private void Error(int number, byte severity, string message)
        {
            Token(0xAA, w =>
            {
                w.Write(number);
                w.Write((byte)1);
                w.Write(severity);
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(w, "127.0.0.1");
                BVarChar(w, "");
                w.Write(1);
            });
        }

        private void Done(int status, long rowCount)
        {
            var writer = new BinaryWriter(reply);
            writer.Write((byte)0xFD);
            writer.Write((ushort)status);
            writer.Write((ushort)0);
            writer.Write(rowCount);
        }

        private class SqlError : Exception
        {
            public SqlError(int number, string message) : base(message)
            {
                Number = number;
            }

            public int Number { get; }
        }
    }
}
