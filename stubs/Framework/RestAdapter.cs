// Stand-in for the Torritix agent host: the REST adapter that the host hands to plugins to reach the remediation server.
using RestSharp;

namespace Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces
{
    /// <summary>
    /// Sends requests to the remediation server.
    /// </summary>
    public interface IRemediationRestAdapter
    {
        /// <summary>
        /// Sends the request and returns the server's response.
        /// </summary>
        IRestResponse Execute(IRestRequest request);
    }

    /// <summary>
    /// Stand-in REST adapter: a RestSharp client on the server's base URL.
    /// </summary>
    public sealed class RemediationRestAdapter : IRemediationRestAdapter
    {
        private readonly RestClient Client;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="baseUrl">base URL of the remediation server</param>
        public RemediationRestAdapter(string baseUrl)
        {
            Client = new RestClient(baseUrl);
        }

        /// <inheritdoc />
        public IRestResponse Execute(IRestRequest request)
        {
            return Client.Execute(request);
        }
    }
}
