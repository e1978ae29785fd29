/*
 * Serializes a rule-trigger details object to JSON, POSTs it to the rule-trigger path through the
 * base class's PerformRestProcessing, and hands any non-empty response to an optional callback.
 * The flow matches the problem upload work unit. A failed REST call logs and returns false. A
 * successful call with an empty body throws AbortWorkUnitException. Errors raised by the callback
 * are logged and do not change the true result of a completed upload.
 */
using System;
using System.Threading;

using Newtonsoft.Json;

using RestSharp;

using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Helper;

using Torritix.Remediation.Agent.Common;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Common.Utilities;

namespace Torritix.Remediation.Agent.Plugin.TelemetryRules
{
    /// <summary>
    /// A worker unit to upload the given telemetry rule details to the server for processing.
    /// </summary>
    public sealed class TelemetryRuleDetailsUploadWorkUnit : BaseRestWorkUnit, IWorkUnit
    {
        /// <summary>
        /// Post-processing hook; gets the details that were sent, the work unit's cancellation
        /// token and the unparsed response body.
        /// </summary>
        public delegate void PostProcessRuleDetailsUploadDelegate(RuleTriggerDetails requestPayload, CancellationToken cancellationToken, string responseContent);

        private readonly RuleTriggerDetails RequestPayload;
        private readonly PostProcessRuleDetailsUploadDelegate PerformRuleDetailsUploadPostProcessing;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="log">ILog instance for logging</param>
        /// <param name="restAdapter">RestAdapter instance for rest call</param>
        /// <param name="cancelProcessingToken">CancellationToken for cancellation of this work unit</param>
        /// <param name="processingDelegate">Post processing delegate</param>
        /// <param name="requestPayload">Serialized Payload object</param>
        public TelemetryRuleDetailsUploadWorkUnit(
            ILog log,
            IRemediationRestAdapter restAdapter,
            CancellationToken cancelProcessingToken,
            PostProcessRuleDetailsUploadDelegate processingDelegate,
            RuleTriggerDetails requestPayload )
            : base(nameof(TelemetryRuleDetailsUploadWorkUnit), log, restAdapter, cancelProcessingToken)
        {
            // The delegate is not checked here; passing null is valid and skips the
            // post-processing step.
            ValidationUtils.ThrowIfArgumentNull(requestPayload, nameof(requestPayload));

            PerformRuleDetailsUploadPostProcessing = processingDelegate;
            RequestPayload = requestPayload;
        }

        /// <summary>
        /// Performs the work associated with this work unit
        /// </summary>
        public bool PerformProcessing()
        {
            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Begin");
            bool success = false;

            // Serialization happens at processing time, so changes made to the details object
            // after construction are included in the request.
            string serializedPayload = JsonConvert.SerializeObject(RequestPayload);

            // The tuple's first item is the success flag; the second item's Content is the
            // response body checked below and forwarded to the callback.
            var restResult = PerformRestProcessing(Resources.RuleTriggerPath, Method.POST, null, serializedPayload);
            if (restResult.Item1)
            {
                // An empty body after a successful call is handled as an abort, not as an ordinary
                // failure.
                if (!string.IsNullOrEmpty(restResult.Item2.Content))
                {
                    Log.Debug($"[{InstanceName}] " + $"{nameof(PerformProcessing)} - Successfully uploaded details for rule {RequestPayload.RuleId}");

                    // process delegate
                    if (PerformRuleDetailsUploadPostProcessing != null)
                    {
                        // Wrapped so that an exception in caller-supplied post-processing is
                        // logged instead of propagating out of an upload that already succeeded.
                        try
                        {
                            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Calling into post-processing...");

                            PerformRuleDetailsUploadPostProcessing(RequestPayload, CancelProcessingToken, restResult.Item2.Content);

                            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Post-processing succeeded...");
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} - {ex.Message}");
                            Log.Trace($"{ex.ToString()}");
                        }
                    }
                    // Reached whether the delegate was null, succeeded or threw; it reflects only
                    // the upload itself.
                    success = true;
                }
                else
                {
                    Log.Error($"[{InstanceName}] {nameof(PerformProcessing)} returned empty response.");
                    // An exception rather than false, so the caller can tell an empty response
                    // from a failed request.
                    throw new AbortWorkUnitException("REST response content was empty or invalid");
                }
            }
            else
            {
                // No exception on this path; the method returns false.
                Log.Error($"[{InstanceName}] " + $"{nameof(PerformProcessing)} - Unable to upload details to server for rule {RequestPayload.RuleId}");
            }

            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - End");
            return success;
        }
    }
}
