namespace Torritix.Remediation.Agent.Plugin.TelemetryRules
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Globalization;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using SQLite;
  using Newtonsoft.Json;
  using Torritix.Client.Framework.Common;
  using Torritix.Client.Framework.Common.Annotations;
  using Torritix.Client.Framework.Interfaces;
  using Torritix.Remediation.Agent.Common;
  using Torritix.Remediation.Agent.Common.DataModels;
  using Torritix.Remediation.Agent.Common.Interfaces;
  using Torritix.Remediation.Agent.Common.MicrosoftWrappers;
  using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
  using Torritix.Remediation.Agent.Common.Utilities;
  using Torritix.Remediation.Agent.Plugin.TelemetryRules.Interfaces;
  using Torritix.Remediation.Agent.Plugin.TelemetryRules.RestDataModel;
  using Torritix.Remediation.SQLiteWrapper.Interfaces;
  using Torritix.Remediation.SQLiteWrapper.Implementations;

  /// <summary>
  /// Telemetry rules processing plugin
  /// </summary>
  [Plugin("{7BBB7D46-EAF5-4D68-AFB6-7D6FBCC5E780}", "Telemetry Process Plugin", Version = "1.0")]
  public sealed class TelemetryRulesPlugin : IAgentPlugin, IAwaitStartup, IProcessRemediationRules, INotifyInstallKeyChange
  {
    #region Constructor

    /// <summary>
    /// Keep this in step with the Plugin attribute on the class; the GUID, name and version are
    /// given in both places.
    /// </summary>
    private static readonly AgentPluginInfo AgentPluginInfo = new AgentPluginInfo
    {
      PluginGuid = new Guid("{7BBB7D46-EAF5-4D68-AFB6-7D6FBCC5E780}"),
      PluginName = "Telemetry Process Plugin",
      PluginDescription = Resources.TelemetryRulesPluginDescription,
      PluginVersion = "1.0",
    };

    ///<summary>
    ///  Constructor
    ///</summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public TelemetryRulesPlugin(IAgent agent) : this(agent, ((ILogFactory)agent).CreateLogger(PluginLogId, agent.GetType()), new SQLiteDbMgrFactory(), new DirectoryWrapper())
    {
    }
    #endregion

    #region Private Attributes
    private const string PluginName = "Telemetry Process Plugin";
    private const string PluginVersion = "1.0";
    public const string PluginLogId = "TELPROC";
    public const string PluginDataStoreName = "TelemetryProcess";

    private const string TelemetryRuleType = "Telemetry";
    private List<RemediationRule> _telemetryRules;
    private readonly IDcfStore _dcfStore = new DcfStore();
    private ITelemetryRuleExecution _ruleExecutor;
    private IRemediationRestAdapter _restAdapter;

    private readonly IJSONSchemaValidator _policySchemaValidator;
    private readonly IAgent _agent;
    private readonly ILog _log;
    private readonly CancellationTokenSource _tokenSource;
    private ISQLiteDbMgrFactory _dbMgrFactory;
    private ISQLiteDbMgr _telemetryRulesCacheDbMgr;
    private IBackupAndRecovery _backupAndRecovery;
    private readonly IDirectoryWrapper DirectoryWrapper;
    private readonly string TelemetryRulesDbFolder;
    private readonly object _dbLock = new object();
    /// <summary>
    /// Used as a one-shot delay: each new batch runs the rules once, this many minutes later.
    /// </summary>
    private int _intervalInMinutes = 1;
    private readonly Timer RulesPeriodicExecutionGenerator;
    private readonly IWorkUnitProcessor TelemetryProblemCreationProcessor;
    private readonly IWorkUnitProcessor TelemetryRuleDetailsUploadProcessor;
    #endregion

    ///<summary>
    ///   Constructor
    ///</summary>
    public TelemetryRulesPlugin(IAgent agent, ILog log, ISQLiteDbMgrFactory dbMgrFactory, IDirectoryWrapper directoryWrapper)
    {
      _agent = agent;
      _log = log;
      _tokenSource = new CancellationTokenSource();
      _dbMgrFactory = dbMgrFactory;
      DirectoryWrapper = directoryWrapper;

      // Processor for handling create problem + event emit tasks
      TelemetryProblemCreationProcessor = new WorkUnitProcessor(_log, "Telemetry Problem Creation");

      // Processor for handling trigger details upload tasks
      TelemetryRuleDetailsUploadProcessor = new WorkUnitProcessor(_log, "Telemetry Rule Details Upload");
      // Create a timer to initiate rule execution per configured interval
      RulesPeriodicExecutionGenerator = new System.Threading.Timer(ExecuteTelemetryRules, null, Timeout.Infinite, Timeout.Infinite);

      // Instantiate expression executor
      _ruleExecutor = new TelemetryRuleExecution(_agent, _log);

      TelemetryRulesDbFolder = Path.Combine(_agent.AgentDataDirectory, PluginDataStoreName);
      const string tableName = "telemetryRules_cache";

      // The table name must match the name given to CreateInstance in OnStartPlugin so that backup
      // and recovery act on the same database.
      _backupAndRecovery = new BackupAndRecovery(TelemetryRulesDbFolder,
                                           tableName,
                                           nameof(TelemetryRulesPlugin),
                                           _log,
                                           _dbMgrFactory,
                                           new SystemThreadingTimerFactory());
    }


    #region Public methods

    /// <summary>Returns metadata about the plugin.</summary>
    public AgentPluginInfo GetAgentPluginInfo()
    {
      return AgentPluginInfo;
    }

    /// <summary>Called to allow plugin to start plugin-specific logic</summary>
    public void OnStartPlugin()
    {
      _log.Info("Starting...");
      if (!DirectoryWrapper.Exists(TelemetryRulesDbFolder))
      {
        _log.Trace("OnStartPlugin - Creating telemetry rules database folder...");
        DirectoryWrapper.CreateDirectory(TelemetryRulesDbFolder);
      }

      _log.Trace("OnStartPlugin - Creating telemetry rules database...");
      // Uses the same name as the backup, so a corrupted file can be restored from it.
      _telemetryRulesCacheDbMgr = _dbMgrFactory.CreateInstance(TelemetryRulesDbFolder, "telemetryRules_cache");

      // Step1: Verify integrity of database
      if (!_telemetryRulesCacheDbMgr.IntegrityCheck())
      {
        //Step2 Database file is corrupted, close the connection and start recovery.
        _telemetryRulesCacheDbMgr.CloseDb();
        _log.Info("OnStartPlugin - Database file is corrupted starting recovery..");

        //Step3: Recover the Database.
        var isRestored = _backupAndRecovery.RecoverDatabase();
        if (isRestored)
        {
          _log.Trace("OnStartPlugin - Database file successfully recovered.");
        }
        else
        {
          //Step4: Deleting corrupted database file
          _log.Trace("OnStartPlugin - Database recovery failed, deleting existing file and will create new database.");
          // This file name must match the file the factory creates for "telemetryRules_cache", or
          // the corrupted file survives and is reopened.
          File.Delete(Path.Combine(TelemetryRulesDbFolder, "telemetryRules_cache.sqlite"));
        }

        // The old connection was closed above, so a new one is needed whether the file was
        // restored or deleted.
        _telemetryRulesCacheDbMgr = _dbMgrFactory.CreateInstance(TelemetryRulesDbFolder, "telemetryRules_cache");
      }

      _log.Trace("OnStartPlugin - Creating telemetry rules database tables...");
      // Runs after recovery so that a newly created, empty file also gets the table.
      _telemetryRulesCacheDbMgr.CreateTable<RemediationRuleDBO>();

      foreach (SQLiteConnection.ColumnInfo col in _telemetryRulesCacheDbMgr.GetTableInfo(nameof(RemediationRuleDBO)))
      {
        _log.Trace("OnStartPlugin Found existing table for Telemetry Rules, Column Name: " + col.Name);
      }

      // Backups start only once the table is sure to exist.
      _backupAndRecovery.InitBackup();
      _log.Trace("Started.");
    }

    /// <summary>Called to allow plugin to stop plugin-specific logic</summary>
    public void OnStopPlugin()
    {
      _log.Info($"OnStopPlugin - Stopping...");

      // Stop the rule execution
      _log.Trace($"OnStopPlugin - Closing cache database");
      // Stop the timer before disposing it and before closing the database so that no new run
      // starts against a closed connection.
      RulesPeriodicExecutionGenerator.Change(Timeout.Infinite, Timeout.Infinite);
      RulesPeriodicExecutionGenerator.Dispose();

      // Clear current queues
      TelemetryProblemCreationProcessor.ClearQueue();
      // Queued work units are dropped, not sent.
      TelemetryRuleDetailsUploadProcessor.ClearQueue();

      // close the database
      _telemetryRulesCacheDbMgr.CloseDb();

      _log.Info($"OnStopPlugin - Stopped.");  
    }

    /// <summary>Receives notification from framework that startup completed</summary>
    /// <param name="sender">Object that sent the event</param>
    /// <param name="e">Event data</param>
    public async void OnStartupComplete(object sender, StartupCompletedEventArgs e)
    {
      try
      {
        _log.Info("Received startup notification");
        // set up the rest adapter
        _restAdapter = (IRemediationRestAdapter)e.RestAdapter;
      }
      catch (Exception ex)
      {
        _log.Error($"OnStartupComplete: Failed to process startup notification: {ex.Message}");
        _log.Trace(ex);
      }
    }

    /// <summary>
    /// Saves the rules passed by remediation engine plugin and schedules their execution
    /// </summary>
    /// <param name="remediationRules">Rules to be evaluated against the device that Agent is installed on.</param>
    /// <returns>A task that completes when the rules are saved.</returns>
    public async Task OnNewRulesReceived(List<RemediationRule> remediationRules)
    {
      try
      {
        // Only cancellation from this plugin's own token reaches the filtered catch below; any
        // other cancellation is logged as an error.
        _tokenSource.Token.ThrowIfCancellationRequested();

        // A null or empty batch leaves the previous rules and any pending run unchanged.
        if (remediationRules == null || !remediationRules.Any())
        {
          _log.Info( $"{nameof(OnNewRulesReceived)} - new telemetry rules are null or empty.");
          return;
        }

        // The whole list is replaced, so rules missing from this batch stay in the database but
        // are no longer executed.
        _telemetryRules = remediationRules;

        SaveTelemetryRulesToDB(_telemetryRules);
        // Each new batch moves the pending run back by the full interval.
        DelayTelemetryRulesExecution((uint)_intervalInMinutes);
      }
      catch (OperationCanceledException ex) when (ex.CancellationToken == _tokenSource.Token)
      {
        _log.Trace($"{nameof(OnNewRulesReceived)} - Cancelled application of new telemetry rules.");
      }
      catch (Exception ex)
      {
        _log.Error($"{nameof(OnNewRulesReceived)} - error {ex.Message}");
        _log.Trace(ex.ToString());
      }
    }
    #endregion End of Public methods

    #region Private functions
    /// <summary>
    /// Initiates rules execution after specified time
    /// </summary>
    /// <param name="delayInMinutes">Number of minutes to wait before rules execution</param>
    public void DelayTelemetryRulesExecution(uint delayInMinutes)
    {
      // The millisecond count must fit in an int: 1 minute gives 60,000 ms, and int.MaxValue ms is
      // about 35,791 minutes.
      var RuleExecutionDelay = TimeSpan.FromMinutes(delayInMinutes);

      // A period of Infinite makes this a single run, not a repeating one.
      if (!RulesPeriodicExecutionGenerator.Change((int)RuleExecutionDelay.TotalMilliseconds, Timeout.Infinite))
      {
        _log.Error( $"{nameof(DelayTelemetryRulesExecution)} - Failed to change rules execution timer!");
        return;
      }

      _log.Info($"{nameof(DelayTelemetryRulesExecution)} - TelemetryRules execution will initiate" +
                $" after {(int)RuleExecutionDelay.TotalMinutes} minutes");
    }

    /// <summary>
    /// Delete All records from RemediationRuleDBO table and set timer to infinite 
    /// after a new install key is received. This prevents a rule execution trigger.
    /// </summary>
    /// <returns>True if timer change is sucessful, otherwise false</returns>

    public bool ReinitializeDatabase()
    {
      // The timer is stopped only after the delete. A run that fires in between finds no rows and
      // skips every rule at the not-found check.
      lock (_dbLock)
      {
        //Remove previously saved rules 
        var recordsDeleted = _telemetryRulesCacheDbMgr.DeleteAll<RemediationRuleDBO>();
        _log.Trace($"{nameof(ReinitializeDatabase)} - {recordsDeleted} rules deleted from DB");
      }

      return RulesPeriodicExecutionGenerator.Change(Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Executes telemetry rules as per configured interval
    /// </summary>
    /// <param name="state">The state object instance associated with this timer </param>
    private void ExecuteTelemetryRules(object state)
    {
      _log.Trace( $"{nameof(ExecuteTelemetryRules)} - begin");
      // Non-null here, because the timer is only started after OnNewRulesReceived has assigned the
      // list.
      foreach (var telemetryRule in _telemetryRules)
      {
        _log.Info( $"{nameof(ExecuteTelemetryRules)} - Started execution of rule {telemetryRule.Rule.Id}");
        // true means the rule failed, as the Success = !ruleResult log and the ruleFailed argument
        // below show.
        var ruleResult = false;
        try
        {
          // Evaluate the rule using expression evaluator
          ruleResult = _ruleExecutor.ExecuteTelemetryRule(_agent, telemetryRule.Expression);
          _log.Trace($"{nameof(ExecuteTelemetryRules)} - Execution result for rule {telemetryRule.Rule.Id}: Success = {!ruleResult}");
        }
        catch (Exception ex)
        {
          _log.Error( $"{nameof(ExecuteTelemetryRules)} - exception occured while executing rule {telemetryRule.Rule.Id}");
          _log.Trace($"{nameof(ExecuteTelemetryRules)} - " + ex.Message);
          // A rule that throws leaves its row unchanged, status included.
          continue;
        }

        //Step2: Extract context from rule if it is failed to create a problem request
        var cancellationToken = new CancellationToken();
        RuleTriggerDetails ruleTriggerDetails;
        _log.Trace(
          $"{nameof(ExecuteTelemetryRules)} - Extracting trigger details for rule {telemetryRule.Rule.Id}");
        try
        {
          ruleTriggerDetails = ExtractRuleTriggerDetails(telemetryRule, ruleResult);
        }
        catch (Exception ex)
        {
          _log.Error(
            $"{nameof(ExecuteTelemetryRules)} - exception occured while extracting trigger details for rule {telemetryRule.Rule.Id}");
          _log.Trace($"{nameof(ExecuteTelemetryRules)} - " + ex.Message);
          continue;
        }

        // execution status will be updated for each rule
        RemediationRuleDBO remediationRuleDBO;
        try
        {
          // The row is written by SaveTelemetryRulesToDB. It is missing if that insert failed or
          // if ReinitializeDatabase cleared the table.
          remediationRuleDBO = _telemetryRulesCacheDbMgr.Table<RemediationRuleDBO>().Where(x => x.RuleId == telemetryRule.Rule.Id).ToList().FirstOrDefault();  
        }
        catch (Exception ex)
        {
          _log.Error(
            $"{nameof(ExecuteTelemetryRules)} - Exception occured while looking for rule in DB with RuleId {telemetryRule.Rule.Id}");
          _log.Trace($"{nameof(ExecuteTelemetryRules)} - " + ex.Message);
          continue;
        }

        if (remediationRuleDBO == null)
        {
          _log.Error($"{nameof(ExecuteTelemetryRules)} - Rule {telemetryRule.Rule.Id} was not found in DB");
          continue;
        }

        // Trigger details and timestamps are saved before the status changes, so they are kept
        // even if a later step fails.
        remediationRuleDBO.SerializedRuleTriggerDetails = JsonConvert.SerializeObject(ruleTriggerDetails);
        remediationRuleDBO.LastExecuted = DateTime.Now;
        remediationRuleDBO.UpdatedOn = DateTime.Now;
        LogUpdateStatus(remediationRuleDBO.RuleId,
                        _telemetryRulesCacheDbMgr.Update(remediationRuleDBO));
        if (ruleResult)
        {
          _log.Info( $"{nameof(ExecuteTelemetryRules)} Telemetry rule {telemetryRule.Rule.Id} failed and creating an incident for it");
          try
          {
            // Each status change is written at once, so the row shows how far processing got: not
            // created before queueing, notified after.
            remediationRuleDBO.RuleStatus = RemediationRuleStatus.RuleFailedIncidentNotCreated;
            remediationRuleDBO.UpdatedOn = DateTime.Now;
            LogUpdateStatus(remediationRuleDBO.RuleId,
                            _telemetryRulesCacheDbMgr.Update(remediationRuleDBO));

            var metadata = new Dictionary<string, object> { { "Log", _log } };
            var createProblemRequest = new CreateProblemRequest
            {
              RemediationRule_PrimaryKey = telemetryRule.RemediationRule_PrimaryKey,
              RuleId = telemetryRule.Rule.Id,
              Metadata = metadata,
              Type = telemetryRule.Rule.ProblemType,
              RuleType = telemetryRule.Rule.Type,
              Details = ruleTriggerDetails,
            };

            var telemetryProblemCreationWorkUnit = new TelemetryProblemUploadWorkUnit(
              _log,
              _restAdapter,
              cancellationToken,
              ProcessCreateProblemResult,
              createProblemRequest);

            this.TelemetryProblemCreationProcessor.AddWorkUnitToQueue(telemetryProblemCreationWorkUnit);

            // Set once the work unit is queued, not when the server answers;
            // ProcessCreateProblemResult later moves the row to RuleFailedIncidentCreated.
            remediationRuleDBO.RuleStatus = RemediationRuleStatus.RuleNotifiedToServer;
            remediationRuleDBO.UpdatedOn = DateTime.Now;
            LogUpdateStatus(remediationRuleDBO.RuleId,
                            _telemetryRulesCacheDbMgr.Update(remediationRuleDBO));

          }
          catch (Exception ex)
          {
            _log.Error($"{nameof(ExecuteTelemetryRules)} - exception occured while scheduling problem creation for rule {telemetryRule.Rule.Id}");
            _log.Trace($"{nameof(ExecuteTelemetryRules)} - " + ex.Message);
            continue;
          }
        }
        else // Telemetry rule has passed, upload its details now
        {
          _log.Info( $"{nameof(ExecuteTelemetryRules)} - Telemetry rule {telemetryRule.Rule.Id} passed");
          //update the rule status to passed and to disk
          remediationRuleDBO.RuleStatus = RemediationRuleStatus.RulePassed;
          remediationRuleDBO.UpdatedOn = DateTime.Now;
          LogUpdateStatus(remediationRuleDBO.RuleId,
                          _telemetryRulesCacheDbMgr.Update(remediationRuleDBO));

          _log.Info($"{nameof(ExecuteTelemetryRules)} Telemetry rule {telemetryRule.Rule.Id} passed");
          //Step4: Notify Telemetry Event for Passed Rule
          try
          {
            var ruleDetailsUploadWorkUnit = new TelemetryRuleDetailsUploadWorkUnit
              (_log, _restAdapter, cancellationToken, ProcessUploadRuleDetailsResult, ruleTriggerDetails);
            TelemetryRuleDetailsUploadProcessor.AddWorkUnitToQueue(ruleDetailsUploadWorkUnit);

            //update the rule status to notified and to disk
            remediationRuleDBO.RuleStatus = RemediationRuleStatus.RuleNotifiedToServer;
            remediationRuleDBO.UpdatedOn = DateTime.Now;
            _telemetryRulesCacheDbMgr.Update(remediationRuleDBO);
          }
          catch (Exception ex)
          {
            _log.Error($"{nameof(ExecuteTelemetryRules)} exception occured while deserializing node data of rule {telemetryRule.Rule.Id}");
            _log.Trace(ex.Message);
          }
          //End of Step4
        }
      }

      _log.Trace( $"{nameof(ExecuteTelemetryRules)} - end");
    }

    /// <summary>
    ///  Extract context of the given remediation rule
    /// </summary>
    /// <param name="remediationRule">Contains expression to get the context from</param>
    /// <param name="ruleFailed">true if Evaluation of remediation expression failed, otherwise false.</param>
    /// <returns>extracted context encapsulated in the RuleTriggerDetails</returns>
    private RuleTriggerDetails ExtractRuleTriggerDetails(RemediationRule remediationRule, bool ruleFailed)
    {
      if (remediationRule == null)
      {
        _log.Error($"TelemetryRulesPlugin {nameof(ExtractRuleTriggerDetails)} - Invalid rule to extract context");
        return null;
      }

      return new RuleTriggerDetails
      {
        RuleId = remediationRule.Rule.Id.ToString(),
        TriggerId = Guid.NewGuid().ToString(),
        AssetId = _dcfStore.GetServiceTag(_agent, _log),
        TriggerTimeInLocal = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        TriggerTimeInUTC = DateTime.UtcNow.ToString("MM/dd/yyyy HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        Status = ruleFailed ? ScriptExecutionStatus.Failed : ScriptExecutionStatus.CompletedSuccessfully,
      };
    }

    /// <summary>
    /// Store the corresponding data into database for each rule
    /// </summary>
    /// <param name="remediationRules">List of remediation rules to be saved in the database</param>
    private void SaveTelemetryRulesToDB(List<RemediationRule> remediationRules)
    {
      // The table is queried again for each rule, so if an id appears twice in one batch, the
      // second entry overwrites the row inserted for the first.
      foreach (var rule in remediationRules)
      {
        //Serialize the remediation rule to be saved in the database.
        var serializedRule = JsonConvert.SerializeObject(rule);

        //Check if the remediation rule already exists in the database or not.
        var remediationRuleInDb = _telemetryRulesCacheDbMgr.Table<RemediationRuleDBO>().Where(x => x.RuleId == rule.Rule.Id).ToList().FirstOrDefault();

        //Existing rule treat as update 
        if (remediationRuleInDb != null)
        {
          // An existing row keeps its CreatedOn, IncidentId and trigger details; only the rule
          // text, the time and the status are reset.
          remediationRuleInDb.SerializedRule = serializedRule;
          remediationRuleInDb.UpdatedOn = DateTime.Now;
          // Reset so the updated rule counts as not yet run.
          remediationRuleInDb.RuleStatus = RemediationRuleStatus.RuleNotRun;

          LogUpdateStatus(remediationRuleInDb.RuleId,
                          _telemetryRulesCacheDbMgr.Update(remediationRuleInDb));
        }
        else
        {
          //Inserting Rule to database
          var remediationRuleDBO = new RemediationRuleDBO
          {
            RuleId = rule.Rule.Id,
            SerializedRule = serializedRule,
            RuleStatus = RemediationRuleStatus.RuleNotRun,
            CreatedOn = DateTime.Now,
            UpdatedOn = DateTime.Now
          };

          //insert the record in the event if it does not exist
          if (_telemetryRulesCacheDbMgr.Insert(remediationRuleDBO))
          {
            _log.Info($"{nameof(SaveTelemetryRulesToDB)} - Rule {rule.Rule.Id} inserted into database");
          }
          else
          {
            // The batch continues; this rule will later be logged as not found in the database
            // when the rules run.
            _log.Info($"{nameof(SaveTelemetryRulesToDB)} - Insert of rule {rule.Rule.Id} failed.");
          }

        }
      }
    }
    #endregion

    #region LogHelpers

    /// <summary>
    /// Helper function to log result of updating database
    /// </summary>
    /// <param name="ruleID">primary key in database table</param>
    /// <param name="updateStatus">status on update function</param>
    private void LogUpdateStatus(int ruleID, bool updateStatus)
    {
      if (updateStatus)
      {
        _log.Trace( $"{nameof(LogUpdateStatus)} - Rule {ruleID} is updated to database");
      }
      else
      {
        _log.Trace( $"{nameof(LogUpdateStatus)} -Failed to update Rule {ruleID} in database ");
      }

    } 
    #endregion


    #region WorkUnit processing helpers
    /// <summary>
    /// Processes the response of create problem call to remediation server.
    /// </summary>
    /// <param name="requestPayload">Create Problem Task</param>
    /// <param name="cancellationToken"></param>
    /// <param name="responseContent">response content from call</param>
    public void ProcessCreateProblemResult(CreateProblemRequest requestPayload, CancellationToken cancellationToken, string responseContent)
    {
      _log.Info( $"{nameof(ProcessCreateProblemResult)} - Problem creation " +
                $"completed for rule {requestPayload.RuleId}");
      if (cancellationToken.IsCancellationRequested)
      {
        _log.Warning($"{ nameof(ProcessCreateProblemResult)} - Cancellation of processing has been requested. " +
                     $"Aborting work unit processing...");
      }

      try
      {
        var createProblemResponse = JsonConvert.DeserializeObject<CreateProblemResponse>(responseContent);
        // Rule rows are looked up by the RuleId carried in the request.
        var remediationRuleDBO = _telemetryRulesCacheDbMgr.Table<RemediationRuleDBO>().Where(x => x.RuleId == requestPayload.RuleId).ToList().FirstOrDefault();

        if (createProblemResponse != null && !string.IsNullOrEmpty(createProblemResponse.IncidentId))
        {
          
            // IncidentId is converted to int for this log line, so a non-numeric id throws here
            // and reaches the catch before anything is saved.
            _log.Info( $"{nameof(ProcessCreateProblemResult)} - problem created for the rule {requestPayload.RuleId} " +
                                   $"and the incident id is {Convert.ToInt32(createProblemResponse.IncidentId)}");
            // Copied into the details so the upload below includes the incident id.
            requestPayload.Details.IncidentId = createProblemResponse.IncidentId;
            remediationRuleDBO.IncidentId = createProblemResponse.IncidentId;
            remediationRuleDBO.RuleStatus = RemediationRuleStatus.RuleFailedIncidentCreated;
            remediationRuleDBO.UpdatedOn = DateTime.Now;
            LogUpdateStatus(remediationRuleDBO.RuleId,
                            _telemetryRulesCacheDbMgr.Update(remediationRuleDBO));

            //Step 4.2: upload trigger details of failed rule
            var ruleDetailsUploadWorkUnit = new TelemetryRuleDetailsUploadWorkUnit
              (_log, _restAdapter, cancellationToken, ProcessUploadRuleDetailsResult, requestPayload.Details);

            // Runs at once on this callback's thread rather than being queued on the upload
            // processor.
            ruleDetailsUploadWorkUnit.PerformProcessing();
          
        }
      }
      catch (Exception)
      {
        // The raw response is logged so that a response that fails to parse can be inspected.
        _log.Error( $@"{nameof(TelemetryRulesPlugin)} Unable to parse content of the response for rule {requestPayload.RuleId}: {responseContent}");
      }
    }

    /// <summary>
    /// Logs completion only; the rule's stored status is not changed here.
    /// </summary>
    public void ProcessUploadRuleDetailsResult(RuleTriggerDetails requestPayload, CancellationToken cancellationToken,
                                               string responseContent)
    {
      _log.Info($"{nameof(ProcessUploadRuleDetailsResult)} - " +
                $"Rule details upload completed for rule {requestPayload.RuleId}");
    }
    #endregion
  }
}
