/*
 * Exception that carries a failed web post's response text in Response; no message is passed to
 * the base Exception.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
    internal class WebPostFailed : Exception
    {
        public readonly string Response;
        public WebPostFailed(string response)
        {
            Response = response;
        }
    }
}
