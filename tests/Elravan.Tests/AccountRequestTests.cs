/*
 * Runs each account and info request class against a StandInServer that answers with real per-user
 * state. xUnit builds this class once per test, so each test gets its own server on a free port,
 * and Dispose stops it. The constructor points TestHelper at that server. Sent starts a request,
 * waits for it to end and hands it back, so a test reads Result, Links or JsonBody only after the
 * reply has arrived. Several tests first call Register and reuse the returned UserId and AuthKey
 * in later requests.
 */
using System;
using System.Collections.Generic;
using Elravan.Server;
using Elravan.Server.Result;
using GameServer;
using JsonFx.Json;
using Server;
using Xunit;

namespace Elravan.Tests
{
    /// <summary>
    /// Each request class sent to the stand-in game server.
    /// </summary>
    public class AccountRequestTests : IDisposable
    {
        /// <summary>
        /// PlayerInfoRequest reads each player into this type, and the JsonName attributes map the
        /// userId, mapId and actions keys onto its properties.
        /// </summary>
        public class PublicInfo
        {
            [JsonName("userId")] public string Id { get; set; }
            [JsonName("mapId")] public string Map { get; set; }
            /// <summary>
            /// The same actions key that Private reads as a list is read here as a count, and a new
            /// player is expected to have 0.
            /// </summary>
            [JsonName("actions")] public int ActionCount { get; set; }
        }

        public class Private
        {
            [JsonName("mapId")] public string Map { get; set; }
            [JsonName("actions")] public List<string> Actions { get; set; }
        }

        /// <summary>
        /// A new server for each test instance, so users registered in one test are not seen in
        /// another.
        /// </summary>
        private readonly StandInServer _server = new StandInServer(ScriptedServer.FreePort());

