/*
 * Turns RobotStudio task content into tokenized sentence collections: either every instruction of
 * one path procedure, or one standalone data declaration. Callers set ControllerData, Task and
 * PathInstructions first, then call one Init overload to pick the part. Derived code then calls
 * SerializeRoutine or SerializeData. During routine serialization, CreateInstructionSentence
 * builds one sentence per instruction. For each argument that names non-inline data, it also
 * appends a data sentence to _dataSeries. _serializedData and the parameter cache live as long as
 * the instance, so data referenced several times is emitted once.
 */
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ApiForRapidSync;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;

namespace RobotStudio.Services.RapidSync.SerializerRS
{
	internal abstract class RasRsSeriesImpl
	{
		/// <summary>
		/// Stays null until SerializeData or SerializeRoutine creates it. SerializeRoutine treats a
		/// non-null value as "already serialized".
		/// </summary>
		protected RasSentenceCollection _dataSeries;

		protected RasSentenceCollection _instructionSeries;

		/// <summary>
		/// Declarations already emitted into _dataSeries during routine serialization. This keeps
		/// data referenced by several arguments or instructions from producing repeated sentences.
		/// </summary>
		private HashSet<RsDataDeclaration> _serializedData;

		/// <summary>
		/// Null disables logging. AddToLog then drops messages without error.
		/// </summary>
		private RasLogMessageCollection _logMessageCollection;

		/// <summary>
		/// Keys are "instructionName:parameterName" and are compared ignoring case. Entries are
		/// filled one whole instruction description at a time, on the first lookup that misses.
		/// </summary>
		private Dictionary<string, RsInstructionParameter> _paramDeclCache;

		protected RasPart _part;

		/// <summary>
		/// Holds the caller's dictionary reference as given by InitRobtargetScopeChangedMap, not a
		/// copy.
		/// </summary>
		protected Dictionary<object, object> _robtargetScopeChangedMap;

		/// <summary>
		/// Must be set before routine serialization, because FindRasPathInstruction calls
		/// TryGetValue on it directly.
		/// </summary>
		public IDictionary<string, RasPathInstruction> PathInstructions
		{
			get;
			set;
		}

		/// <summary>
		/// Must be set before Init(RasRoutineId) and before SerializeData, since both resolve tasks
		/// through ControllerData.Tasks.
		/// </summary>
		public RsIrc5Controller ControllerData
		{
			get;
			set;
		}

		/// <summary>
		/// Its Name is written into every data sentence's block token as the owning task.
		/// </summary>
		public RsTask Task
		{
			get;
			set;
		}

		public RsPathProcedure PathProcedure
		{
			get;
			set;
		}

		public RasRsSeriesImpl()
		{
			this._serializedData = new HashSet<RsDataDeclaration>();
			this._paramDeclCache = new Dictionary<string, RsInstructionParameter>(128, StringComparer.OrdinalIgnoreCase);
			this._part = new RasPart();
		}

		/// <summary>
		/// Requires ControllerData to be set. It throws ApplicationException if the task named in
		/// routineId is missing, or if that task has no such procedure in the module's scope.
		/// </summary>
		public void Init(RasRoutineId routineId)
		{
			this._part.Type = RasPart.PartType.Routine;
			this._part.RoutineId = routineId;
			this.PathProcedure = this.FindPathProcedureDeclaration(routineId);
			if (this.PathProcedure == null)
			{
				throw new ApplicationException("The path procedure could not be found in the task");
			}
		}

		/// <summary>
		/// No lookup happens here. A missing task or declaration only shows up later, when
		/// SerializeData leaves an empty series.
		/// </summary>
		public void Init(RasDataId data)
		{
			this._part.Type = RasPart.PartType.Data;
			this._part.Data = data;
		}

		public virtual void InitLogMessages(RasLogMessageCollection logMessages)
		{
			this._logMessageCollection = logMessages;
		}

		public virtual void InitRobtargetScopeChangedMap(Dictionary<object, object> robTargetMap)
		{
			this._robtargetScopeChangedMap = robTargetMap;
		}

