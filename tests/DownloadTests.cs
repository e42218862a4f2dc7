/*
 * Tests syncing a RAPID path procedure from the controller into the station and back. Each test
 * builds a Station, sets MainModule text on the controller side, then calls
 * RapidSyncService.SyncPathProcedure or SerializeRapidProcedure. It then checks the station's
 * instructions, declarations, targets and log. The shared constants serve as both input and
 * expected output: MainModule is downloaded and must come back unchanged on upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Stations;
using RapidSync.Example;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RapidSync;
using Xunit;

namespace RapidSync.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// RAPID literals embedded in MainModule and compared verbatim with the initial expressions
        /// the download stores. Literal appears only inline as a move target, never as a
        /// declaration.
        /// </summary>
        internal const string Literal = "[[700,0,300],[0,0,1,0],[0,0,0,0],[9E9,9E9,9E9,9E9,9E9,9E9]]";
        internal const string Tool1 = "[TRUE,[[0,0,100],[1,0,0,0]],[1,[0,0,50],[1,0,0,0],0,0,0]]";
        internal const string Wobj1 = "[FALSE,TRUE,\"\",[[100,0,0],[1,0,0,0]],[[0,0,0],[1,0,0,0]]]";
        internal const string J10 = "[[0,0,0,0,30,0],[9E9,9E9,9E9,9E9,9E9,9E9]]";

        /// <summary>
        /// Controller text for the round trip: five declarations, then Path_10 with a named move, a
        /// move with the optional \WObj argument, a move to an inline literal, a call of Path_20, a
        /// joint move and an action instruction. Its exact spacing matters, because the upload in
        /// the first test must reproduce it character for character.
        /// </summary>
        internal const string MainModule = @"MODULE MainModule
    CONST robtarget p10:=" + Station.P10 + @";
    CONST robtarget p20:=" + Station.P20 + @";
    PERS tooldata tool1:=" + Tool1 + @";
    PERS wobjdata wobj1:=" + Wobj1 + @";
    CONST jointtarget j10:=" + J10 + @";

    PROC Path_10()
        MoveL p10,v100,z10,tool0;
        MoveJ p20,v200,fine,tool1\WObj:=wobj1;
        MoveL " + Literal + @",v100,z10,tool0;
        Path_20;
        MoveAbsJ j10,v100,fine,tool0;
        SetDO do1,1;
    ENDPROC

    PROC Path_20()
    ENDPROC
ENDMODULE
";

        /// <summary>The path's instructions as "Name Arg=value ...", one a line.</summary>
        internal static string Describe(RsPathProcedure path)
        {
            // Each instruction becomes one line in HostStation's format, e.g. "MoveL ToPoint=p10
            // Speed=v100 Zone=z10 Tool=tool0"; a path call is just its name.
            return string.Join("\n", path.Instructions.Select(HostStation.Describe));
        }

        /// <summary>
        /// Seeds p10 with P20's value and gives Path_10 a single MoveJ, so tests can tell whether a
        /// download overwrote them: the first test expects P10 and six new instructions, the error
        /// test expects the MoveJ to survive.
        /// </summary>
        internal static Station StationWithPaths(out RsPathProcedure path)
        {
            var station = new Station();
            station.Data(new RsRobTarget(), "p10", "MainModule", Station.P20);
            path = station.Path("Path_10", "MainModule");
            station.Move(path, "MoveJ", "p10", "v500", "z50", "tool0");
            station.Path("Path_20", "MainModule");
            return station;
        }

        [Fact]
        public void DownloadBuildsTheProcedureDataAndTargetsInTheStation()
        {
            RsPathProcedure path;
            var station = StationWithPaths(out path);
            station.SetModule("MainModule", MainModule);
            var log = new List<SyncLogMessage>();
            var service = new RapidSyncService();

            // The download replaces Path_10's single MoveJ with the six controller instructions
            // and brings in the declarations they reference.
            Assert.True(service.SyncPathProcedure(station.Task, "MainModule/Path_10", SyncDirection.DownloadFromRobot, log, null, 0, 1));

            Assert.DoesNotContain(log, m => m.IsError);
            var task = station.Task;
            // The literal target of the third move becomes one inline robtarget named with the il_
            // prefix, holding the literal as its expression; Single also proves only one was made.
            var inline = task.DataDeclarations.OfType<RsRobTarget>().Single(r => r.IsInline);
            Assert.StartsWith("il_", inline.Name);
            Assert.Equal(Literal, inline.GetInitialExpression());
            Assert.Equal(string.Join("\n",
                "MoveL ToPoint=p10 Speed=v100 Zone=z10 Tool=tool0",
                "MoveJ ToPoint=p20 Speed=v200 Zone=fine Tool=tool1 WObj=wobj1",
                "MoveL ToPoint=" + inline.Name + " Speed=v100 Zone=z10 Tool=tool0",
                "Path_20",
                "MoveAbsJ ToJointPos=j10 Speed=v100 Zone=fine Tool=tool0",
                "SetDO Signal=do1 Value=1"), Describe(path));
            // p10 was seeded with P20's value, so this shows the controller's value wins over the
            // station's.
            Assert.Equal(Station.P10, task.FindDataDeclarationFromModuleScope("p10", "MainModule").GetInitialExpression());
            Assert.Equal(Station.P20, ((RsRobTarget)task.FindDataDeclarationFromModuleScope("p20", "MainModule")).GetInitialExpression());
            Assert.Equal(Tool1, ((RsToolData)task.FindDataDeclarationFromModuleScope("tool1", "MainModule")).GetInitialExpression());
            Assert.Equal(Wobj1, ((RsWorkObject)task.FindDataDeclarationFromModuleScope("wobj1", "MainModule")).GetInitialExpression());
            Assert.Equal(J10, ((RsJointTarget)task.FindDataDeclarationFromModuleScope("j10", "MainModule")).GetInitialExpression());
            // Each robtarget gets a target in the work object its move used: p10, moved without
            // \WObj, lands in wobj0, p20 in wobj1, and the inline target is named after its
            // declaration.
            Assert.Contains(task.Targets, t => t.RobTarget.Name == "p10" && t.WorkObject.Name == "wobj0");
            Assert.Contains(task.Targets, t => t.RobTarget.Name == "p20" && t.WorkObject.Name == "wobj1");
            Assert.Contains(task.Targets, t => t.RobTarget == inline && t.Name == inline.Name);

            // Uploading right after the download must rebuild the module text exactly, so
            // downloading and uploading are inverse for this text.
            Assert.True(service.SyncPathProcedure(task, "MainModule/Path_10", SyncDirection.FromStation, log, null, 0, 1));
            Assert.Equal(MainModule, station.Module("MainModule"));

            // A second download of the same text must change nothing: the same instructions and no
            // duplicated declarations or targets.
            string before = Describe(path);
            int declarations = task.DataDeclarations.Count(), targets = task.Targets.Count();
            Assert.True(service.SyncPathProcedure(task, "MainModule/Path_10", SyncDirection.DownloadFromRobot, log, null, 0, 1));
            Assert.Equal(before, Describe(path));
            Assert.Equal(declarations, task.DataDeclarations.Count());
            Assert.Equal(targets, task.Targets.Count());
        }

        [Fact]
        public void LiteralsOfOtherTypesThanTheTargetStayArgumentValues()
        {
            RsPathProcedure path;
            var station = StationWithPaths(out path);
            // Speed and \WObj here take literals of other types than the target's; they must stay
            // verbatim in the arguments, and no il_ declaration may appear.
            string module = "MODULE MainModule\n    CONST jointtarget j10:=" + J10 + ";\n\n    PROC Path_10()\n"
                + "        MoveL p10,[100,500,5000,1000],z10,tool0\\WObj:=" + Wobj1 + ";\n"
                + "        MoveAbsJ j10,[200,500,5000,1000],fine,tool0;\n    ENDPROC\nENDMODULE\n";
            station.SetModule("MainModule", module);
            var service = new RapidSyncService();
            var log = new List<SyncLogMessage>();

            Assert.True(service.SyncPathProcedure(station.Task, "MainModule/Path_10", SyncDirection.DownloadFromRobot, log, null, 0, 1));

            Assert.Equal("MoveL ToPoint=p10 Speed=[100,500,5000,1000] Zone=z10 Tool=tool0 WObj=" + Wobj1 + "\n"
                + "MoveAbsJ ToJointPos=j10 Speed=[200,500,5000,1000] Zone=fine Tool=tool0", Describe(path));
            Assert.DoesNotContain(station.Task.DataDeclarations, d => d.Name.StartsWith("il_"));
        }

        [Fact]
        public async Task SerializeRapidProcedureGivesTheSentencesOfTheRapidSide()
        {
            // This station has no Path_10: serializing reads the procedure straight from the
            // controller text through a task context for T_ROB1, and no sync runs.
            var station = new Station();
            station.Path("Path_20", "MainModule");
            station.SetModule("MainModule", MainModule);
            var context = ControllerSymbolManager.GetTaskContext(station.Connection, "T_ROB1");

            using (var op = new RapidSyncOperation(context, SyncDirection.DownloadFromRobot))
            {
                // Each sentence lists bracketed tokens: the instruction name, then each argument
                // as name and value. Optional arguments such as \WObj carry their own token type,
                // and the call of Path_20 is a PathCall token.
                RasSeriesContainer series = RapidSyncService.SerializeRapidProcedure(op, station.Task, "MainModule", "Path_10");

                var instructions = await series.InstructionSeries.GetSentencesAsync();
                Assert.Equal(new[]
                {
                    "[MoveL],[ToPoint,p10],[Speed,v100],[Zone,z10],[Tool,tool0]",
                    "[MoveJ],[ToPoint,p20],[Speed,v200],[Zone,fine],[Tool,tool1],[WObj,wobj1]",
                    "[MoveL],[ToPoint," + Literal + "],[Speed,v100],[Zone,z10],[Tool,tool0]",
                    "[Path_20]",
                    "[MoveAbsJ],[ToJointPos,j10],[Speed,v100],[Zone,fine],[Tool,tool0]",
                    "[SetDO],[Signal,do1],[Value,1]"
                }, instructions.Select(s => s.ToString()));
                Assert.Equal(RasToken.TokenType.PathCall, instructions[3].Tokens[0].Type);
                Assert.Equal(RasToken.TokenType.OptionalArgument, instructions[1].Tokens[5].Type);
                // Argument kinds of the first MoveL as asserted: p10 and tool0 are atName, v100
                // and z10 atOther, while the literal in the third instruction is atLiteral.
                Assert.Equal(new[] { RasToken.ArgumentType.atName, RasToken.ArgumentType.atOther, RasToken.ArgumentType.atOther, RasToken.ArgumentType.atName },
                    instructions[0].Tokens.Skip(1).Select(t => t.ArgType));
                Assert.Equal(RasToken.ArgumentType.atLiteral, instructions[2].Tokens[1].ArgType);
                // The data series lists MainModule's five declarations in their order. Each gives
                // name, type, storage, bracketed value, and a GLOBAL scope naming the task and
                // module.
                Assert.Equal(new[]
                {
                    "[p10],[robtarget],[CONST]," + "[" + Station.P10 + "],[GLOBAL,T_ROB1,MainModule]",
                    "[p20],[robtarget],[CONST]," + "[" + Station.P20 + "],[GLOBAL,T_ROB1,MainModule]",
                    "[tool1],[tooldata],[PERS]," + "[" + Tool1 + "],[GLOBAL,T_ROB1,MainModule]",
                    "[wobj1],[wobjdata],[PERS]," + "[" + Wobj1 + "],[GLOBAL,T_ROB1,MainModule]",
                    "[j10],[jointtarget],[CONST]," + "[" + J10 + "],[GLOBAL,T_ROB1,MainModule]"
                }, (await series.DataSeries.GetSentencesAsync()).Select(s => s.ToString()));
            }
        }

        [Fact]
        public void DownloadErrorsEndTheSyncWithTheirMessage()
        {
            RsPathProcedure path;
            var station = StationWithPaths(out path);
            // A second Path_10 in OtherModule, a module the controller lacks because only
            // MainModule text is set.
            station.Path("Path_10", "OtherModule");
            station.SetModule("MainModule", MainModule.Replace("PROC Path_10()", "PROC Path_11()"));
            var service = new RapidSyncService();

            var log = new List<SyncLogMessage>();
            // A missing module fails with MODULE_NOT_EXIST; the next call shows a null log is
            // accepted and still gives false instead of throwing.
            Assert.False(service.SyncPathProcedure(station.Task, "OtherModule/Path_10", SyncDirection.DownloadFromRobot, log, null, 0, 1));
            Assert.Contains(log, m => m.Id.Equals(RasLogMessageID.MODULE_NOT_EXIST));
            Assert.False(service.SyncPathProcedure(station.Task, "OtherModule/Path_10", SyncDirection.DownloadFromRobot, null, null, 0, 1));

            log.Clear();
            // MainModule now declares Path_11 instead, so Path_10 is missing; the failed download
            // must leave the station's MoveJ untouched.
            Assert.False(service.SyncPathProcedure(station.Task, "MainModule/Path_10", SyncDirection.DownloadFromRobot, log, null, 0, 1));
            Assert.Contains(log, m => m.Id.Equals(RasLogMessageID.ROUTINE_NOT_EXIST));
            Assert.Equal("MoveJ ToPoint=p10 Speed=v500 Zone=z50 Tool=tool0", Describe(path));

            // A url without a module part is refused with ArgumentException instead of a false
            // result.
            Assert.Throws<ArgumentException>(() => service.SyncPathProcedure(station.Task, "Path_10", SyncDirection.DownloadFromRobot, log, null, 0, 1));
        }
    }
}
