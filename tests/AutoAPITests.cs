// The end points of AutoAPI, tried over HTTP to the running program (nginx, FastCGI, Global.asax, AutoAPI, SqlClient, the stand-in) that run.sh starts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Garvoro.Tests
{
	public class AutoAPITests
	{
		/// <summary>
		/// All tests share this one client, which sends to the locally running program on port 8080
		/// and decompresses gzip bodies before they are read.
		/// </summary>
		private static readonly HttpClient client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip }) { BaseAddress = new Uri("http://127.0.0.1:8080") };

		// Sends a request and returns its status and body
		private static (HttpStatusCode Status, string Body) Send(string method, string path, HttpContent content = null)
		{
			// HttpClient.Send does not throw on an error status, so 403 and 404 answers come back
			// as values that the tests compare.
			HttpResponseMessage response = client.Send(new HttpRequestMessage(new HttpMethod(method), path) { Content = content });
			return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
		}

		// Sends a request that must succeed and returns the rows of its JSON answer
		private static JsonElement[] Rows(string method, string path, HttpContent content = null)
		{
			(HttpStatusCode status, string body) = Send(method, path, content);
			// The body is the failure message, so a failed call shows the server's reason rather
			// than only a status.
			Assert.True(status == HttpStatusCode.OK, body);
			return JsonSerializer.Deserialize<JsonElement[]>(body);
		}

		// A form body with a unique name
		private static FormUrlEncodedContent Form(string city = "Oslo")
		{
			// A fresh 32-digit hex GUID as the name keeps rows made by different tests or runs
			// apart; city can be set to check how values are encoded.
			return new FormUrlEncodedContent(new Dictionary<string, string> { ["name"] = Guid.NewGuid().ToString("N"), ["email"] = "a@b.org", ["city"] = city });
		}

		// Creates a row under the given end point and returns it
		private static JsonElement Create(string endPoint = "customers")
		{
			// The POST must answer exactly one row, the inserted one, which Assert.Single returns.
			return Assert.Single(Rows("POST", "/api/" + endPoint, Form()));
		}

		// The primary key of a row
		private static int Id(JsonElement row) => row.GetProperty("id").GetInt32();

		// A text column of a row
		private static string Text(JsonElement row, string column) => row.GetProperty(column).GetString();

		[Fact]
		public void WelcomePage()
		{
			// Both a path outside the API and bare /api must answer 200 with the welcome page.
			foreach (string path in new[] { "/some/page", "/api" })
			{
				(HttpStatusCode status, string body) = Send("GET", path);
				Assert.Equal(HttpStatusCode.OK, status);
				Assert.Contains("Welcome to", body);
			}
		}

		[Fact]
		public void ListAnswersEveryRow()
		{
			int[] ids = { Id(Create()), Id(Create()) };
			// Intersect keeps the listed ids that are among the new ones, in list order, so rows
			// from other tests are ignored, but the two new rows must both be present and in
			// creation order.
			Assert.Equal(ids, Rows("GET", "/api/customers").Select(Id).Intersect(ids));
		}

		[Fact]
		public void ReadOneAnswersTheRowOfItsKey()
		{
			JsonElement first = Create(), second = Create();
			JsonElement row = Assert.Single(Rows("GET", "/api/customers/" + Id(second)));
			Assert.Equal(second.ToString(), row.ToString());
			// Subset checks that both new ids are among all the ids answered for key 0, which
			// stands for every row.
			Assert.Subset(Rows("GET", "/api/customers/0").Select(Id).ToHashSet(), new HashSet<int> { Id(first), Id(second) });
			// An order row is created under its own end point, pointing at the second customer,
			// and must read back unchanged.
			JsonElement order = Assert.Single(Rows("POST", "/api/order", new FormUrlEncodedContent(new Dictionary<string, string> { ["customer_id"] = Id(second).ToString(), ["item"] = "Tea" })));
			Assert.Equal(order.ToString(), Assert.Single(Rows("GET", "/api/order/" + Id(order))).ToString());
		}

		[Fact]
		public void ReadColumnsAnswersOnlyThoseColumns()
		{
			JsonElement created = Create(), other = Create();
			JsonElement row = Assert.Single(Rows("GET", "/api/customers/" + Id(created) + "/name,city"));
			// Only the named columns come back, in the order they were named.
			Assert.Equal(new[] { "name", "city" }, row.EnumerateObject().Select(p => p.Name));
			Assert.Equal(Text(created, "name"), Text(row, "name"));
			JsonElement[] all = Rows("GET", "/api/customers/0/name");
			Assert.All(all, r => Assert.Equal("name", Assert.Single(r.EnumerateObject()).Name));
			Assert.Contains(Text(other, "name"), all.Select(r => Text(r, "name")));
			// group is an SQL keyword, yet it must still work as a column in the list.
			Assert.Equal(new[] { "name", "group" }, Assert.Single(Rows("GET", "/api/customers/" + Id(created) + "/name,group")).EnumerateObject().Select(p => p.Name));
		}

		[Fact]
		public void CreateFromFormAndJsonAnswersTheNewRow()
		{
			JsonElement fromForm = Create();
			Assert.Equal("Oslo", Text(fromForm, "city"));
			// A non-ASCII letter, &, =, +, a comma and % must survive form encoding and come back
			// unchanged.
			Assert.Equal("Ås & Co = 1+1, 100%", Text(Assert.Single(Rows("POST", "/api/customers", Form("Ås & Co = 1+1, 100%"))), "city"));
			JsonElement fromJson = Assert.Single(Rows("POST", "/api/customers", new StringContent("{\"name\":\"Json Name\",\"city\":\"Rome\",\"group\":\"Gold\"}", Encoding.UTF8, "application/json")));
			Assert.Equal("Json Name", Text(fromJson, "name"));
			Assert.Equal("Gold", Text(fromJson, "group"));
			// Keys grow with insertion, so the later JSON row has the larger id.
			Assert.True(Id(fromJson) > Id(fromForm));
			Assert.Equal(fromJson.ToString(), Assert.Single(Rows("GET", "/api/customers/" + Id(fromJson))).ToString());
		}

		[Fact]
		public void CreateWithColumnListInsertsOnlyThoseColumns()
		{
			JsonElement row = Assert.Single(Rows("POST", "/api/customers/0/name,city", Form("Lima")));
			Assert.Equal("Lima", Text(row, "city"));
			// Email is sent in the form but left out of the column list, so it must come back
			// null.
			Assert.Equal(JsonValueKind.Null, row.GetProperty("email").ValueKind);
		}

		[Fact]
		public void UpdateFromFormAndJsonAnswersTheChangedRow()
		{
			int id = Id(Create());
			JsonElement row = Assert.Single(Rows("PUT", "/api/customers/" + id, Form("Bergen")));
			Assert.Equal(id, Id(row));
			Assert.Equal("Bergen", Text(row, "city"));
			row = Assert.Single(Rows("PUT", "/api/customers/" + id, new StringContent("{\"city\":\"Cairo\",\"group\":\"Gold\"}", Encoding.UTF8, "application/json")));
			Assert.Equal("Cairo", Text(row, "city"));
			Assert.Equal("Gold", Text(row, "group"));
			Assert.Equal(row.ToString(), Assert.Single(Rows("GET", "/api/customers/" + id)).ToString());
		}

		[Fact]
		public void DeleteRemovesTheRow()
		{
			int id = Id(Create()), other = Id(Create());
			// A successful delete answers 200 with an empty body.
			Assert.Equal((HttpStatusCode.OK, ""), Send("DELETE", "/api/customers/" + id));
			Assert.Empty(Rows("GET", "/api/customers/" + id));
			Assert.Single(Rows("GET", "/api/customers/" + other));
		}

		[Fact]
		public void ProtectedEndPointRefusesEveryMethod()
		{
			foreach (string method in new[] { "GET", "POST", "PUT", "DELETE" })
			{
				// The table name and its alias are both refused, for every method, with 403 and
				// this fixed text.
				Assert.Equal((HttpStatusCode.Forbidden, "Unauthorized access to the end point."), Send(method, "/api/tbl_secrets/1", Form()));
				Assert.Equal((HttpStatusCode.Forbidden, "Unauthorized access to the end point."), Send(method, "/api/secrets/1", Form()));
			}
		}

		[Fact]
		public void AliasAndActualNameReachTheSameTable()
		{
			JsonElement created = Create("tbl_customers");
			Assert.Equal(created.ToString(), Assert.Single(Rows("GET", "/api/customers/" + Id(created))).ToString());
			Assert.Equal(created.ToString(), Assert.Single(Rows("GET", "/api/tbl_customers/" + Id(created))).ToString());
		}

		[Fact]
		public void BadRequestsAnswer404WithTheReason()
		{
			// Bad requests answer 404, not 400; the first reason is the integer parse failure, the
			// others are SQLite's messages passed through.
			Assert.Equal((HttpStatusCode.NotFound, true), Reason("GET", "/api/customers/abc", "Input string was not in a correct format."));
			Assert.Equal((HttpStatusCode.NotFound, true), Reason("GET", "/api/nope", "no such table: nope"));
			Assert.Equal((HttpStatusCode.NotFound, true), Reason("GET", "/api/customers/0/nope", "no such column: nope"));
			// Forty requests for distinct missing tables run at once, and each answer must name
			// its own table, so the error text of concurrent requests must not get mixed.
			string[] tables = Enumerable.Range(0, 40).Select(i => "nope" + Guid.NewGuid().ToString("N")).ToArray();
			Task<HttpResponseMessage>[] answers = tables.Select(table => client.GetAsync("/api/" + table)).ToArray();
			Assert.All(tables.Zip(answers), answer => Assert.Contains("no such table: " + answer.First, answer.Second.Result.Content.ReadAsStringAsync().Result));
		}

		[Fact]
		public void PutAndDeleteNeedAnIdThatMatches()
		{
			foreach (string method in new[] { "PUT", "DELETE" })
			{
				// Without a key, PUT and DELETE both answer 404 with this fixed text.
				Assert.Equal((HttpStatusCode.NotFound, "Bad Request. Operation requires Id value to complete."), Send(method, "/api/customers", Form()));
			}

			// Deleting a key that does not exist answers 200 with a message, not 404.
			Assert.Equal((HttpStatusCode.OK, "Operation could not complete."), Send("DELETE", "/api/customers/999999999"));
		}

		// Sends a request and tells its status and whether its body is "Bad Request. " with the given reason
		private static (HttpStatusCode, bool) Reason(string method, string path, string reason)
		{
			(HttpStatusCode status, string body) = Send(method, path, Form());
			// Both conditions must hold; for example, the body "Bad Request. no such table: nope"
			// for /api/nope gives (NotFound, true).
			return (status, body.StartsWith("Bad Request. ") && body.Contains(reason));
		}
	}
}
