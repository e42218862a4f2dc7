/*
 * A test station built on the example host's HostStation, adding helpers that create path
 * procedures and move instructions in its task and that read or replace module text through its
 * connection's RAPID. P10 and P20 are robtarget value strings used both as declaration values and
 * in expected module text.
 */
using System;
using System.Linq;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RapidSync.Example;

namespace RapidSync.Tests
{
    /// <summary>The example host's station with the helpers the tests build paths and modules with.</summary>
    internal class Station : HostStation
    {
        public const string P10 = "[[500,0,400],[0,0,1,0],[1,0,1,0],[9E9,9E9,9E9,9E9,9E9,9E9]]";
        public const string P20 = "[[600,100,400],[0,0,1,0],[0,0,1,0],[9E9,9E9,9E9,9E9,9E9,9E9]]";

        /// <summary>
        /// A null robotWare is passed straight on to HostStation.
        /// </summary>
        public Station(Version robotWare = null) : base(robotWare)
        {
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
            // Picks the first process definition whose move names include the name, takes that
            // name's motion type, and builds the placeholder from the definition's first process
            // template.
            var definition = Task.ProcessDefinitions.First(p => p.MoveInstructionDescriptionNames.ContainsValue(name));
            var motion = definition.MoveInstructionDescriptionNames.First(m => m.Value == name).Key;
            var move = RapidHelper.CreateMoveInstructionPlaceHolder(Task, definition, definition.ProcessTemplates[0], motion);
            for (int i = 0; i < values.Length; i++)
            {
                // Values fill the arguments in order, and a null value leaves that argument
                // disabled.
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
            // CRLF is turned into LF so module text compares equal to the "\n"-based expected
            // strings.
            Connection.Rapid.SetModuleText(Task.Name, name, text.Replace("\r\n", "\n"));
        }
    }
}