        public AccountRequestTests()
        {
            TestHelper.Use(_server.Url);
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// Wait.Ended is true even when the server answers with an error code such as UnknownUser
        /// or AuthError, as the tests below show; only a failed load, as in the retry test, makes
        /// it false.
        /// </summary>
        private static T Sent<T>(T request) where T : HttpRequest
        {
            Assert.True(Wait.Ended(request, start: true));
            return request;
        }

        private static AuthResult Register(string key)
        {
            // The signature is a fixed string, and the first test shows that the key alone picks
            // the user.
            return Sent(new RegisterRequest(key, "sig", true)).Result;
        }

        [Fact]
        public void Register_gives_a_user_and_the_same_key_gives_the_same_one()
        {
            var first = Register("player-key");
            var again = Register("player-key");

            Assert.Equal(ServerError.None, first.Error);
            Assert.False(string.IsNullOrEmpty(first.UserId));
            Assert.False(string.IsNullOrEmpty(first.AuthKey));
            // Registering the same key twice returns the same user, and a different key returns a
            // different one.
            Assert.Equal(first.UserId, again.UserId);
            Assert.NotEqual(first.UserId, Register("other-key").UserId);
        }

        [Fact]
        public void CheckVersion_answers_for_a_known_user()
        {
            var user = Register("k");

            Assert.Equal(ServerError.None, Sent(new CheckVersionRequest(user.UserId)).Result.Error);
            // An unknown id still gives a completed request, with UnknownUser in its Result.
            Assert.Equal(ServerError.UnknownUser, Sent(new CheckVersionRequest("nobody")).Result.Error);
        }

        [Fact]
        public void A_created_link_logs_in_by_that_link_with_a_JSON_key()
        {
            var user = Register("k");
            // The link key is a dictionary, which goes out as JSON; logging in with the plain
            // string "t" must not match it.
            var key = new Dictionary<string, string> { { "token", "t" } };

            Assert.Equal(ServerError.None, Sent(new CreateLinkRequest(user.UserId, user.AuthKey, "GGS", "g-1", key)).Result.Error);
            var login = Sent(new CheckLinkRequest("GGS", "g-1", key)).Result;
            var wrongKey = Sent(new CheckLinkRequest("GGS", "g-1", "t")).Result;

            Assert.Equal(user.UserId, login.UserId);
            Assert.Equal(user.AuthKey, login.AuthKey);
            Assert.Equal(ServerError.UnknownUser, wrongKey.Error);
        }

        [Fact]
        public void The_GGS_code_adds_serverAuthCode_and_a_string_key_goes_plain()
        {
            // TestHelper now points at a ScriptedServer, whose Forms lists what each endpoint
            // received. The StandInServer from the constructor is still stopped in Dispose.
            using (var scripted = new ScriptedServer())
            {
                TestHelper.Use(scripted.Url);
                Sent(new CheckLinkRequest("GGS", "g-1", new[] { 1, 2 }));
                Sent(new CreateLinkRequest("u", "a", "FB", "f-1", "plain"));

                var check = Assert.Single(scripted.Forms("checklink"));
                var create = Assert.Single(scripted.Forms("createlink"));
                // The GGS request carries serverAuthCode "true" and the FB one has no such field.
                // The array key arrives as the JSON text [1,2], while the string key arrives
                // unquoted.
                Assert.Equal("true", check["serverAuthCode"]);
                Assert.Equal("[1,2]", check["linkKey"]);
                Assert.Null(create["serverAuthCode"]);
                Assert.Equal("plain", create["linkKey"]);
            }
        }

        [Fact]
        public void GetLinks_reads_the_links_and_a_wrong_authKey_is_refused()
        {
            var user = Register("k");
            Sent(new CreateLinkRequest(user.UserId, user.AuthKey, "FB", "f-1", "key"));

            var links = Sent(new GetLinksRequest(user.UserId, user.AuthKey)).Links;
            var refused = Sent(new GetLinksRequest(user.UserId, "wrong")).Result;

            // Links maps the link type to the linked id.
            Assert.Equal("f-1", links["FB"]);
            Assert.Equal(ServerError.AuthError, refused.Error);
        }

        [Fact]
        public void LinkUsers_finds_the_players_behind_linked_ids()
        {
            var user = Register("k");
            Sent(new CreateLinkRequest(user.UserId, user.AuthKey, "FB", "f-1", "key"));

            // f-2 was never linked, so the FB list is expected to hold one entry, for the user
            // behind f-1.
            var infos = Sent(new LinkUsersRequest(new Dictionary<string, List<string>> { { "FB", new List<string> { "f-1", "f-2" } } })).PlayerInfos;

            Assert.Equal(user.UserId, Assert.Single(infos["FB"]).Value);
        }

        [Fact]
        public void PlayerInfo_reads_the_public_info_of_known_players()
        {
            var user = Register("k");

            // The unknown "nobody" id is left out of the reply, which leaves one entry; a new
            // player is expected on map "home" with no actions.
            var infos = Sent(new PlayerInfoRequest<PublicInfo>(new[] { user.UserId, "nobody" })).PlayerInfos;

            var info = Assert.Single(infos).Value;
            Assert.Equal(user.UserId, info.Id);
            Assert.Equal("home", info.Map);
            Assert.Equal(0, info.ActionCount);
        }

        [Fact]
        public void PrivateInfo_reads_ones_own_info()
        {
            var user = Register("k");

            var info = Sent(new PrivateInfoRequest<Private>(user.UserId, user.AuthKey)).PrivateInfo;

            Assert.Equal("home", info.Map);
            Assert.Empty(info.Actions);
        }

        [Fact]
        public void Status_answers_with_and_without_a_user()
        {
            var user = Register("k");

            // A null user id asks for the overall status. With the one user of this test's server,
            // "users" reads 1 as a long, and only the per-user reply has "session".
            var all = Sent(new StatusRequest(null)).JsonBody;
            var mine = Sent(new StatusRequest(user.UserId)).JsonBody;

            Assert.Equal(1L, all["users"]);
            Assert.False(all.ContainsKey("session"));
            Assert.Equal(false, mine["session"]);
        }

        [Fact]
        public void Payment_is_answered_unpaid()
        {
            var extra = new Dictionary<string, string> { { "store", "test" } };

            Assert.Equal(ServerError.PaymentError, Sent(new PaymentRequest("s", "receipt", extra)).Result.Error);
            Assert.Equal(ServerError.PaymentError, Sent(new PaymentRequest("s", "receipt", null)).Result.Error);
        }

        [Fact]
        public void ZenDeskFieldOptions_reads_the_options_of_a_field()
        {
            // The field id is echoed back as a long, and its options come back as an empty
            // object[].
            var body = Sent(new ZenDeskFieldOptionsRequest(360001)).JsonBody;

            Assert.Equal(360001L, body["fieldId"]);
            Assert.Empty((object[])body["options"]);
        }
    }
}
