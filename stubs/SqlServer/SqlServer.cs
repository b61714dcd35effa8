// Stand-in for SQL Server, for running and testing the site on machines that lack it; it is not
// SQL Server. It speaks as much of TDS 7.4 as Mono's System.Data.SqlClient sends for the site
// (PRELOGIN without encryption, LOGIN7 for one user, SQL batches, sp_executesql) and hands each
// statement to an in-memory SQLite database (Mono.Data.Sqlite), which does the query work.
// Usage: mono SqlServer.exe PORT USER PASSWORD FILE.sql...   (the files are run in order)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

class SqlServerStandIn
{
	const int PacketSize = 4096;
	static SqliteConnection db;
	static string user, password;

	Stream stream;
	MemoryStream reply = new MemoryStream();
	BinaryWriter w;
	// SET ROWCOUNT of this session; 0 is no limit.
	int rowCount;

	static void Main(string[] args)
	{
		user = args[1];
		password = args[2];
		db = new SqliteConnection("Data Source=:memory:");
		db.Open();
		for (int i = 3; i < args.Length; i++)
		{
			using (SqliteCommand cmd = new SqliteCommand(File.ReadAllText(args[i]), db))
			{
				cmd.ExecuteNonQuery();
			}
		}
		TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
		listener.Start();
		Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
		while (true)
		{
			Stream s = listener.AcceptTcpClient().GetStream();
			new Thread(() => new SqlServerStandIn(s).Serve()) { IsBackground = true }.Start();
		}
	}

	SqlServerStandIn(Stream s)
	{
		stream = s;
		w = new BinaryWriter(reply, Encoding.Unicode);
	}

