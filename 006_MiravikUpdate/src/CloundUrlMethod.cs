/*
 * Posts URL-encoded form data to a path under the application URI for MiravikInfo.Domain and
 * returns the response body as a string; null arguments are sent as empty.
 */
using System;
using System.Net;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Miravik.Update.Common;

namespace Miravik.Update
{
    public static class CloundUrlMethod
    {
        public static String SetClound(String UrlPath, String formData)
        {
            using (SecureUpdateClient httpClient = new SecureUpdateClient(MiravikInfo.Domain))
            {
                httpClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // Leading slashes are trimmed so the path resolves under the base URI's path and
                // does not replace it from the root.
                Uri requestAddress = new Uri(SecureUpdateClient.GetApplicationUri(MiravikInfo.Domain), (UrlPath ?? string.Empty).TrimStart('/'));
                return httpClient.UploadString(requestAddress, "POST", formData ?? string.Empty);
            }
        }
    }
}
