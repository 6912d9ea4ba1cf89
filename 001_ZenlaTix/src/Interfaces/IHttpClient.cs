/*
 * Supplies an HttpClient built with a response buffer size limit and a timeout.
 */
using ZenlaTix.REST;
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ZenlaTix.Interfaces
{
    public interface IHttpClient
    {
        HttpClient GetClient(long maxResponseContentBufferSize, TimeSpan timeOut);
    }
}
