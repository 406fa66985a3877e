/*
 * Appends a key=value pair to a UriBuilder's query and returns the resulting Uri; CreateRequestUri
 * uses it to add sid=true.
 */
using System;

namespace Lumia.Sharing.ServerClient
{
    public static class UriBuilderExtensions
    {
        public static Uri SetQueryParam(this UriBuilder uriBuilder, string key, string value)
        {
            string parameter = string.Format("{0}={1}", key, value);

            if (uriBuilder.Query != null && uriBuilder.Query.Length > 1)
            {
                // Query includes the leading '?', which Substring(1) drops; for example "?a=1"
                // becomes "a=1&sid=true".
                uriBuilder.Query = uriBuilder.Query.Substring(1) + "&" + parameter;
            }
            else
            {
                uriBuilder.Query = parameter;
            }
           
            return uriBuilder.Uri;
        }
    }
}
