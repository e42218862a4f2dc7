/*
 * Turns a parsed RAPID module into token sentences that the sync engine compares with the
 * station's. In routine mode it builds one routine's path instructions plus a data sentence for
 * each supported datum their arguments name; in data mode it builds one data declaration. The
 * constructor chosen fixes the mode. Both getters go through BuildAsync, which fills both
 * collections in one pass and caches them. Modules are fetched through the serializer's module
 * cache, and names are resolved through FindSymbol, which prefers symbols of the module being read
 * over globals of other modules.
 */
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.Services.Rapid.Language;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RobotStudio.Services.RapidSync.SerializerRapid
{
    /// <summary>
    /// Builds the sentences of the RAPID side from a module's parse: the path instructions of one
    /// routine with the data their arguments name, or one data declaration. They carry the tokens
    /// that the station side gives for the same content, since the engine compares token types and
    /// strings only.
    /// </summary>
    internal class RapidSeriesBuilder
    {
        private readonly RapidSerializer _serializer;
        private readonly RasRoutineId _routineId;
        private readonly RasDataId _dataId;
        /// <summary>
        /// Both collections stay null until BuildAsync completes and are then assigned together, so
        /// _dataSentences being non-null marks the cache as built.
        /// </summary>
        private RasSentenceCollection _instructionSentences;
        private RasSentenceCollection _dataSentences;

        /// <summary>
        /// Routine mode; _dataId stays null, and BuildAsync branches on _routineId.
        /// </summary>
        public RapidSeriesBuilder(RapidSerializer serializer, RasRoutineId routineId)
        {
            _serializer = serializer;
            _routineId = routineId;
        }

        /// <summary>
        /// Data mode; the instruction collection built for it is always empty.
        /// </summary>
        public RapidSeriesBuilder(RapidSerializer serializer, RasDataId dataId)
        {
            _serializer = serializer;
            _dataId = dataId;
        }

        /// <summary>
        /// In data mode this returns an empty collection, not null.
        /// </summary>
        public async Task<RasSentenceCollection> GetInstructionSentencesAsync()
        {
            await BuildAsync();
            return _instructionSentences;
        }

        public async Task<RasSentenceCollection> GetDataSentencesAsync()
        {
            await BuildAsync();
            return _dataSentences;
        }

        /// <summary>
        /// Reads the module once for both series.
        /// </summary>
        private async Task BuildAsync()
        {
            // When a build throws, neither field is assigned, so the next call builds again from
            // the start.
            if (_dataSentences != null)
            {
                return;
            }

            var instructions = new RasSentenceCollection();
            var data = new RasSentenceCollection();
            if (_routineId != null)
            {
                await BuildRoutineAsync(instructions, data);
            }
            else
            {
                // A declaration that is missing, or is an array of a station data type, gives null
                // and leaves the data collection empty.
                RasSentence sentence = await CreateDataSentenceAsync(_dataId.ModuleName, _dataId.DataName);
                if (sentence != null)
                {
                    data.Add(sentence);
                }
            }
            // Assigned only after both collections are complete, so a partly built state is never
            // cached.
            _instructionSentences = instructions;
            _dataSentences = data;
        }

        private async Task BuildRoutineAsync(RasSentenceCollection instructions, RasSentenceCollection data)
        {
            RapidSyncModule module = await _serializer.ModuleCache.GetModuleAsync(_routineId.ModuleName);
            // The routine is looked up by name in the parsed module, and a missing one gives null
            // as checked below.
            RapidDomRoutine routine = module.ParseData.DomDocument.Module.Routines[_routineId.RoutineName];
            if (routine == null)
            {
                // As the target the routine is created when the edit begins; as the master it must
                // be there.
                if (_serializer.Direction != SyncDirection.FromStation)
                {
                    // When the station is the master, a missing routine just leaves both
                    // collections empty with no LOCAL attribute.
                    throw new RapidSyncException(new RasLogMessage(RasLogMessageID.ROUTINE_NOT_EXIST, _routineId.RoutineName));
                }
                return;
            }

            if (routine.Symbol.Local)
            {
                // Locality is recorded as an attribute of the whole collection, not as a token.
                instructions.Attributes.Add("LOCAL");
            }

            // Collects the urls of data that already have a sentence, case-insensitively, so a
            // datum named by several arguments or instructions gets one sentence, placed at its
            // first use.
            var dataUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RapidDomCallStatement call in routine.Statements.OfType<RapidDomCallStatement>())
            {
                // Statements that are not path instructions are left out.
                RasPathInstruction pathInstruction;
                // Only calls to known path instructions count; other call statements and all
                // non-call statements produce no sentence.
                if (!_serializer.PathInstructions.TryGetValue(call.Name, out pathInstruction))
                {
                    continue;
                }

                var sentence = new RapidInstructionSentence { Statement = call };
                instructions.Add(sentence);
                if (pathInstruction.IsPathCallInstruction)
                {
                    // A path call becomes a single PathCall token, with no argument tokens and no
                    // data sentences.
                    sentence.Tokens.Add(new RapidSyncToken(RasToken.TokenType.PathCall, call.Name));
                    continue;
                }

                sentence.Tokens.Add(new RapidSyncToken(RasToken.TokenType.PathInstruction, call.Name));
                // Positional arguments take the names of the declaration's required parameters.
                RapidSymbolRoutine declaration = FindSymbol<RapidSymbolRoutine>(module, call.Name);
                // Without a declaration the list is empty, so any positional argument of that call
                // throws below.
                List<RapidSymbolParameter> required = declaration == null
                    ? new List<RapidSymbolParameter>()
                    : declaration.Parameters.Where(p => !p.Optional).ToList();
                // Only positional arguments advance position. For example, MoveL p10, v100, z10,
                // tool0\WObj:=wobj1 with required ToPoint, Speed, Zone and Tool gives
                // RequiredArgument tokens ToPoint=p10, Speed=v100, Zone=z10 and Tool=tool0, then
                // an OptionalArgument token WObj=wobj1.
                int position = 0;
                foreach (RapidDomArgument argument in call.Arguments)
                {
                    // Null when the argument has no value, as with a switch.
                    string value = argument.Value == null ? null : argument.Value.Text;
                    RapidSyncToken token;
                    if (argument.Name == null)
                    {
                        if (position >= required.Count)
                        {
                            throw new ApplicationException("RAPIDSync error: no parameter declared for argument " + value + " of " + call.Name);
                        }
                        token = new RapidSyncToken(RasToken.TokenType.RequiredArgument, required[position++].Name, value);
                    }
                    else if (value == null)
                    {
                        // A named argument without a value becomes an OptionalArgument token
                        // carrying only its name.
                        token = new RapidSyncToken(RasToken.TokenType.OptionalArgument, argument.Name);
                    }
                    else
                    {
                        // A named argument marked Conditional gets its own token type, so the
                        // engine tells it apart from an ordinary optional argument with the same
                        // name and value.
                        token = new RapidSyncToken(argument.Conditional ? RasToken.TokenType.ConditionalArgument : RasToken.TokenType.OptionalArgument, argument.Name, value);
                    }

                    // Only valid RAPID names are looked up, so literals, expressions and null
                    // never resolve to a data symbol.
                    RapidSymbolDataDeclaration dataSymbol = RapidLanguageUtils.IsValidRapidName(value)
                        ? FindSymbol<RapidSymbolDataDeclaration>(module, value)
                        : null;
                    if (dataSymbol != null)
                    {
                        token.ArgType = RasToken.ArgumentType.atName;
                    }
                    else
                    {
                        // An unresolved value starting with "[" counts as an aggregate literal;
                        // anything else, including numbers, expressions, unknown names and null,
                        // is atOther.
                        token.ArgType = value != null && value.StartsWith("[") ? RasToken.ArgumentType.atLiteral : RasToken.ArgumentType.atOther;
                    }
                    sentence.Tokens.Add(token);

                    // The data named first gets its sentence; wobj0 and tool0 are always there.
                    if (dataSymbol != null && RasCommon.IsStationSupportedDataType(dataSymbol.DataType)
                        && !string.Equals(dataSymbol.Name, "wobj0", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(dataSymbol.Name, "tool0", StringComparison.OrdinalIgnoreCase)
                        && dataUrls.Add(dataSymbol.Url))
                    {
                        // The datum may be declared in another module, so its sentence is read
                        // from the module named by the symbol's url.
                        RasSentence dataSentence = await CreateDataSentenceAsync(dataSymbol.Url.ModuleName, dataSymbol.Name);
                        if (dataSentence != null)
                        {
                            data.Add(dataSentence);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A symbol of the module itself, else a global one of any module.
        /// </summary>
        private static T FindSymbol<T>(RapidSyncModule module, string name) where T : RapidSymbol
        {
            // For example, if p10 is declared in module A and also as a global in module B, a
            // lookup from A gives A's symbol and a lookup from C gives B's. If C's only match is
            // LOCAL in A, the result is null. The first preference takes the module's own symbol
            // whether it is local or not.
            List<T> symbols = module.SymbolTable.GetSymbolsFromName(name).OfType<T>().ToList();
            return symbols.FirstOrDefault(s => string.Equals(s.Url.ModuleName, module.ModuleName, StringComparison.OrdinalIgnoreCase))
                ?? symbols.FirstOrDefault(s => !s.Local);
        }

        /// <summary>
        /// The sentence of a module-level declaration, or null when the module has none of that
        /// name. Arrays of the station's own data types are left out, since the station holds none.
        /// </summary>
        private async Task<RasSentence> CreateDataSentenceAsync(string moduleName, string dataName)
        {
            RapidSyncModule module = await _serializer.ModuleCache.GetModuleAsync(moduleName);
            RapidDomDataDeclaration declaration = module.ParseData.DomDocument.Module.DataDeclarations[dataName];
            // Arrays of types the station does not support still get a sentence, so the Dim token
            // only ever appears for those.
            if (declaration == null || (declaration.IsArray && RasCommon.IsStationSupportedDataType(declaration.DataType)))
            {
                return null;
            }

            var sentence = new RapidDataSentence { DataDeclaration = declaration };
            // The tokens follow in a fixed order: name, type, storage kind, value, block, and, for
            // arrays only, the dimensions.
            sentence.Tokens.Add(new RapidSyncToken(RasToken.TokenType.DataName, declaration.Name));
            sentence.Tokens.Add(new RapidSyncToken(RasToken.TokenType.DataType, declaration.DataType));
            // A kind outside these four cases adds no storage token, since the switch has no
            // default branch.
            switch (declaration.Kind)
            {
                case RapidSymbolDataDeclarationKind.Constant:
                    sentence.Tokens.Add(new RapidSyncToken(RasToken.TokenType.Const, "CONST"));
                    break;
                case RapidSymbolDataDeclarationKind.VariableRunTime:
                    sentence.Tokens.Add(new RapidSyncToken(RasToken.TokenType.Var, "VAR"));
                    break;
                case RapidSymbolDataDeclarationKind.Persistent:
                    sentence.Tokens.Add(new RapidSyncToken(RasToken.TokenType.Pers, "PERS"));
                    break;
                case RapidSymbolDataDeclarationKind.TaskPersistent:
                    sentence.Tokens.Add(new RapidSyncToken(RasToken.TokenType.TaskPers, "TASK PERS"));
                    break;
            }
            // Only the value token carries its element, so that the value alone can be replaced.
            sentence.Tokens.Add(declaration.Value != null
                ? new RapidSyncToken(RasToken.TokenType.Value, declaration.Value, declaration.Value.Text)
                : new RapidSyncToken(RasToken.TokenType.Value, string.Empty));
            // The Block token carries the scope together with the task and module names, so a move
            // between modules or a change of scope shows up as a difference.
            sentence.Tokens.Add(new RapidSyncToken(RasToken.TokenType.Block, declaration.Local ? "LOCAL" : "GLOBAL", _serializer.TaskName, module.ModuleName));
            if (declaration.IsArray)
            {
                // Dimensions become one string each, e.g. a 2 by 3 array gives "2" and "3".
                sentence.Tokens.Add(new RapidSyncToken(RasToken.TokenType.Dim, declaration.Dimensions.Select(d => d.ToString()).ToArray()));
            }
            return sentence;
        }
    }
}
