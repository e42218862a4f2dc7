/*
 * Runs RAPID synchronization for one task context in one direction, keeping a single module cache
 * that every sync call shares. Each call to SyncPathProcedureAsync or SyncDataAsync builds a new
 * engine: a RAPID-side serializer that uses the cache, and a station-side serializer.
 * CommitModuleChangesAsync applies the accumulated module changes, then closes and drops the
 * cache. Dispose closes the cache without applying. After either one, any further sync call throws
 * InvalidOperationException. Log messages gather in a RasLogMessageCollection and are copied into
 * the caller's list in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;

namespace RobotStudio.Services.RapidSync
{
    /// <summary>
    /// Keep a synchronization operation going
    /// </summary>
    public class RapidSyncOperation : IDisposable
    {
        public RapidSyncOperation(RapidTaskContext taskCtx, SyncDirection direction)
        {
            // Every engine created by this operation works on this one cache, so edits from
            // several sync calls build up until they are committed.
            _moduleCache = new SerializerRapid.RapidSyncModuleCache(taskCtx, direction);
            _direction = direction;
        }

        SerializerRapid.RapidSyncModuleCache _moduleCache;
        SyncDirection _direction;

        internal SerializerRapid.RapidSyncModuleCache ModuleCache { get { return _moduleCache; } }

        /// <summary>
        /// Commit changes to modules
        /// </summary>
        /// <returns></returns>
        public async Task CommitModuleChangesAsync()
        {
            // The null check makes a second commit, or a commit after Dispose, do nothing.
            if (_moduleCache != null)
            {
                await _moduleCache.ApplyChangesToRapid();
                _moduleCache.CloseAllModules();
                _moduleCache = null;
            }
        }

        /// <summary>
        /// Closes the modules without applying pending changes; after a commit the cache is already
        /// null and nothing happens.
        /// </summary>
        public void Dispose()
        {
            if (_moduleCache != null)
            {
                _moduleCache.CloseAllModules();
                _moduleCache = null;
            }
        }

        /// <summary>
        /// Both serializers get the same dictionary of synchronizable path instructions, keyed by
        /// routine name without regard to case. Two names that differ only in case make
        /// ToDictionary throw ArgumentException.
        /// </summary>
        private RasEngine CreateAndInitializeSyncEngine(RsTask task, SyncDirection direction)
        {

            // Thrown once CommitModuleChangesAsync or Dispose has cleared the cache.
            if (_moduleCache == null) throw new InvalidOperationException();

            // The cast requires the task's parent to be an IRC5 controller; any other parent
            // raises InvalidCastException.
            RsIrc5Controller controller = (RsIrc5Controller)task.Parent;

            // Get path instructions in a dictionary; Case insensitive tracking
            Dictionary<string, RasPathInstruction> pathRoutines = RapidSyncService.GetSynchronizablePathInstructions(task).ToDictionary<RasPathInstruction, string>(ins => ins.RoutineName, StringComparer.OrdinalIgnoreCase);

            // Serialize (module cache built here)
            SerializerRapid.RapidSerializer rapidS = new SerializerRapid.RapidSerializer(controller.GetControllerConnection(), task.Name, direction, pathRoutines, _moduleCache);
            SerializerRS.RsSerializer rsS = new SerializerRS.RsSerializer(controller, task, pathRoutines);
            return new RasEngine(rapidS, rsS);

        }

        /// <summary>
        /// Synchornize a Procedure with the task. 
        /// The engine will resolve what procedure this is (same in both sides or not) and treat a transfer as fit.
        /// </summary>
        /// <param name="task"></param>
        /// <param name="pathProcedureId"></param>
        /// <returns></returns>
        public async Task<bool> SyncPathProcedureAsync(RsTask task, string pathProcedureId, IList<SyncLogMessage> logMessageList, ProgressNotification progressDelegate, double progressStart, double progressEnd)
        {
            APIAssert.IsNotEmpty(pathProcedureId);
            // The id must be exactly "module/routine". For example, "MainModule/Path_10" gives
            // module MainModule and routine Path_10, while "A/B/C", "A/" or "/B" throws
            // ArgumentException.
            var ids = pathProcedureId.Split('/');
            if (ids.Length != 2 || string.IsNullOrEmpty(ids[0]) || string.IsNullOrEmpty(ids[1]))
            {
                throw new ArgumentException("pathProcedureId");
            }
            var moduleName = ids[0];
            var routineName = ids[1];

            RsIrc5Controller controller = (RsIrc5Controller)task.Parent;

            // The collection exists only when the caller passed a list. Without one, engine
            // messages are dropped and the error check at the end is skipped.
            RasLogMessageCollection msgs = (logMessageList != null) ? new RasLogMessageCollection() : null;

            try
            {
                if (_direction == SyncDirection.RsToController)
                {
                    //
                    // First, we need to check if user has modified procedure name in RAPID, and prevent sync if character limits are exceeded
                    //
                    UInt32 major, minor;
                    ApiServices.Controller.GetRobotWareVersion(controller, out major, out minor);
                    // The allowed identifier length depends on the controller's RobotWare major
                    // and minor version.
                    int limit = RapidLanguageUtils.GetMaxRapidIdentifierLength((int)major, (int)minor);
                    // Checks both parts of the id: ids[0] is the module name and ids[1] is the
                    // routine name.
                    for (int i = 0; i < 2; i++)
                    {
                        if (ids[i].Length > limit)
                        {
                            RasLogMessage overflowMsg = new RasLogMessage(RasLogMessageID.IDENTIFIER_TOO_LONG, ids[i], string.Empty);
                            // With no log list the messages are not collected.
                            msgs?.Add(overflowMsg);
                            // Unfortunately, we must terminate the synch
                            msgs?.Add(new RasLogMessage(RasLogMessageID.SYNC_ABORTED));
                            // The finally block still runs, so both messages reach the caller's
                            // list.
                            return false;
                        }
                    }
                    
                    //
                    // Check if module and routine exist
                    //
                    if (task.FindPathProcedureFromModuleScope(routineName, moduleName) == null)
                    {
                        // The RapidSyncException handler does not catch ApplicationException, so
                        // this error reaches the caller after finally has copied the messages.
                        throw new ApplicationException("PathProcedure could not be found in task");
                    }

                }
                else
                {
                    // When syncing toward the station, a procedure that already exists gets the
                    // requested module name. A missing one is not an error here.
                    RsPathProcedure path = task.FindPathProcedureFromModuleScope(routineName, moduleName);
                    if (path != null)
                    {
                        path.ModuleName = moduleName;
                    }
                }

                RasEngine sengine = CreateAndInitializeSyncEngine(task, _direction);
                RasRoutineId pid = new RasRoutineId(task.Name, moduleName, routineName);
                Boolean left2Right = _direction == SyncDirection.RsToController;
                // A false result returns early, so the synchronized event is not raised.
                bool result = await sengine.SyncRoutineAsync(pid, left2Right, msgs, progressDelegate, progressStart, progressEnd);
                if (!result)
                {
                    return false;
                }
                TaskHelper.RaiseRapidSynchronized(task, pathProcedureId, _direction);
                // When messages are collected, any Error or FatalError message turns a successful
                // engine result into false.
                return msgs == null ? true : !msgs.ContainsError;
            }
            catch (RapidSyncException e)
            {
                // Logged only when a log list was supplied; finally then also appends any
                // collected messages.
                logMessageList?.Add(TaskHelper.CreateSyncLogMessage(e.SyncMessage.MessageId, e.SyncMessage.Strings));
                return false;
            }
            finally
            {
                // msgs is non-null only when logMessageList is non-null, so the Add below has a
                // list to write to on every exit path, exceptions included.
                if (msgs != null)
                {
                    foreach (RasLogMessage msg in msgs)
                    {
                        logMessageList.Add(TaskHelper.CreateSyncLogMessage(msg.MessageId, msg.Strings));
                    }
                }
            }
        }


        /// <summary>
        /// Works like SyncPathProcedureAsync for an id of the form "module/data", but it has no
        /// name-length or existence check and returns no result. Problems appear only as log
        /// messages or exceptions.
        /// </summary>
        public async Task SyncDataAsync(RsTask task, string dataId, IList<SyncLogMessage> logMessageList)
        {
            APIAssert.IsNotEmpty(dataId);
            var ids = dataId.Split('/');
            if (ids.Length != 2 || string.IsNullOrEmpty(ids[0]) || string.IsNullOrEmpty(ids[1]))
            {
                throw new ArgumentException("dataId");
            }
            RsIrc5Controller controller = (RsIrc5Controller)task.Parent;
            RasLogMessageCollection msgs = (logMessageList != null) ? new RasLogMessageCollection() : null;
            try
            {
                // The lookup takes the data name first and the module name second.
                RsDataDeclaration data = task.FindDataDeclarationFromModuleScope(ids[1], ids[0]);
                if (data != null)
                {
                    // The declaration is marked for synchronization before the engine runs,
                    // whatever the outcome.
                    data.Synchronize = true;
                }
                RasDataId id = new RasDataId(task.Name, ids[0], ids[1]);
                RasEngine sengine = CreateAndInitializeSyncEngine(task, _direction);
                await sengine.SyncData(id, _direction == SyncDirection.RsToController, msgs);
                // Unlike the procedure path, error messages in msgs do not stop this event; only a
                // thrown exception does.
                TaskHelper.RaiseRapidSynchronized(task, dataId, _direction);
            }
            catch (RapidSyncException e)
            {
                logMessageList?.Add(TaskHelper.CreateSyncLogMessage(e.SyncMessage.MessageId, e.SyncMessage.Strings));
            }
            finally
            {
                if (msgs != null)
                {
                    foreach (RasLogMessage msg in msgs)
                    {
                        logMessageList.Add(TaskHelper.CreateSyncLogMessage(msg.MessageId, msg.Strings));
                    }
                }
            }
        }
    }
}
