/*
 * Wraps a ServiceStack JSON client for the VTS service, whose base URL is built from the
 * integrator's reporting endpoint with /vts appended. The client is created on first use and
 * released by Dispose, and GetLocation is its only request.
 */
using System;
using HardwareLibrary.Interfaces;
using ZalraVex.Interface;
using ServiceStack;
using HardwareLibrary.net.cloudapp.vtsservice;

namespace HardwareLibrary
{
    public class VtsClient : IVtsClient, IDisposable
    {
        private readonly IEasyIntegrator _easyIntegrator;

        public VtsClient(IEasyIntegrator easyIntegrator)
        {
            _easyIntegrator = easyIntegrator;
        }

        /// <summary>
        /// Computed on every read, but the client keeps the value it read when it was first
        /// created.
        /// </summary>
        public string BaseUrl => $"{StaticMethods.getVTSUrl(_easyIntegrator.CommunicationFields.ReportingEndpoint)}/vts";

        private IJsonServiceClient _client;
        /// <summary>
        /// Created on first access, with the API-key header attached to every request it sends.
        /// </summary>
        public IJsonServiceClient Client => _client ?? 
                    (_client = new JsonServiceClient(BaseUrl) { Headers = { {"x-apikey", "<VTS_API_KEY>"} } } );

        public void Dispose()
        {
            // Does nothing if Client was never read.
            _client?.Dispose();
        }

        public Location GetLocation(string locationId)
        {
            // The id is percent-escaped, so characters such as / or ? stay inside one path
            // segment.
            var encodedLocationId = Uri.EscapeDataString(locationId);
            var path = $"/Location/{encodedLocationId}";
            var response = Client.Get<LocationEnvelope>(path);
            // Returns null both when the response is null and when the body has no Location.
            return response?.Location;
        }

        /// <summary>
        /// Matches a JSON body whose top-level Location property holds the location.
        /// </summary>
        private class LocationEnvelope
        {
            public Location Location { get; set; }
        }
    }
}
