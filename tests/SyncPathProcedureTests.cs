/*
 * Checks that syncing a station path into RAPID adds the procedure and its robtarget declarations
 * to an existing module, with no error messages and progress reported in order and ending at 1. It
 * then checks that a second sync, after one target's value changes, rewrites only that value.
 */
using System.Collections.Generic;
using System.Linq;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.Services.RapidSync;
using Xunit;

namespace RapidSync.Tests
{
    public class SyncPathProcedureTests
    {
        /// <summary>
        /// Starting module text, in which main already calls Path_10 but nothing declares Path_10.
        /// </summary>
        private const string MainModule = @"MODULE MainModule
    VAR num counter:=0;

    PROC main()
        counter := counter + 1;
        Path_10;
    ENDPROC
ENDMODULE
";

        [Fact]
        public void FromStationWritesTheProcedureAndItsDataThenOnlyTheChangedValue()
        {
            var station = new Station();
            station.SetModule("MainModule", MainModule);
            // The p20 handle is kept so that its value can be changed before the second sync.
            var p20 = station.Data(new RsRobTarget(), "p20", "MainModule", Station.P20);
            station.Data(new RsRobTarget(), "p10", "MainModule", Station.P10);
            var path = station.Path("Path_10", "MainModule");
            station.Move(path, "MoveL", "p10", "v100", "z10", "tool0");
            station.Move(path, "MoveJ", "p20", "v200", "fine", "tool0");
            var log = new List<SyncLogMessage>();
            var progress = new List<double>();

            bool ok = new RapidSyncService().SyncPathProcedure(station.Task, "MainModule/Path_10", SyncDirection.FromStation, log, progress.Add, 0, 1);

            Assert.True(ok);
            Assert.DoesNotContain(log, m => m.IsError);
            // Progress must not decrease; the sorted copy has to equal the list as reported.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(1, progress.Last());
            string text = station.Module("MainModule");
            Assert.Equal(@"MODULE MainModule
    VAR num counter:=0;
    CONST robtarget p10:=" + Station.P10 + @";
    CONST robtarget p20:=" + Station.P20 + @";

    PROC main()
        counter := counter + 1;
        Path_10;
    ENDPROC

    PROC Path_10()
        MoveL p10,v100,z10,tool0;
        MoveJ p20,v200,fine,tool0;
    ENDPROC
ENDMODULE
", text);

            string moved = Station.P20.Replace("[600,100,400]", "[650,100,400]");
            p20.SetInitialExpression(moved);
            // The second sync passes a null progress callback, which must be accepted.
            Assert.True(new RapidSyncService().SyncPathProcedure(station.Task, "MainModule/Path_10", SyncDirection.FromStation, log, null, 0, 1));
            // Apart from the new p20 value, the module text must be the same as after the first
            // sync.
            Assert.Equal(text.Replace(Station.P20, moved), station.Module("MainModule"));
        }
    }
}
