/*
 * Synchronizes RAPID data and path procedures between a RobotStudio task held in memory and the
 * modules of its IRC5 controller, in the direction given by the caller. Each public entry point
 * gets the controller connection from the task's parent and picks a task context: an isolated one
 * when the id or path names a file, otherwise the controller's own task context. It then runs a
 * RapidSyncOperation, commits module changes and releases any document it opened in a finally
 * block. GetSynchronizablePathInstructions builds the instruction table that
 * SerializeRapidProcedure passes to RapidSerializer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Stations;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RapidSync.SerializerRapid;
using RobotStudio.Services.RobApi;
using ABB.Robotics.RobotStudio;


namespace RobotStudio.Services.RapidSync
{
  public class RapidSyncService : IApiRapidSyncService
  {
    public RapidSyncService()
    {
    }

    /// <summary>
    /// Blocks on the async operation by pumping. A file-coded id is rewritten to the
    /// "module/declaration" form that the operation addresses data by. Changes are committed after
    /// every sync that does not throw.
    /// </summary>
    public void SyncData(RsTask task, string dataId, SyncDirection direction, List<SyncLogMessage> logMessageList)
    {
      RapidTaskContext tskCtx = null;
      ICodeDocument doc = null;
      try
      {
        string declName;

        // Throws before any context or document is obtained, so the finally block has nothing to
        // release.
        RsIrc5Controller ctrl = task.Parent as RsIrc5Controller;
        if (ctrl == null)
          throw new NotSupportedException();
        RobControllerConnection robConn = (RobControllerConnection)ctrl.ControllerConnection.RobConnection;

        string filePath;
        if (this.GetFilePath(dataId, out filePath, out declName))
        {
          var tctx = ControllerSymbolManager.GetTaskContext(robConn, task.Name);
          // A file id gets its own isolated context built on the controller's task context, and
          // the document is opened in it.
          tskCtx = IsolatedRapidTaskContext.GetRapidTaskContext(robConn, tctx, filePath);
          doc = tskCtx.OpenDocumentFromControllerFileItem(filePath).PumpingResult();
          dataId = doc.CurrentSnapshot.GetModuleName() + "/" + declName;
        }
        else
        {
          tskCtx = ControllerSymbolManager.GetTaskContext(robConn, task.Name);
        }

        using (var op = new RapidSyncOperation(tskCtx, direction))
        {
          op.SyncDataAsync(task, dataId, logMessageList).PumpingWait();
          op.CommitModuleChangesAsync().PumpingWait();
        }
      }
      finally
      {
        // doc is only set on the file branch, so the shared controller context is never asked to
        // release a document.
        if (tskCtx != null && doc != null)
          tskCtx.ReleaseDocument(doc);
      }
    }

    /// <summary>
    /// Resolves the context the same way as SyncData, but commits module changes only when the
    /// procedure sync reports success, and returns that flag.
    /// </summary>
    public bool SyncPathProcedure(RsTask task, string pathProcedureId, SyncDirection direction,
      List<SyncLogMessage> logMessageList, ABB.Robotics.RobotStudio.ProgressNotification progressDelegate,
      double progressStart, double progressEnd)
    {
      RapidTaskContext tskCtx = null;
      ICodeDocument doc = null;
      try
      {
        string declName;

        RsIrc5Controller ctrl = task.Parent as RsIrc5Controller;
        if (ctrl == null)
          throw new NotSupportedException();
        RobControllerConnection robConn = (RobControllerConnection)ctrl.ControllerConnection.RobConnection;

        string filePath;
        if (this.GetFilePath(pathProcedureId, out filePath, out declName))
        {
          var tctx = ControllerSymbolManager.GetTaskContext(robConn, task.Name);
          tskCtx = IsolatedRapidTaskContext.GetRapidTaskContext(robConn, tctx, filePath);

          doc = tskCtx.OpenDocumentFromControllerFileItem(filePath).PumpingResult();

          pathProcedureId = doc.CurrentSnapshot.GetModuleName() + "/" + declName;
        }
        else
        {
          tskCtx = ControllerSymbolManager.GetTaskContext(robConn, task.Name);
        }
        
        using (var op = new RapidSyncOperation(tskCtx, direction))
        {
          bool success = op.SyncPathProcedureAsync(task, pathProcedureId, logMessageList, progressDelegate, progressStart,
            progressEnd)
            .PumpingResult();

          if (success)
            op.CommitModuleChangesAsync().PumpingWait();

          return success;
        }
      }
      finally
      {
        if (tskCtx != null && doc != null)
          tskCtx.ReleaseDocument(doc);
      }
    }

    /// <summary>
    /// The file must exist locally. A file with parse errors returns a failed result listing them
    /// instead of throwing. Otherwise it picks the procedure names, marks the matching in-memory
    /// procedures for sync, syncs each one and commits once at the end.
    /// </summary>
    public async Task<RapidSyncResult> SynchronizeModuleFileAsync(RsTask task, string filePath, SyncDirection direction, IEnumerable<string> procedureNames)
    {
      if (filePath == null)
        throw new ArgumentNullException("filePath");

      if (!File.Exists(filePath))
        throw new ArgumentException("File does not exists");

      RsIrc5Controller ctrl = task.Parent as RsIrc5Controller;
      
      if ((ctrl == null) || (ctrl.ControllerConnection == null))
        throw new NotSupportedException();

      IsolatedRapidTaskContext tskCtx = null;
      ICodeDocument doc = null;

      var result = new RapidSyncResult();
      try
      {
        var robConn = (RobControllerConnection)ctrl.ControllerConnection.RobConnection;
        var tctx = ControllerSymbolManager.GetTaskContext(robConn, task.Name);
        tskCtx = IsolatedRapidTaskContext.GetRapidTaskContext(robConn, tctx, filePath);
        
        doc = await tskCtx.OpenDocumentFromControllerFileItem(filePath);

        string moduleName = doc.CurrentSnapshot.GetModuleName();

        // When parse data has errors, nothing is synced or marked, and each error becomes a
        // SyntaxError log message.
        var pd = await doc.WaitForCurrentParseData();
        if (pd.Errors.Any())
        {
          return CreateSyncResultFromParseDataErrors(pd);
        }

        string[] procedureNamesToSync = null;
        // Upload reads procedures from memory: explicit names must each resolve in this module's
        // scope, and an empty or null list means every in-memory procedure whose ModuleName
        // matches, ignoring case.
        if (direction == SyncDirection.UploadToRobot)
        {
          // The procedures should exist in memory beforehand.
          // Read the procedure names from the procedureNames (or leave procedureNames empty which will read all procedures in the module)
          if (procedureNames != null && procedureNames.Count() > 0)
          {
            // A single name that does not resolve rejects the whole call with ArgumentException
            // before any procedure is marked.
            if (procedureNames.FirstOrDefault(p => task.FindPathProcedureFromModuleScope(p, moduleName) == null) != null)
              throw new System.ArgumentException("procedureNames");

            procedureNamesToSync = procedureNames.ToArray();
          }
          else
          {
            procedureNamesToSync = task.PathProcedures.Where(p => String.Equals(p.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase)).Select(p => p.Name).ToArray();
          }
        }
        else
        {
          // Create set of procedures names of rapid file
          var rap_procNames = pd.DomDocument.Module.Routines.Where(r => r.Symbol is RapidSymbolProcedure && r.Symbol.Parameters.Count == 0).Select(r => r.Name).ToList();
          // Download reads from the file, where only parameterless procedures are candidates. A
          // nonempty Except result means at least one requested name, compared without case, is
          // not among them.
          if (procedureNames != null && procedureNames.Count() > 0)
          {
            // Verify that all the procedures in procedure name actually exists in file.
            if (procedureNames.Except(rap_procNames, StringComparer.OrdinalIgnoreCase).Count() > 0)
              throw new System.ArgumentException("procedureNames");

            procedureNamesToSync = procedureNames.ToArray();
          }
          else
          {
            // Read all procedures in rapid file.
            procedureNamesToSync = rap_procNames.ToArray();          
          }
        }

        var synchronizedProcedures = new List<RsPathProcedure>();

        // On download a missing procedure is created and added to the task. Every procedure,
        // created or found, is tied to the file's module and flagged for sync. An exception here
        // is only logged, so that procedure is left out of SynchronizedPathProcedures while the
        // loop below still syncs its name.
        foreach (var procName in procedureNamesToSync)
        {
          try
          {
            var procInMemory = task.FindPathProcedureFromModuleScope(procName, moduleName);
            if (direction == SyncDirection.DownloadFromRobot)
            {
              if (procInMemory == null)
              {
                procInMemory = new RsPathProcedure(procName);
                task.PathProcedures.Add(procInMemory);
              }
              procInMemory.ModuleName = moduleName;
            }
            procInMemory.SetSynchronizeFlag(true);

            synchronizedProcedures.Add(procInMemory);
          }
          catch (Exception e)
          {
            ABB.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(e);
          }
        }

        // Starts as true, and any procedure that fails to sync turns it false. Unlike
        // SyncPathProcedure, changes are committed even after a failure.
        result.Success = true;

        var logMessages = new List<SyncLogMessage>();
        using (var op = new RapidSyncOperation(tskCtx, direction))
        {
          foreach (var procName in procedureNamesToSync)
          {
            string fullProcName = moduleName + "/" + procName;

            // Passes no progress callback, with the range 0 to 1.
            bool op_success = await op.SyncPathProcedureAsync(task, fullProcName, logMessages, null, 0, 1);

            if (!op_success)
              result.Success = false;  // Unsuccessful.
          }

          await op.CommitModuleChangesAsync();
        }

        result.SynchronizedPathProcedures = new ReadOnlyCollection<RsPathProcedure>(synchronizedProcedures);
        result.LogMessages = new ReadOnlyCollection<SyncLogMessage>(logMessages);
        return result;
      }
      catch
      {
        // The result object is not returned on this path; the caller only sees the rethrown
        // exception.
        result.Success = false;
        throw;
      }
      finally
      {
        if (tskCtx != null && doc != null)
          tskCtx.ReleaseDocument(doc);
      }
    }
    private RapidSyncResult CreateSyncResultFromParseDataErrors(RapidParseData pd)
    {
      // Each message carries two arguments: the error's position range as text and its
      // description.
      var logMessages = pd.Errors.Select(e => 
           TaskHelper.CreateSyncLogMessage(SyncLogMessageId.SyntaxError, 
             new StringCollection() { e.PositionRange.ToString(),  e.Description }));

      var result = new RapidSyncResult();
      result.Success = false;
      result.SynchronizedPathProcedures = new ReadOnlyCollection<RsPathProcedure>(new RsPathProcedure[0]);
      result.LogMessages = new ReadOnlyCollection<SyncLogMessage>(logMessages.ToArray());

      return result;
    }

    /// <summary>
    /// Returns null for a null task. Instruction names are deduplicated without case, so only the
    /// first description with a given name is used. A parameter is kept when its point type is one
    /// of the four point kinds, or when it is Unspecified and is either marked SyncReferencedData
    /// or of type wobjdata or tooldata. An instruction with no kept parameter is still added.
    /// </summary>
    internal static List<RasPathInstruction> GetSynchronizablePathInstructions(RsTask task)
    {
      if (task == null)
        return null;
      var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var matches = new List<RasPathInstruction>();

      foreach (RsInstructionDescription instr in task.InstructionDescriptions)
      {
        if (!set.Contains(instr.Name))
        {
          set.Add(instr.Name);
          var pathInstruction = new RasPathInstruction(instr.Name);
          foreach (RsInstructionParameterGroup ipg in instr.InstructionParameterGroups)
          {
            foreach (RsInstructionParameter par in ipg.InstructionParameters)
            {
              bool accept = false;
              switch (par.PointType)
              {
                case RsPointType.FlyByPoint:
                case RsPointType.FlyPoint:
                case RsPointType.StopPoint:
                case RsPointType.StopPointData:
                  accept = true;
                  break;
                case RsPointType.Unspecified:
                  if (par.SyncReferencedData ||
                      string.Compare("wobjdata", par.DataType, StringComparison.OrdinalIgnoreCase) == 0 ||
                      string.Compare("tooldata", par.DataType, StringComparison.OrdinalIgnoreCase) == 0)
                    accept = true;
                  break;
              }

              if (accept)
              {
                var p = new RasInstructionParameter(par.DataType, par.Name, par.Dimensions);
                pathInstruction.Parameters.Add(p);
              }
            }
          }
          matches.Add(pathInstruction);
        }
      }

      // Every path procedure whose name is not an instruction name is added as a call instruction.
      // Example: procedure "Path_10" becomes a call entry, while a procedure named like an
      // existing instruction is dropped. Except also removes duplicates, so all names in the list
      // stay unique.
      var procs = task.PathProcedures.Select(p => p.Name).Except(matches.Select(p => p.RoutineName),
                        StringComparer.OrdinalIgnoreCase);

      matches.AddRange(procs.Select(p => new RasPathInstruction(p) { IsPathCallInstruction = true /* matches path procedure */}));
      return matches;
    }

    public static RasSeriesContainer SerializeRapidProcedure(RapidSyncOperation op, RsTask task, string moduleName, string pathName)
    {

        RapidSyncModuleCache modCache = op.ModuleCache;
        // ToDictionary cannot hit a duplicate key, because the list's names are unique without
        // case.
        var pathInstructions = GetSynchronizablePathInstructions(task).ToDictionary(ins => ins.RoutineName, StringComparer.OrdinalIgnoreCase);
        var ctrl = (RsIrc5Controller)task.Parent;

        var routId  = new RasRoutineId(task.Name, moduleName, pathName);
          // The serializer always gets DownloadFromRobot, whatever direction the operation was
          // created with, and shares the operation's module cache.
          var sr = new RapidSerializer(ctrl.GetControllerConnection(), task.Name, SyncDirection.DownloadFromRobot, pathInstructions, modCache);
          return sr.SerializePath(routId);
    }


    /// <returns>true if id is a file:// coded declaration, otherwise false</returns>
    private bool GetFilePath(string id, out string filePath, out string declName)
    {
      // Both outputs are null whenever false is returned.
      filePath = null;
      declName = null;
      if (string.IsNullOrEmpty(id))
        return false;

      string scheme = "file://";
      if (id.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
      {
        try
        {
          int prefixLen = scheme.Length;
          int idx = id.LastIndexOf('/');
          declName  = id.Substring(idx + 1);
          filePath =  id.Substring(prefixLen, idx - prefixLen);
        }
        catch
        {
          filePath = null;
          declName = null;
        }

        // An id with the file scheme that could not be parsed is not taken as a file id.
        return filePath != null;

      }
      return false;
    }
  }

  internal static class ExtensionMethods
  {
    /// <summary>
    /// Returns null both when there is no controller connection and when its RobConnection is not a
    /// RobControllerConnection.
    /// </summary>
    public static RobControllerConnection GetControllerConnection(this RsIrc5Controller ctrl)
     {
       if (ctrl.ControllerConnection == null)
         return null;
        return ctrl.ControllerConnection.RobConnection as RobControllerConnection;     
     }
  }

}