	void Serve()
	{
		try
		{
			byte type, status;
			byte[] m;
			while ((m = Read(out type, out status)) != null)
			{
				// The pool marks the first request on a reused connection; its settings start anew.
				if ((status & 0x08) != 0)
				{
					rowCount = 0;
				}
				reply.SetLength(0);
				if (type == 0x12)
				{
					// PRELOGIN: VERSION 12.0 and ENCRYPTION not supported, so the session stays in the clear.
					w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 12, 0, 0x0F, 0xA0, 0, 0, 2 });
				}
				else if (type == 0x10)
				{
					Login(m);
				}
				else if (type == 0x01)
				{
					int at = BitConverter.ToInt32(m, 0);
					Batch(Encoding.Unicode.GetString(m, at, m.Length - at), new Dictionary<string, string>(), 0xFD);
					Done(0xFD, 0, 0);
				}
				else if (type == 0x03)
				{
					Rpc(m);
				}
				else if (type == 0x06)
				{
					Done(0xFD, 0x20, 0);
				}
				Write(reply.ToArray());
			}
		}
		catch (IOException)
		{
		}
		finally
		{
			stream.Close();
		}
	}

	byte[] Read(out byte type, out byte status)
	{
		MemoryStream m = new MemoryStream();
		byte[] header = new byte[8];
		type = status = 0;
		do
		{
			if (!Fill(header))
			{
				return null;
			}
			if (m.Length == 0)
			{
				type = header[0];
				status = header[1];
			}
			byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
			if (!Fill(body))
			{
				return null;
			}
			m.Write(body, 0, body.Length);
		} while ((header[1] & 1) == 0);
		return m.ToArray();
	}

	bool Fill(byte[] b)
	{
		for (int n = 0, r; n < b.Length; n += r)
		{
			if ((r = stream.Read(b, n, b.Length - n)) == 0)
			{
				return false;
			}
		}
		return true;
	}

	// Sends a reply as tabular result packets of at most PacketSize bytes, the last one marked.
	void Write(byte[] data)
	{
		int at = 0;
		for (byte id = 1; ; id++)
		{
			int n = Math.Min(PacketSize - 8, data.Length - at);
			bool last = at + n == data.Length;
			stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id, 0 }, 0, 8);
			stream.Write(data, at, n);
			at += n;
			if (last)
			{
				return;
			}
		}
	}

	static string LoginField(byte[] m, int offset)
	{
		return Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, offset), 2 * BitConverter.ToUInt16(m, offset + 2));
	}

	void Login(byte[] m)
	{
		string name = LoginField(m, 40);
		// The client swaps each password byte's nibbles and then XORs it with 0xA5.
		int at = BitConverter.ToUInt16(m, 44);
		for (int i = 0; i < 2 * BitConverter.ToUInt16(m, 46); i++)
		{
			int b = m[at + i] ^ 0xA5;
			m[at + i] = (byte)(b << 4 | b >> 4);
		}
		if (name != user || LoginField(m, 44) != password)
		{
			Error(18456, 14, "Login failed for user '" + name + "'.");
			Done(0xFD, 2, 0);
			return;
		}
		EnvChange(1, LoginField(m, 68), "master");
		EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
		// SQL_Latin1_General_CP1_CI_AS, which the client puts on its string parameters.
		w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
		w.Write((byte)0xAD);
		w.Write((short)(1 + 4 + 1 + 2 * 10 + 4));
		w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
		BVarChar("SQL Server");
		w.Write(new byte[] { 12, 0, 0x0F, 0xA0 });
		Done(0xFD, 0, 0);
	}

	// sp_executesql: the statement, the parameters' declarations, then the parameters' values.
	void Rpc(byte[] m)
	{
		int at = BitConverter.ToInt32(m, 0);
		int nameLength = BitConverter.ToUInt16(m, at);
		at += 2 + (nameLength == 0xFFFF ? 2 : 2 * nameLength) + 2;
		List<string> names = new List<string>();
		List<string> values = new List<string>();
		while (at < m.Length)
		{
			names.Add(Encoding.Unicode.GetString(m, at + 1, 2 * m[at]));
			at += 1 + 2 * m[at] + 1;
			if (m[at] != 0xE7)
			{
				throw new NotSupportedException("parameter type " + m[at]);
			}
			bool plp = BitConverter.ToUInt16(m, at + 1) == 0xFFFF;
			at += 8;
			StringBuilder value = new StringBuilder();
			if (plp)
			{
				at += 8;
				for (int n; (n = BitConverter.ToInt32(m, at)) != 0; at += 4 + n)
				{
					value.Append(Encoding.Unicode.GetString(m, at + 4, n));
				}
				at += 4;
			}
			else
			{
				int n = BitConverter.ToUInt16(m, at);
				value.Append(Encoding.Unicode.GetString(m, at + 2, n == 0xFFFF ? 0 : n));
				at += 2 + (n == 0xFFFF ? 0 : n);
			}
			values.Add(value.ToString());
		}
		Dictionary<string, string> parameters = new Dictionary<string, string>();
		for (int i = 2; i < names.Count; i++)
		{
			DateTime time;
			// SQL Server turns a string compared with a datetime column into a datetime. The site
			// sends times as DateTime.ToString() writes them, so they are put back in the stored form.
			if (values[i].Contains(":") && DateTime.TryParse(values[i], out time))
			{
				values[i] = time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			}
			parameters[names[i]] = values[i];
		}
		Batch(values[0], parameters, 0xFF);
		w.Write((byte)0x79);
		w.Write(0);
		Done(0xFE, 0, 0);
	}

	// Each statement gets its own result; an error ends the batch.
	void Batch(string sql, Dictionary<string, string> parameters, byte done)
	{
		foreach (string statement in Regex.Split(sql, ";(?=(?:[^']*'[^']*')*[^']*$)"))
		{
			if (statement.Trim().Length == 0)
			{
				continue;
			}
			Match set = Regex.Match(statement, @"^\s*set\s+rowcount\s+(\d+)\s*$", RegexOptions.IgnoreCase);
			if (set.Success)
			{
				rowCount = int.Parse(set.Groups[1].Value);
				Done(done, 1, 0);
				continue;
			}
			try
			{
				lock (db)
				{
					Query(statement, parameters, done);
				}
			}
			catch (SqliteException e)
			{
				Error(102, 15, e.Message);
				Done(done, 3, 0);
				return;
			}
		}
	}

	void Query(string statement, Dictionary<string, string> parameters, byte done)
	{
		using (SqliteCommand cmd = new SqliteCommand(statement, db))
		{
			foreach (KeyValuePair<string, string> p in parameters)
			{
				if (statement.Contains(p.Key))
				{
					cmd.Parameters.AddWithValue(p.Key, p.Value);
				}
			}
			using (SqliteDataReader r = cmd.ExecuteReader())
			{
				if (r.FieldCount == 0)
				{
					Done(done, 0x11, Math.Max(r.RecordsAffected, 0));
					return;
				}
				List<object[]> rows = new List<object[]>();
				while ((rowCount == 0 || rows.Count < rowCount) && r.Read())
				{
					object[] row = new object[r.FieldCount];
					r.GetValues(row);
					rows.Add(row);
				}
				// A column's type is that of its first value that is not NULL, else the declared one.
				byte[] types = new byte[r.FieldCount];
				w.Write((byte)0x81);
				w.Write((short)r.FieldCount);
				for (int i = 0; i < r.FieldCount; i++)
				{
					Type t = r.GetFieldType(i);
					foreach (object[] row in rows)
					{
						if (!(row[i] is DBNull))
						{
							t = row[i].GetType();
							break;
						}
					}
					types[i] = t == typeof(Guid) ? (byte)0x24 : t == typeof(bool) ? (byte)0x68 : t == typeof(DateTime) ? (byte)0x6F
						: t == typeof(long) || t == typeof(int) || t == typeof(short) || t == typeof(byte) ? (byte)0x26
						: t == typeof(double) || t == typeof(float) || t == typeof(decimal) ? (byte)0x6D : (byte)0xE7;
					w.Write(0);
					w.Write((short)1);
					w.Write(types[i]);
					if (types[i] == 0xE7)
					{
						w.Write((short)8000);
						w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
					}
					else
					{
						w.Write((byte)(types[i] == 0x24 ? 16 : types[i] == 0x68 ? 1 : types[i] == 0x26 ? 4 : 8));
					}
					BVarChar(r.GetName(i));
				}
				foreach (object[] row in rows)
				{
					w.Write((byte)0xD1);
					for (int i = 0; i < row.Length; i++)
					{
						Value(types[i], row[i]);
					}
				}
				Done(done, 0x11, rows.Count);
			}
		}
	}

	void Value(byte type, object v)
	{
		if (v is DBNull)
		{
			if (type == 0xE7)
			{
				w.Write((ushort)0xFFFF);
			}
			else
			{
				w.Write((byte)0);
			}
		}
		else if (type == 0x24)
		{
			w.Write((byte)16);
			w.Write(((Guid)v).ToByteArray());
		}
		else if (type == 0x68)
		{
			w.Write((byte)1);
			w.Write((bool)v);
		}
		else if (type == 0x26)
		{
			w.Write((byte)4);
			w.Write(Convert.ToInt32(v));
		}
		else if (type == 0x6D)
		{
			w.Write((byte)8);
			w.Write(Convert.ToDouble(v));
		}
		else if (type == 0x6F)
		{
			// Days since 1900-01-01, then the time of day in 1/300 seconds.
			DateTime d = (DateTime)v;
			w.Write((byte)8);
			w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
			w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
		}
		else
		{
			string s = Convert.ToString(v, CultureInfo.InvariantCulture);
			w.Write((ushort)(2 * s.Length));
			w.Write(Encoding.Unicode.GetBytes(s));
		}
	}

	void BVarChar(string s)
	{
		w.Write((byte)s.Length);
		w.Write(Encoding.Unicode.GetBytes(s));
	}

	void EnvChange(byte type, string newValue, string oldValue)
	{
		w.Write((byte)0xE3);
		w.Write((short)(3 + 2 * (newValue.Length + oldValue.Length)));
		w.Write(type);
		BVarChar(newValue);
		BVarChar(oldValue);
	}

	void Error(int number, byte severity, string message)
	{
		w.Write((byte)0xAA);
		w.Write((short)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * 10 + 1 + 4));
		w.Write(number);
		w.Write((byte)1);
		w.Write(severity);
		w.Write((short)message.Length);
		w.Write(Encoding.Unicode.GetBytes(message));
		BVarChar("SQL Server");
		w.Write((byte)0);
		w.Write(1);
	}

	// DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF): status, command, row count.
	void Done(byte token, short status, long count)
	{
		w.Write(token);
		w.Write(status);
		w.Write((short)0xC1);
		w.Write(count);
	}
}
