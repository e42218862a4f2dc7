using System;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio;
using System.Collections.Generic;
using System.Linq;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.RapidSync.SerializerRS
{
    internal class RasRsDataSeries : RasRsSeriesImpl, IRasDataSeries
    {
        #region Serialization

        public virtual Task<RasSentenceCollection> GetSentencesAsync()
        {
            // Serializes once and caches the result, so later calls return the same collection
            // until it is cleared.
            if (_dataSeries == null)
            {
                switch (_part.Type)
                {
                    case RasPart.PartType.Routine:
                        SerializeRoutine();
                        break;
                    case RasPart.PartType.Data:
                        SerializeData();
                        break;
                    default:
                        throw new Exception("GetSentencesAsync() : Unknown part type");
                }
            }
            return System.Threading.Tasks.Task.FromResult(_dataSeries);
        }

        public virtual bool DeleteSentence(RasSentence oldSentence)
        {
            // UserData must hold the station declaration; a declaration with no parent is no
            // longer in the station and is rejected with an exception.
            RsDataDeclaration dataDeclaration = (RsDataDeclaration)oldSentence.UserData;
            if (dataDeclaration.Parent == null)
            {
                throw new ApplicationException("Data declaration not part of station");
            }
            // Only the removed reference is logged; the station declaration is left in place.
            AddToLog(RasLogMessageID.DATA_REF_DELETED, oldSentence.GetDataNameTokenData(), oldSentence.GetDataTypeTokenData());
            return true;
        }

        public virtual Task<bool> InsertSentenceAsync(RasSentence newSentence)
        {
            // Sentences that are empty or do not start with a data name are not data declarations
            // and are rejected without touching the station.
            if (newSentence.Tokens.Count < 1)
            {
                return System.Threading.Tasks.Task.FromResult(false);
            }
            if (newSentence.Tokens[0].Type != RasToken.TokenType.DataName)
            {
                return System.Threading.Tasks.Task.FromResult(false);
            }
            List<RasToken> tokens = newSentence.Tokens;
            // Assumes the token layout name, type, ?, value, block, where the block token holds
            // scope, task, module and, for routine data, the routine name at index 3.
            string dataName = tokens[0].Strings[0];
            string dataType = tokens[1].Strings[0];
            string value = tokens[3].Strings[0];
            string local = tokens[4].Strings[0];
            string task = tokens[4].Strings[1];
            string module = tokens[4].Strings[2];
            // Only routine-scoped data carries a fourth block string; everything else gets a null
            // routine.
            string routine = local.CompareTo("ROUTINE") == 0 ? tokens[4].Strings[3] : null;
            RasDataIdContainer container = newSentence.GetDataBlockTokenData();
            RasDataId dataId = container.DataId;
            string newSentenceDataType = newSentence.GetDataTypeTokenData();
            dataId.DataName = newSentence.GetDataNameTokenData();
            RasToken.TokenType storageType = newSentence.GetDataStorageTokenData();

            // The localization check only logs; the declaration is still searched for and created
            // regardless of its outcome.
            if (_part.RoutineId != null)
            {
                //Verify data is properly localized so it can be found when created.
                CheckDataLocalization(dataId, container.Local, newSentenceDataType, _part.RoutineId);
            }

            bool isSameDataDeclaration;
            RsDataDeclaration dataDeclaration = FindDataDeclaration(dataId, newSentenceDataType, container.Local, storageType, out isSameDataDeclaration);
            // Only a declaration matching in storage type, scope and data type is updated in
            // place; a same-named one that differs is replaced by a new declaration below.
            if (dataDeclaration != null && isSameDataDeclaration)
            {
                dataDeclaration.StorageType = Convert(storageType);
                string declaredInitialExpression = newSentence.GetDataValueTokenData();
                string stationInitialExpression = dataDeclaration.GetInitialExpression();
                // Initial expressions are compared ignoring case, so a change only in letter case
                // is not written back and counts as success.
                if (string.Compare(declaredInitialExpression, stationInitialExpression, true) == 0)
                {
                    return System.Threading.Tasks.Task.FromResult(true);
                }
                bool modified = dataDeclaration.SetInitialExpression(declaredInitialExpression);
                if (modified)
                {
                    AddToLog(RasLogMessageID.DATA_CHANGED, dataId.DataName, newSentenceDataType);
                }
                // Returns whether the station declaration actually changed, not whether the
                // sentence was accepted.
                return System.Threading.Tasks.Task.FromResult(modified);
            }
            object mappedRobTarget = null;
            if (dataDeclaration != null && !isSameDataDeclaration)
            {
                // A key here means this declaration was already refused a global-to-local change,
                // so creating a same-named declaration would clash; the insert is refused and
                // logged.
                if (_robtargetScopeChangedMap.ContainsKey(dataDeclaration))
                {
                    AddToLog(RasLogMessageID.DATA_NAME_CONFLICT, dataId.DataName, newSentenceDataType, dataId.ModuleName, dataId.RoutineName);
                    return System.Threading.Tasks.Task.FromResult(false);
                }
                mappedRobTarget = dataDeclaration;
            }

            RsDataDeclaration newDataDeclaration;
            // Type names are matched ignoring case; any type not listed becomes a generic
            // declaration that also carries the dimension token.
            if (string.Compare(dataType, "robtarget", true) == 0)
            {
                newDataDeclaration = new RsRobTarget();
                if (mappedRobTarget != null)
                {
                    // Maps the declaration found under a different scope to its new robtarget, so
                    // EnsureRobTargetData can later point existing station targets at the new
                    // declaration.
                    _robtargetScopeChangedMap[mappedRobTarget] = newDataDeclaration;
                }
            }
            else if (string.Compare(dataType, "jointtarget", true) == 0)
            {
                newDataDeclaration = new RsJointTarget();
            }
            else if (string.Compare(dataType, "wobjdata", true) == 0)
            {
                newDataDeclaration = new RsWorkObject();
            }
            else if (string.Compare(dataType, "tooldata", true) == 0)
            {
                newDataDeclaration = new RsToolData();
            }
            else
            {
                newDataDeclaration = new RsGenericDataDeclaration(dataName, dataType, newSentence.GetDataDimTokenData());
            }
            // The initial expression is set before the name and scope, and its result is what the
            // method returns, so a declaration can be created and logged while this still returns
            // false.
            bool initialExpressionSet = newDataDeclaration.SetInitialExpression(value);
            newDataDeclaration.Name = dataName;

            // if robtarget is local, need to set the routine name
            if (!string.IsNullOrEmpty(routine))
            {
                throw new ApplicationException("RAPIDSync RS error");
            }
            if (!string.IsNullOrEmpty(routine))
            {
                newDataDeclaration.SetRoutineName(routine);
            }

            // Any scope text other than LOCAL, in any case, makes the declaration global.
            newDataDeclaration.Local = string.Compare("LOCAL", local, true) == 0;
            newDataDeclaration.ModuleName = module;
            newDataDeclaration.SetTaskName(task);
            newDataDeclaration.StorageType = Convert(storageType);

            // Adding to the task makes the declaration part of the station; DATA_CREATED is logged
            // even when the initial expression was not applied.
            Task.DataDeclarations.Add(newDataDeclaration);
            AddToLog(RasLogMessageID.DATA_CREATED, dataId.DataName, newSentenceDataType);

            return System.Threading.Tasks.Task.FromResult(initialExpressionSet);
        }

        public virtual Task<bool> ReplaceSentenceAsync(RasSentence oldSentence, RasSentence newSentence)
        {
            return System.Threading.Tasks.Task.FromResult(false);
        }

        public virtual Task<bool> ReplaceTokenAsync(RasToken oldToken, RasToken newToken)
        {
            bool modified = ReplaceTokenInternal(oldToken, newToken);
            return System.Threading.Tasks.Task.FromResult(modified);
        }

        /// <summary>
        /// Applies a changed RAPID code token to its data declaration
        /// </summary>
        /// <param name="oldToken">Old RAPID code token</param>
        /// <param name="newToken">New RAPID code token</param>
        /// <returns>True if token processed, false if not</returns>
        private bool ReplaceTokenInternal(RasToken oldToken, RasToken newToken)
        {
            // Tokens without a station declaration attached are ignored and reported as not
            // processed.
            RsDataDeclaration dataDeclaration = oldToken.UserData as RsDataDeclaration;
            if (dataDeclaration == null)
            {
                return false;
            }

            switch (oldToken.Type)
            {
                case RasToken.TokenType.Value:
                    // A token may only be replaced by one of the same kind; a kind change is
                    // reported as not processed.
                    if (newToken.Type != RasToken.TokenType.Value)
                    {
                        return false;
                    }
                    bool modified = dataDeclaration.SetInitialExpression(newToken.Strings[0]);
                    if (modified)
                    {
                        AddToLog(RasLogMessageID.DATA_CHANGED, dataDeclaration.Name, dataDeclaration.DataType);
                    }
                    return modified;
                case RasToken.TokenType.Block:
                    if (newToken.Type != RasToken.TokenType.Block)
                    {
                        return false;
                    }
                    string scope = newToken.Strings[0];
                    // Routine-scoped block tokens are not supported here and raise an error before
                    // any field is read.
                    if (scope.CompareTo("ROUTINE") == 0)
                    {
                        throw new ApplicationException("RAPIDSync RS error");
                    }
                    string tsk = newToken.Strings[1];
                    string mod = newToken.Strings[2];
                    string rout = scope.CompareTo("ROUTINE") == 0 ? newToken.Strings[3] : string.Empty;

                    bool wasLocal = dataDeclaration.Local;
                    // Scope text is compared case-sensitively here, unlike the insert path.
                    bool isLocal = scope.CompareTo("LOCAL") == 0;

                    //If a variable gets changed from global to local, remember it and refuse the change.
                    //Once it is declared local, RAPIDSync has no way of knowing if a Robtarget really was local or not.
                    if (!wasLocal && isLocal)
                    {
                        // A global declaration being narrowed to local is recorded with a null
                        // value and the change is refused; a later InsertSentenceAsync that finds
                        // this declaration under another scope reports a name conflict instead of
                        // creating a second one.
                        _robtargetScopeChangedMap.Add(dataDeclaration, null);
                        return false;
                    }

                    if (wasLocal && !isLocal) // from local to global
                    {
                        string dataName;
                        string oldModuleName = dataDeclaration.ModuleName;
                        // A local-to-global move only needs a name check when the module changes;
                        // staying in the same module keeps the name valid there.
                        if (string.Compare(oldModuleName, mod, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            dataName = dataDeclaration.Name;
                            // Refuses the move when the name is already taken in the target
                            // module's task scope, leaving the declaration unchanged.
                            if (!Task.IsValidRapidNameInTaskScope(dataName, mod))
                            {
                                return false;
                            }
                        }
                    }

                    // The declaration is removed before its routine, module, task and scope are
                    // changed and added back after, so the collection holds it under its new scope
                    // rather than the old one.
                    Task.DataDeclarations.Remove(dataDeclaration);

                    dataDeclaration.SetRoutineName(rout);
                    dataDeclaration.ModuleName = mod;
                    dataDeclaration.SetTaskName(tsk);
                    dataDeclaration.Local = isLocal;

                    Task.DataDeclarations.Add(dataDeclaration);

                    return true;
                case RasToken.TokenType.Const:
                case RasToken.TokenType.Var:
                case RasToken.TokenType.Pers:
                case RasToken.TokenType.TaskPers:
                    // A storage token is applied directly with no check for conflicts; an unknown
                    // new kind leaves the declaration unchanged.
                    switch (newToken.Type)
                    {
                        case RasToken.TokenType.Const:
                            dataDeclaration.StorageType = RapidStorageType.Constant;
                            return true;
                        case RasToken.TokenType.Var:
                            dataDeclaration.StorageType = RapidStorageType.Variable;
                            return true;
                        case RasToken.TokenType.Pers:
                            dataDeclaration.StorageType = RapidStorageType.Persistent;
                            return true;
                        case RasToken.TokenType.TaskPers:
                            dataDeclaration.StorageType = RapidStorageType.TaskPersistant;
                            return true;
                        default:
                            return false;
                    }
                default:
                    break;
            }
            return false;
        }
        #endregion


        #region Edit
        
        public Task BeginEditAsync(List<string> attribs)
        {
            //NOP
            return System.Threading.Tasks.Task.FromResult(0);
        }

        public void FinishEdit()
        {
            //NOP
        }
        #endregion

        #region Helper methods

        /// <summary>
        /// Currently RapidSync can't handle a values of type <c>robtarget</c> that are mapped to something else.
        /// Change this so that all variables with values of type <c>robtarget</c> are really of type robtarget.
        /// </summary>
        /// <param name="robTargetMap">
        /// A map that maps old data declarations to new data declarations. (Not all are of type <c>robtarget</c>).
        /// Keys are data declarations from the former RAPID code. Values are current data declarations.
        /// If <c>map[old(n)] == null</c>, data declaration old(n) was not present in the current data declaration.
        /// </param>
        public void EnsureRobTargetData(Dictionary<object, object> robTargetMap)
        {
            // Entries with a null value are declarations that were refused a scope change and have
            // no replacement, so they are skipped.
            foreach (var map in robTargetMap.Where(p => p.Value != null))
            {
                RsDataDeclaration oldDataDecl = (RsDataDeclaration)map.Key;
                RsDataDeclaration newDataDecl = (RsDataDeclaration)map.Value;

                // The new declaration's parent is assumed to be the task, since it was added to
                // the task's data declarations.
                RsTask modTask = (RsTask)newDataDecl.Parent;
                // If any target already uses the new declaration, it is left alone so repeated
                // calls do not add duplicate targets.
                var existingTarget = modTask.Targets.FirstOrDefault(t => t.RobTarget == newDataDecl);
                if (existingTarget == null)
                {
                    // Each target that still uses the old declaration gets a new target in the
                    // same work object using the new robtarget and its name; the old targets stay
                    // in the task.
                    var currTargets = modTask.Targets.Where(t => t.RobTarget == oldDataDecl).ToArray();
                    foreach (var currTarget in currTargets)
                    {
                        // Every value in the map is expected to be a robtarget, since only
                        // robtarget creation adds to it.
                        RsTarget newTarget = new RsTarget(currTarget.WorkObject, (RsRobTarget)newDataDecl);
                        newTarget.Name = newDataDecl.Name;
                        modTask.Targets.Add(newTarget);
                    }
                }
            }
        }

        /// <summary>
        /// Make sure that Data are beginning to be localized inside the right modules.
        /// </summary>
        /// <remarks>
        /// This is not actually a test, because if data connot be found when insering the Data Sentance it also is the tests result.
        /// So this test is just to make sure some log information is created for Data localization issues in any case
        /// something cannot be foud, and we know the reason.
        /// To be able to see the reason it is better if we read the files bottom up.
        /// </remarks>
        private void CheckDataLocalization(RasDataId dataId, bool local, string dataType, RasRoutineId routineId)
        {
            // Only the module and routine names decide the outcome; the data type is used just for
            // the log entry.
            DataLocation dataLocation = GetDataLocalization(dataId, local, routineId);

            switch (dataLocation)
            {
                case DataLocation.SameGlobal:
                case DataLocation.SameLocal:
                case DataLocation.SameSameRoutine:
                    // Everything is fine. The requester and the data scope is the same it can always be found.
                    break;
                case DataLocation.SameOtherRoutine:
                case DataLocation.OtherLocal:
                case DataLocation.OtherRoutine:
                    // All No Good.. The requester is to narrow in the scope. The data is local for another routine or module,
                    // No chance to find the variable.
                    AddToLog(RasLogMessageID.DATA_BAD_LOCALISED, dataId.DataName, dataType);
                    break;
                case DataLocation.OtherGlobal:
                    // This might be ok. The requester is global, and may succeed.
                    break;
                default:
                    // Reached only if the enum gains a value this switch does not handle.
                    throw new ApplicationException("Invalid data localization value");
            }
        }

        /// <summary>
        /// Compute if data are proper localized
        /// </summary>
        /// <param name="dataId">Name of data as reguested</param>
        /// <param name="local">Is it requested as a local variable</param>
        /// <param name="routineId">The requesters routine scope</param>
        private DataLocation GetDataLocalization(RasDataId dataId, bool local, RasRoutineId routineId)
        {
            // Module names are compared ignoring case, as RAPID names are.
            if (string.Compare(dataId.ModuleName, routineId.ModuleName, true) == 0)
            {
                // An empty routine name means the data is declared at module scope; the routine
                // name must not be null.
                if (dataId.RoutineName.Length == 0)
                {//Variable declared in requesters Module scope.
                    //We do know that the requester is in the same modules as the requested.
                    if (!local)
                    {//If data is declared as global (green) all is good.
                        return DataLocation.SameGlobal;
                    }
                    else
                    {//IF data is declared as local (yellow1) in the requesters module scope all is good.
                        return DataLocation.SameLocal;
                    }
                }
                else
                {//The requested data is local in a routine declaration we need to make sure the correct requester is used.
                    // Routine data is visible only to the routine that declares it, so any other
                    // requester cannot see it.
                    if (string.Compare(dataId.RoutineName, routineId.RoutineName, true) == 0)
                    {//If requested is declared local in the same module and in the request - all is ok.
                        return DataLocation.SameSameRoutine;
                    }
                    else
                    {//If requested is declared local but not in the same routine - The variable will never be born.
                        return DataLocation.OtherRoutine;
                    }
                }
            }
            else
            {//The requested data is not in the requesters module scope.
                // In another module only global module-scope data can be reached; local module
                // data and routine data never can.
                if (dataId.RoutineName.Length == 0)
                {
					if (!local)
					{//If the requested data is global (declared at module scope). It can only be found with a global request.
						return DataLocation.OtherGlobal;
					}
					else
					{//Variable declared in request is local so it does not have anything to do with the requests declaration.
                        return DataLocation.OtherLocal;
                    }
                }
                else
                {//If the requested variable is local in a routine. The data will never be born.
                    return DataLocation.OtherRoutine;
                }
            }
        }

        private RsDataDeclaration FindDataDeclaration(RasDataId dataId, string dataType, bool local, RasToken.TokenType storageType, out bool isSameDataDeclaration)
        {
            // Returns a same-named declaration even when it does not match, so the caller can
            // decide whether to replace it; only a full match logs a new reference.
            RsDataDeclaration result = SearchForData(dataId,  dataType,  local, storageType, out isSameDataDeclaration);
            
            if (result != null)
            {
                if (isSameDataDeclaration)
                {
                    AddToLog(RasLogMessageID.DATA_REF_ADDED, dataId.DataName, dataType);
                    return result;
                }
                else
                {
                    // We found it, but somewhere else. The Log will be created by the calling function
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Search for data localy within the correct routine scope.
        /// Is it there software will use it or give the user feedback that 
        /// it is to local.
        /// </summary>
        private RsDataDeclaration SearchForData(RasDataId dataId, string dataType, bool local, RasToken.TokenType storageType, out bool sameData)
        {
            sameData = false;
            // The search is by name from the requested module's scope, so a declaration found here
            // may differ in type, storage or scope; sameData tells whether it fully matches.
            var result = Task.FindDataDeclarationFromModuleScope(dataId.DataName, dataId.ModuleName);
            if (result == null)
            {
                return null;
            }
            sameData = CompareDataToSymbol(result, dataId, dataType, local, storageType);

            return result;
        }

        /// <summary>
        /// This assumes that the searched DataDeclaration is within a visible localization, 
        /// so only check within storage type, localization and dataType.
        /// </summary>
        private bool CompareDataToSymbol(RsDataDeclaration dataDeclaration, RasDataId dataId, string dataType, bool local, RasToken.TokenType storageType)
        {
            // PERS and TASK PERS cannot be told apart until an initial value is seen, so either
            // one matches the other; every other storage type must match exactly.
            if ((dataDeclaration.StorageType == RapidStorageType.Persistent || dataDeclaration.StorageType == RapidStorageType.TaskPersistant) &&
                (Convert(storageType) == RapidStorageType.Persistent || Convert(storageType) == RapidStorageType.TaskPersistant))
            {//Special case the differance between a TaskPersistent and a persistent can only be seen if they have an initvalue
                //Until we see it we need to allow for a PERS to find a TASK PERS
            }
            else
            {
                if (dataDeclaration.StorageType != Convert(storageType))
                {
                    return false;
                }
            }
            // Local versus global only applies to module-scope data; for routine data the scope
            // check is skipped.
            if (dataId.RoutineName.Length == 0 && dataDeclaration.Local != local)
            {
                return false;
            }
            if (string.Equals(dataDeclaration.DataType, dataType, StringComparison.OrdinalIgnoreCase) == false)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any token that is not a storage keyword maps to Unknown, which never equals a known
        /// storage type in the comparisons above.
        /// </summary>
        private RapidStorageType Convert(RasToken.TokenType tokenType)
        {
            switch (tokenType)
            {
                case RasToken.TokenType.Var:
                    return RapidStorageType.Variable;
                case RasToken.TokenType.Const:
                    return RapidStorageType.Constant;
                case RasToken.TokenType.Pers:
                    return RapidStorageType.Persistent;
                case RasToken.TokenType.TaskPers:
                    return RapidStorageType.TaskPersistant;
                default:
                    return RapidStorageType.Unknown;
            }
        }
        #endregion

        enum DataLocation
        {
            SameGlobal,
            SameLocal,
            SameSameRoutine,
            SameOtherRoutine,
            OtherGlobal,
            OtherLocal,
            OtherRoutine,
        }
    }
}
