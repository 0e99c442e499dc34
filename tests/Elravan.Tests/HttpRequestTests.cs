using Elravan.Server;
using Xunit;

namespace Elravan.Tests
{
    public class HttpRequestTests
    {
        [Fact]
        public void A_request_arrives_with_the_base_fields_and_its_own_and_its_reply_comes_back()
        {
            using (var server = new ScriptedServer("{\"ok\":1}"))
            {
                TestHelper.Use(server.Url);
                var request = new CheckVersionRequest("7");

                Assert.True(Wait.Ended(request, start: true));

                var form = Assert.Single(server.Forms("version"));
                Assert.Equal("test", form["platform"]);
                Assert.Equal("1.0", form["version"]);
                Assert.Equal("en", form["lang"]);
                Assert.NotNull(form["requestId"]);
                Assert.Equal("7", form["id"]);
                Assert.Equal("{\"ok\":1}", request.ResponseBody);
                Assert.Equal(1L, request.JsonBody["ok"]);
            }
        }
    }
}
