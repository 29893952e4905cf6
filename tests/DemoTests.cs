using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace MessageSendApiServices.Tests
{
    public class DemoTests
    {
        [Fact]
        public void GetListsTheDemoValues()
        {
            var response = Service.Client.GetAsync("hhh/Message/get").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("[\"aaa\",\"bbb\",\"ccc\",\"ddd\"]", Service.Text(response));
        }

        [Fact]
        public void Get1EchoesTheId()
        {
            Assert.Equal("\"GET返回结果:\\r\\n42\"", Service.Text(Service.Client.GetAsync("hhh/Message/get1?id=42").Result));
        }

        [Fact]
        public void PostEchoesTheCode()
        {
            Assert.Equal("\"x\"", Service.Text(Service.Post("hhh/Message/post", new { Code = "x" })));
        }

        [Fact]
        public void AnswersJsonWhenXmlIsAsked()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "hhh/Message/get");
            request.Headers.Add("Accept", "application/xml");
            var response = Service.Client.SendAsync(request).Result;
            Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("[\"aaa\",\"bbb\",\"ccc\",\"ddd\"]", Service.Text(response));
        }

        [Fact]
        public void CrossOriginRequestAndPreflightGetCorsHeaders()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "hhh/Message/get");
            request.Headers.Add("Origin", "http://other.example");
            var response = Service.Client.SendAsync(request).Result;
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());

            var preflight = new HttpRequestMessage(HttpMethod.Options, "api/Message/SendMessage");
            preflight.Headers.Add("Origin", "http://other.example");
            preflight.Headers.Add("Access-Control-Request-Method", "POST");
            preflight.Headers.Add("Access-Control-Request-Headers", "content-type");
            response = Service.Client.SendAsync(preflight).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("content-type", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
        }
    }
}
