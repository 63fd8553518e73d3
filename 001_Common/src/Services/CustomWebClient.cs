using System;
using System.Net;

namespace Common.Services
{
    /// <summary>
    /// A WebClient whose requests give up after AppConsts.RequestsTimeoutInSeconds.
    /// </summary>
    public class CustomWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = AppConsts.RequestsTimeoutInSeconds * 1000;
            return request;
        }
    }
}
