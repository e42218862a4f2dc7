using System;
using System.Linq;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;

namespace RapidSync.Tests
{
    /// <summary>Builds a station the way the host does: a controller with task T_ROB1 on a stand-in connection.</summary>
    internal class Station
    {
        public const string P10 = "[[500,0,400],[0,0,1,0],[1,0,1,0],[9E9,9E9,9E9,9E9,9E9,9E9]]";
        public const string P20 = "[[600,100,400],[0,0,1,0],[0,0,1,0],[9E9,9E9,9E9,9E9,9E9,9E9]]";

        public readonly RobControllerConnection Connection = new RobControllerConnection();
        public readonly RsTask Task = new RsTask("T_ROB1");

        public Station(Version robotWare = null)
        {
            var controller = new RsIrc5Controller("IRB1200", robotWare ?? new Version(6, 15), new RsControllerConnection(Connection));
            controller.Tasks.Add(Task);
            Task.InstructionDescriptions.Add(Move("MoveL", MotionType.Linear, "ToPoint", "robtarget", RsPointType.ToPoint));
            Task.InstructionDescriptions.Add(Move("MoveJ", MotionType.Joint, "ToPoint", "robtarget", RsPointType.ToPoint));
            Task.InstructionDescriptions.Add(Move("MoveAbsJ", MotionType.Joint, "ToJointPos", "jointtarget", RsPointType.JointTarget));
            var setDo = new RsActionInstructionDescription("SetDO");
            setDo.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter("Signal", "signaldo")));
            setDo.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter("Value", "dionum")));
            setDo.InstructionTemplates.Add(new RsInstructionTemplate("Default"));
            Task.InstructionDescriptions.Add(setDo);
            Task.ProcessDefinitions.Add(Process("Default", MotionType.Linear, "MoveL", MotionType.Joint, "MoveJ"));
            Task.ProcessDefinitions.Add(Process("AbsJ", MotionType.Joint, "MoveAbsJ"));
            Data(new RsWorkObject(), "wobj0", "BASE", "[FALSE,TRUE,\"\",[[0,0,0],[1,0,0,0]],[[0,0,0],[1,0,0,0]]]", RapidStorageType.PERS, false);
            Data(new RsToolData(), "tool0", "BASE", "[TRUE,[[0,0,0],[1,0,0,0]],[0.001,[0,0,0.001],[1,0,0,0],0,0,0]]", RapidStorageType.PERS, false);
        }

        private static RsMoveInstructionDescription Move(string name, MotionType motion, string point, string pointType, RsPointType kind)
        {
            var d = new RsMoveInstructionDescription(name, motion);
            d.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter(point, pointType) { PointType = kind }));
            d.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter("Speed", "speeddata")));
            d.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter("Zone", "zonedata") { PointType = RsPointType.FlyByPoint }));
            d.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter("Tool", "tooldata")));
            d.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter("WObj", "wobjdata") { Optional = true }));
            return d;
        }

        private static RsProcessDefinition Process(string name, params object[] motionAndNames)
        {
            var definition = new RsProcessDefinition(name);
            var template = new RsProcessTemplate(name);
            for (int i = 0; i < motionAndNames.Length; i += 2)
            {
                definition.MoveInstructionDescriptionNames[(MotionType)motionAndNames[i]] = (string)motionAndNames[i + 1];
                template.Templates[(MotionType)motionAndNames[i]] = new RsInstructionTemplate(name);
            }
            definition.ProcessTemplates.Add(template);
            return definition;
        }

        public T Data<T>(T declaration, string name, string module, string value, RapidStorageType storage = RapidStorageType.CONST, bool synchronize = true) where T : RsDataDeclaration
        {
            declaration.Name = name;
            declaration.ModuleName = module;
            declaration.StorageType = storage;
            declaration.Synchronize = synchronize;
            declaration.SetInitialExpression(value);
            Task.DataDeclarations.Add(declaration);
            return declaration;
        }

        public RsPathProcedure Path(string name, string module)
        {
            var path = new RsPathProcedure(name) { ModuleName = module };
            Task.PathProcedures.Add(path);
            return path;
        }

        /// <summary>Adds a move instruction with its arguments given in the description's order.</summary>
        public RsMoveInstruction Move(RsPathProcedure path, string name, params string[] values)
        {
            var definition = Task.ProcessDefinitions.First(p => p.MoveInstructionDescriptionNames.ContainsValue(name));
            var motion = definition.MoveInstructionDescriptionNames.First(m => m.Value == name).Key;
            var move = RapidHelper.CreateMoveInstructionPlaceHolder(Task, definition, definition.ProcessTemplates[0], motion);
            for (int i = 0; i < values.Length; i++)
            {
                move.InstructionArguments[i].Value = values[i];
                move.InstructionArguments[i].Enabled = values[i] != null;
            }
            path.Instructions.Add(move);
            return move;
        }

        public string Module(string name)
        {
            return Connection.Rapid.GetModuleText(Task.Name, name);
        }

        public void SetModule(string name, string text)
        {
            Connection.Rapid.SetModuleText(Task.Name, name, text.Replace("\r\n", "\n"));
        }
    }
}
