using System;
using System.Collections.Generic;
using System.Threading;
using RestSharp;
using Torritix.Client.Framework.Common;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;

namespace Torritix.Remediation.Agent.Common
{
    /// <summary>
    /// Base of the work units that send one request to the remediation server.
    /// </summary>
    public abstract class BaseRestWorkUnit
    {
        private readonly IRemediationRestAdapter RestAdapter;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="instanceName">name of the work unit, for the log</param>
        /// <param name="log">ILog instance for logging</param>
        /// <param name="restAdapter">RestAdapter instance for rest call</param>
        /// <param name="cancelProcessingToken">CancellationToken for cancellation of this work unit</param>
        protected BaseRestWorkUnit(string instanceName, ILog log, IRemediationRestAdapter restAdapter, CancellationToken cancelProcessingToken)
        {
            InstanceName = instanceName;
            Log = log;
            RestAdapter = restAdapter;
            CancelProcessingToken = cancelProcessingToken;
        }

        /// <summary>Logger.</summary>
        protected ILog Log { get; }

        /// <summary>Name of the work unit, for the log.</summary>
        protected string InstanceName { get; }

        /// <summary>Cancels the processing of this work unit.</summary>
        protected CancellationToken CancelProcessingToken { get; }

        /// <summary>
        /// Sends a request to the remediation server.
        /// </summary>
        /// <param name="resource">path of the resource</param>
        /// <param name="method">HTTP method</param>
        /// <param name="queryParameters">query parameters, or null</param>
        /// <param name="jsonBody">JSON body, or null</param>
        /// <returns>true and the response when the server answered with success; false otherwise.</returns>
        protected Tuple<bool, IRestResponse> PerformRestProcessing(string resource, Method method, IDictionary<string, string> queryParameters, string jsonBody)
        {
            if (CancelProcessingToken.IsCancellationRequested)
            {
                Log.Warning($"[{InstanceName}] {nameof(PerformRestProcessing)} - Cancelled, {resource} not sent");
                return Tuple.Create<bool, IRestResponse>(false, null);
            }

            var request = new RestRequest(resource, method);
            foreach (var parameter in queryParameters ?? new Dictionary<string, string>())
            {
                request.AddQueryParameter(parameter.Key, parameter.Value);
            }

            if (jsonBody != null)
            {
                request.AddParameter("application/json", jsonBody, ParameterType.RequestBody);
            }

            var response = RestAdapter.Execute(request);
            if (!response.IsSuccessful)
            {
                Log.Error($"[{InstanceName}] {nameof(PerformRestProcessing)} - {resource} answered {(int)response.StatusCode} {response.ErrorMessage}");
            }

            return Tuple.Create(response.IsSuccessful, response);
        }
    }
}
