// Stand-in for the cloud's HTTP API (configuration, close-batch settings, USAePay credentials,
// remote transactions, closed batches) and for the transaction log (TSL) and VTS APIs: every route
// that ServiceLayer, ServiceClient, TSLClass and VtsClient call, answered from the data file and
// from what was posted before. Only the transaction-result routes answer differently per port:
// the cloud's with 201 (ServiceLayer checks for it), the TSL's with 200 (TSLClass checks for it).
namespace Cloud
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using Microsoft.Owin;
    using Newtonsoft.Json.Linq;

    public class CloudApi
    {
        private readonly CloudServer _server;
        private readonly bool _tsl;

        public CloudApi(CloudServer server, bool tsl)
        {
            _server = server;
            _tsl = tsl;
        }

        public Task Handle(IOwinContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.Body))
            {
                body = reader.ReadToEnd();
            }

            Reply reply;
            try
            {
                reply = Answer(context.Request.Method, context.Request.Path.Value, body);
            }
            catch (Exception e)
            {
                reply = new Reply(500, new { Success = false, Status = "InternalServerError", StatusCode = 500, Error = new { e.Message } });
            }

            CloudServer.Print("{0} {1} {2} {3} -> {4}", _tsl ? "tsl" : "cloud", context.Request.Method, context.Request.Path.Value, CloudServer.Short(body), reply.Status);
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(CloudServer.ToJson(reply.Body));
        }

        private Reply Answer(string method, string path, string body)
        {
            Match m;
            if (Is(method, path, "GET", "^/Config/([^/]+)$", out m))
            {
                var location = _server.FindLocation(Segment(m, 1));
                return location == null ? NotFound(path) : Ok(location["Configuration"]);
            }

            if (Is(method, path, "GET", "^/CloseBatchSettings/([^/]+)$", out m))
            {
                var location = FindLocationByKey(Segment(m, 1));
                return location == null ? NotFound(path) : Ok(location["CloseBatchSettings"]);
            }

            if (Is(method, path, "GET", "^/Device/([^/]+)/GetUSAePayCredentials/([^/]+)$", out m))
            {
                var credentials = _server.Locations()
                    .SelectMany(l => (l["UsaEpayCredentials"] as JArray ?? new JArray()).OfType<JObject>())
                    .FirstOrDefault(c => Same(c["DeviceId"], Segment(m, 1)) && Same(c["SourceKeyId"], Segment(m, 2)));
                return credentials == null ? NotFound(path) : Ok(new { SourceKey = (string)credentials["SourceKey"], Pin = (string)credentials["Pin"] });
            }

            if (Is(method, path, "POST", "^/Transaction/Initialize$", out m))
            {
                var request = JObject.Parse(body);
                return _server.FindLocation((string)request["LocationId"]) == null
                    ? NotFound(path)
                    : Ok(new { UniqueTransId = NewReference(), TransactionId = Guid.NewGuid() });
            }

            if (Is(method, path, "POST", "^/LocationClosedBatch$", out m))
            {
                var request = JObject.Parse(body);
                if (FindLocationByKey((string)request["LocationKey"]) == null)
                {
                    return NotFound(path);
                }

                lock (_server.ClosedBatches)
                {
                    _server.ClosedBatches.Add(request);
                }

                return new Reply(200, new { Success = true, Status = "OK", StatusCode = 200 });
            }

            if (Is(method, path, "POST", "^/Transaction/Begin$", out m))
            {
                if (_server.RefuseTransactions)
                {
                    return Refused(new { });
                }

                var begun = new JObject { { "TransactionId", Guid.NewGuid() }, { "ExternalTransactionId", NewReference() }, { "InitialDate", DateTime.UtcNow } };
                lock (_server.Begun)
                {
                    _server.Begun.Add(begun);
                }

                return Ok(begun);
            }

            if (Is(method, path, "POST", "^/TransactionResult$", out m))
            {
                if (_server.RefuseTransactions)
                {
                    return Refused(false);
                }

                var id = Record(JObject.Parse(body));
                return _tsl
                    ? new Reply(200, new { Success = true, Status = "OK", StatusCode = 200, Result = new { Id = id } })
                    : new Reply(201, new { Success = true, Status = "Created", StatusCode = 201, Result = id });
            }

            if (Is(method, path, "POST", "^/TransactionResults$", out m))
            {
                if (_server.RefuseTransactions)
                {
                    return Refused(false);
                }

                var results = Unwrap(JObject.Parse(body)).ToList();
                if (results.Any(r => r["TransactionResults"] != null))
                {
                    return new Reply(400, new { Success = false, Status = "BadRequest", StatusCode = 400, Error = new { Message = "A transaction result cannot hold TransactionResults." } });
                }

                foreach (var result in results)
                {
                    Record(result);
                }

                return _tsl
                    ? new Reply(200, new { Success = true, Status = "OK", StatusCode = 200, Result = true })
                    : new Reply(201, new { Success = true, Status = "Created", StatusCode = 201, Result = true });
            }

            if (Is(method, path, "GET", "^/Transaction/Token/([^/]+)$", out m) || Is(method, path, "GET", "^/TransactionReference/([^/]+)$", out m))
            {
                var details = FindDetails(Segment(m, 1));
                return details == null ? NotFound(path) : Ok(details);
            }

            if (Is(method, path, "POST", "^/Transaction/Token$", out m))
            {
                var transactionId = (string)JObject.Parse(body)["TransactionId"];
                var details = FindDetails(transactionId);
                return details == null
                    ? NotFound(path)
                    : Ok(new { TransactionId = transactionId, UniqueTransRef = details["UniqueTransId"], AccountExpiryDate = details["AccountExpiryDate"], CreationDate = details["CreatedOn"] });
            }

            if (Is(method, path, "GET", "^/vts/Location/([^/]+)$", out m))
            {
                var location = (_server.Data["VtsLocations"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(l => Same(l["LocationId"], Segment(m, 1)));
                // VtsClient reads an unknown id from an envelope without a Location (a 404 would throw).
                return new Reply(200, new { Location = location });
            }

            return NotFound(path);
        }

        /// <summary>Keeps a posted result under its external transaction id (a new one when it has none).</summary>
        private string Record(JObject result)
        {
            var id = (string)result.GetValue("ExternalTransactionId", StringComparison.OrdinalIgnoreCase);
            id = string.IsNullOrWhiteSpace(id) ? NewReference() : id;
            lock (_server.Results)
            {
                _server.Results.Add(new JObject { { "Id", id }, { "Port", _tsl ? "tsl" : "cloud" }, { "CreatedOn", DateTime.UtcNow }, { "Result", result } });
            }

            return id;
        }

        /// <summary>
        /// The latest stored result whose id, transaction id, unique transaction id or reference is
        /// that id, flattened to the TransactionDetails shape (TSLClass posts nest the results).
        /// </summary>
        private JObject FindDetails(string id)
        {
            List<JObject> results;
            lock (_server.Results)
            {
                results = _server.Results.AsEnumerable().Reverse().ToList();
            }

            return results.Select(Details).FirstOrDefault(d => new[] { "UniqueTransRef", "TransactionID", "UniqueTransId", "TransactionReference" }.Any(k => Same(d[k], id)));
        }

        private static JObject Details(JObject stored)
        {
            var result = (JObject)stored["Result"];
            var fields = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in new[] { result["transFields"], result["resultsFields"], result }.OfType<JObject>())
            {
                foreach (var property in part.Properties().Where(p => p.Value is JValue))
                {
                    fields[property.Name] = property.Value;
                }
            }

            var details = new JObject();
            foreach (var field in fields.Where(f => !new[] { "TransactionID", "UniqueTransId", "UniqueTransRef", "CreatedOn" }.Contains(f.Key, StringComparer.OrdinalIgnoreCase)))
            {
                details[field.Key] = field.Value;
            }

            details["TransactionID"] = fields.ContainsKey("TransactionID") ? fields["TransactionID"] : null;
            details["UniqueTransId"] = fields.ContainsKey("UniqueTransId") ? fields["UniqueTransId"] : null;
            details["UniqueTransRef"] = stored["Id"];
            details["CreatedOn"] = stored["CreatedOn"];
            return details;
        }

        private static IEnumerable<JObject> Unwrap(JObject body)
        {
            var results = body["TransactionResults"] as JArray;
            return results == null ? new[] { body } : results.OfType<JObject>();
        }

        private JObject FindLocationByKey(string locationKey)
        {
            return _server.Locations().FirstOrDefault(l => Same(l["Configuration"]?["LocationKey"], locationKey));
        }

        private static bool Same(JToken token, string text)
        {
            return token != null && token.Type != JTokenType.Null && string.Equals(token.ToString(), text, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Is(string method, string path, string wantedMethod, string pattern, out Match match)
        {
            match = Regex.Match(path, pattern, RegexOptions.IgnoreCase);
            return method == wantedMethod && match.Success;
        }

        private static string Segment(Match match, int group)
        {
            return Uri.UnescapeDataString(match.Groups[group].Value);
        }

        private static string NewReference()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        private static Reply Ok(object result)
        {
            return new Reply(200, new { Success = true, Status = "OK", StatusCode = 200, Result = result });
        }

        private static Reply Refused(object result)
        {
            return new Reply(200, new { Success = false, Status = "ServiceUnavailable", StatusCode = 503, Result = result, Error = new { Message = "The transaction log refuses transactions." } });
        }

        private static Reply NotFound(string path)
        {
            return new Reply(404, new { Success = false, Status = "NotFound", StatusCode = 404, Error = new { Message = "Not found: " + path } });
        }

        private class Reply
        {
            public Reply(int status, object body)
            {
                Status = status;
                Body = body;
            }

            public int Status { get; }

            public object Body { get; }
        }
    }
}
