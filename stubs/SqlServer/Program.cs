// Stand-in for SQL Server, which can't be had on these machines: it is not SQL Server.
// It speaks the part of the TDS 7.4 wire protocol that the SqlClient of Mono 6.8 uses for AutoAPI.cs,
// on 127.0.0.1:1433, and hands every statement to SQLite, rewriting only what SQLite lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	public static class Program
	{
		private static readonly string databaseFile = Path.Combine(AppContext.BaseDirectory, "AutoAPI.db");
		private static readonly string database = "Data Source=" + databaseFile;
		private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		public static void Main()
		{
			// The database file is deleted and rebuilt from schema.sql at each start, so in this
			// stub no data outlives a restart, unlike SQL Server.
			File.Delete(databaseFile);
			using (SqliteConnection conn = new SqliteConnection(database))
			{
				conn.Open();
				SqliteCommand command = conn.CreateCommand();
				command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
				command.ExecuteNonQuery();
			}

			TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
			listener.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");

			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Task.Run(() => Serve(client));
			}
		}

		// Answers the messages of one client until it closes the connection
		private static void Serve(TcpClient client)
		{
			using (client)
			using (SqliteConnection sqlite = new SqliteConnection(database))
			{
				sqlite.Open();
				NetworkStream stream = client.GetStream();
				byte[] header = new byte[8];

				try
				{
					while (true)
					{
						MemoryStream message = new MemoryStream();
						do
						{
							stream.ReadExactly(header);
							byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
							stream.ReadExactly(body);
							message.Write(body);
						}
						while ((header[1] & 0x01) == 0);

						BinaryWriter reply = new BinaryWriter(new MemoryStream());
						switch (header[0])
						{
							case 0x12:
								{
									// Pre-login: version 16.0, encryption not supported
									reply.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
									break;
								}
							// This stub never reads the login message, so every login succeeds;
							// SQL Server checks the credentials and refuses a wrong login with an
							// error.
							case 0x10:
								{
									// Login: collation ENVCHANGE, LOGINACK for TDS 7.4, DONE
									reply.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
									reply.Write(collation);
									reply.Write((byte)0);
									byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
									reply.Write((byte)0xAD);
									reply.Write((ushort)(10 + name.Length));
									reply.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
									reply.Write(name);
									reply.Write(new byte[] { 16, 0, 0, 0 });
									Done(reply, 0xFD, 0, 0);
									break;
								}
							case 0x01:
							case 0x03:
								{
									Execute(sqlite, header[0] == 0x03, message.ToArray(), reply);
									break;
								}
							// Other message types, such as an attention, get no reply here; SQL
							// Server answers an attention with a DONE token that marks it.
							default:
								continue;
						}

						Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
					}
				}
				catch (IOException) { }
			}
		}

		// Runs a SQL batch or an sp_executesql RPC on SQLite and writes its results as TDS tokens
		private static void Execute(SqliteConnection sqlite, bool rpc, byte[] message, BinaryWriter reply)
		{
			BinaryReader request = new BinaryReader(new MemoryStream(message));
			request.BaseStream.Position = request.ReadInt32(); // ALL_HEADERS
			byte done = rpc ? (byte)0xFF : (byte)0xFD;

			try
			{
				using (SqliteCommand command = sqlite.CreateCommand())
				{
					if (!rpc)
					{
						command.CommandText = Encoding.Unicode.GetString(message, (int)request.BaseStream.Position, message.Length - (int)request.BaseStream.Position);
					}
					else
					{
						// Only sp_executesql, called by its procedure id, runs in this stub; SQL
						// Server runs any stored procedure, by name or by id.
						if (request.ReadUInt16() != 0xFFFF || request.ReadUInt16() != 10)
						{
							throw new NotSupportedException("Only sp_executesql is supported.");
						}

						request.ReadUInt16(); // option flags
						for (int i = 0; request.BaseStream.Position < message.Length; i++)
						{
							string name = Encoding.Unicode.GetString(request.ReadBytes(request.ReadByte() * 2));
							request.ReadByte(); // status flags
							object value = ReadValue(request);

							if (i == 0)
							{
								command.CommandText = (string)value;
							}
							else if (i > 1)
							{
								command.Parameters.AddWithValue(name, value ?? DBNull.Value);
							}
						}
					}

					command.CommandText = Rewrite(command.CommandText);

					using (SqliteDataReader reader = command.ExecuteReader())
					{
						List<object[]> rows = new List<object[]>();
						while (reader.Read())
						{
							object[] row = new object[reader.FieldCount];
							reader.GetValues(row);
							rows.Add(row);
						}

						if (reader.FieldCount > 0)
						{
							WriteRows(reader, rows, reply);
						}

						Done(reply, done, 0x10, reader.FieldCount > 0 ? rows.Count : reader.RecordsAffected);
					}
				}
			}
			catch (Exception ex)
			{
				byte[] text = Encoding.Unicode.GetBytes(ex.Message);
				reply.Write((byte)0xAA);
				reply.Write((ushort)(14 + text.Length));
				// Every failure is sent as error 50000, state 1, class 16 with SQLite's own
				// message text, where SQL Server sends its own error number and wording.
				reply.Write(50000);
				reply.Write(new byte[] { 1, 16 }); // state, class
				reply.Write((ushort)(text.Length / 2));
				reply.Write(text);
				reply.Write(new byte[] { 0, 0 }); // server and procedure names
				reply.Write(1); // line number
				Done(reply, done, 0x02, 0);
			}

			if (rpc)
			{
				Done(reply, 0xFE, 0, 0);
			}
		}

		// Rewrites what SQLite lacks: TOP n, @@IDENTITY, and INFORMATION_SCHEMA.KEY_COLUMN_USAGE and TABLE_CONSTRAINTS,
		// both as one view of the foreign and primary key columns, the foreign keys first
		private static string Rewrite(string sql)
		{
			sql = Regex.Replace(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			sql = Regex.Replace(sql, "@@IDENTITY", "last_insert_rowid()", RegexOptions.IgnoreCase);
			return Regex.Replace(sql, @"INFORMATION_SCHEMA\.(KEY_COLUMN_USAGE|TABLE_CONSTRAINTS)", "(SELECT m.name COLLATE NOCASE AS TABLE_NAME, 'FK_' || m.name || '_' || f.id AS CONSTRAINT_NAME, 'FOREIGN KEY' AS CONSTRAINT_TYPE, f.\"from\" AS COLUMN_NAME FROM sqlite_master m, pragma_foreign_key_list(m.name) f WHERE m.type = 'table'"
				+ " UNION ALL SELECT m.name, 'PK_' || m.name, 'PRIMARY KEY', p.name FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' AND p.pk > 0)", RegexOptions.IgnoreCase);
		}

		// Reads the TYPE_INFO and value of one RPC parameter, for the types that AddWithValue sends
		private static object ReadValue(BinaryReader request)
		{
			byte type = request.ReadByte();
			if (type == 0xE7)
			{
				ushort max = request.ReadUInt16();
				request.ReadBytes(5); // collation

				if (max != 0xFFFF)
				{
					ushort length = request.ReadUInt16();
					return length == 0xFFFF ? null : Encoding.Unicode.GetString(request.ReadBytes(length));
				}

				if (request.ReadUInt64() == ulong.MaxValue)
				{
					return null;
				}

				MemoryStream text = new MemoryStream();
				for (int chunk = request.ReadInt32(); chunk != 0; chunk = request.ReadInt32())
				{
					text.Write(request.ReadBytes(chunk));
				}

				return Encoding.Unicode.GetString(text.ToArray());
			}

			request.ReadByte(); // maximum length
			int scale = type == 0x6C ? request.ReadUInt16() >> 8 : 0; // precision, scale
			byte size = request.ReadByte();

			if (size == 0)
			{
				return null;
			}

			switch (type)
			{
				case 0x26:
					return size == 8 ? request.ReadInt64() : size == 4 ? request.ReadInt32() : size == 2 ? request.ReadInt16() : request.ReadByte();
				case 0x68:
					return request.ReadByte() != 0;
				case 0x6D:
					return size == 8 ? request.ReadDouble() : request.ReadSingle();
				case 0x6C:
					int sign = request.ReadByte() == 1 ? 1 : -1;
					return sign * (double)new BigInteger(request.ReadBytes(size - 1), true) / Math.Pow(10, scale);
			}

			throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
		}

		// Writes COLMETADATA and ROW tokens: bigint, float or nvarchar(max) for each column, chosen from its values
		private static void WriteRows(SqliteDataReader reader, List<object[]> rows, BinaryWriter reply)
		{
			// Result columns are typed only as bigint, float or nvarchar(max), from the values
			// read, not from the declared column types that SQL Server reports.
			int[] kinds = new int[reader.FieldCount];
			foreach (object[] row in rows)
			{
				for (int i = 0; i < row.Length; i++)
				{
					if (row[i] != DBNull.Value)
					{
						kinds[i] = Math.Max(kinds[i], row[i] is long ? 0 : row[i] is double ? 1 : 2);
					}
				}
			}

			reply.Write((byte)0x81);
			reply.Write((ushort)kinds.Length);
			for (int i = 0; i < kinds.Length; i++)
			{
				reply.Write(0); // user type
				reply.Write((ushort)0x0001); // nullable
				if (kinds[i] < 2)
				{
					reply.Write(new byte[] { kinds[i] == 0 ? (byte)0x26 : (byte)0x6D, 8 });
				}
				else
				{
					reply.Write(new byte[] { 0xE7, 0xFF, 0xFF });
					reply.Write(collation);
				}

				string name = reader.GetName(i);
				reply.Write((byte)name.Length);
				reply.Write(Encoding.Unicode.GetBytes(name));
			}

			foreach (object[] row in rows)
			{
				reply.Write((byte)0xD1);
				for (int i = 0; i < row.Length; i++)
				{
					if (kinds[i] == 2)
					{
						if (row[i] == DBNull.Value)
						{
							reply.Write(ulong.MaxValue);
							continue;
						}

						byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
						reply.Write((ulong)text.Length);
						if (text.Length > 0)
						{
							reply.Write(text.Length);
							reply.Write(text);
						}

						reply.Write(0);
					}
					else if (row[i] == DBNull.Value)
					{
						reply.Write((byte)0);
					}
					else
					{
						reply.Write((byte)8);
						if (kinds[i] == 0)
						{
							reply.Write((long)row[i]);
						}
						else
						{
							reply.Write(Convert.ToDouble(row[i]));
						}
					}
				}
			}
		}

		// Writes a DONE, DONEPROC or DONEINPROC token
		private static void Done(BinaryWriter reply, byte token, ushort status, long count)
		{
			reply.Write(token);
			reply.Write(status);
			reply.Write((ushort)0);
			reply.Write(count);
		}

		// Sends a reply as tabular-result packets of at most 4096 bytes
		private static void Send(NetworkStream stream, byte[] data)
		{
			int offset = 0;
			do
			{
				int size = Math.Min(4088, data.Length - offset);
				byte last = offset + size == data.Length ? (byte)1 : (byte)0;
				stream.Write(new byte[] { 0x04, last, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, 1, 0 });
				stream.Write(data, offset, size);
				offset += size;
			}
			while (offset < data.Length);
		}
	}
}
