/*
 * Applies sync edits to the RAPID data declarations and routine statements of one controller task,
 * working on modules loaded through a shared module cache. RapidSerializer builds a data series
 * and an instruction series for a routine; both share one RapidSeriesBuilder, which supplies the
 * current sentences. The sync engine then calls insert, replace and delete methods, which queue
 * changes on each module's EditTransaction. Each module's SyncedData map records the last sentence
 * written per URL, so a repeated identical sentence is skipped. The instruction series needs
 * BeginEditAsync to run first, because that call loads the module and finds or creates the routine
 * that later edits target.
 */
using ABB.Robotics.RobotStudio.Stations;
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
    /// Serializes the RAPID side of a sync: the routines and data of one controller task, read
    /// through the module cache of the operation.
    /// </summary>
    internal class RapidSerializer : IRasSerializer
    {
        public RapidSerializer(RobControllerConnection connection, string taskName, SyncDirection direction,
            IDictionary<string, RasPathInstruction> pathInstructions, RapidSyncModuleCache moduleCache)
        {
            TaskName = taskName;
            Direction = direction;
            PathInstructions = pathInstructions;
            ModuleCache = moduleCache;
        }

        public string TaskName { get; private set; }

        public SyncDirection Direction { get; private set; }

        public IDictionary<string, RasPathInstruction> PathInstructions { get; private set; }

        public RapidSyncModuleCache ModuleCache { get; private set; }

        /// <summary>
        /// Both series read the routine through one builder, so the module is read once.
        /// </summary>
        public RasSeriesContainer SerializePath(RasRoutineId routineId)
        {
            var builder = new RapidSeriesBuilder(this, routineId);
            // The URL has the form /RAPID/task/module/routine; BeginEditAsync later reads the
            // routine name back as Parts[3], so this layout must stay in step with it.
            var routineUrl = (RapidUrl)("/RAPID/" + TaskName + "/" + routineId.ModuleName + "/" + routineId.RoutineName);
            // Both series get the same builder, so the data and instruction sentences come from a
            // single read of the routine.
            return new RasSeriesContainer(new RapidDataSeries(this, builder), new RapidInstructionSeries(this, builder, routineUrl));
        }

        public IRasDataSeries SerializeData(RasDataId rData)
        {
            // Syncing data alone uses its own builder keyed by the data id, with no instruction
            // series.
            return new RapidDataSeries(this, new RapidSeriesBuilder(this, rData));
        }
    }

    /// <summary>
    /// Turns data sentences into data declarations in the target modules. Several methods skip work
    /// when the module's SyncedData already holds an equal sentence for the same URL.
    /// </summary>
    internal class RapidDataSeries : IRasDataSeries
    {
        RapidSeriesBuilder _builder;
        RapidSerializer _serializer;
        /// <summary>
        /// Set only by InitLogMessages. InsertSentenceAsync adds to it when a module can't be
        /// opened or an array is met, so InitLogMessages has to be called before any insert.
        /// </summary>
        RasLogMessageCollection _messages;

        public RapidDataSeries(RapidSerializer serializer, RapidSeriesBuilder builder)
        {
            _serializer = serializer;
            _builder = builder;
        }

        public void EnsureRobTargetData(Dictionary<object, object> robTargetMap)
        {
        }

        public void InitRobtargetScopeChangedMap(Dictionary<object, object> robTargetMap)
        {
        }

        public Task<RasSentenceCollection> GetSentencesAsync()
        {
            return _builder.GetDataSentencesAsync();
        }

        public bool DeleteSentence(RasSentence oldSentence)
        {
            return true;
        }

        public async Task<bool> InsertSentenceAsync(RasSentence newSentence)
        {
            string ddName = newSentence.GetDataNameTokenData();
            var data = newSentence.GetDataBlockTokenData();
            // The symbol URL is the data block's URL plus the data name. The same string keys
            // SyncedData and the symbol-table lookup below.
            RapidUrl url = data.DataId.ToUrl() + '/' + ddName;

            RapidSyncModule module = await _serializer.ModuleCache.GetModuleAsync(data.DataId.ModuleName);
            if (module == null)
            {
                _messages.Add(new RasLogMessage(RasLogMessageID.MODULE_CANNOT_OPEN, data.DataId.ModuleName));
                // A module that can't be opened is logged, but the call still reports true.
                return true;
            }

            string dataType = newSentence.GetDataTypeTokenData();
            // An equal sentence already stored for this URL means this exact state was written
            // before in this sync, so nothing is queued twice.
            if (module.SyncedData.ContainsKey(url) && newSentence.Equals(module.SyncedData[url]))
            {
                // We have inserted this variable before; no need to do it again.
                return true;
            }

            // Remember this data sentence in order to recognize any changes to it in the future.
            module.SyncedData[url] = newSentence;

            RapidSymbolDataDeclaration existingSym = module.SymbolTable.GetSymbolFromUrl(url) as RapidSymbolDataDeclaration;
            // A lookup by exact URL only finds a symbol declared at that URL. For global data the
            // search falls back to the name alone and takes the first non-local declaration, which
            // may sit in another module.
            if (existingSym == null && !newSentence.GetDataBlockTokenData().Local)
            {
                // Get the global symbol from name only
                var symbols = module.SymbolTable.GetSymbolsFromName(ddName);
                existingSym = symbols.OfType<RapidSymbolDataDeclaration>().FirstOrDefault(c => !c.Local);
            }

            // A symbol with the same name but a different data type, compared case-insensitively,
            // is treated as missing, so the else branch adds a new declaration.
            if (existingSym != null && String.Equals(dataType, existingSym.DataType, StringComparison.OrdinalIgnoreCase))
            {
                // A symbol whose URL has only two parts is not edited, and the call reports false.
                if (existingSym.Url.Parts.Count == 2)
                {
                    // This data symbol is not handled.
                    return false;
                }

                // The data variable already exists. Update as needed.
                if (String.Equals(existingSym.Url.ModuleName, module.ModuleName, StringComparison.OrdinalIgnoreCase))
                {
                    // The data variable exists in the target module. Replace initial value if necessary.
                    RapidDomDataDeclaration oldDecl = module.ParseData.DomDocument.Module.DataDeclarations[existingSym.Name];
                    if (oldDecl != null)
                    {
                        // An existing array of a station-supported type is logged as DATA_ARRAY
                        // and not overwritten.
                        if (oldDecl.IsArray && RasCommon.IsStationSupportedDataType(existingSym.DataType))
                        {
                            _messages.Add(new RasLogMessage(RasLogMessageID.DATA_ARRAY, oldDecl.Name));
                            return false;
                        }
                        else if (oldDecl.Value != null)
                        {
                            // Only the initial value expression is swapped; the declaration's
                            // storage kind, type and name stay as they are.
                            var newVal = new RapidDomCustomExpression(newSentence.GetDataValueTokenData());
                            module.EditTransaction.ReplaceElement(newVal, oldDecl.Value);
                        }
                        else
                        {
                            // No initial value does not need change.
                            return true;
                        }
                    }
                }
                else if (existingSym.ScopeUrl.Parts.Count == 2)
                {
                    // The data variable exists in another module. Move it if necessary.
                    var oldModule = await _serializer.ModuleCache.GetModuleAsync(existingSym.Url.ModuleName);
                    if (oldModule == null)
                    {
                        // A move needs both modules, so an unopenable source module stops the move
                        // with false.
                        return false;
                    }

                    RapidDomDataDeclaration oldDecl = oldModule.ParseData.DomDocument.Module.DataDeclarations[existingSym.Name];
                    if (oldDecl != null && oldDecl.IsArray && RasCommon.IsStationSupportedDataType(existingSym.DataType))
                    {
                        _messages.Add(new RasLogMessage(RasLogMessageID.DATA_ARRAY, oldDecl.Name));
                        return false;
                    }

                    // The old declaration is deleted from its own module's transaction, and the
                    // new one is queued in the target module, so the variable ends up declared
                    // once.
                    if (oldDecl != null)
                    {
                        // Delete old declaration
                        oldModule.EditTransaction.DeleteElement(oldDecl);
                    }

                    // Insert new declaration
                    var newDecl = CreateDataDeclarationFromSentence(newSentence);
                    module.EditTransaction.InsertElementLast(newDecl, module.ParseData.DomDocument.Module.DataDeclarations);
                }
            }
            else
            {
                // The data variable does not exist. Add it to the module's data declarations.
                var dataDecl = CreateDataDeclarationFromSentence(newSentence);
                module.EditTransaction.InsertElementLast(dataDecl, module.ParseData.DomDocument.Module.DataDeclarations);
            }
            return true;
        }

        public async Task<bool> ReplaceSentenceAsync(RasSentence oldSentence, RasSentence newSentence)
        {
            // The old sentence must be a RapidDataSentence, one that carries the DOM declaration
            // it was read from.
            RapidDomDataDeclaration oldDecl = ((RapidDataSentence) oldSentence).DataDeclaration;

            RapidSyncModule module = await _serializer.ModuleCache.GetModuleAsync(oldDecl.Symbol.Url.ModuleName);
            if (module == null)
            {
                return false;
            }

            // The check and the SyncedData record are keyed by the old declaration's URL, so a
            // repeated replace of the same variable is skipped.
            if (module.SyncedData.ContainsKey(oldDecl.Symbol.Url) && newSentence.Equals(module.SyncedData[oldDecl.Symbol.Url]))
            {
                // We have dealt with this variable before; no need to do it again.
                return true;
            }

            // Remember this data sentence in order to recognize any changes to it in the future.
            module.SyncedData[oldDecl.Symbol.Url] = newSentence;

            RapidDomDataDeclaration newDecl = CreateDataDeclarationFromSentence(newSentence);
            // Only name casing may differ; a real rename reports false after SyncedData has
            // already been updated.
            if (!String.Equals(oldDecl.Name, newDecl.Name, StringComparison.OrdinalIgnoreCase))
            {
                // Changing name of data variable is not supported.
                return false;
            }

            // When the old declaration had no initializer, the new one also drops its value, so an
            // initializer-less declaration is not given one.
            if (oldDecl.Value == null)
            {
                newDecl.Value = null;
            }

            RasDataIdContainer newData = newSentence.GetDataBlockTokenData();

            string newModuleName = newData.DataId.ModuleName;
            // Module names are compared case-insensitively; a different module means the
            // declaration moves.
            if (!newModuleName.Equals(oldDecl.Symbol.Url.ModuleName, StringComparison.OrdinalIgnoreCase))
            {
                // Data variable has moved from one module to another.
                var currModule = await _serializer.ModuleCache.GetModuleAsync(newModuleName);
                if (currModule == null)
                {
                    return false;
                }

                // Delete the old declaration
                module.EditTransaction.DeleteElement(oldDecl);

                // Insert the new declaration
                RapidUrl newUrl = newData.DataId.ToUrl() + '/' + newDecl.Name;
                if (currModule.SyncedData.ContainsKey(newUrl) && newSentence.Equals(currModule.SyncedData[newUrl]))
                {
                    // We have inserted this variable before; no need to do it again.
                    return true;
                }

                currModule.EditTransaction.InsertElementLast(newDecl, currModule.ParseData.DomDocument.Module.DataDeclarations);
                // The new location is recorded too, so a later insert or replace aimed at the new
                // module sees this sentence.
                currModule.SyncedData[newUrl] = newSentence;
            }
            else
            {
                // Perform a token replacement for the old declaration.
                module.EditTransaction.ReplaceElement(newDecl, oldDecl);
            }
            return true;
        }

        public async Task<bool> ReplaceTokenAsync(RasToken oldToken, RasToken newToken)
        {
            // The sync token carries the DOM element it came from in UserData. Replacing the token
            // means replacing that element's text with the new token string.
            RapidDomElement oldElem = (RapidDomElement)((RapidSyncToken) oldToken).UserData;
            if (oldElem == null)
            {
                return false;
            }

            // Data-name tokens are refused here; renames of data are not supported, as in
            // ReplaceSentenceAsync.
            if (newToken.Type == RasToken.TokenType.DataName)
            {
                // Renaming data variables is not handled here.
                return false;
            }

            // The module is found from the element's own DOM document, not from the sentence.
            RapidSyncModule module = await _serializer.ModuleCache.GetModuleAsync(oldElem.DomDocument.Module.Name);
            if (module == null)
            {
                return false;
            }

            module.EditTransaction.ReplaceElement(new RapidDomCustomExpression(newToken.GetString()), oldElem);
            return true;
        }

        public Task BeginEditAsync(List<string> attribs)
        {
            return Task.FromResult(0);
        }

        public void FinishEdit()
        {
        }

        public void InitLogMessages(RasLogMessageCollection logMessages)
        {
            _messages = logMessages;
        }

        RapidDomDataDeclaration CreateDataDeclarationFromSentence(RasSentence newSentence)
        {
            // Storage tokens other than the four below leave kind at its zero value.
            RapidSymbolDataDeclarationKind kind = 0;

            switch (newSentence.GetDataStorageTokenData())
            {
                case RasToken.TokenType.TaskPers:
                    kind = RapidSymbolDataDeclarationKind.TaskPersistent;
                    break;
                case RasToken.TokenType.Var:
                    kind = RapidSymbolDataDeclarationKind.VariableRunTime;
                    break;
                case RasToken.TokenType.Const:
                    kind = RapidSymbolDataDeclarationKind.Constant;
                    break;
                case RasToken.TokenType.Pers:
                    kind = RapidSymbolDataDeclarationKind.Persistent;
                    break;
            }

            string dataType = newSentence.GetDataTypeTokenData();
            var data = newSentence.GetDataBlockTokenData();
            string ddName = newSentence.GetDataNameTokenData();
            // Non-positive dimension entries are dropped. For example, {3,0,0} becomes {3}, and
            // {0,0,0} becomes an empty array, which is then set to null for a scalar.
            int[] dims = newSentence.GetDataDimTokenData().Where(n => n > 0).ToArray();
            if (dims.Length == 0)
            {
                dims = null;
            }

            var dataDecl = new RapidDomDataDeclaration(ddName, dataType, kind, data.Local, dims);
            string dataValue = newSentence.GetDataValueTokenData();
            // An empty or null value string yields a declaration with no initializer.
            if (!String.IsNullOrEmpty(dataValue))
            {
                dataDecl.Value = new RapidDomCustomExpression(dataValue);
            }
            return dataDecl;
        }
    }



    /// <summary>
    /// InsertSentenceBefore, DeleteSentence and ReplaceSentenceAsync cast old sentences to this
    /// type and use its Statement as the DOM anchor for the edit.
    /// </summary>
    internal class RapidInstructionSentence : RasSentence
    {
        public RapidDomCallStatement Statement { get; set; }
    }

    /// <summary>
    /// ReplaceSentenceAsync casts old data sentences to this type and uses DataDeclaration as the
    /// element to replace or delete.
    /// </summary>
    internal class RapidDataSentence : RasSentence
    {
        public RapidDomDataDeclaration DataDeclaration { get; set; }
    }

    /// <summary>
    /// Rewrites the statements of a single routine. Each statement is rebuilt as custom text from
    /// the sentence's tokens.
    /// </summary>
    internal class RapidInstructionSeries : IRasInstructionSeries
    {
        RapidSeriesBuilder _builder;
        RapidSerializer _serializer;

        RapidUrl _routineUrl;
        /// <summary>
        /// _syncModule, _domRoutine and _newRoutine are all set by BeginEditAsync, and every edit
        /// method uses them, so BeginEditAsync must come first.
        /// </summary>
        RapidSyncModule _syncModule;
        RapidDomRoutine _domRoutine;
        bool _newRoutine;

        public RapidInstructionSeries(RapidSerializer serializer, RapidSeriesBuilder builder, RapidUrl routineUrl)
        {
            _serializer = serializer;
            _builder = builder;
            _routineUrl = routineUrl;
        }

        public bool InsertSentenceBefore(RasSentence oldSentence, RasSentence newSentence)
        {
            var oldCall = ((RapidInstructionSentence) oldSentence).Statement;
            var newCall = CreateStatementFromSentence(_syncModule.SymbolTable, newSentence, _routineUrl);
            _syncModule.EditTransaction.InsertElementBefore(newCall, oldCall);
            return true;
        }

        public Task<RasSentenceCollection> GetSentencesAsync()
        {
            return _builder.GetInstructionSentencesAsync();
        }

        public bool DeleteSentence(RasSentence oldSentence)
        {
            // A routine created in BeginEditAsync starts with no statements, so a delete or
            // replace there has nothing to act on and is treated as an error.
            if (_newRoutine)
            {
                throw new InvalidOperationException("New routine --> unexpected DeleteSentence");
            }
            var oldCall = ((RapidInstructionSentence) oldSentence).Statement;
            _syncModule.EditTransaction.DeleteElement(oldCall);
            return true;
        }

        public Task<bool> InsertSentenceAsync(RasSentence newSentence)
        {
            var newStmt = CreateStatementFromSentence(_syncModule.SymbolTable, newSentence, _routineUrl);
            if (_newRoutine)
            {
                // A new routine was already queued as a whole element, so its statements are added
                // to it directly rather than as separate transaction edits.
                _domRoutine.Statements.Add(newStmt);
            }
            else
            {
                _syncModule.EditTransaction.InsertElementLast(newStmt, _domRoutine.Statements);
            }
            return Task.FromResult(true);
        }

        public Task<bool> ReplaceSentenceAsync(RasSentence oldSentence, RasSentence newSentence)
        {
            if (_newRoutine)
            {
                throw new InvalidOperationException("New routine --> unexpected ReplaceSentence");
            }

            var oldCall = ((RapidInstructionSentence) oldSentence).Statement;
            var newCall = CreateStatementFromSentence(_syncModule.SymbolTable, newSentence, _routineUrl);

            _syncModule.EditTransaction.ReplaceElement(newCall, oldCall);
            return Task.FromResult(true);
        }

        public Task<bool> ReplaceTokenAsync(RasToken oldToken, RasToken newToken)
        {
            return Task.FromResult(false);
        }

        public async Task BeginEditAsync(List<string> attribs)
        {
            // Locality comes only from a "LOCAL" entry in the attribute list.
            bool local = attribs.Contains("LOCAL");
            _syncModule = await _serializer.ModuleCache.GetModuleAsync(_routineUrl.ModuleName);
            if (_syncModule == null)
            {
                // Unlike the data series, a missing module here throws instead of logging, because
                // no later edit could proceed without it.
                throw new RapidSyncException(new RasLogMessage(RasLogMessageID.MODULE_CANNOT_OPEN, _routineUrl.ModuleName));
            }

            // The Routines lookup yields null when the routine is absent, and that null selects
            // creating the routine.
            _domRoutine = _syncModule.ParseData.DomDocument.Module.Routines[_routineUrl.Parts[3]];
            string routineName = _routineUrl.Parts[3];
            if (_domRoutine == null)
            {
                _newRoutine = true;
                _domRoutine = new RapidDomRoutine(routineName, local);
                _syncModule.EditTransaction.InsertElementLast(_domRoutine, _syncModule.ParseData.DomDocument.Module.Routines);
            }
            else if (_domRoutine.Symbol.Local != local)
            {
                // For an existing routine whose locality differs, only the header is rewritten.
                // For example, a routine "Path_10" becoming local gets the header "LOCAL PROC
                // Path_10", and its statements are kept.
                string decl = local ? "LOCAL PROC " : "PROC ";
                decl = decl + routineName;
                _syncModule.EditTransaction.ReplaceElementHeader(_domRoutine, decl);
            }
        }

        public void FinishEdit()
        {
        }

        public void InitLogMessages(RasLogMessageCollection logMessages)
        {
        }

        RapidDomStatement CreateStatementFromSentence(RapidSymbolTable symTable, RasSentence sentence, RapidUrl parentRoutineUrl)
        {
            RasToken pathInstr = sentence.FindToken(RasToken.TokenType.PathInstruction);
            // The first string of the path-instruction token is the instruction name and starts
            // the statement text.
            string instName = pathInstr.Strings[0];
            var builder = new System.Text.StringBuilder(instName);
            foreach (RasToken tok in sentence.Tokens)
            {
                switch (tok.Type)
                {
                    case RasToken.TokenType.RequiredArgument:
                        // Once anything has been appended after the name, each required argument
                        // is preceded by a comma; otherwise by a space. For example, name MoveL
                        // with required values p10 and v100 gives "MoveL p10,v100;". With an
                        // optional \Conc first, it gives "MoveL\Conc,p10,v100;".
                        builder.Append(builder.Length > instName.Length ? ',' : ' ');
                        builder.Append(tok.Strings[1]);
                        break;
                    case RasToken.TokenType.OptionalArgument:
                        builder.Append('\\');
                        builder.Append(tok.Strings[0]);
                        // An optional argument with one string is a switch such as \Conc. With a
                        // second string it becomes \T:=5.
                        if (tok.Strings.Count > 1)
                        {
                            builder.Append(":=");
                            builder.Append(tok.Strings[1]);
                        }
                        break;
                    case RasToken.TokenType.ConditionalArgument:
                        // A conditional argument is written as \name?value, with both strings
                        // taken from the token.
                        builder.Append('\\');
                        builder.Append(tok.Strings[0]);
                        builder.Append('?');
                        builder.Append(tok.Strings[1]);
                        break;
                }
            }
            // The statement ends with the RAPID terminator and is inserted as raw text rather than
            // as a parsed call.
            builder.Append(';');
            return new RapidDomCustomStatement(builder.ToString());
        }
    }
}
