/*
 * Turns request paths under /api into table operations on a SQL Server database. StartAPI checks
 * the path and dispatches on the HTTP method to one handler per verb. Each handler splits the path
 * into api/table/id/columns segments, refuses protected tables with 403, and calls Get, Post, Put
 * or Delete. Those build SQL with quoted identifiers and bound values, look up the table's primary
 * key from INFORMATION_SCHEMA, and write the affected rows as a gzip-compressed JSON array.
 * Initialize must run before any request so the connection string is set, and any exception inside
 * a handler becomes a 404 carrying the exception message.
 */
using System;
using System.Web;
using System.Configuration;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Garvoro
{
	/// <summary>
	/// "AutoAPI" class
	/// Creates an end point on the "api" route and automatically sets up a RESTful API for the end point.
	/// </summary>
	public static class AutoAPI
	{
		/// <summary>
		/// Set only by Initialize, which therefore has to run before the first request reaches any
		/// database method.
		/// </summary>
		private static string connectionString;
		/// <summary>
		/// Each thread holds its own value, and the field initializer runs only on the thread that
		/// first uses the class. That is why every entry point reassigns it from
		/// HttpContext.Current before reading it.
		/// </summary>
		[ThreadStatic]
		private static HttpContext context = HttpContext.Current;

		/// <summary>
		/// Sets the connection string value for the database
		/// </summary>
		/// <param name="connectionStringName">Default value is "AutoAPI"</param>
		public static void Initialize(string connectionStringName = "AutoAPI")
		{
			// A name absent from the config gives null here, so reading ConnectionString throws
			// NullReferenceException at startup rather than on a later request.
			connectionString = ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;
		}

		/// <summary>
		/// List of end points to be protected from access via the API.
		/// </summary>
		public static List<string> ProtectEndPoints = new List<string>();

		/// <summary>
		/// List of end points to be aliased.
		/// Add aliases in the form of, "ActualEndPoint => AliasedEndPoint".
		/// Eg. tbl_customers => customers, where tbl_customers is the actual end point and customers is the aliased end point.
		/// Access to the end point and operations thereof can be done via either of these end points.
		/// </summary>
		public static List<string> EndPointAliases = new List<string>();

		/// <summary>
		/// Starts up the API via the 'api' route
		/// </summary>
		public static void StartAPI()
		{
			// Post and Put read the request through this field rather than HttpContext.Current, so
			// it must point at the current request before dispatch.
			context = HttpContext.Current;
			string abspath = context.Request.Url.AbsolutePath;

			// The prefix test is case-sensitive. A bare /api or /api/ has no table segment, so it
			// gets the welcome page along with every non-api path. For example, /api/customers
			// passes, while /API/customers and /api do not.
			if (!abspath.StartsWith("/api") || abspath.EndsWith("/api") || abspath.EndsWith("/api/"))
			{
				string html = "<html><head><title>Garvoro AutoAPI</title></head><body style='background: #222; color: #ccc'><div style='font-family: sans-serif; font-size: 2em; text-align: center; margin: 100px'>Welcome to<br/><span style='font-size: 2em'><b>Garvoro AutoAPI</b></span></div></body></html>";
				context.Response.Write(html);
				// End stops the request here, so nothing later in the pipeline writes after the
				// page.
				context.Response.End();
				return;
			}

			if (abspath.ToLower().StartsWith("/api"))
			{
				// Check the type of HTTP method and then navigate as per the method requested/required
				switch (context.Request.HttpMethod)
				{
					// Methods other than these four write nothing, and the request still ends
					// below with an empty body.
					case "GET":
						{
							ProcessGetAPI();
							break;
						}
					case "POST":
						{
							ProcessPostAPI();
							break;
						}
					case "PUT":
						{
							ProcessPutAPI();
							break;
						}
					case "DELETE":
						{
							ProcessDeleteAPI();
							break;
						}
				}

				// Flush sends the handler's buffered output before End stops further processing of
				// the request.
				context.Response.Flush();
				context.Response.End();
			}
		}

		#region API Processing
		// Process the GET API request
		private static void ProcessGetAPI()
		{
			context = HttpContext.Current;

			try
			{
				string absolute = context.Request.Url.AbsolutePath;

				// Only one leading and one trailing slash are removed, so /api/customers/5/
				// becomes api/customers/5 and splits into three segments. A doubled slash leaves
				// an empty segment.
				if (absolute.StartsWith("/")) { absolute = absolute.Substring(1); }
				if (absolute.EndsWith("/")) { absolute = absolute.Substring(0, absolute.Length - 1); }

				string[] query = absolute.Split('/');

				if (query.Length < 1)
				{
					return;
				}

				// A path such as /apifoo/x passed StartAPI's prefix test but fails this exact
				// segment match, so nothing is written.
				if (query[0].ToLower() == "api" && context.Request.HttpMethod == "GET")
				{
					// Both the listed name and the requested segment pass through Alias before a
					// case-insensitive compare, so listing either a real table or its alias blocks
					// both names.
					var end = ProtectEndPoints.Find(x => Alias(x).ToLower() == Alias(query[1]).ToLower());

					if (end != null)
					{
						context.Response.StatusCode = 403;
						context.Response.Write("Unauthorized access to the end point.");
						return;
					}

					// The segment count picks the query: 2 returns every row, 3 returns one row by
					// id, and 4 returns chosen columns with an id. Longer paths match no case and
					// leave the body empty.
					switch (query.Length)
					{
						case 1:
							{
								context.Response.Write("<p style='text-align: center; margin: 20px; line-height: 1.5em; font-family: sans-serif'>You need to provide the End-point and value for a particular record to retrieve.<br/>For eg. <b>https://domain.com/api/customers</b> or <b>https://domain.com/api/customers/1</b></p>");
								break;
							}
						case 2:
							{
								context.Response.ContentType = "application/json";
								// The filter wraps the response output so the JSON written next is
								// gzip-compressed, and the header tells the client to decompress
								// it.
								context.Response.Filter = new System.IO.Compression.GZipStream(context.Response.Filter, System.IO.Compression.CompressionMode.Compress);
								context.Response.AppendHeader("Content-encoding", "gzip");

								context.Response.Write(Get(query[1]));
								break;
							}
						case 3:
							{
								context.Response.ContentType = "application/json";
								context.Response.Filter = new System.IO.Compression.GZipStream(context.Response.Filter, System.IO.Compression.CompressionMode.Compress);
								context.Response.AppendHeader("Content-encoding", "gzip");

								context.Response.Write(Get(query[1], query[2]));
								break;
							}
						case 4:
							{
								context.Response.ContentType = "application/json";
								context.Response.Filter = new System.IO.Compression.GZipStream(context.Response.Filter, System.IO.Compression.CompressionMode.Compress);
								context.Response.AppendHeader("Content-encoding", "gzip");

								string value = query[2];
								// An empty id, as in /api/customers//Name,Email, becomes 0, which
								// Get treats as all rows with only the listed columns.
								if (string.IsNullOrEmpty(value)) { value = "0"; }
								context.Response.Write(Get(query[1], value, query[3]));
								break;
							}
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception, whether from a bad id, a missing key or the database, is answered
				// with status 404 and the exception message.
				context.Response.StatusCode = 404;
				context.Response.Write("Bad Request. " + ex.Message);
			}
		}

		// Process the POST API request
		private static void ProcessPostAPI()
		{
			context = System.Web.HttpContext.Current;

			try
			{
				string absolute = context.Request.Url.AbsolutePath;

				if (absolute.StartsWith("/")) { absolute = absolute.Substring(1); }
				if (absolute.EndsWith("/")) { absolute = absolute.Substring(0, absolute.Length - 1); }

				string[] query = absolute.Split('/');

				if (query.Length < 1)
				{
					return;
				}

				if (query[0].ToLower() == "api" && context.Request.HttpMethod == "POST")
				{
					var end = ProtectEndPoints.Find(x => Alias(x).ToLower() == Alias(query[1]).ToLower());

					if (end != null)
					{
						context.Response.StatusCode = 403;
						context.Response.Write("Unauthorized access to the end point.");
						return;
					}

					switch (query.Length)
					{
						case 1:
							{
								context.Response.Write("<p style='text-align: center; margin: 20px; line-height: 1.5em; font-family: sans-serif'>You need to provide the End-point and value for a particular record to retrieve.<br/>For eg. <b>https://domain.com/api/customers</b> or <b>https://domain.com/api/customers/1</b></p>");
								break;
							}
						case 2:
							{
								context.Response.ContentType = "application/json";
								context.Response.Filter = new System.IO.Compression.GZipStream(context.Response.Filter, System.IO.Compression.CompressionMode.Compress);
								context.Response.AppendHeader("Content-encoding", "gzip");

								context.Response.Write(Post(query[1]));
								break;
							}
						case 3:
							{
								context.Response.ContentType = "application/json";
								context.Response.Filter = new System.IO.Compression.GZipStream(context.Response.Filter, System.IO.Compression.CompressionMode.Compress);
								context.Response.AppendHeader("Content-encoding", "gzip");

								context.Response.Write(Post(query[1], query[2]));
								break;
							}
						// For example, POST /api/customers/0/Name,Email inserts only those two
						// columns, each read from the request body.
						case 4:
							{
								context.Response.ContentType = "application/json";
								context.Response.Filter = new System.IO.Compression.GZipStream(context.Response.Filter, System.IO.Compression.CompressionMode.Compress);
								context.Response.AppendHeader("Content-encoding", "gzip");

								string value = query[2];
								if (string.IsNullOrEmpty(value)) { value = "0"; }
								context.Response.Write(Post(query[1], value, query[3]));
								break;
							}
					}
				}
			}
			catch (Exception ex)
			{
				context.Response.StatusCode = 404;
				context.Response.Write("Bad Request. " + ex.Message);
			}
		}

		// Process the PUT API request
		private static void ProcessPutAPI()
		{
			context = System.Web.HttpContext.Current;

			try
			{
				string absolute = context.Request.Url.AbsolutePath;

				if (absolute.StartsWith("/")) { absolute = absolute.Substring(1); }
				if (absolute.EndsWith("/")) { absolute = absolute.Substring(0, absolute.Length - 1); }

				string[] query = absolute.Split('/');

				if (query.Length < 1)
				{
					return;
				}

				if (query[0].ToLower() == "api" && context.Request.HttpMethod == "PUT")
				{
					var end = ProtectEndPoints.Find(x => Alias(x).ToLower() == Alias(query[1]).ToLower());

					if (end != null)
					{
						context.Response.StatusCode = 403;
						context.Response.Write("Unauthorized access to the end point.");
						return;
					}

					// Updates need the id in the path: two segments answer 404, three call Put,
					// and longer paths write nothing.
					switch (query.Length)
					{
						case 1:
							{
								context.Response.Write("<p style='text-align: center; margin: 20px; line-height: 1.5em; font-family: sans-serif'>You need to provide the End-point and value for a particular record to retrieve.<br/>For eg. <b>https://domain.com/api/customers</b> or <b>https://domain.com/api/customers/1</b></p>");
								break;
							}
						case 2:
							{
								context.Response.StatusCode = 404;
								context.Response.Write("Bad Request. Operation requires Id value to complete.");
								break;
							}
						case 3:
							{
								context.Response.ContentType = "application/json";
								context.Response.Filter = new System.IO.Compression.GZipStream(context.Response.Filter, System.IO.Compression.CompressionMode.Compress);
								context.Response.AppendHeader("Content-encoding", "gzip");

								context.Response.Write(Put(query[1], query[2]));
								break;
							}
					}
				}
			}
			catch (Exception ex)
			{
				context.Response.StatusCode = 404;
				context.Response.Write("Bad Request. " + ex.Message);
			}
		}

		// Process the DELETE API request
		private static void ProcessDeleteAPI()
		{
			context = System.Web.HttpContext.Current;

			try
			{
				string absolute = context.Request.Url.AbsolutePath;

				if (absolute.StartsWith("/")) { absolute = absolute.Substring(1); }
				if (absolute.EndsWith("/")) { absolute = absolute.Substring(0, absolute.Length - 1); }

				string[] query = absolute.Split('/');

				if (query.Length < 1)
				{
					return;
				}

				if (query[0].ToLower() == "api" && context.Request.HttpMethod == "DELETE")
				{
					var end = ProtectEndPoints.Find(x => Alias(x).ToLower() == Alias(query[1]).ToLower());

					if (end != null)
					{
						context.Response.StatusCode = 403;
						context.Response.Write("Unauthorized access to the end point.");
						return;
					}

					switch (query.Length)
					{
						case 1:
							{
								context.Response.Write("<p style='text-align: center; margin: 20px; line-height: 1.5em; font-family: sans-serif'>You need to provide the End-point and value for a particular record to retrieve.<br/>For eg. <b>https://domain.com/api/customers</b> or <b>https://domain.com/api/customers/1</b></p>");
								break;
							}
						case 2:
							{
								context.Response.StatusCode = 404;
								context.Response.Write("Bad Request. Operation requires Id value to complete.");
								break;
							}
						case 3:
							{
								context.Response.ContentType = "application/json";
								context.Response.Filter = new System.IO.Compression.GZipStream(context.Response.Filter, System.IO.Compression.CompressionMode.Compress);
								context.Response.AppendHeader("Content-encoding", "gzip");

								// Delete returns an empty string on success, so a successful call
								// sends an empty compressed body. An id that matched no row sends
								// the message instead.
								context.Response.Write(Delete(query[1], query[2]));
								break;
							}
					}
				}
			}
			catch (Exception ex)
			{
				context.Response.StatusCode = 404;
				context.Response.Write("Bad Request. " + ex.Message);
			}
		}
		#endregion

		#region Database Processing
		// Perform the GET operation
		private static string Get(string tableName, object values = null, string columnNames = "*")
		{
			// An empty table name yields an empty string, not an empty JSON array.
			if (tableName == "") { return ""; }
			if (values == null) { values = ""; }

			tableName = Alias(tableName);

			List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();

			using (SqlConnection conn = new SqlConnection(connectionString))
			{
				string cmdText = "SELECT " + QuoteNames(columnNames) + " FROM " + Quote(tableName);

				// Convert.ToInt64 throws on a non-numeric id, which the handler's catch turns into
				// 404, while 0 or an empty id selects all rows. For example, id 5 with key Id
				// gives SELECT * FROM [customers] WHERE Id=@PK with @PK bound to "5".
				if (values.ToString() != "" && Convert.ToInt64(values) != 0)
				{
					// FindPrimaryKey opens and closes conn itself, so it must run while conn is
					// still closed, before the Open below.
					string primaryKey = conn.FindPrimaryKey(tableName);
					cmdText = "SELECT " + QuoteNames(columnNames) + " FROM " + Quote(tableName) + " WHERE " + primaryKey + "=@PK";
				}

				using (SqlCommand command = new SqlCommand())
				{
					command.Connection = conn;
					command.CommandText = cmdText;

					// Only the filtered query contains a placeholder, so the id is bound just in
					// that case.
					if (cmdText.Contains("@"))
					{
						command.Parameters.AddWithValue("PK", values);
					}

					conn.Open();
					SqlDataReader reader = command.ExecuteReader();

					// Rows are copied into dictionaries while the reader is open, because
					// serialization to JSON happens after the connection is disposed.
					rows = Serialize(reader).ToList();
					reader.Close();
				}
			}

			// The result is a JSON array of objects keyed by column name, or [] when nothing
			// matched.
			return new JavaScriptSerializer().Serialize(rows);
		}

		// Perform the POST operation
		private static string Post(string tableName, object values = null, string columnNames = "*")
		{
			// Re-encoding each key and value lets ParseBody split on & and = even when values
			// contain those characters. For a non-form request Form is empty, so the raw body is
			// parsed as JSON instead.
			string form = string.Join("&", context.Request.Form.AllKeys.Select(key => HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(context.Request.Form[key])));

			string bodyText;
			using (StreamReader reader = new StreamReader(context.Request.InputStream))
			{
				bodyText = reader.ReadToEnd();
			}

			IDictionary<string, object> parameters = new Dictionary<string, object>();

			// Form fields take precedence over a JSON body; with neither, parameters stays empty.
			if (!string.IsNullOrEmpty(form))
			{
				parameters = ParseBody(form);
			}
			else if (!string.IsNullOrEmpty(bodyText))
			{
				parameters = ParseJson(bodyText);
			}

			tableName = Alias(tableName);

			List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();

			using (SqlConnection conn = new SqlConnection(connectionString))
			{
				string primaryKey = conn.FindPrimaryKey(tableName);

				string cmdText = "";
				// With no column list, every body key becomes a column and a same-named parameter.
				// For example, {"Name":"A","Email":"b"} gives INSERT INTO [customers]
				// ([Name],[Email]) VALUES (@Name,@Email). An empty body gives empty lists, which
				// the server rejects.
				if (columnNames == "*")
				{
					string fields = "";
					string paramString = "";

					foreach (KeyValuePair<string, object> param in parameters)
					{
						if (fields == "")
						{
							fields = Quote(param.Key);
							paramString = "@" + param.Key;
						}
						else
						{
							fields = fields + "," + Quote(param.Key);
							paramString = paramString + ",@" + param.Key;
						}
					}

					cmdText = "INSERT INTO " + Quote(tableName) + " (" + fields + ") VALUES (" + paramString + ")";
				}
				else
				{
					// With a column list such as "Name, Email", columns are quoted and parameters
					// are named after the trimmed names.
					cmdText = "INSERT INTO " + Quote(tableName) + " (" + QuoteNames(columnNames) + ") VALUES (" + GetParameters(columnNames) + ")";
				}

				using (SqlCommand command = new SqlCommand())
				{
					command.Connection = conn;
					command.CommandText = cmdText;

					if (columnNames == "*")
					{
						foreach (KeyValuePair<string, object> param in parameters)
						{
							command.Parameters.AddWithValue(param.Key, param.Value);
						}
					}
					else
					{
						foreach (string f in GetParameters(columnNames).Split(','))
						{
							string col = f.Replace("@", "");
							// Each listed column must be a body key, else the lookup throws
							// KeyNotFoundException and the caller answers 404. Body keys that are
							// not listed are ignored.
							command.Parameters.AddWithValue(col, parameters[col]);
						}
					}

					conn.Open();
					// The inserted row is reloaded only when the insert affected a row; otherwise
					// the result is an empty array.
					if (command.ExecuteNonQuery() > 0)
					{
						// @@IDENTITY is read on the same open connection, giving the identity
						// value last generated in that session. The following select looks the row
						// up by primary key using that value.
						command.CommandText = "SELECT @@IDENTITY";
						object lastId = command.ExecuteScalar();

						command.CommandText = "SELECT TOP 1 * FROM " + Quote(tableName) + " WHERE " + primaryKey + "=@PK";
						// The insert parameters stay attached to the command, but this select uses
						// only @PK.
						command.Parameters.AddWithValue("PK", lastId);

						SqlDataReader reader = command.ExecuteReader();
						rows = Serialize(reader).ToList();
						reader.Close();
					}
				}
			}

			return new JavaScriptSerializer().Serialize(rows);
		}

		// Perform the PUT operation
		private static string Put(string tableName, object value)
		{
			// The request body is gathered exactly as in Post, with form fields first and JSON
			// otherwise.
			string form = string.Join("&", context.Request.Form.AllKeys.Select(key => HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(context.Request.Form[key])));

			string bodyText;
			using (StreamReader reader = new StreamReader(context.Request.InputStream))
			{
				bodyText = reader.ReadToEnd();
			}

			IDictionary<string, object> parameters = new Dictionary<string, object>();

			if (!string.IsNullOrEmpty(form))
			{
				parameters = ParseBody(form);
			}
			else if (!string.IsNullOrEmpty(bodyText))
			{
				parameters = ParseJson(bodyText);
			}

			tableName = Alias(tableName);

			List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();

			using (SqlConnection conn = new SqlConnection(connectionString))
			{
				string primaryKey = conn.FindPrimaryKey(tableName);

				string updateString = "";
				foreach (KeyValuePair<string, object> param in parameters)
				{
					// The key column is left out of SET, so the body may carry the key without
					// changing it, and the row is chosen only by the path id. For example, key Id,
					// body {"Id":9,"Name":"X"} and path id 5 give UPDATE [customers] SET
					// [Name]=@Name WHERE Id=@PrimaryKey with @PrimaryKey bound to 5.
					if (param.Key.ToLower() != primaryKey.ToLower())
					{
						if (updateString == "")
						{
							updateString = Quote(param.Key) + "=@" + param.Key;
						}
						else
						{
							updateString = updateString + "," + Quote(param.Key) + "=@" + param.Key;
						}
					}
				}

				// A body holding only the key column leaves SET empty, which the server rejects.
				string cmdText = "UPDATE " + Quote(tableName) + " SET " + updateString + " WHERE " + primaryKey + "=@PrimaryKey";

				using (SqlCommand command = new SqlCommand())
				{
					command.Connection = conn;
					command.CommandText = cmdText;

					// Every body key is bound, the key column included, even though SET omits it.
					foreach (KeyValuePair<string, object> param in parameters)
					{
						command.Parameters.AddWithValue(param.Key, param.Value);
					}

					command.Parameters.AddWithValue("PrimaryKey", value);

					conn.Open();
					if (command.ExecuteNonQuery() > 0)
					{
						// The select reuses the @PrimaryKey already bound, returning the row as
						// updated.
						command.CommandText = "SELECT TOP 1 * FROM " + Quote(tableName) + " WHERE " + primaryKey + "=@PrimaryKey";

						SqlDataReader reader = command.ExecuteReader();
						rows = Serialize(reader).ToList();
						reader.Close();
					}
				}
			}

			return new JavaScriptSerializer().Serialize(rows);
		}

		// Perform the DELETE operation
		private static string Delete(string tableName, object value)
		{
			string msg = "";

			tableName = Alias(tableName);

			using (SqlConnection conn = new SqlConnection(connectionString))
			{
				string primaryKey = conn.FindPrimaryKey(tableName);

				string cmdText = "DELETE FROM " + Quote(tableName) + " WHERE " + primaryKey + "=@PK";

				using (SqlCommand command = new SqlCommand())
				{
					command.Connection = conn;
					command.CommandText = cmdText;
					command.Parameters.AddWithValue("PK", value);

					conn.Open();
					// Zero affected rows, such as an unknown id, is reported as a message rather
					// than an error status.
					if (command.ExecuteNonQuery() == 0)
					{
						msg = "Operation could not complete.";
					}
				}
			}

			return msg;
		}
		#endregion

		#region Operations
		// Find the primary key of a table
		private static string FindPrimaryKey(this SqlConnection con, string tableName)
		{
			string primaryKey = "";
			using (SqlCommand command = new SqlCommand("", con))
			{
				// This matches on table name alone, without a schema. For a key spanning several
				// columns, ExecuteScalar returns only the first row's column name.
				command.CommandText = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE TABLE_NAME=@TableName AND CONSTRAINT_NAME IN (SELECT CONSTRAINT_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE TABLE_NAME=@TableName AND CONSTRAINT_TYPE='PRIMARY KEY')";
				command.Parameters.AddWithValue("TableName", tableName);
				// The connection must be closed on entry, and closing it again afterwards lets
				// callers open it for their own command.
				con.Open();
				// For a table without a primary key ExecuteScalar returns null, so ToString throws
				// and the request ends as 404.
				primaryKey = command.ExecuteScalar().ToString();
				con.Close();
			}

			return primaryKey;
		}

		// Encode the records as a JSON object
		private static IEnumerable<Dictionary<string, object>> Serialize(SqlDataReader reader)
		{
			var results = new List<Dictionary<string, object>>();
			var cols = new List<string>();

			// Names are read once from the result schema so that every row is keyed the same way.
			for (var i = 0; i < reader.FieldCount; i++)
				cols.Add(reader.GetName(i));

			while (reader.Read())
				results.Add(SerializeRow(cols, reader));

			return results;
		}

		// Encode the records as a JSON object
		private static Dictionary<string, object> SerializeRow(IEnumerable<string> cols, SqlDataReader reader)
		{
			var result = new Dictionary<string, object>();

			foreach (string col in cols)
			{
				// SQL NULLs arrive as DBNull.Value, and two result columns with the same name make
				// Add throw ArgumentException.
				result.Add(col, reader[col]);
			}

			return result;
		}

		// Get the alias value for an end point
		private static string Alias(string endPoint)
		{
			if (EndPointAliases.Count == 0) { return endPoint; }

			string val = endPoint;

			// Spaces are removed and case is ignored on each entry, so "tbl_customers =>
			// customers" maps customers or Customers to tbl_customers. The real name matches no
			// entry and comes back unchanged, so both names reach the same table. The first
			// matching entry wins.
			var ep = EndPointAliases.Find(a => a.Replace(" ", "").ToLower().EndsWith("=>" + endPoint.ToLower()));

			if (ep != null)
			{
				// The part before => is kept with its outer spaces trimmed and its case unchanged.
				val = ep.Split(new string[] { "=>" }, StringSplitOptions.None)[0].Trim();
			}

			return val;
		}

		// Returns a 'Dictionary' object after deserializing a JSON string
		private static IDictionary<string, object> ParseJson(string json)
		{
			// The body must be a JSON object, and its keys become column and parameter names in
			// Post and Put.
			return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
		}

		// Returns a 'Dictionary' object after deserializing a form post body
		private static IDictionary<string, object> ParseBody(string body)
		{
			IDictionary<string, object> bodyDict = new Dictionary<string, object>();

			foreach (string param in body.Split('&'))
			{
				// A pair without = makes pair[1] throw, and a repeated key makes Add throw. Values
				// arrive as decoded strings.
				string[] pair = param.Split('=');
				bodyDict.Add(HttpUtility.UrlDecode(pair[0]), HttpUtility.UrlDecode(pair[1]));
			}

			return bodyDict;
		}

		// Returns the comma separated field list with each field trimmed and prefixed with '@'
		private static string GetParameters(string fields)
		{
			string param = "";
			// For example, "Name, Email" gives "@Name,@Email"; unlike QuoteNames, the names are
			// not bracketed.
			foreach (string f in fields.Split(','))
			{
				if (param == "")
				{
					param = "@" + f.Trim();
				}
				else
				{
					param = param + ",@" + f.Trim();
				}
			}

			return param;
		}

		// Returns the name quoted as a SQL Server identifier
		private static string Quote(string name)
		{
			// Closing brackets are doubled, so a name like a]b becomes [a]]b] and cannot end the
			// identifier early.
			return "[" + name.Replace("]", "]]") + "]";
		}

		// Returns the comma separated names, each trimmed and quoted as a SQL Server identifier, or "*" as it is
		private static string QuoteNames(string names)
		{
			// For example, " Name ,Email" gives "[Name],[Email]"; only the exact string * is
			// passed through unchanged.
			return names == "*" ? names : string.Join(",", names.Split(',').Select(n => Quote(n.Trim())));
		}
		#endregion
	}
}
