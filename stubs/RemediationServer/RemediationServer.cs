// Stand-in for the remediation server: answers the two REST calls of the telemetry rules plugin.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Torritix.Remediation.Agent.Common.DataModels;

namespace Torritix.Remediation.Server
{
    /// <summary>
    /// Stand-in remediation server on HttpListener: creates problems with the next incident number
    /// and takes rule trigger details.
    /// </summary>
    public sealed class RemediationServer
    {
        private readonly HttpListener Listener = new HttpListener();
        private readonly string BasePath;
        private int LastIncidentId;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="baseUrl">base URL to listen on, ending with '/'</param>
        public RemediationServer(string baseUrl)
        {
            Listener.Prefixes.Add(baseUrl);
            BasePath = new Uri(baseUrl).AbsolutePath;
        }

        /// <summary>Problems received, in order.</summary>
        public ConcurrentQueue<CreateProblemRequest> Problems { get; } = new ConcurrentQueue<CreateProblemRequest>();

        /// <summary>Rule trigger details received, in order.</summary>
        public ConcurrentQueue<RuleTriggerDetails> RuleTriggers { get; } = new ConcurrentQueue<RuleTriggerDetails>();

        /// <summary>Starts listening and serving requests on a background thread.</summary>
        public void Start()
        {
            Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Stops listening.</summary>
        public void Stop()
        {
            Listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = Listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }

                using (var response = context.Response)
                {
                    var path = context.Request.Url.AbsolutePath.Substring(BasePath.Length);
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    string answer;
                    try
                    {
                        answer = context.Request.HttpMethod == "POST" ? Answer(path, body) : null;
                        response.StatusCode = answer == null ? 404 : 200;
                    }
                    catch (JsonException ex)
                    {
                        answer = JsonConvert.SerializeObject(new { Error = ex.Message });
                        response.StatusCode = 400;
                    }

                    if (response.StatusCode != 200)
                    {
                        Console.WriteLine($"{context.Request.HttpMethod} {path} -> {response.StatusCode}");
                    }

                    var content = Encoding.UTF8.GetBytes(answer ?? string.Empty);
                    response.ContentType = "application/json";
                    response.OutputStream.Write(content, 0, content.Length);
                }
            }
        }

        private string Answer(string path, string body)
        {
            switch (path)
            {
                case "api/v1/problems":
                    var problem = JsonConvert.DeserializeObject<CreateProblemRequest>(body);
                    var incidentId = Interlocked.Increment(ref LastIncidentId).ToString();
                    Problems.Enqueue(problem);
                    Console.WriteLine($"{path}: rule {problem.RuleId}, status {problem.Details?.Status}, incident {incidentId}");
                    return JsonConvert.SerializeObject(new CreateProblemResponse { IncidentId = incidentId });
                case "api/v1/ruletriggers":
                    var details = JsonConvert.DeserializeObject<RuleTriggerDetails>(body);
                    RuleTriggers.Enqueue(details);
                    Console.WriteLine($"{path}: rule {details.RuleId}, status {details.Status}, incident {details.IncidentId}");
                    return JsonConvert.SerializeObject(new { Received = true, details.RuleId });
                default:
                    return null;
            }
        }
    }
}
