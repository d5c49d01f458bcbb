using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using OAuthBussiness.Stubs.SqlServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace OAuthBussiness.Tests
{
    // The real host (Program.CreateHostBuilder) against the SQL Server stand-in on a free port and a fresh database.
    public class ServerFixture : WebApplicationFactory<Program>
    {
        /// <summary>
        /// A GUID-named file in the temp folder does not exist yet, so TdsServer.Start creates it
        /// from schema.sql and each test run starts from an empty schema.
        /// </summary>
        public readonly string Database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Port 0 lets the operating system choose a free port, and Start returns the port it
            // actually bound. That port is written into the connection string below. The relative
            // "schema.sql" path is resolved against the test process's working directory.
            int port = TdsServer.Start(0, Database, "schema.sql");
            builder.ConfigureAppConfiguration((context, config) => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["DBConnection:Unified"] = $"Data Source=127.0.0.1,{port};Initial Catalog=Unified;User ID=sa;Password=sa;"
            }));
        }

        public List<string> Rows(string sql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Database))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                List<string> rows = new List<string>();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i))));
                    }
                }
                return rows;
            }
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture server;
        readonly HttpClient client;

        public ServerTests(ServerFixture server)
        {
            this.server = server;
            // xUnit creates a new ServerTests instance for every test, so each test gets a fresh
            // HttpClient but shares the fixture's host and database.
            client = server.CreateClient();
        }

        async Task<(HttpStatusCode Status, JsonElement Body)> Token(Dictionary<string, string> form)
        {
            HttpResponseMessage response = await client.PostAsync("/connect/token", new FormUrlEncodedContent(form));
            return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
        }

        /// <summary>
        /// By default the scope is client_id without its first three characters, so "tw.shop" asks
        /// for "shop offline_access openid profile". withOpenId false leaves openid out of the form
        /// to test refusal.
        /// </summary>
        Task<(HttpStatusCode Status, JsonElement Body)> Login(string clientId, string mobile, string unionid = "union1", string scope = null, bool withOpenId = true, string password = "secret")
        {
            Dictionary<string, string> form = new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["client_id"] = clientId, ["client_secret"] = "CLIENT_SECRET",
                ["scope"] = (scope ?? clientId.Substring(3)) + " offline_access openid profile",
                ["username"] = mobile, ["password"] = password, ["appid"] = "wxapp", ["unionid"] = unionid
            };
            if (withOpenId)
            {
                form["openid"] = "open1";
            }
            return Token(form);
        }

        // The claims of the response's access token.
        static JsonElement Claims(JsonElement body)
        {
            // The claims are the second dot-separated part of the JWT, in base64url. '-' and '_'
            // are mapped back to '+' and '/', and '=' padding is added up to a multiple of four.
            // For example, a 10-character payload gets (4 - 2) % 4 = 2 characters of padding,
            // while a 12-character one gets (4 - 0) % 4 = 0.
            string payload = body.GetProperty("access_token").GetString().Split('.')[1].Replace('-', '+').Replace('_', '/');
            return JsonDocument.Parse(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))).RootElement;
        }

        /// <summary>
        /// The id claim equals the Tb_User.Id of the logged-in user, as the first login test checks
        /// against the table.
        /// </summary>
        static string Id(JsonElement body) => Claims(body).GetProperty("id").GetString();

        [Fact]
        public async Task DiscoveryListsTheApiScopesAndThePasswordGrant()
        {
            JsonElement discovery = JsonDocument.Parse(await client.GetStringAsync("/.well-known/openid-configuration")).RootElement;

            string[] scopes = discovery.GetProperty("scopes_supported").EnumerateArray().Select(s => s.GetString()).ToArray();
            // Assert.Subset checks that its second set lies within its first. The discovery
            // document must therefore list all five scopes and may list more.
            Assert.Subset(new HashSet<string>(scopes), new HashSet<string> { "wuye", "shop", "service", "dichan", "offline_access" });
            Assert.Contains("password", discovery.GetProperty("grant_types_supported").EnumerateArray().Select(g => g.GetString()));
        }

        [Fact]
        public async Task NewWeChatUserLogsInAndIsCreatedAndBound()
        {
            (HttpStatusCode status, JsonElement body) = await Login("tw.shop", "13800000001");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(200, body.GetProperty("code").GetInt32());
            Assert.Equal("身份认证成功", body.GetProperty("msg").GetString());
            Assert.False(string.IsNullOrEmpty(body.GetProperty("refresh_token").GetString()));
            JsonElement claims = Claims(body);
            string id = Id(body);
            Assert.Equal("13800000001", claims.GetProperty("phone_number_verified").GetString());
            Assert.Equal(new[] { "wxapp", "open1", "union1" }, new[] { "appid", "openid", "unionid" }.Select(c => claims.GetProperty(c).GetString()));
            Assert.Equal(new[] { "wuye", "shop", "service", "dichan" }, claims.GetProperty("role").EnumerateArray().Select(r => r.GetString()));
            // The new user's row holds the password exactly as sent, so Id|Pwd reads as the
            // token's id followed by "secret".
            Assert.Equal(new[] { id + "|secret" }, server.Rows("SELECT Id, Pwd FROM Tb_User WHERE Mobile = '13800000001'"));
            Assert.Equal(new[] { "union1|wxapp|open1" }, server.Rows($"SELECT UnionId, AppId, OpenId FROM Tb_User_Wx WHERE UserId = '{id}'"));
        }

        [Fact]
        public async Task LoginRules()
        {
            // A second login of the same mobile keeps the user and updates UnionId in its one binding.
            string id = Id((await Login("tw.wuye", "13800000002")).Body);
            (HttpStatusCode status, JsonElement body) = await Login("tw.wuye", "13800000002", "union2");
            Assert.Equal(id, Id(body));
            // A single row shows that the existing binding was updated rather than a second one
            // added.
            Assert.Equal(new[] { "union2" }, server.Rows($"SELECT UnionId FROM Tb_User_Wx WHERE UserId = '{id}'"));

            // Another password than the one the user was created with is refused.
            (status, body) = await Login("tw.wuye", "13800000002", password: "123456");
            // This depends on the first login in this test, which created the user with the
            // default password "secret".
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("invalid_grant", body.GetProperty("error").GetString());

            // A deleted user is not matched: a new one is created.
            server.Rows("INSERT INTO Tb_User(Id, Mobile, Pwd, IsDelete) VALUES('deleted', '13800000003', 'x', 1)");
            (status, body) = await Login("tw.service", "13800000003");
            Assert.NotEqual("deleted", Id(body));
            // Two rows prove the soft-deleted user was kept and a separate new user was inserted
            // beside it.
            Assert.Equal(2, server.Rows("SELECT Id FROM Tb_User WHERE Mobile = '13800000003'").Count);

            // Without openid the user is refused and nothing is written.
            (status, body) = await Login("tw.dichan", "13800000004", withOpenId: false);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("invalid_grant", body.GetProperty("error").GetString());
            Assert.Equal(0, body.GetProperty("code").GetInt32());
            Assert.Equal("身份认证失败", body.GetProperty("msg").GetString());
            // Nothing was written, because the refused login left no Tb_User row for this mobile.
            Assert.Empty(server.Rows("SELECT Id FROM Tb_User WHERE Mobile = '13800000004'"));

            // A client may not ask for another client's scope.
            (status, body) = await Login("tw.shop", "13800000005", scope: "wuye");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("invalid_scope", body.GetProperty("error").GetString());
        }

        [Fact]
        public async Task RefreshTokenGivesANewAccessTokenForTheSameUser()
        {
            JsonElement login = (await Login("tw.shop", "13800000006")).Body;

            (HttpStatusCode status, JsonElement body) = await Token(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token", ["client_id"] = "tw.shop", ["client_secret"] = "CLIENT_SECRET",
                ["refresh_token"] = login.GetProperty("refresh_token").GetString()
            });

            Assert.Equal(HttpStatusCode.OK, status);
            // The refreshed token carries the same id claim as the original login, so the same
            // user is resolved again.
            Assert.Equal(Id(login), Id(body));
        }

        [Fact]
        public async Task UserInfoReturnsTheUsersClaims()
        {
            JsonElement login = (await Login("tw.wuye", "13800000007")).Body;

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "/connect/userinfo");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("access_token").GetString());
            JsonElement userInfo = JsonDocument.Parse(await (await client.SendAsync(request)).Content.ReadAsStringAsync()).RootElement;

            Assert.Equal("13800000007", userInfo.GetProperty("phone_number_verified").GetString());
            Assert.Equal(Id(login), userInfo.GetProperty("id").GetString());
            // "open1" is the openid that Login sends by default, read back through the userinfo
            // endpoint.
            Assert.Equal("open1", userInfo.GetProperty("openid").GetString());
        }
    }
}