		protected void SerializeData()
		{
			// A fresh empty collection is created first, so an unknown task or data name yields an
			// empty series rather than null.
			this._dataSeries = new RasSentenceCollection();
			RsTask rsTask = null;
			if (!this.ControllerData.Tasks.TryGetTask(this._part.Data.TaskName, out rsTask))
			{
				return;
			}
			RsDataDeclaration rsDataDeclaration = rsTask.FindDataDeclarationFromModuleScope(this._part.Data.DataName, this._part.Data.ModuleName);
			if (rsDataDeclaration == null)
			{
				return;
			}
			// With no parameter declaration, the token user data and data type come from the
			// declaration itself. A null result (wobj0, tool0, PARAMETER storage, non-synchronized
			// data) adds nothing.
			RasSentence rasSentence = this.CreateDataSentence(null, this._part.Data.DataName, rsDataDeclaration, this._part.Data.ModuleName);
			if (rasSentence != null)
			{
				this._dataSeries.Add(rasSentence);
			}
		}

		protected bool LogEnabled()
		{
			return this._logMessageCollection != null;
		}

		protected void AddToLog(RasLogMessageID code, string s1, string s2)
		{
			if (!this.LogEnabled())
			{
				return;
			}
			this._logMessageCollection.Add(new RasLogMessage(code, new string[]
			{
				s1,
				s2
			}));
		}

		protected void AddToLog(RasLogMessageID code, string s1, string s2, string s3, string s4)
		{
			if (!this.LogEnabled())
			{
				return;
			}
			this._logMessageCollection.Add(new RasLogMessage(code, new string[]
			{
				s1,
				s2,
				s3,
				s4
			}));
		}

		/// <summary>
		/// Finds the path-instruction parameter with the same name, ignoring case. If its Datatype
		/// is empty, it is filled in from the declaration, so this check also changes the shared
		/// RasPathInstruction. Returns false when the path instruction does not list the parameter.
		/// </summary>
		protected bool IsSerializableParameter(RsInstructionParameter parameterDeclaration, List<RasInstructionParameter> constantParameters)
		{
			RasInstructionParameter rasInstructionParameter = constantParameters.Where(p => string.Compare(parameterDeclaration.Name, p.Name, StringComparison.OrdinalIgnoreCase) == 0).FirstOrDefault();
			if (rasInstructionParameter == null)
			{
				return false;
			}
			if (rasInstructionParameter.Datatype.Length == 0)
			{
				rasInstructionParameter.Datatype = parameterDeclaration.DataType;
			}
			return true;
		}

		/// <summary>
		/// Returns null when no path instruction has this name.
		/// </summary>
		protected RasPathInstruction FindRasPathInstruction(string name)
		{
			RasPathInstruction result = null;
			this.PathInstructions.TryGetValue(name, out result);
			return result;
		}

		/// <summary>
		/// Requires Init(RasRoutineId) to have run. Serialization happens once: if either series
		/// already exists, the method returns and leaves both untouched.
		/// </summary>
		protected void SerializeRoutine()
		{
			if (this._part == null || this._part.RoutineId == null)
			{
				throw new ApplicationException("RAPIDSync RS error");
			}
			if (this._instructionSeries != null || this._dataSeries != null)
			{
				return;
			}
			if (this._instructionSeries == null && this._dataSeries != null)
			{
				return;
			}
			if (this._instructionSeries != null && this._dataSeries == null)
			{
				return;
			}
			// _dataSeries must exist before the query below runs, because
			// CreateInstructionSentence adds data sentences to it while instructions are
			// enumerated.
			this._instructionSeries = new RasSentenceCollection();
			this._dataSeries = new RasSentenceCollection();
			// The query is deferred and runs inside AddRange. Instructions with no matching path
			// instruction give null and are dropped, while unsupported instruction types throw.
			IEnumerable<RasSentence> sentences = from p in this.PathProcedure.Instructions
			select this.CreateInstructionSentence(p) into p
			where p != null
			select p;
			this._instructionSeries.AddRange(sentences);
			if (this.PathProcedure.Local)
			{
				this._instructionSeries.Attributes.Add("LOCAL");
			}
		}

		private RsPathProcedure FindPathProcedureDeclaration(RasRoutineId routineId)
		{
			return this.FindPathProcedureDeclaration(routineId.TaskName, routineId.ModuleName, routineId.RoutineName);
		}

