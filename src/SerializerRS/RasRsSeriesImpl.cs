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
	/// <summary>
	/// Base for the data and instruction series of one routine or one data item; Init chooses
	/// which, and the derived series call SerializeRoutine or SerializeData to build the sentences.
	/// </summary>
	internal abstract class RasRsSeriesImpl
	{
		protected RasSentenceCollection _dataSeries;

		protected RasSentenceCollection _instructionSeries;

		private HashSet<RsDataDeclaration> _serializedData;

		private RasLogMessageCollection _logMessageCollection;

		/// <summary>
		/// Keys are "instructionName:parameterName", compared ignoring case and filled once per
		/// instruction description on first lookup.
		/// </summary>
		private Dictionary<string, RsInstructionParameter> _paramDeclCache;

		protected RasPart _part;

		/// <summary>
		/// Stored by InitRobtargetScopeChangedMap; no code in this class reads it.
		/// </summary>
		protected Dictionary<object, object> _robtargetScopeChangedMap;

		public IDictionary<string, RasPathInstruction> PathInstructions
		{
			get;
			set;
		}

		public RsIrc5Controller ControllerData
		{
			get;
			set;
		}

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
		/// Throws when the routine is missing from the task, so a series never holds a null
		/// PathProcedure after this overload.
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

		/// <summary>
		/// Leaves an empty collection when the task or the declaration is not found, and also when
		/// CreateDataSentence skips the data (wobj0, tool0, parameters, unsynchronized data).
		/// </summary>
		protected void SerializeData()
		{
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

		/// <summary>
		/// Does nothing while no log collection has been given, so logging is optional.
		/// </summary>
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
		/// Matches the declared parameter against the path instruction's constant parameters by
		/// name, ignoring case. On a match with an empty Datatype, the declared type is written
		/// back into that shared parameter object.
		/// </summary>
		protected bool IsSerializableParameter(RsInstructionParameter parameterDeclaration, List<RasInstructionParameter> constantParameters)
		{
			RasInstructionParameter rasInstructionParameter = constantParameters.Where<RasInstructionParameter>((RasInstructionParameter p) => string.Compare(parameterDeclaration.Name, p.Name, StringComparison.OrdinalIgnoreCase) == 0).FirstOrDefault<RasInstructionParameter>();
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

		protected RasPathInstruction FindRasPathInstruction(string name)
		{
			RasPathInstruction result = null;
			this.PathInstructions.TryGetValue(name, out result);
			return result;
		}

		/// <summary>
		/// Runs at most once: as soon as either collection exists, later calls return without work.
		/// Both collections are created together, so data sentences added while building
		/// instruction sentences land in this series' own _dataSeries.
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
			this._instructionSeries = new RasSentenceCollection();
			this._dataSeries = new RasSentenceCollection();
			// Instructions that yield no sentence (unknown path instruction) are dropped rather
			// than stopping the whole routine.
			IEnumerable<RasSentence> collection = from p in this.PathProcedure.Instructions
			select this.CreateInstructionSentence(p) into p
			where p != null
			select p;
			this._instructionSeries.AddRange(collection);
			if (this.PathProcedure.Local)
			{
				this._instructionSeries.Attributes.Add("LOCAL");
			}
		}

		private RsPathProcedure FindPathProcedureDeclaration(RasRoutineId routineId)
		{
			return this.FindPathProcedureDeclaration(routineId.TaskName, routineId.ModuleName, routineId.RoutineName);
		}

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
		/// Returns null for wobj0 of type wobjdata, tool0 of type tooldata, PARAMETER storage and
		/// data not marked Synchronize; callers must treat null as "skip". When a parameter
		/// declaration is given, the name and type tokens carry it and its data type instead of the
		/// declaration's.
		/// </summary>
		private RasSentence CreateDataSentence(RsInstructionParameter parameterDeclaration, string dataName, RsDataDeclaration dataDeclaration, string defaultModule)
		{
			if (dataDeclaration == null)
			{
				throw new ApplicationException("RAPIDSync RS error");
			}
			RasToken.TokenType type = RasToken.TokenType.DataName;
			object userData;
			if (parameterDeclaration != null)
			{
				userData = parameterDeclaration;
			}
			else
			{
				userData = dataDeclaration;
			}
			RasToken rasToken = new RasToken(type, userData);
			rasToken.ArgType = RasToken.ArgumentType.atNotApplicable;
			rasToken.Strings.Add(dataName);
			RasToken.TokenType type2 = RasToken.TokenType.DataType;
			object userData2;
			if (parameterDeclaration != null)
			{
				userData2 = parameterDeclaration;
			}
			else
			{
				userData2 = dataDeclaration;
			}
			RasToken rasToken2 = new RasToken(type2, userData2);
			rasToken2.ArgType = RasToken.ArgumentType.atNotApplicable;
			string text = (parameterDeclaration == null) ? dataDeclaration.DataType : parameterDeclaration.DataType;
			rasToken2.Strings.Add(text);
			// The type compared is the parameter's type when one is given, so the built-in
			// defaults are only skipped when that type reads wobjdata or tooldata.
			if (string.Compare("wobjdata", text, true, CultureInfo.InvariantCulture) == 0 && string.Compare("wobj0", dataName, true, CultureInfo.InvariantCulture) == 0)
			{
				return null;
			}
			if (string.Compare("tooldata", text, true, CultureInfo.InvariantCulture) == 0 && string.Compare("tool0", dataName, true, CultureInfo.InvariantCulture) == 0)
			{
				return null;
			}
			RasToken.TokenType type3 = RasToken.TokenType.Invalid;
			string str = string.Empty;
			switch (dataDeclaration.StorageType)
			{
			case RapidStorageType.CONST:
				type3 = RasToken.TokenType.Const;
				str = "CONST";
				break;
			case RapidStorageType.PERS:
				type3 = RasToken.TokenType.Pers;
				str = "PERS";
				break;
			case RapidStorageType.TASK_PERS:
				type3 = RasToken.TokenType.TaskPers;
				str = "TASK PERS";
				break;
			case RapidStorageType.VAR:
				type3 = RasToken.TokenType.Var;
				str = "VAR";
				break;
			case RapidStorageType.PARAMETER:
				return null;
			}
			RasToken rasToken3 = new RasToken(type3, dataDeclaration);
			rasToken2.ArgType = RasToken.ArgumentType.atNotApplicable;
			rasToken3.Strings.Add(str);
			RasToken rasToken4 = new RasToken(RasToken.TokenType.Value, dataDeclaration);
			rasToken4.ArgType = RasToken.ArgumentType.atNotApplicable;
			rasToken4.Strings.Add(dataDeclaration.GetInitialExpression());
			RasToken rasToken5 = new RasToken(RasToken.TokenType.Block, dataDeclaration);
			rasToken5.ArgType = RasToken.ArgumentType.atNotApplicable;
			if (!dataDeclaration.Synchronize)
			{
				return null;
			}
			string routineName = dataDeclaration.GetRoutineName();
			// Scope token: ROUTINE when the data lives in a routine, else LOCAL or GLOBAL,
			// followed by task, module and, for routine data, the routine name.
			rasToken5.Strings.Add((routineName.Length != 0) ? "ROUTINE" : (dataDeclaration.Local ? "LOCAL" : "GLOBAL"));
			rasToken5.Strings.Add(this.Task.Name);
			string text2 = dataDeclaration.ModuleName;
			// Data without its own module name is attributed to the routine's module, or the
			// requested module for a standalone data item.
			if (string.IsNullOrEmpty(text2))
			{
				text2 = defaultModule;
			}
			rasToken5.Strings.Add(text2);
			if (routineName.Length != 0)
			{
				rasToken5.Strings.Add(routineName);
			}
			RasToken rasToken6 = null;
			RsGenericDataDeclaration rsGenericDataDeclaration = dataDeclaration as RsGenericDataDeclaration;
			if (rsGenericDataDeclaration != null)
			{
				// Only non-zero leading sizes are written, e.g. dimensions {4, 2, 0} give a Dim
				// token "4", "2"; a first size of 0 means no Dim token at all.
				int[] dimensions = rsGenericDataDeclaration.GetDimensions();
				if (dimensions.Length != 0 && dimensions[0] != 0)
				{
					rasToken6 = new RasToken(RasToken.TokenType.Dim, dataDeclaration);
					rasToken6.Strings.Add(Convert.ToString(dimensions[0]));
					if (dimensions.Length > 1 && dimensions[1] != 0)
					{
						rasToken6.Strings.Add(Convert.ToString(dimensions[1]));
					}
					if (dimensions.Length > 2 && dimensions[2] != 0)
					{
						rasToken6.Strings.Add(Convert.ToString(dimensions[2]));
					}
				}
			}
			RasSentence rasSentence = new RasSentence();
			rasSentence.UserData = dataDeclaration;
			rasSentence.Tokens.Add(rasToken);
			rasSentence.Tokens.Add(rasToken2);
			rasSentence.Tokens.Add(rasToken3);
			rasSentence.Tokens.Add(rasToken4);
			rasSentence.Tokens.Add(rasToken5);
			if (rasToken6 != null)
			{
				rasSentence.Tokens.Add(rasToken6);
			}
			return rasSentence;
		}

		/// <summary>
		/// A miss fills the cache with every parameter of the instruction, so each description is
		/// scanned only once; a name still absent afterwards returns null.
		/// </summary>
		private RsInstructionParameter FindParameterDeclaration(RsInstructionDescription routineDeclaration, string argumentName)
		{
			string text = routineDeclaration.Name + ":";
			string key = text + argumentName;
			RsInstructionParameter result;
			if (this._paramDeclCache.TryGetValue(key, out result))
			{
				return result;
			}
			foreach (RsInstructionParameter current in from list in routineDeclaration.InstructionParameterGroups
			from p in list.InstructionParameters
			select p)
			{
				this._paramDeclCache.Add(text + current.Name, current);
			}
			this._paramDeclCache.TryGetValue(key, out result);
			return result;
		}

		private RasSentence CreateInstructionSentence(RsInstruction routineCall)
		{
			// Any other instruction kind aborts the whole routine with an exception instead of
			// being skipped.
			bool flag = routineCall is RsMoveInstruction || routineCall is RsActionInstruction || routineCall is RsPathCallInstruction;
			if (!flag)
			{
				throw new ApplicationException("RAPIDSync error: Unsupported instruction type");
			}
			string name = routineCall.Name;
			RasPathInstruction rasPathInstruction = null;
			rasPathInstruction = this.FindRasPathInstruction(name);
			// Instructions not among the known path instructions are logged and skipped instead of
			// failing.
			if (rasPathInstruction == null)
			{
				this.AddToLog(RasLogMessageID.ROUTINE_NOT_EXIST, name, "");
				return null;
			}
			RasSentence rasSentence = new RasSentence();
			rasSentence.UserData = routineCall;
			RasToken.TokenType type = (routineCall is RsPathCallInstruction) ? RasToken.TokenType.PathCall : RasToken.TokenType.PathInstruction;
			RasToken rasToken = new RasToken(type, routineCall);
			rasToken.Strings.Add(name);
			rasSentence.Tokens.Add(rasToken);
			// Path calls carry only their name; their arguments are not serialized.
			if (type == RasToken.TokenType.PathCall)
			{
				return rasSentence;
			}
			RsTask task = routineCall.Parent.Parent as RsTask;
			RsInstructionDescription rsInstructionDescription = null;
			if (!task.InstructionDescriptions.TryGetInstructionDescription(name, out rsInstructionDescription))
			{
				throw new ApplicationException("RAPIDSync RS error");
			}
			IEnumerable<RsInstructionArgument> source = from arg in routineCall.InstructionArguments
			where arg.Enabled
			select arg;
			using (IEnumerator<RsInstructionArgument> enumerator = source.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					RsInstructionArgument current = enumerator.Current;
					string name2 = current.Name;
					RsInstructionParameter rsInstructionParameter = this.FindParameterDeclaration(rsInstructionDescription, name2);
					if (rsInstructionParameter == null)
					{
						throw new ApplicationException("RAPIDSync RS error");
					}
					bool conditional = current.GetConditional();
					bool optional = rsInstructionParameter.Optional;
					// Switch parameters have no value, so only their name is emitted; non-switch
					// arguments with an empty value are skipped entirely.
					bool flag2 = string.Compare(rsInstructionParameter.DataType, "switch", StringComparison.OrdinalIgnoreCase) != 0;
					string text = flag2 ? current.Value : string.Empty;
					if (flag2 && text.Length == 0)
					{
						continue;
					}
					bool flag3 = false;
					bool flag4 = false;
					RsDataDeclaration rsDataDeclaration = null;
					if (flag2)
					{
						// Only values that are plain RAPID names are looked up as data;
						// expressions and literals stay as values.
						if (RapidLanguageUtils.IsValidRapidName(text))
						{
							rsDataDeclaration = task.FindDataDeclarationFromModuleScope(text, this._part.RoutineId.ModuleName);
						}
						flag3 = (rsDataDeclaration != null);
						if (flag3)
						{
							RsJointTarget rsJointTarget = rsDataDeclaration as RsJointTarget;
							if (rsJointTarget != null)
							{
								flag4 = rsJointTarget.IsInline;
							}
							else if (rsDataDeclaration is RsRobTarget)
							{
								flag4 = ((RsRobTarget)rsDataDeclaration).IsInline;
							}
						}
					}
					RasToken rasToken2 = new RasToken();
					// An argument cannot be both conditional and optional; that combination aborts
					// serialization.
					if (conditional && optional)
					{
						throw new ApplicationException("RAPIDSync RS error");
					}
					rasToken2.Type = (conditional ? RasToken.TokenType.ConditionalArgument : (optional ? RasToken.TokenType.OptionalArgument : RasToken.TokenType.RequiredArgument));
					// Arguments the path instruction does not list as constant parameters are
					// marked atOther whatever their value.
					if (rasPathInstruction != null && this.IsSerializableParameter(rsInstructionParameter, rasPathInstruction.Parameters))
					{
						if (flag4)
						{
							rasToken2.ArgType = RasToken.ArgumentType.atLiteral;
						}
						else
						{
							rasToken2.ArgType = (flag3 ? RasToken.ArgumentType.atName : RasToken.ArgumentType.atOther);
						}
					}
					else
					{
						rasToken2.ArgType = RasToken.ArgumentType.atOther;
					}
					rasToken2.Strings.Add(name2);
					if (flag2)
					{
						if (flag4)
						{
							// Inline targets are written as their initial expression instead of
							// the hidden data name, and never get their own data sentence.
							text = rsDataDeclaration.GetInitialExpression();
						}
						rasToken2.Strings.Add(text);
					}
					rasSentence.Tokens.Add(rasToken2);
					// _serializedData keeps data used by several instructions from producing
					// duplicate data sentences; data skipped by CreateDataSentence is not recorded
					// and is retried on each use.
					if (flag3 && !flag4 && !this._serializedData.Contains(rsDataDeclaration))
					{
						RasSentence rasSentence2 = this.CreateDataSentence(rsInstructionParameter, text, rsDataDeclaration, this._part.RoutineId.ModuleName);
						if (rasSentence2 != null)
						{
							this._dataSeries.Add(rasSentence2);
							this._serializedData.Add(rsDataDeclaration);
						}
					}
				}
			}
			return rasSentence;
		}
	}
}
