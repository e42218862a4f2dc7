// Stand-in for the host application's station model (controllers, tasks, path procedures,
// instructions, instruction descriptions, process definitions, data declarations and targets):
// only the members the sync library calls, plus the constructors and setters a host needs to
// build a station and read the result back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ABB.Robotics.RobotStudio.Stations
{
    public enum SyncDirection
    {
        FromStation = 0,
        UploadToRobot = FromStation,
        RsToController = FromStation,
        DownloadFromRobot = 1
    }

    public enum RapidStorageType
    {
        CONST = 0, Constant = CONST,
        VAR = 1, Variable = VAR,
        PERS = 2, Persistent = PERS,
        TASK_PERS = 3, TaskPersistant = TASK_PERS,
        PARAMETER = 4,
        Unknown = 5
    }

    public enum MotionType { Joint, Linear, Circular, Trigg, Extj }

    public enum RsPointType
    {
        Unspecified, ToPoint, ViaPoint, SetPoint, JointTarget, FlyByPoint, FlyPoint, StopPoint, StopPointData
    }

    public enum ConfigurationStatus { NotApplied, Applied }

    /// <summary>Base of the station objects: a name and the object that holds this one.</summary>
    public abstract class RsProjectObject
    {
        public string Name { get; set; }
        public RsProjectObject Parent { get; internal set; }
    }

    /// <summary>A list whose items get the owner as their parent while they are in it.</summary>
    public class RsCollection<T> : IEnumerable<T> where T : RsProjectObject
    {
        private readonly List<T> _items = new List<T>();
        private readonly RsProjectObject _owner;

        internal RsCollection(RsProjectObject owner)
        {
            _owner = owner;
        }

        public void Add(T item)
        {
            _items.Add(item);
            item.Parent = _owner;
        }

        /// <summary>Adds the item after another one; after null it goes first.</summary>
        public void Add(T item, T after)
        {
            _items.Insert(after == null ? 0 : _items.IndexOf(after) + 1, item);
            item.Parent = _owner;
        }

        public bool Remove(T item)
        {
            bool removed = _items.Remove(item);
            if (removed)
                item.Parent = null;
            return removed;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class RsTaskCollection : RsCollection<RsTask>
    {
        internal RsTaskCollection(RsProjectObject owner) : base(owner) { }

        public bool TryGetTask(string name, out RsTask task)
        {
            task = this.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            return task != null;
        }
    }

    public class RsInstructionDescriptionCollection : RsCollection<RsInstructionDescription>
    {
        internal RsInstructionDescriptionCollection(RsProjectObject owner) : base(owner) { }

        public bool TryGetInstructionDescription(string name, out RsInstructionDescription description)
        {
            description = this.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            return description != null;
        }
    }

    /// <summary>The controller's connection as the station holds it.</summary>
    public class RsControllerConnection
    {
        public RsControllerConnection(object robConnection)
        {
            RobConnection = robConnection;
        }

        public object RobConnection { get; private set; }
    }

    public class RsIrc5Controller : RsProjectObject
    {
        public RsIrc5Controller(string systemId, Version robotWareVersion, RsControllerConnection connection)
        {
            Name = systemId;
            RobotWareVersion = robotWareVersion;
            ControllerConnection = connection;
            Tasks = new RsTaskCollection(this);
        }

        public Version RobotWareVersion { get; private set; }
        public RsControllerConnection ControllerConnection { get; private set; }
        public RsTaskCollection Tasks { get; private set; }
    }

    public class RsTask : RsProjectObject
    {
        public RsTask(string name)
        {
            Name = name;
            InstructionDescriptions = new RsInstructionDescriptionCollection(this);
            ProcessDefinitions = new List<RsProcessDefinition>();
            PathProcedures = new RsCollection<RsPathProcedure>(this);
            DataDeclarations = new RsCollection<RsDataDeclaration>(this);
            Targets = new RsCollection<RsTarget>(this);
        }

        public RsInstructionDescriptionCollection InstructionDescriptions { get; private set; }
        public List<RsProcessDefinition> ProcessDefinitions { get; private set; }
        public RsCollection<RsPathProcedure> PathProcedures { get; private set; }
        public RsCollection<RsDataDeclaration> DataDeclarations { get; private set; }
        public RsCollection<RsTarget> Targets { get; private set; }

        /// <summary>The procedure of that module, else a global one of any module; names without case.</summary>
        public RsPathProcedure FindPathProcedureFromModuleScope(string name, string moduleName)
        {
            return FindInModuleScope(PathProcedures, name, moduleName, p => p.ModuleName, p => p.Local);
        }

        /// <summary>The declaration of that module, else a global one of any module; names without case.</summary>
        public RsDataDeclaration FindDataDeclarationFromModuleScope(string name, string moduleName)
        {
            return FindInModuleScope(DataDeclarations, name, moduleName, d => d.ModuleName, d => d.Local);
        }

        /// <summary>True when no data or procedure of that name is visible from the module.</summary>
        public bool IsValidRapidNameInTaskScope(string name, string moduleName)
        {
            return FindDataDeclarationFromModuleScope(name, moduleName) == null
                && FindPathProcedureFromModuleScope(name, moduleName) == null;
        }

        private static T FindInModuleScope<T>(IEnumerable<T> items, string name, string moduleName,
            Func<T, string> module, Func<T, bool> local) where T : RsProjectObject
        {
            var named = items.Where(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            return named.FirstOrDefault(i => string.Equals(module(i), moduleName, StringComparison.OrdinalIgnoreCase))
                ?? named.FirstOrDefault(i => !local(i));
        }
    }

    public class RsPathProcedure : RsProjectObject
    {
        public RsPathProcedure(string name)
        {
            Name = name;
            Instructions = new RsCollection<RsInstruction>(this);
        }

        public string ModuleName { get; set; }
        public bool Local { get; set; }
        public bool Synchronize { get; private set; }
        public RsCollection<RsInstruction> Instructions { get; private set; }

        public void SetSynchronizeFlag(bool synchronize)
        {
            Synchronize = synchronize;
        }
    }

    public class RsInstructionArgument
    {
        public RsInstructionArgument(string name)
        {
            Name = name;
            Value = string.Empty;
        }

        public string Name { get; private set; }
        public string Value { get; set; }
        public bool Enabled { get; set; }
        /// <summary>Set when the argument is passed on conditionally (\Name?value).</summary>
        public bool Conditional { get; set; }
    }

    public abstract class RsInstruction : RsProjectObject
    {
        protected RsInstruction(string name)
        {
            Name = name;
            InstructionArguments = new List<RsInstructionArgument>();
        }

        public List<RsInstructionArgument> InstructionArguments { get; private set; }
    }

    public class RsMoveInstruction : RsInstruction
    {
        public RsMoveInstruction(string name) : base(name) { }
    }

    public class RsActionInstruction : RsInstruction
    {
        public RsActionInstruction(string name) : base(name) { }
    }

    public class RsPathCallInstruction : RsInstruction
    {
        public RsPathCallInstruction(string name) : base(name) { }
    }

    public class RsInstructionParameter
    {
        public RsInstructionParameter(string name, string dataType)
        {
            Name = name;
            DataType = dataType;
        }

        public string Name { get; private set; }
        public string DataType { get; private set; }
        public RsPointType PointType { get; set; }
        public bool Optional { get; set; }
        public bool SyncReferencedData { get; set; }
        public int Dimensions { get; set; }
    }

    public class RsInstructionParameterGroup
    {
        public RsInstructionParameterGroup(params RsInstructionParameter[] parameters)
        {
            InstructionParameters = new List<RsInstructionParameter>(parameters);
        }

        public List<RsInstructionParameter> InstructionParameters { get; private set; }
    }

    public class RsInstructionDescription : RsProjectObject
    {
        public RsInstructionDescription(string name)
        {
            Name = name;
            InstructionParameterGroups = new List<RsInstructionParameterGroup>();
        }

        public List<RsInstructionParameterGroup> InstructionParameterGroups { get; private set; }
    }

    public class RsMoveInstructionDescription : RsInstructionDescription
    {
        public RsMoveInstructionDescription(string name, MotionType motionType) : base(name)
        {
            MotionType = motionType;
        }

        public MotionType MotionType { get; private set; }
    }

    public class RsActionInstructionDescription : RsInstructionDescription
    {
        public RsActionInstructionDescription(string name) : base(name)
        {
            InstructionTemplates = new List<RsInstructionTemplate>();
        }

        public List<RsInstructionTemplate> InstructionTemplates { get; private set; }
    }

    public class RsInstructionTemplate
    {
        public RsInstructionTemplate(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>Maps motion types to the move instructions of one process.</summary>
    public class RsProcessDefinition
    {
        public RsProcessDefinition(string name)
        {
            Name = name;
            MoveInstructionDescriptionNames = new Dictionary<MotionType, string>();
            ProcessTemplates = new List<RsProcessTemplate>();
        }

        public string Name { get; private set; }
        public Dictionary<MotionType, string> MoveInstructionDescriptionNames { get; private set; }
        public List<RsProcessTemplate> ProcessTemplates { get; private set; }

        public string GetMoveInstructionDescriptionName(MotionType motionType)
        {
            string name;
            return MoveInstructionDescriptionNames.TryGetValue(motionType, out name) ? name : null;
        }
    }

    public class RsProcessTemplate
    {
        public RsProcessTemplate(string name)
        {
            Name = name;
            Templates = new Dictionary<MotionType, RsInstructionTemplate>();
        }

        public string Name { get; private set; }
        public Dictionary<MotionType, RsInstructionTemplate> Templates { get; private set; }

        public RsInstructionTemplate GetTemplate(MotionType motionType)
        {
            RsInstructionTemplate template;
            return Templates.TryGetValue(motionType, out template) ? template : null;
        }
    }

    public abstract class RsDataDeclaration : RsProjectObject
    {
        private string _initialExpression = string.Empty;
        private string _routineName = string.Empty;

        public abstract string DataType { get; }
        public string ModuleName { get; set; }
        public string TaskName { get; private set; }
        public bool Local { get; set; }
        /// <summary>A new declaration takes part in synchronization until the host clears this.</summary>
        public bool Synchronize { get; set; } = true;
        public RapidStorageType StorageType { get; set; }

        public string GetInitialExpression()
        {
            return _initialExpression;
        }

        /// <summary>Refuses an empty value or one whose brackets do not balance.</summary>
        public bool SetInitialExpression(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            int depth = 0;
            foreach (char c in value)
            {
                if (c == '[') depth++;
                if (c == ']' && --depth < 0) return false;
            }
            if (depth != 0)
                return false;
            _initialExpression = value;
            return true;
        }

        public string GetRoutineName()
        {
            return _routineName;
        }

        public void SetRoutineName(string routineName)
        {
            _routineName = routineName ?? string.Empty;
        }

        public void SetTaskName(string taskName)
        {
            TaskName = taskName;
        }
    }

    public class RsRobTarget : RsDataDeclaration
    {
        public override string DataType { get { return "robtarget"; } }
        public bool IsInline { get; set; }
        public ConfigurationStatus ConfigurationStatus { get; set; }
    }

    public class RsJointTarget : RsDataDeclaration
    {
        public override string DataType { get { return "jointtarget"; } }
        public bool IsInline { get; set; }
    }

    public class RsWorkObject : RsDataDeclaration
    {
        public override string DataType { get { return "wobjdata"; } }
    }

    public class RsToolData : RsDataDeclaration
    {
        public override string DataType { get { return "tooldata"; } }
    }

    public class RsGenericDataDeclaration : RsDataDeclaration
    {
        private readonly string _dataType;

        public RsGenericDataDeclaration(string name, string dataType, int[] dimensions)
        {
            Name = name;
            _dataType = dataType;
            Dimensions = dimensions ?? new int[0];
        }

        public override string DataType { get { return _dataType; } }
        internal int[] Dimensions { get; private set; }
    }

    /// <summary>A robtarget placed in a work object.</summary>
    public class RsTarget : RsProjectObject
    {
        public RsTarget(RsWorkObject workObject, RsRobTarget robTarget)
        {
            WorkObject = workObject;
            RobTarget = robTarget;
        }

        public RsWorkObject WorkObject { get; private set; }
        public RsRobTarget RobTarget { get; private set; }
    }

    public enum SyncLogMessageId
    {
        SyntaxError = 3100
    }

    /// <summary>A log message as the host shows it: an id (a sync message id or the host's own) and its strings.</summary>
    public class SyncLogMessage
    {
        public SyncLogMessage(Enum id, IEnumerable<string> strings)
        {
            Id = id;
            Strings = strings.ToList().AsReadOnly();
        }

        public Enum Id { get; private set; }
        public IList<string> Strings { get; private set; }

        /// <summary>Ids count in thousands: 3000 and above are errors.</summary>
        public bool IsError { get { return Convert.ToInt32(Id) >= 3000; } }

        public override string ToString()
        {
            return Id + " " + string.Join(", ", Strings);
        }
    }

    public class RapidSyncResult
    {
        public bool Success { get; set; }
        public System.Collections.ObjectModel.ReadOnlyCollection<RsPathProcedure> SynchronizedPathProcedures { get; set; }
        public System.Collections.ObjectModel.ReadOnlyCollection<SyncLogMessage> LogMessages { get; set; }
    }
}
