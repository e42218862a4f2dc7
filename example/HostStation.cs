/*
 * Builds an in-memory station for the example host: one IRC5 controller with task T_ROB1, move and
 * action instruction descriptions, two process definitions, and the BASE data wobj0 and tool0. The
 * constructor wires all of this before any synchronization runs. Move and Process are factories
 * for the descriptions and process definitions, and Data registers declarations on the task.
 * Describe and Print then write the task's path procedures, data and targets to the console, so
 * the result of a sync can be inspected.
 */
using System;
using System.Linq;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.Services.RobApi;

namespace RapidSync.Example
{
    /// <summary>
    /// The host's part: a station with one controller (task T_ROB1) on the stand-in connection,
    /// the move and action instructions it describes with their process definitions, and the
    /// data every task has.
    /// </summary>
    public class HostStation
    {
        /// <summary>
        /// The same connection object is wrapped into the controller's RsControllerConnection in
        /// the constructor, so the controller and anyone holding this field share one connection.
        /// </summary>
        public readonly RobControllerConnection Connection = new RobControllerConnection();
        /// <summary>
        /// The task handed to the sync service; the constructor attaches it to the controller and
        /// fills its descriptions and data.
        /// </summary>
        public readonly RsTask Task = new RsTask("T_ROB1");

        /// <summary>
        /// A null robotWare gives version 6.15.
        /// </summary>
        public HostStation(Version robotWare = null)
        {
            var controller = new RsIrc5Controller("IRB1200", robotWare ?? new Version(6, 15), new RsControllerConnection(Connection));
            controller.Tasks.Add(Task);
            // MoveL and MoveJ take a robtarget marked ToPoint, while MoveAbsJ takes a jointtarget
            // marked JointTarget; the other parameters come from Move.
            Task.InstructionDescriptions.Add(Move("MoveL", MotionType.Linear, "ToPoint", "robtarget", RsPointType.ToPoint));
            Task.InstructionDescriptions.Add(Move("MoveJ", MotionType.Joint, "ToPoint", "robtarget", RsPointType.ToPoint));
            Task.InstructionDescriptions.Add(Move("MoveAbsJ", MotionType.Joint, "ToJointPos", "jointtarget", RsPointType.JointTarget));
            var setDo = new RsActionInstructionDescription("SetDO");
            // Signal and Value each sit in their own required group, and the description has one
            // template named Default, so a placeholder for SetDO gets exactly two arguments.
            setDo.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter("Signal", "signaldo")));
            setDo.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter("Value", "dionum")));
            setDo.InstructionTemplates.Add(new RsInstructionTemplate("Default"));
            Task.InstructionDescriptions.Add(setDo);
            // Process takes pairs of motion type and instruction name: Default maps Linear to
            // MoveL and Joint to MoveJ, while AbsJ maps only Joint to MoveAbsJ.
            Task.ProcessDefinitions.Add(Process("Default", MotionType.Linear, "MoveL", MotionType.Joint, "MoveJ"));
            Task.ProcessDefinitions.Add(Process("AbsJ", MotionType.Joint, "MoveAbsJ"));
            // wobj0 and tool0 are PERS in BASE with synchronization off, and RapidSeriesBuilder
            // also never builds data sentences for these two names.
            Data(new RsWorkObject(), "wobj0", "BASE", "[FALSE,TRUE,\"\",[[0,0,0],[1,0,0,0]],[[0,0,0],[1,0,0,0]]]", RapidStorageType.PERS, false);
            Data(new RsToolData(), "tool0", "BASE", "[TRUE,[[0,0,0],[1,0,0,0]],[0.001,[0,0,0.001],[1,0,0,0],0,0,0]]", RapidStorageType.PERS, false);
        }

        /// <summary>
        /// Each parameter gets its own group, in the order point, Speed, Zone, Tool, then the
        /// optional WObj; Zone is marked as a fly-by point.
        /// </summary>
        private static RsMoveInstructionDescription Move(string name, MotionType motion, string point, string pointType, RsPointType kind)
        {
            var description = new RsMoveInstructionDescription(name, motion);
            description.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter(point, pointType) { PointType = kind }));
            description.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter("Speed", "speeddata")));
            description.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter("Zone", "zonedata") { PointType = RsPointType.FlyByPoint }));
            description.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter("Tool", "tooldata")));
            description.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter("WObj", "wobjdata") { Optional = true }));
            return description;
        }

        /// <summary>
        /// The arguments alternate between a MotionType and an instruction name, e.g.
        /// Process("AbsJ", MotionType.Joint, "MoveAbsJ") runs the loop once with i = 0. An odd
        /// count runs past the end at i + 1, and a wrong type throws InvalidCastException on the
        /// cast.
        /// </summary>
        private static RsProcessDefinition Process(string name, params object[] motionsAndNames)
        {
            var definition = new RsProcessDefinition(name);
            var template = new RsProcessTemplate(name);
            for (int i = 0; i < motionsAndNames.Length; i += 2)
            {
                // The indexers overwrite, so naming a motion type twice keeps the last name; each
                // motion type also gets an instruction template named after the process.
                definition.MoveInstructionDescriptionNames[(MotionType)motionsAndNames[i]] = (string)motionsAndNames[i + 1];
                template.Templates[(MotionType)motionsAndNames[i]] = new RsInstructionTemplate(name);
            }
            definition.ProcessTemplates.Add(template);
            return definition;
        }

        /// <summary>
        /// Defaults give a synchronized CONST. The generic return hands back the concrete
        /// declaration type, so callers can keep configuring it after it has been added to the
        /// task.
        /// </summary>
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

        /// <summary>An instruction as "Name Arg=value ..." with its enabled arguments.</summary>
        public static string Describe(RsInstruction instruction)
        {
            // Disabled arguments are left out, e.g. a MoveL with enabled ToPoint=p10 and
            // Speed=v100 and a disabled WObj prints "MoveL ToPoint=p10 Speed=v100".
            return string.Join(" ", new[] { instruction.Name }.Concat(
                instruction.InstructionArguments.Where(a => a.Enabled).Select(a => a.Name + "=" + a.Value)));
        }

        /// <summary>
        /// Prints path procedures with their instructions indented four spaces, then all data
        /// declarations, then all targets, each group in task order.
        /// </summary>
        public void Print()
        {
            foreach (var path in Task.PathProcedures)
            {
                Console.WriteLine("PROC " + path.ModuleName + "/" + path.Name + (path.Local ? " (local)" : ""));
                foreach (var instruction in path.Instructions)
                    Console.WriteLine("    " + Describe(instruction));
            }
            // Each data line shows storage type, data type and the initial expression as the
            // declaration now holds it, so values changed by a download show up here.
            foreach (var data in Task.DataDeclarations)
                Console.WriteLine("DATA " + data.ModuleName + "/" + data.Name + ": " + data.StorageType + " " + data.DataType + " := " + data.GetInitialExpression());
            foreach (var target in Task.Targets)
                Console.WriteLine("TARGET " + target.Name + " in " + target.WorkObject.Name);
        }
    }
}
