/*
 * Tests for RapidSyncOperation, which batches several syncs against one task context and writes
 * module text only in CommitModuleChangesAsync, and for the list of synchronizable path
 * instructions. Operations are built on the test station's T_ROB1 context or on an isolated
 * file-backed context. After a commit or a dispose the operation throws InvalidOperationException
 * on further syncs, and disposing without a commit leaves the module text as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RapidSync;
using Xunit;

namespace RapidSync.Tests
{
    public class OperationTests
    {
        private const string MainModule = "MODULE MainModule\nENDMODULE\n";

        [Fact]
        public void SynchronizablePathInstructionsKeepPointToolAndWorkObjectParametersAndAddPathCalls()
        {
            var station = new Station();
            // A lowercase "movel" description is added, yet the list still shows MoveL only once.
            station.Task.InstructionDescriptions.Add(new RsMoveInstructionDescription("movel", MotionType.Linear));
            var wait = new RsActionInstructionDescription("WaitTime");
            wait.InstructionParameterGroups.Add(new RsInstructionParameterGroup(new RsInstructionParameter("Time", "num") { SyncReferencedData = true }, new RsInstructionParameter("InPos", "switch")));
            station.Task.InstructionDescriptions.Add(wait);
            station.Path("Path_10", "MainModule");
            station.Path("SetDO", "MainModule");

            var instructions = RapidSyncService.GetSynchronizablePathInstructions(station.Task);

            // The SetDO procedure shares its name with the SetDO instruction, and only Path_10 is
            // reported as a path call.
            Assert.Equal(new[] { "MoveL", "MoveJ", "MoveAbsJ", "SetDO", "WaitTime", "Path_10" }, instructions.Select(i => i.RoutineName));
            Assert.Equal(new[] { "Zone", "Tool", "WObj" }, instructions[0].Parameters.Select(p => p.Name));
            Assert.Empty(instructions[3].Parameters);
            // WaitTime keeps only Time, the parameter flagged SyncReferencedData; the InPos switch
            // is dropped, and SetDO keeps no parameters at all.
            Assert.Equal(new[] { "Time" }, instructions[4].Parameters.Select(p => p.Name));
            Assert.Equal(new[] { "Path_10" }, instructions.Where(i => i.IsPathCallInstruction).Select(i => i.RoutineName));
        }

        private static Station StationWithTwoPaths()
        {
            var station = new Station();
            // The module starts empty, so anything written by a commit is visible in its text.
            station.SetModule("MainModule", MainModule);
            station.Data(new RsRobTarget(), "p10", "MainModule", Station.P10);
            station.Data(new RsRobTarget(), "p20", "MainModule", Station.P20);
            station.Move(station.Path("Path_10", "MainModule"), "MoveL", "p10", "v100", "z10", "tool0");
            station.Move(station.Path("Path_20", "MainModule"), "MoveJ", "p20", "v200", "fine", "tool0");
            return station;
        }

        private static RapidSyncOperation Operation(Station station, SyncDirection direction = SyncDirection.FromStation)
        {
            // FromStation is the default direction; the context is the station connection's T_ROB1
            // task.
            return new RapidSyncOperation(ControllerSymbolManager.GetTaskContext(station.Connection, "T_ROB1"), direction);
        }

        [Fact]
        public async Task NamesLongerThanTheControllersLimitAbortTheSync()
        {
            // A 5.61 controller rejects the long module name used below.
            var station = new Station(new Version(5, 61));
            string longName = "Module_with_a_long_name";
            station.Path("Path_10", longName);
            var log = new List<SyncLogMessage>();

            using (var op = Operation(station))
            {
                Assert.False(await op.SyncPathProcedureAsync(station.Task, longName + "/Path_10", log, null, 0, 1));
                // The second call passes a null log and must still fail without throwing.
                Assert.False(await op.SyncPathProcedureAsync(station.Task, longName + "/Path_10", null, null, 0, 1));
            }

            // Only the first call logs, and it logs SYNC_ABORTED and IDENTIFIER_TOO_LONG once
            // each; sorting by id makes the comparison independent of logging order. The too-long
            // message names the module.
            Assert.Equal(new[] { RasLogMessageID.SYNC_ABORTED, RasLogMessageID.IDENTIFIER_TOO_LONG }, log.Select(m => (RasLogMessageID)m.Id).OrderBy(id => id));
            Assert.Equal(longName, log.Single(m => m.Id.Equals(RasLogMessageID.IDENTIFIER_TOO_LONG)).Strings[0]);
        }

        [Fact]
        public async Task SeveralSyncsAreWrittenByOneCommitAndNotWithoutIt()
        {
            var station = StationWithTwoPaths();
            var log = new List<SyncLogMessage>();

            using (var op = Operation(station))
            {
                Assert.True(await op.SyncPathProcedureAsync(station.Task, "MainModule/Path_10", log, null, 0, 1));
                Assert.True(await op.SyncPathProcedureAsync(station.Task, "MainModule/Path_20", log, null, 0, 1));
                // Both syncs succeed, but the module is unchanged until the commit.
                Assert.Equal(MainModule, station.Module("MainModule"));
                await op.CommitModuleChangesAsync();
                await Assert.ThrowsAsync<InvalidOperationException>(() => op.SyncPathProcedureAsync(station.Task, "MainModule/Path_10", log, null, 0, 1));
            }

            // One commit writes both procedures, with the declarations first and a blank line
            // before each PROC.
            Assert.Equal("MODULE MainModule\n    CONST robtarget p10:=" + Station.P10 + ";\n"
                + "    CONST robtarget p20:=" + Station.P20 + ";\n\n"
                + "    PROC Path_10()\n        MoveL p10,v100,z10,tool0;\n    ENDPROC\n\n"
                + "    PROC Path_20()\n        MoveJ p20,v200,fine,tool0;\n    ENDPROC\nENDMODULE\n", station.Module("MainModule"));
        }

        [Fact]
        public async Task AModuleFileThatCannotBeWrittenFailsTheCommit()
        {
            var station = StationWithTwoPaths();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mod");
            File.WriteAllText(file, MainModule);
            // This context reads and writes the given file instead of the controller module.
            var context = IsolatedRapidTaskContext.GetRapidTaskContext(station.Connection, ControllerSymbolManager.GetTaskContext(station.Connection, "T_ROB1"), file);
            await context.OpenDocumentFromControllerFileItem(file);

            using (var op = new RapidSyncOperation(context, SyncDirection.FromStation))
            {
                Assert.True(await op.SyncPathProcedureAsync(station.Task, "MainModule/Path_10", new List<SyncLogMessage>(), null, 0, 1));
                File.Delete(file);
                // Replacing the file with a directory of the same name makes the commit's write
                // fail with UnauthorizedAccessException.
                Directory.CreateDirectory(file);
                await Assert.ThrowsAsync<UnauthorizedAccessException>(() => op.CommitModuleChangesAsync());
            }
            Directory.Delete(file);
        }

        [Fact]
        public async Task DisposedOperationsWriteNothingAndRefuseSyncs()
        {
            var station = StationWithTwoPaths();
            var log = new List<SyncLogMessage>();
            var op = Operation(station);

            Assert.True(await op.SyncPathProcedureAsync(station.Task, "MainModule/Path_10", log, null, 0, 1));
            // An unknown procedure throws ApplicationException instead of returning false.
            await Assert.ThrowsAsync<ApplicationException>(() => op.SyncPathProcedureAsync(station.Task, "MainModule/Path_99", log, null, 0, 1));
            op.Dispose();

            // The earlier successful sync is discarded because the operation was disposed without
            // a commit.
            Assert.Equal(MainModule, station.Module("MainModule"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => op.SyncPathProcedureAsync(station.Task, "MainModule/Path_10", log, null, 0, 1));
        }
    }
}