		/// <summary>
		/// A missing task throws. A missing procedure returns null, which Init(RasRoutineId) turns
		/// into its own exception.
		/// </summary>
		private RsPathProcedure FindPathProcedureDeclaration(string taskName, string moduleName, string routineName)
		{
			RsTask rsTask = null;
			if (!this.ControllerData.Tasks.TryGetTask(taskName, out rsTask))
			{
				throw new ApplicationException("RAPIDSync RS error");
			}
			return rsTask.FindPathProcedureFromModuleScope(routineName, moduleName);
		}

		/// <summary>
		/// Builds tokens in this order: name, type, storage, value, block, then an optional dim
		/// token. When a parameter declaration is given, it becomes the user data of the name and
		/// type tokens and supplies the data type.
		/// </summary>
		private RasSentence CreateDataSentence(RsInstructionParameter parameterDeclaration, string dataName, RsDataDeclaration dataDeclaration, string defaultModule)
		{
			if (dataDeclaration == null)
			{
				throw new ApplicationException("RAPIDSync RS error");
			}
			object userData;
			if (parameterDeclaration != null)
			{
				userData = parameterDeclaration;
			}
			else
			{
				userData = dataDeclaration;
			}
			RasToken nameToken = new RasToken(RasToken.TokenType.DataName, userData);
			nameToken.ArgType = RasToken.ArgumentType.atNotApplicable;
			nameToken.Strings.Add(dataName);
			RasToken typeToken = new RasToken(RasToken.TokenType.DataType, userData);
			typeToken.ArgType = RasToken.ArgumentType.atNotApplicable;
			string dataType = (parameterDeclaration == null) ? dataDeclaration.DataType : parameterDeclaration.DataType;
			typeToken.Strings.Add(dataType);
			// Both checks ignore case. For example, a "WobjData" named "WOBJ0" returns null, as
			// does any "tooldata" named "tool0".
			if (string.Compare("wobjdata", dataType, true, CultureInfo.InvariantCulture) == 0 && string.Compare("wobj0", dataName, true, CultureInfo.InvariantCulture) == 0)
			{
				return null;
			}
			if (string.Compare("tooldata", dataType, true, CultureInfo.InvariantCulture) == 0 && string.Compare("tool0", dataName, true, CultureInfo.InvariantCulture) == 0)
			{
				return null;
			}
			RasToken.TokenType storageTokenType = RasToken.TokenType.Invalid;
			string storageKeyword = string.Empty;
			// A storage type not listed here keeps TokenType.Invalid and an empty keyword.
			switch (dataDeclaration.StorageType)
			{
			case RapidStorageType.CONST:
				storageTokenType = RasToken.TokenType.Const;
				storageKeyword = "CONST";
				break;
			case RapidStorageType.PERS:
				storageTokenType = RasToken.TokenType.Pers;
				storageKeyword = "PERS";
				break;
			case RapidStorageType.TASK_PERS:
				storageTokenType = RasToken.TokenType.TaskPers;
				storageKeyword = "TASK PERS";
				break;
			case RapidStorageType.VAR:
				storageTokenType = RasToken.TokenType.Var;
				storageKeyword = "VAR";
				break;
			case RapidStorageType.PARAMETER:
				return null;
			}
			RasToken storageToken = new RasToken(storageTokenType, dataDeclaration);
			storageToken.ArgType = RasToken.ArgumentType.atNotApplicable;
			storageToken.Strings.Add(storageKeyword);
			RasToken valueToken = new RasToken(RasToken.TokenType.Value, dataDeclaration);
			valueToken.ArgType = RasToken.ArgumentType.atNotApplicable;
			valueToken.Strings.Add(dataDeclaration.GetInitialExpression());
			RasToken blockToken = new RasToken(RasToken.TokenType.Block, dataDeclaration);
			blockToken.ArgType = RasToken.ArgumentType.atNotApplicable;
			// Non-synchronized declarations are dropped here, after their tokens have already been
			// built.
			if (!dataDeclaration.Synchronize)
			{
				return null;
			}
			string routineName = dataDeclaration.GetRoutineName();
			// Routine-level data gets "ROUTINE"; otherwise the Local flag chooses "LOCAL" or
			// "GLOBAL". For example, local data in module M of task T gives "LOCAL", "T", "M",
			// with no routine name.
			blockToken.Strings.Add((routineName.Length != 0) ? "ROUTINE" : (dataDeclaration.Local ? "LOCAL" : "GLOBAL"));
			blockToken.Strings.Add(this.Task.Name);
			string moduleName = dataDeclaration.ModuleName;
			if (string.IsNullOrEmpty(moduleName))
			{
				// Declarations without a module name are attributed to the caller's module: the
				// data's own module or the routine's module.
				moduleName = defaultModule;
			}
			blockToken.Strings.Add(moduleName);
			if (routineName.Length != 0)
			{
				blockToken.Strings.Add(routineName);
			}
			RasToken dimToken = null;
			RsGenericDataDeclaration rsGenericDataDeclaration = dataDeclaration as RsGenericDataDeclaration;
			if (rsGenericDataDeclaration != null)
			{
				int[] dimensions = rsGenericDataDeclaration.GetDimensions();
				// Each nonzero dimension among the first three becomes one string. For example,
				// {5,0,0} gives "5", and {2,0,4} gives "2","4", because the third dimension is
				// checked separately from the second.
				if (dimensions.Length != 0 && dimensions[0] != 0)
				{
					dimToken = new RasToken(RasToken.TokenType.Dim, dataDeclaration);
					dimToken.Strings.Add(Convert.ToString(dimensions[0]));
					if (dimensions.Length > 1 && dimensions[1] != 0)
					{
						dimToken.Strings.Add(Convert.ToString(dimensions[1]));
					}
					if (dimensions.Length > 2 && dimensions[2] != 0)
					{
						dimToken.Strings.Add(Convert.ToString(dimensions[2]));
					}
				}
			}
			RasSentence rasSentence = new RasSentence();
			rasSentence.UserData = dataDeclaration;
			rasSentence.Tokens.Add(nameToken);
			rasSentence.Tokens.Add(typeToken);
			rasSentence.Tokens.Add(storageToken);
			rasSentence.Tokens.Add(valueToken);
			rasSentence.Tokens.Add(blockToken);
			if (dimToken != null)
			{
				rasSentence.Tokens.Add(dimToken);
			}
			return rasSentence;
		}

