// Stand-in for the host application's internal API: the sync service interface, task helpers
// (log messages, the synchronized event, unique names), argument checks, the RobotWare version
// service, instruction placeholders and the waits the host uses on tasks.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.API.Internal
{
    public interface IApiRapidSyncService
    {
        void SyncData(RsTask task, string dataId, SyncDirection direction, List<SyncLogMessage> logMessageList);

        bool SyncPathProcedure(RsTask task, string pathProcedureId, SyncDirection direction,
            List<SyncLogMessage> logMessageList, ProgressNotification progressDelegate, double progressStart, double progressEnd);

        Task<RapidSyncResult> SynchronizeModuleFileAsync(RsTask task, string filePath, SyncDirection direction, IEnumerable<string> procedureNames);
    }

    public class RapidSynchronizedEventArgs : EventArgs
    {
        public RsTask Task { get; set; }
        public string Id { get; set; }
        public SyncDirection Direction { get; set; }
    }

    public static class TaskHelper
    {
        public static event EventHandler<RapidSynchronizedEventArgs> RapidSynchronized;

        public static SyncLogMessage CreateSyncLogMessage(Enum id, StringCollection strings)
        {
            return new SyncLogMessage(id, strings.Cast<string>());
        }

        public static void RaiseRapidSynchronized(RsTask task, string id, SyncDirection direction)
        {
            var handler = RapidSynchronized;
            if (handler != null)
                handler(null, new RapidSynchronizedEventArgs { Task = task, Id = id, Direction = direction });
        }

        /// <summary>The host holds back its station notifications until EndSync; here there are none.</summary>
        public static void BeginSync()
        {
        }

        public static void EndSync()
        {
        }

        /// <summary>The prefix with the first number that no data or procedure of the task is named.</summary>
        public static string CreateUniqueNameInTask(RsTask task, string prefix, bool appendNumber)
        {
            var names = new HashSet<string>(task.DataDeclarations.Select(d => d.Name)
                .Concat(task.PathProcedures.Select(p => p.Name)), StringComparer.OrdinalIgnoreCase);
            if (!appendNumber && !names.Contains(prefix))
                return prefix;
            int n = 1;
            while (names.Contains(prefix + n))
                n++;
            return prefix + n;
        }
    }

    public static class APIAssert
    {
        public static void IsNotEmpty(string value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            if (value.Length == 0)
                throw new ArgumentException("Value must not be empty");
        }
    }

    public static class ApiServices
    {
        public static class Controller
        {
            public static void GetRobotWareVersion(RsIrc5Controller controller, out uint major, out uint minor)
            {
                major = (uint)controller.RobotWareVersion.Major;
                minor = (uint)controller.RobotWareVersion.Minor;
            }
        }
    }

    /// <summary>New instructions as the host creates them: one disabled argument per parameter of the description.</summary>
    public static class RapidHelper
    {
        public static RsMoveInstruction CreateMoveInstructionPlaceHolder(RsTask task, RsProcessDefinition processDefinition,
            RsProcessTemplate processTemplate, MotionType motionType)
        {
            var instruction = new RsMoveInstruction(processDefinition.GetMoveInstructionDescriptionName(motionType));
            AddArguments(task, instruction);
            return instruction;
        }

        public static RsActionInstruction CreateActionInstructionPlaceHolder(RsTask task, string instructionName, string templateName)
        {
            var instruction = new RsActionInstruction(instructionName);
            AddArguments(task, instruction);
            return instruction;
        }

        private static void AddArguments(RsTask task, RsInstruction instruction)
        {
            RsInstructionDescription description;
            if (!task.InstructionDescriptions.TryGetInstructionDescription(instruction.Name, out description))
                throw new ArgumentException("No instruction description " + instruction.Name);
            foreach (var parameter in description.InstructionParameterGroups.SelectMany(g => g.InstructionParameters))
                instruction.InstructionArguments.Add(new RsInstructionArgument(parameter.Name));
        }
    }

    /// <summary>The host waits on tasks while it pumps its messages; here the wait blocks.</summary>
    public static class PumpingExtensions
    {
        public static void PumpingWait(this Task task)
        {
            task.GetAwaiter().GetResult();
        }

        public static T PumpingResult<T>(this Task<T> task)
        {
            return task.GetAwaiter().GetResult();
        }
    }
}

namespace ApiForRapidSync
{
    public static class RapidSyncExtensions
    {
        public static bool GetConditional(this RsInstructionArgument argument)
        {
            return argument.Conditional;
        }

        public static int[] GetDimensions(this RsGenericDataDeclaration declaration)
        {
            return declaration.Dimensions;
        }
    }
}
