using System;

using RobotStudio.Services.Rapid;

namespace RobotStudio.Services.RapidSync
{
    /// <summary>
    /// RobotStudio representation of RapidModuleDataId to support synchronized, persistent data
    /// </summary>
    public class RasDataIdContainer
    {
        /// <summary>
        /// Pairs a data id with whether its declaration is local to the module or global.
        /// </summary>
        public RasDataIdContainer(Boolean local, RasDataId dataId)
        {
            Local = local;
            DataId = dataId;
        }

        /// <summary>
        /// Is the data declaration local (in the module) or global (RAPID)
        /// </summary>
        public Boolean Local { get; private set; }

        /// <summary>
        /// Qualifier specifying the actual data
        /// </summary>
        public RasDataId DataId { get; private set; }
    }

    /// <summary>
    /// RobotStudio representation of RapidModuleDataId to support synchronized, persistent data
    /// </summary>
    public class RasDataId
    {
        /// <summary>
        /// RAPID Constructor
        /// </summary>
        public RasDataId()
        {
        }

        /// <summary>
        /// RAPID Constructor
        /// </summary>
        public RasDataId(string taskName, string moduleName, string dataName)
        {
            this.TaskName = taskName;
            this.ModuleName = moduleName;
            this.DataName = dataName;
            // Routine name stays empty because this constructor serves module-scope data.
            this.RoutineName = String.Empty;
        }

        private string _taskName = string.Empty;

        /// <summary>
        /// Gets or sets task name for data
        /// </summary>
        public string TaskName
        {
            get { return _taskName; }
            set { _taskName = value; }
        }

        private string _moduleName = string.Empty;

        /// <summary>
        /// Gets or sets module name for data
        /// </summary>
        public string ModuleName
        {
            get { return _moduleName; }
            set { _moduleName = value; }
        }

        private string _routineName = string.Empty;

        /// <summary>
        /// Gets or sets routine name for data
        /// </summary>
        /// <remarks>
        /// This property will always be empty since persistent, synchronized data 
        /// are always declared on module scope
        /// </remarks>
        public string RoutineName
        {
            get { return _routineName; }
            set { _routineName = value; }
        }

        private string _dataName = string.Empty;

        /// <summary>
        /// Gets or sets DataDeclaration.
        /// </summary>
        public string DataName
        {
            get { return _dataName; }
            set { _dataName = value; }
        }

        public RapidUrl ToUrl()
        {
            // With no task and no module the id is treated as global data, e.g. DataName "p1"
            // gives "/RAPID/p1".
            if(TaskName.Length == 0 && ModuleName.Length == 0)
            {
                return (RapidUrl)("/RAPID/" + DataName);
            }
            else
            {
                // With an empty data name the url points at the module, e.g.
                // "/RAPID/T_ROB1/MainModule".
                if (string.IsNullOrEmpty(DataName))
                {
                    return (RapidUrl)("/RAPID/" + TaskName + "/" + ModuleName);
                }
                else
                {
                    // Full form, e.g. task T_ROB1, module M1, data p1 gives "/RAPID/T_ROB1/M1/p1".
                    return (RapidUrl)("/RAPID/" + TaskName + "/" + ModuleName + "/" + DataName);
                }
            }
        }
    }

    /// <summary>
    /// RobotStudio representation of RapidModuleRoutineId
    /// </summary>
    public class RasRoutineId
    {
        private string _taskName = string.Empty;

        /// <summary>
        /// Gets or sets task name for data
        /// </summary>
        public string TaskName
        {
            get { return _taskName; }
            set { _taskName = value; }
        }

        private string _moduleName = string.Empty;

        /// <summary>
        /// Gets or sets module name for data
        /// </summary>
        public string ModuleName
        {
            get { return _moduleName; }
            set { _moduleName = value; }
        }

        private string _routineName = string.Empty;

        public RasRoutineId(string moduleName, string routineName)
        {
            _routineName = routineName;
            _moduleName = moduleName;
        }

        /// <summary>
        /// Chains to the two-argument constructor first, then sets the task name; the two-argument
        /// form leaves the task name empty.
        /// </summary>
        public RasRoutineId(string taskName, string moduleName, string routineName)
            : this(moduleName, routineName)
        {
            _taskName = taskName;
        }

        /// <summary>
        /// Gets or sets routine name for procedure
        /// </summary>
        public string RoutineName
        {
             get { return _routineName; }
             set { _routineName = value; }
        }
    }
}