		/// <summary>
		/// On a cache miss, every parameter of every group in the description is added under its
		/// key. The lookup is then retried, and it returns null if the argument name is still not
		/// found.
		/// </summary>
		private RsInstructionParameter FindParameterDeclaration(RsInstructionDescription routineDeclaration, string argumentName)
		{
			string keyPrefix = routineDeclaration.Name + ":";
			string key = keyPrefix + argumentName;
			RsInstructionParameter result;
			if (this._paramDeclCache.TryGetValue(key, out result))
			{
				return result;
			}
			foreach (RsInstructionParameter parameter in from list in routineDeclaration.InstructionParameterGroups
			from p in list.InstructionParameters
			select p)
			{
				this._paramDeclCache.Add(keyPrefix + parameter.Name, parameter);
			}
			this._paramDeclCache.TryGetValue(key, out result);
			return result;
		}

		private RasSentence CreateInstructionSentence(RsInstruction routineCall)
		{
			// Only move, action and path-call instructions are accepted; any other instruction
			// type throws.
			if (!(routineCall is RsMoveInstruction || routineCall is RsActionInstruction || routineCall is RsPathCallInstruction))
			{
				throw new ApplicationException("RAPIDSync error: Unsupported instruction type");
			}
			string name = routineCall.Name;
			RasPathInstruction rasPathInstruction = this.FindRasPathInstruction(name);
			if (rasPathInstruction == null)
			{
				// An instruction name missing from PathInstructions is logged and yields no
				// sentence, rather than failing.
				this.AddToLog(RasLogMessageID.ROUTINE_NOT_EXIST, name, "");
				return null;
			}
			RasSentence rasSentence = new RasSentence();
			rasSentence.UserData = routineCall;
			RasToken.TokenType type = (routineCall is RsPathCallInstruction) ? RasToken.TokenType.PathCall : RasToken.TokenType.PathInstruction;
			RasToken rasToken = new RasToken(type, routineCall);
			rasToken.Strings.Add(name);
			rasSentence.Tokens.Add(rasToken);
			// Path calls carry only their name token; their arguments are not serialized.
			if (type == RasToken.TokenType.PathCall)
			{
				return rasSentence;
			}
			// The instruction's grandparent is used as the owning task, whose instruction
			// descriptions define the parameters.
			RsTask task = routineCall.Parent.Parent as RsTask;
			RsInstructionDescription rsInstructionDescription = null;
			if (!task.InstructionDescriptions.TryGetInstructionDescription(name, out rsInstructionDescription))
			{
				throw new ApplicationException("RAPIDSync RS error");
			}
			// Disabled arguments are left out entirely.
			IEnumerable<RsInstructionArgument> enabledArguments = from arg in routineCall.InstructionArguments
			where arg.Enabled
			select arg;
			using (IEnumerator<RsInstructionArgument> enumerator = enabledArguments.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					RsInstructionArgument argument = enumerator.Current;
					string argumentName = argument.Name;
					RsInstructionParameter rsInstructionParameter = this.FindParameterDeclaration(rsInstructionDescription, argumentName);
					if (rsInstructionParameter == null)
					{
						throw new ApplicationException("RAPIDSync RS error");
					}
					bool conditional = argument.GetConditional();
					bool optional = rsInstructionParameter.Optional;
					// Switch parameters carry no value. Any other parameter whose value is empty
					// is skipped and gets no token.
					bool hasValue = string.Compare(rsInstructionParameter.DataType, "switch", StringComparison.OrdinalIgnoreCase) != 0;
					string value = hasValue ? argument.Value : string.Empty;
					if (hasValue && value.Length == 0)
					{
						continue;
					}
					bool isData = false;
					bool isInline = false;
					RsDataDeclaration rsDataDeclaration = null;
					if (hasValue)
					{
						// Only strings that are valid RAPID names are looked up as data, in the
						// routine's module scope. Expressions or literals count as non-data.
						if (RapidLanguageUtils.IsValidRapidName(value))
						{
							rsDataDeclaration = task.FindDataDeclarationFromModuleScope(value, this._part.RoutineId.ModuleName);
						}
						isData = (rsDataDeclaration != null);
						if (isData)
						{
							RsJointTarget rsJointTarget = rsDataDeclaration as RsJointTarget;
							if (rsJointTarget != null)
							{
								isInline = rsJointTarget.IsInline;
							}
							else if (rsDataDeclaration is RsRobTarget)
							{
								isInline = ((RsRobTarget)rsDataDeclaration).IsInline;
							}
						}
					}
					RasToken argumentToken = new RasToken();
					// An argument that is both conditional and optional is rejected.
					if (conditional && optional)
					{
						throw new ApplicationException("RAPIDSync RS error");
					}
					argumentToken.Type = (conditional ? RasToken.TokenType.ConditionalArgument : (optional ? RasToken.TokenType.OptionalArgument : RasToken.TokenType.RequiredArgument));
					// Parameters not listed by the path instruction are always atOther. Listed
					// ones are atLiteral for inline targets, atName for declared data, and atOther
					// for anything else.
					if (rasPathInstruction != null && this.IsSerializableParameter(rsInstructionParameter, rasPathInstruction.Parameters))
					{
						if (isInline)
						{
							argumentToken.ArgType = RasToken.ArgumentType.atLiteral;
						}
						else
						{
							argumentToken.ArgType = (isData ? RasToken.ArgumentType.atName : RasToken.ArgumentType.atOther);
						}
					}
					else
					{
						argumentToken.ArgType = RasToken.ArgumentType.atOther;
					}
					argumentToken.Strings.Add(argumentName);
					if (hasValue)
					{
						if (isInline)
						{
							// Inline targets are written as their initial expression instead of
							// their generated name.
							value = rsDataDeclaration.GetInitialExpression();
						}
						argumentToken.Strings.Add(value);
					}
					rasSentence.Tokens.Add(argumentToken);
					// The value string is passed as the data name. When CreateDataSentence returns
					// null (for example tool0), the declaration is not recorded, so later
					// references try again and are dropped again.
					if (isData && !isInline && !this._serializedData.Contains(rsDataDeclaration))
					{
						RasSentence dataSentence = this.CreateDataSentence(rsInstructionParameter, value, rsDataDeclaration, this._part.RoutineId.ModuleName);
						if (dataSentence != null)
						{
							this._dataSeries.Add(dataSentence);
							this._serializedData.Add(rsDataDeclaration);
						}
					}
				}
			}
			return rasSentence;
		}
	}
}
