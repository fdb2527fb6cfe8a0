// Part of the SQL Server stand-in (see TdsServer.cs): one client connection, with its own
// PostgreSQL connection and transaction.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    internal class TdsSession
    {
        private const int Select = 0xC1;
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly string _postgres;
        private NpgsqlConnection _connection;
        private NpgsqlTransaction _transaction;
        private int _packetSize = 4096;
        private long _transactionId;

        private class RpcParameter
        {
            public string Name;
            public bool Output;
            public Type ClrType;
            public object Value;
        }

        public TdsSession(TcpClient client, string postgres)
        {
            _client = client;
            _stream = client.GetStream();
            _postgres = postgres;
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] message;
                while ((message = ReadMessage(out type, out status)) != null)
                {
                    if ((status & 0x18) != 0 && _transaction != null)
                        EndTransaction(false);
                    TdsWriter reply = new TdsWriter();
                    switch (type)
                    {
                        case 0x12: PreLogin(reply); break;
                        case 0x10: Login(message, reply); break;
                        case 0x01: Batch(message, reply); break;
                        case 0x03: Rpc(message, reply); break;
                        case 0x0E: TransactionRequest(message, reply); break;
                        case 0x06: reply.Done(0xFD, 0x20, 0, 0); break;
                        default: reply.Error(50000, 16, "Unsupported TDS message " + type).Done(0xFD, 2, 0, 0); break;
                    }
                    Send(reply);
                }
            }
            catch (IOException) { }
            finally
            {
                if (_connection != null) _connection.Dispose();
                _client.Close();
            }
        }

        private byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            type = status = 0;
            while (true)
            {
                byte[] header = ReadExact(8);
                if (header == null) return null;
                type = header[0];
                status |= header[1];
                byte[] body = ReadExact((header[2] << 8 | header[3]) - 8);
                if (body == null) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 1) != 0) return message.ToArray();
            }
        }

        private byte[] ReadExact(int count)
        {
            byte[] data = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = _stream.Read(data, read, count - read)) == 0) return null;
            return data;
        }

        private void Send(TdsWriter reply)
        {
            byte[] data = reply.Buffer.ToArray();
            int chunk = _packetSize - 8;
            byte packetId = 1;
            for (int offset = 0; offset == 0 || offset < data.Length; offset += chunk)
            {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + length >= data.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                _stream.Write(packet, 0, packet.Length);
                if (last) break;
            }
        }

        private static void PreLogin(TdsWriter reply)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator; then the data
            reply.Byte(0).UShort(0x1A00).UShort(0x0600)
                .Byte(1).UShort(0x2000).UShort(0x0100)
                .Byte(2).UShort(0x2100).UShort(0x0100)
                .Byte(3).UShort(0x2200).UShort(0)
                .Byte(4).UShort(0x2200).UShort(0x0100)
                .Byte(0xFF)
                .Raw(new byte[] { 15, 0, 7, 0xD0, 0, 0 }).Byte(2).Byte(0).Byte(0);
        }

        private void Login(byte[] message, TdsWriter reply)
        {
            TdsReader login = new TdsReader(message, 8);
            _packetSize = login.Int();
            Func<int, byte[]> field = offset =>
            {
                TdsReader pointer = new TdsReader(message, offset);
                int start = pointer.UShort(), chars = pointer.UShort();
                return new TdsReader(message, start).Bytes(chars * 2);
            };
            string user = Encoding.Unicode.GetString(field(40)), database = Encoding.Unicode.GetString(field(68));
            // the password travels with each byte's nibbles swapped and XORed with 0xA5
            byte[] password = field(44);
            for (int i = 0; i < password.Length; i++)
            {
                int b = password[i] ^ 0xA5;
                password[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            try
            {
                NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(_postgres);
                builder.Username = user;
                builder.Password = Encoding.Unicode.GetString(password);
                builder.Database = database;
                _connection = new NpgsqlConnection(builder.ConnectionString);
                _connection.Open();
            }
            catch (Exception e)
            {
                reply.Error(18456, 14, "Login failed for user '" + user + "': " + e.Message).Done(0xFD, 2, 0, 0);
                return;
            }
            string size = _packetSize.ToString(CultureInfo.InvariantCulture);
            reply.LoginAck().EnvChange(1, database, "").EnvChange(4, size, size).Done(0xFD, 0, 0, 0);
        }

        private static int SkipAllHeaders(byte[] message)
        {
            return new TdsReader(message, 0).Int();
        }

        private void Batch(byte[] message, TdsWriter reply)
        {
            int start = SkipAllHeaders(message);
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            Execute(reply, Translate(sql), new List<RpcParameter>(), 0xFD, null);
        }

        private void Rpc(byte[] message, TdsWriter reply)
        {
            TdsReader rpc = new TdsReader(message, SkipAllHeaders(message));
            int nameLength = rpc.UShort();
            string procedure = nameLength == 0xFFFF ? "#" + rpc.UShort() : rpc.Unicode(nameLength);
            rpc.UShort();
            List<RpcParameter> parameters = new List<RpcParameter>();
            try
            {
                while (!rpc.AtEnd)
                {
                    RpcParameter parameter = new RpcParameter();
                    parameter.Name = rpc.BVarChar();
                    parameter.Output = (rpc.Byte() & 1) != 0;
                    parameter.Value = rpc.TypedValue(out parameter.ClrType);
                    parameters.Add(parameter);
                }
            }
            catch (Exception e)
            {
                reply.Error(50000, 16, e.Message).Done(0xFE, 2, 0, 0);
                return;
            }
            if (procedure == "#10" || string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                string sql = (string)parameters[0].Value;
                Execute(reply, Translate(sql), parameters.Skip(2).ToList(), 0xFE, null);
            }
            else
            {
                string name = Translate(procedure).ToLowerInvariant();
                HashSet<string> inOut = parameters.Any(p => p.Output) ? InOutArguments(name) : null;
                string call = string.Format("SELECT * FROM {0}({1})", name, string.Join(", ",
                    parameters.Where(p => !p.Output || inOut.Contains(Bare(p.Name)))
                        .Select(p => Bare(p.Name) + " => @" + Bare(p.Name))));
                Execute(reply, call, parameters, 0xFE, parameters.Where(p => p.Output).ToList());
            }
        }

        private static string Bare(string name)
        {
            return name.TrimStart('@').ToLowerInvariant();
        }

        /// <summary>The names of the function's INOUT arguments, which an output parameter must pass in.</summary>
        private HashSet<string> InOutArguments(string function)
        {
            HashSet<string> names = new HashSet<string>();
            using (NpgsqlCommand command = new NpgsqlCommand(
                "SELECT unnest(proargnames), unnest(proargmodes::text[]) FROM pg_proc WHERE oid = to_regproc(@f)", _connection, _transaction))
            {
                command.Parameters.AddWithValue("f", function);
                using (NpgsqlDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        if (!reader.IsDBNull(1) && reader.GetString(1) == "b") names.Add(reader.GetString(0));
            }
            return names;
        }

        /// <summary>[name] becomes name, and WITH (NOLOCK) hints are dropped; string literals stay as they are.</summary>
        internal static string Translate(string sql)
        {
            StringBuilder result = new StringBuilder();
            bool quoted = false;
            foreach (char c in sql)
            {
                if (c == '\'') quoted = !quoted;
                if (quoted || (c != '[' && c != ']')) result.Append(c);
            }
            return Regex.Replace(result.ToString(), @"\bWITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Runs sql with the parameters (each sent as an untyped literal, so PostgreSQL infers its type as it
        /// does for a constant) and writes its result sets; outputs, when given, are filled from the first
        /// row's columns of the same name and sent back as RETURNVALUEs instead of a result set.
        /// </summary>
        private void Execute(TdsWriter reply, string sql, List<RpcParameter> parameters, int doneToken, List<RpcParameter> outputs)
        {
            long position = reply.Buffer.Length;
            try
            {
                using (NpgsqlCommand command = new NpgsqlCommand(sql, _connection, _transaction))
                {
                    foreach (RpcParameter parameter in parameters)
                        command.Parameters.Add(new NpgsqlParameter(Bare(parameter.Name), NpgsqlDbType.Unknown) { Value = Literal(parameter.Value) });
                    int affected;
                    using (NpgsqlDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0 || reader.GetDataTypeName(0) == "void")
                            {
                                while (reader.Read()) { }
                                continue;
                            }
                            if (outputs != null && outputs.Count > 0)
                            {
                                if (reader.Read())
                                    for (int i = 0; i < reader.FieldCount; i++)
                                        foreach (RpcParameter output in outputs.Where(p => Bare(p.Name) == reader.GetName(i).ToLowerInvariant()))
                                            output.Value = reader.IsDBNull(i) ? null : Convert.ChangeType(reader.GetValue(i), output.ClrType, CultureInfo.InvariantCulture);
                                while (reader.Read()) { }
                                continue;
                            }
                            WriteResultSet(reply, reader, doneToken == 0xFD ? 0xFD : 0xFF);
                        } while (reader.NextResult());
                        affected = reader.RecordsAffected;
                    }
                    if (doneToken == 0xFE)
                    {
                        if (affected >= 0) reply.Done(0xFF, 0x11, 0, affected);
                        reply.Byte(0x79).Int(0);
                        if (outputs != null)
                            for (int i = 0; i < outputs.Count; i++)
                            {
                                RpcParameter output = outputs[i];
                                int scale = Scale(output.Value);
                                reply.Byte(0xAC).UShort(parameters.IndexOf(output)).BVarChar(output.Name).Byte(1).Int(0).UShort(1)
                                    .TypeInfo(output.ClrType, scale).Value(output.ClrType, scale, output.Value);
                            }
                        reply.Done(0xFE, 0, 0, 0);
                    }
                    else
                        reply.Done(0xFD, affected >= 0 ? 0x10 : 0, 0, Math.Max(affected, 0));
                }
            }
            catch (Exception e) when (e is NpgsqlException || e is PostgresException || e is InvalidCastException || e is FormatException)
            {
                reply.Buffer.SetLength(position);
                reply.Error(50000, 16, e.Message).Done(doneToken, 2, 0, 0);
            }
        }

        private static object Literal(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is byte[]) return "\\x" + BitConverter.ToString((byte[])value).Replace("-", "");
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            if (value is DateTimeOffset) return ((DateTimeOffset)value).ToString("yyyy-MM-dd HH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>The number of decimal places of a decimal value; 0 for any other.</summary>
        private static int Scale(object value)
        {
            return value is decimal ? (decimal.GetBits((decimal)value)[3] >> 16) & 0xFF : 0;
        }

        private static void WriteResultSet(TdsWriter reply, NpgsqlDataReader reader, int doneToken)
        {
            List<string> names = new List<string>();
            List<Type> types = new List<Type>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                names.Add(reader.GetName(i));
                Type type = reader.GetFieldType(i);
                types.Add(type == typeof(DateTimeOffset) ? typeof(DateTime) : type);
            }
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            List<int> scales = names.Select((n, i) => rows.Select(r => Scale(r[i]))
                .DefaultIfEmpty(0).Max()).ToList();
            reply.ColMetaData(names, types, scales);
            foreach (object[] row in rows)
            {
                reply.Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                    reply.Value(types[i], scales[i], row[i] is DateTimeOffset ? ((DateTimeOffset)row[i]).DateTime : row[i]);
            }
            reply.Done(doneToken, 0x11, Select, rows.Count);
        }

        private void TransactionRequest(byte[] message, TdsWriter reply)
        {
            int request = new TdsReader(message, SkipAllHeaders(message)).UShort();
            try
            {
                if (request == 5)
                {
                    _transaction = _connection.BeginTransaction();
                    reply.EnvChange(8, BitConverter.GetBytes(++_transactionId), new byte[0]);
                }
                else if (request == 7 || request == 8)
                {
                    EndTransaction(request == 7);
                    reply.EnvChange(request == 7 ? 9 : 10, new byte[0], BitConverter.GetBytes(_transactionId));
                }
                reply.Done(0xFD, 0, 0, 0);
            }
            catch (Exception e) when (e is NpgsqlException || e is InvalidOperationException)
            {
                reply.Error(50000, 16, e.Message).Done(0xFD, 2, 0, 0);
            }
        }

        private void EndTransaction(bool commit)
        {
            NpgsqlTransaction transaction = _transaction;
            _transaction = null;
            if (transaction == null) return;
            if (commit) transaction.Commit(); else transaction.Rollback();
            transaction.Dispose();
        }
    }
}
