/*
 * Exposes three demo Web API endpoints under the route prefix: the two GET actions return fixed
 * text, and the POST action echoes back the Code member of its body.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using Message.Tool;

namespace MessageSendApiServices
{
    [RoutePrefix("hhh/Message")]
    public class DemoController : ApiController
    {
        [HttpGet]
        [Route("get")]
        public IEnumerable<string> Get()
        {
            return new string[] {"aaa", "bbb", "ccc", "ddd"};
        }

        [HttpGet]
        [Route("get1")]
        public string Get(int id)
        {
            return "GET返回结果:\r\n" + id;
        }


        [HttpPost]
        [Route("post")]
        public string Post(Object modelObject)
        {
            // Code is resolved at runtime through dynamic binding, so a body without it fails only
            // when the next line runs.
            dynamic model = modelObject;
            return model.Code;
        }
    }
}
