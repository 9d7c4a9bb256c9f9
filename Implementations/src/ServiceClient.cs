/*
 * Minimal JSON client over HttpWebRequest: each call builds a request from BaseUrl, the endpoint
 * and the stored Headers, then serializes or deserializes bodies with JavaScriptSerializer.
 */
namespace Implementations
{
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Web.Script.Serialization;

    public class ServiceClient
    {
        public string BaseUrl { get; set; }

        public Dictionary<string, string> Headers { get; set; }

        public ServiceClient()
        {
            this.Headers = new Dictionary<string, string>();
        }

        /// <summary>
        /// Writes data as a JSON POST body, then reads the response; only 200 OK and 202 Accepted
        /// are deserialized into T, and other success codes such as 201 or 204 return default(T).
        /// HttpWebRequest throws WebException for error statuses, so those never reach the check.
        /// </summary>
        public T Post<T>(object data, string endPoint)
        {
            var webRequest = this.GetWebRequest(endPoint);
            webRequest.Method = "POST";
            var js = new JavaScriptSerializer();
            string jsonString = js.Serialize(data);

            using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
            {
                streamWriter.Write(jsonString);
                streamWriter.Flush();
                // The body must be fully written and the stream closed before GetResponse is
                // called.
                streamWriter.Close();
                using (var response = (HttpWebResponse)webRequest.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Accepted ? GetResult<T>(response) : default(T);
                }
            }
        }

        /// <summary>
        /// Deserializes whatever the server returns with no status check; error statuses surface as
        /// WebException from GetResponse.
        /// </summary>
        public T Get<T>(string endPoint)
        {
            var webRequest = this.GetWebRequest(endPoint);
            webRequest.Method = "GET";
            var response = (HttpWebResponse)webRequest.GetResponse();
            return GetResult<T>(response);
        }

        private static T GetResult<T>(WebResponse response)
        {
            using (var responseStream =new StreamReader(response.GetResponseStream()))
            {
                string results = responseStream.ReadToEnd();
                var js = new JavaScriptSerializer();
                return js.Deserialize<T>(results);
            }
        }

        private HttpWebRequest GetWebRequest(string endPoint)
        {
            // Joins with a single slash: BaseUrl "base" and endpoint "api/x" give "base/api/x".
            var clientRequest = (HttpWebRequest)WebRequest.Create($"{this.BaseUrl}/{endPoint}");
            clientRequest.ContentType = "application/json";
            foreach (var pair in this.Headers)
            {
                // Headers must avoid names HttpWebRequest reserves for its own properties, such as
                // Content-Type, or Add throws ArgumentException.
                clientRequest.Headers.Add(pair.Key, pair.Value);
            }

            return clientRequest;
        }
    }
}
