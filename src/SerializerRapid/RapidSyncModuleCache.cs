using ActiproSoftware.Text;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RobotStudio.Services.RapidSync.SerializerRapid
{
    /// <summary>
    /// Holds a cache of the modules retrieved during a Rapid serialization operation. Not thread-safe.
    /// </summary>
    internal class RapidSyncModuleCache
    {
        /// <summary>
        /// Keys compare case-insensitively, so "Module1" and "MODULE1" share one cache entry,
        /// matching the case-insensitive module-name lookups below.
        /// </summary>
        private Dictionary<string, RapidSyncModule> _modules =
            new Dictionary<string, RapidSyncModule>(StringComparer.OrdinalIgnoreCase);

        private RobControllerConnection _conn;
        private string _taskName;
        private ABB.Robotics.RobotStudio.Stations.SyncDirection _direction;
        private RapidTaskContext _taskCtx;

        /// <summary>
        /// Connection, task name and context are copied out of the context here; a null
        /// RobControllerConnection selects the offline branches in every method.
        /// </summary>
        public RapidSyncModuleCache(RapidTaskContext ctx, ABB.Robotics.RobotStudio.Stations.SyncDirection direction)
        {
            _taskName = ctx.TaskUrl.TaskName;
            _direction = direction;
            _taskCtx = ctx;
            _conn = ctx.RobControllerConnection;
        }

        /// <summary>
        /// Returns one module per name for the life of the cache; a failed lookup or creation
        /// throws and leaves nothing cached, so a later call retries.
        /// </summary>
        public async Task<RapidSyncModule> GetModuleAsync(string moduleName)
        {
            RapidSyncModule module;
            // Check cache first (avoid redundant work if serializing data or instructions)
            bool isCached = _modules.TryGetValue(moduleName, out module);
            if (isCached)
                return module;

            // If we haven't seen this module before, some preparations are needed before we can fetch it
            string moduleId;
            // An isolated context prefers an open document's ID and falls back to the module name
            // only when a controller connection exists.
            if (_taskCtx is IsolatedRapidTaskContext)
            {
                // When we're working with chunks of the active program, we need to find the module ID based on the module name
                var activeModuleDocument = _taskCtx.GetCodeDocuments().FirstOrDefault(
                    d => String.Equals(d.CurrentSnapshot.GetModuleName(), moduleName, System.StringComparison.OrdinalIgnoreCase));
                if (activeModuleDocument != null)
                {
                    moduleId = activeModuleDocument.GetDocumentId();
                }
                else
                {
                    // With a controller connection, the ModuleName is used as the ModuleId
                    if (_conn == null)
                    {
                        // No matching document and no controller connection
                        throw new RapidSyncException(new RasLogMessage(RasLogMessageID.MODULE_NOT_CREATED, moduleName));
                    }
                    moduleId = moduleName;
                }
            }
            else
            {
                if (_conn != null)
                {
                    moduleId = moduleName; // Named modules have the same ModuleId as ModuleName.  We only need to ensure that the Module exists
                    // Only a FromStation sync creates the module on the controller; in the other
                    // direction a missing module is left to RapidSyncModule.Create.
                    if (_direction == ABB.Robotics.RobotStudio.Stations.SyncDirection.FromStation &&
                        _taskCtx.GetDocumentFromDocumentId(moduleId) == null)
                    {
                        // Module doesn't exist - create it
                        // This is an operation that can be approached more efficiently in bulk (all outstanding modules), but the quantities of modules
                        // and transfers are so small that this isn't really an issue.
                        await _conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Edit, async () =>
                        {
                            // Runs under Edit mastership, so the controller is held for editing
                            // while the module is created.
                            var result = await RapidModuleTools.EnsureModuleExists(_conn, _taskName, moduleName);
                            if (!result.Success)
                            {
                                throw new RapidSyncException(new RasLogMessage(RasLogMessageID.MODULE_NOT_CREATED, moduleName));
                            }
                        });
                    }
                }
                else
                {
                    // Find the document whose module name matches and use its document ID
                    var document = _taskCtx.GetCodeDocuments().FirstOrDefault(
                        d => String.Equals(d.CurrentSnapshot.GetModuleName(), moduleName, System.StringComparison.OrdinalIgnoreCase));
                    if (document == null)
                    {
                        // Offline, a module must already be open as a document; there is nothing
                        // to create it in.
                        throw new System.InvalidOperationException();
                    }
                    moduleId = document.GetDocumentId();
                }
            }

            // Get the module
            module = await RapidSyncModule.Create(_taskCtx, moduleId);
            // Add runs only after Create succeeds, so a module that failed to load is never
            // cached.
            _modules.Add(moduleName, module);

            return module;
        }

        // Apply all modified modules back to the robot controller
        internal async Task ApplyChangesToRapid()
        {
            // Writing back applies only when syncing from the station; in other directions edits
            // are never pushed.
            if (_direction != ABB.Robotics.RobotStudio.Stations.SyncDirection.FromStation)
                return;

            // All modules are written inside one mastership scope instead of one request each.
            await ExecuteWithMastership(async () =>
            {
                // Take all the modules we have, figure out which ones need applying, and apply them
                foreach (var module in _modules.Values)
                {
                    // There's no guarantee this will be non-null at this point - the caller can call Close() without finishing serialization
                    if (module == null || module.EditTransaction.IsEmpty)
                    {
                        continue;
                    }

                    var newText = module.EditTransaction.Apply();
                    // Edits that reproduce the original text are skipped so unchanged modules are
                    // not rewritten or marked modified.
                    if (newText == module.EditTransaction.OriginalText)
                    {
                        continue;
                    }

                    // We have edits
                    if (module.TaskContext is IsolatedRapidTaskContext && _conn != null
                        && module.CodeDocument.GetControllerSnapshot() == module.CodeDocument.CurrentSnapshot) // Check the document is saved, and has no more changes that can be lost hereafter.
                    {
                        // A failed transfer leaves that document unchanged and is passed on, so
                        // the sync does not count as a success.
                        try
                        {
                            var doc = module.CodeDocument;
                            // Await the transfer before updating the document text
                            await _conn.FileTransfer.PutText(doc.GetDocumentId(), newText);

                            // The document text changes only after PutText completes, so a failed
                            // transfer leaves the document as it was.
                            doc.SetText(newText);
                            doc.SetControllerSnapshotToCurrent();
                            // The document now equals what the controller holds, so it is marked
                            // saved.
                            doc.IsModified = false;
                        }
                        catch
                        {
                            // Unable to write/transfer the module.
                            throw;
                        }
                    }
                    else if (!(module.TaskContext is IsolatedRapidTaskContext) && _conn != null
                        && (module.CodeDocument.Properties.ContainsKey("Temporary")
                            || module.CodeDocument.GetControllerSnapshot() == module.CodeDocument.CurrentSnapshot)) // Check the document is saved, and has no more changes that can be lost hereafter.
                    {
                        // A document tagged "Temporary" is written even when it has unsaved
                        // changes.
                        await _conn.Rapid.SetModuleText(_taskName, module.ModuleName, newText);
                    }
                    else
                    {
                        // Unsaved or offline documents are edited through the code editor as a
                        // text change, so unsaved changes are not overwritten by a whole-module
                        // write.
                        if (_conn == null)
                        {
                            // Show the user the module's document
                            ABB.Robotics.RobotStudio.Controllers.ControllerManager.ShowControllerUserInterface(module.CodeDocument.GetDocumentId());
                        }
                        // We can manipulate the contents of the code editor and apply changes from there
                        var sc = RapidEditTransaction.CreateTextChange(module.CodeDocument, module.EditTransaction.OriginalText, newText);
                        // CreateTextChange may return null, in which case nothing is applied.
                        sc?.Apply();
                    }
                }

            });

        }

        /// <summary>
        /// Clearing the dictionary after closing means a later GetModuleAsync fetches modules
        /// afresh.
        /// </summary>
        internal void CloseAllModules()
        {
            // Close all modules and delete their temporary files
            foreach (var module in _modules.Values)
            {
                // There's no guarantee this will be non-null at this point - the caller can call Close() without finishing serialization
                module?.Close();
            }
            _modules.Clear();
        }

        /// <summary>
        /// Without a connection the action runs directly, with no mastership to take.
        /// </summary>
        private Task ExecuteWithMastership(Func<Task> action)
        {
            if (_conn != null)
            {
                return _conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Edit, action);
            }
            return action();
        }
    }
}
