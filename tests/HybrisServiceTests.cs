using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using HybrisConnect.Component;
using HybrisConnect.Model;
using Xunit;

namespace HybrisConnect.Tests
{
    /// <summary>
    /// Runs the real HybrisService against the stand-in server; one class, so the static token and
    /// reset counter are used by one test at a time.
    /// </summary>
    public class HybrisServiceTests : IClassFixture<StubServer>
    {
        /// <summary>
        /// These must equal the client id and secret in the stub's data; its token endpoint answers
        /// 401 to any other pair.
        /// </summary>
        private const string ClientId = "example-client", ClientSecret = "example-secret";
        private readonly StubServer stub;

        public HybrisServiceTests(StubServer stub)
        {
            this.stub = stub;
            Token.HybrisToken = null;
            Settings(stub.Url, ClientId, ClientSecret);
        }

        // Under dotnet test, ConfigurationManager reads testhost.dll.config.
        private static void Settings(string url, string clientId, string clientSecret)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = config.AppSettings.Settings;
            settings.Clear();
            settings.Add("HybrisServiceUrl", url);
            settings.Add("HybrisClientId", clientId);
            settings.Add("HybrisClientSecret", clientSecret);
            config.Save();
            // Without the refresh, ConfigurationManager.AppSettings keeps its cached values and
            // the service would still see the old settings.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// The user and pass phrase must match an entry in the stub's Users, or every
        /// crmwebservices call is refused with 403.
        /// </summary>
        private static HybrisService Service(string passPhrase = "blue sky 42") => new HybrisService("alice", passPhrase);

        [Fact]
        public async Task Connect_gets_a_token_that_the_server_accepts()
        {
            var service = Service();
            Assert.False(string.IsNullOrEmpty(Token.HybrisToken));
            Assert.NotNull(await service.GetQuotes("P100"));
        }

        [Fact]
        public async Task GetHybisProject_lists_the_projects_dated_in_the_range()
        {
            var found = await Service().GetHybisProject("2026-01-01", "2026-03-31");
            Assert.Equal(new[] { "P100" }, found.project.Select(p => p.id));
        }

        [Fact]
        public async Task SearchHybisProject_matches_the_name_with_and_without_dates()
        {
            var byName = await Service().SearchHybisProject("North Wing");
            Assert.Equal(new[] { "P100" }, byName.project.Select(p => p.id));
            // The stub matches names with a case-insensitive Contains, so "north" finds "North
            // Wing".
            var inRange = await Service().SearchHybisProject("north", "2026-01-01", "2026-12-31");
            Assert.Equal(new[] { "P100" }, inRange.project.Select(p => p.id));
        }

        [Fact]
        public async Task GetQuotes_lists_the_quotes_of_a_project()
        {
            var found = await Service().GetQuotes("P100");
            Assert.Equal(new[] { "Q100A", "Q100B" }, found.quote.Select(q => q.uid));
        }

        [Fact]
        public async Task GetHybisTags_lists_the_tags_of_a_quote()
        {
            var found = await Service().GetHybisTags("P100", "Q100A");
            Assert.Equal(new[] { "T1", "T2" }, found.tag.Select(t => t.id));
        }

        [Fact]
        public async Task GetHybisTag_reads_one_tag()
        {
            var tag = await Service().GetHybisTag("P100", "Q100A", "T2");
            Assert.Equal(("P100", "Q100A", "AHU-2"), (tag.projectId, tag.quoteUid, tag.name));
        }

        [Fact]
        public async Task SubmitTagsToHybris_stores_the_tag_for_a_later_read()
        {
            // The tag goes onto Q100B because the stub keeps submitted tags for the whole run, and
            // one added to Q100A would break the exact T1, T2 list expected above. The stub
            // numbers new tags from T1001 upward, so the test reads back stored.id.
            var stored = await Service().SubmitTagsToHybris(
                "<tag><projectId>P100</projectId><quoteUid>Q100B</quoteUid><name>VAV-7</name></tag>");
            var read = await Service().GetHybisTag("P100", "Q100B", stored.id);
            Assert.Equal("VAV-7", read.name);
        }

        [Fact]
        public void Constructor_refuses_missing_settings_and_refused_credentials()
        {
            // Each step rewrites all three settings before constructing. An empty URL is expected
            // to give 400 without reaching the stub, whose token endpoint refuses only with 401.
            // An empty or wrong id or secret is expected to bring that 401 back.
            Settings("", ClientId, ClientSecret);
            Assert.Equal(400, Assert.Throws<HybrisException>(() => Service()).ErrorCode);
            Settings(stub.Url, "", ClientSecret);
            Assert.Equal(401, Assert.Throws<HybrisException>(() => Service()).ErrorCode);
            Settings(stub.Url, ClientId, "");
            Assert.Equal(401, Assert.Throws<HybrisException>(() => Service()).ErrorCode);
            Settings(stub.Url, ClientId, "wrong secret");
            Assert.Equal(401, Assert.Throws<HybrisException>(() => Service()).ErrorCode);
        }

        [Fact]
        public async Task A_refused_pass_phrase_gives_403_with_the_servers_message()
        {
            // The stub sends this 403 as a JSON errors list rather than XML, and its message is
            // expected in ErrorDescription.
            var error = await Assert.ThrowsAsync<HybrisException>(() => Service("wrong").GetQuotes("P100"));
            Assert.Equal(403, error.ErrorCode);
            Assert.Contains("User 'alice' or its pass phrase was refused.", error.ErrorDescription);
        }

        [Fact]
        public async Task Unknown_ids_and_bodies_that_are_not_tags_give_400()
        {
            var error = await Assert.ThrowsAsync<HybrisException>(() => Service().GetQuotes("P999"));
            Assert.Equal(400, error.ErrorCode);
            Assert.Contains("P999", error.ErrorDescription);
            // <quote/> is well-formed XML, so it passes the stub's parse step and is then refused
            // by the root-name check as a ValidationError.
            error = await Assert.ThrowsAsync<HybrisException>(() => Service().SubmitTagsToHybris("<quote/>"));
            Assert.Equal((400, "ValidationError"), (error.ErrorCode, error.ErrorType));
        }

        [Fact]
        public async Task A_stale_token_is_reset_and_retried_each_time_it_expires()
        {
            var service = Service();
            // The stub never issued this token, so it answers 401 InvalidTokenError, and the
            // service is expected to fetch a new token and repeat the call. The second round
            // checks that this happens again, not only once.
            Token.HybrisToken = "stale-token";
            Assert.Equal(2, (await service.GetQuotes("P100")).quote.Count);
            Assert.NotEqual("stale-token", Token.HybrisToken);
            Token.HybrisToken = "stale-again";
            Assert.Equal(2, (await service.GetQuotes("P100")).quote.Count);
            Assert.NotEqual("stale-again", Token.HybrisToken);
        }
    }
}
