using System;
using Xunit;

namespace Security.Tests.Server
{
    [Collection("Serial")]
    public class ServerTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public ServerTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void AnonPingEchoesItsInput()
        {
            Reply reply = server.Get("AnonPing?input=hello%20there");
            Assert.Equal(200, reply.Status);
            Assert.Equal("hello there", reply.Body);
        }

        [Fact]
        public void RetiredPocEndpointAnswersItsFixedErrorOverPost()
        {
            Reply reply = server.Post("POCGenerateOTPCache", "username=a");
            Assert.Equal(200, reply.Status);
            Assert.Equal("{\"result\" : \"error\", \"details\" : \"Endpoint now longer allowed.\"}", reply.Body);
        }
    }
}
