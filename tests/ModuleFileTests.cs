using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.Services.RapidSync;
using Xunit;

namespace RapidSync.Tests
{
    public class ModuleFileTests
    {
        private static string WriteFile(string text)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mod");
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// The shared main module with two changes: a Path_30 that takes a num parameter is
        /// inserted before Path_20, and Path_20 gets one MoveJ.
        /// </summary>
        private static readonly string Module = DownloadTests.MainModule.Replace("    PROC Path_20()\n", "    PROC Path_30(num n)\n    ENDPROC\n\n    PROC Path_20()\n        MoveJ p10,v500,z50,tool0;\n");

        [Fact]
        public async Task DownloadCreatesEveryProcedureWithoutParameters()
        {
            var station = new Station();
            string file = WriteFile(Module);

            // A null procedure list synchronizes every procedure in the file.
            RapidSyncResult all = await new RapidSyncService().SynchronizeModuleFileAsync(station.Task, file, SyncDirection.DownloadFromRobot, null);

            Assert.True(all.Success);
            // Path_30 has a parameter, so it is left out and the result lists only the two
            // parameterless procedures.
            Assert.Equal(new[] { "Path_10", "Path_20" }, all.SynchronizedPathProcedures.Select(p => p.Name));
            Assert.Contains(all.LogMessages, m => m.Id.Equals(RasLogMessageID.PI_INSERTED));
            var path20 = station.Task.FindPathProcedureFromModuleScope("Path_20", "MainModule");
            Assert.Equal("MoveJ ToPoint=p10 Speed=v500 Zone=z50 Tool=tool0", DownloadTests.Describe(path20));
            Assert.Equal(6, station.Task.FindPathProcedureFromModuleScope("Path_10", "MainModule").Instructions.Count());
            Assert.Contains(station.Task.Targets, t => t.Name == "p20" && t.WorkObject.Name == "wobj1");

            var other = new Station();
            other.Path("Path_20", "MainModule");
            // With a name list only Path_20 is synced, and because the station already has Path_20
            // it is reused rather than added, so the station still has one procedure.
            RapidSyncResult named = await new RapidSyncService().SynchronizeModuleFileAsync(other.Task, file, SyncDirection.DownloadFromRobot, new[] { "Path_20" });
            Assert.Equal(new[] { "Path_20" }, named.SynchronizedPathProcedures.Select(p => p.Name));
            Assert.Single(other.Task.PathProcedures);
            File.Delete(file);
        }

        [Fact]
        public async Task UploadWritesTheStationsProceduresIntoTheFile()
        {
            RsPathProcedure path;
            var station = DownloadTests.StationWithPaths(out path);
            station.Data(new RsRobTarget(), "p20", "MainModule", Station.P20);
            station.Move(path, "MoveL", "p20", "v100", "fine", "tool0");
            // The file's comment and its existing declaration must survive the upload untouched.
            string file = WriteFile("MODULE MainModule\n    ! kept\n    VAR num n:=1;\nENDMODULE\n");

            RapidSyncResult result = await new RapidSyncService().SynchronizeModuleFileAsync(station.Task, file, SyncDirection.UploadToRobot, null);

            Assert.True(result.Success);
            Assert.Equal(new[] { "Path_10", "Path_20" }, result.SynchronizedPathProcedures.Select(p => p.Name));
            // The existing lines stay first, and the robtargets are appended after them followed
            // by a blank line. Each procedure ends with ENDPROC and a blank line, except the last,
            // which is followed directly by ENDMODULE.
            Assert.Equal("MODULE MainModule\n    ! kept\n    VAR num n:=1;\n"
                + "    CONST robtarget p10:=" + Station.P20 + ";\n"
                + "    CONST robtarget p20:=" + Station.P20 + ";\n\n"
                + "    PROC Path_10()\n        MoveJ p10,v500,z50,tool0;\n        MoveL p20,v100,fine,tool0;\n    ENDPROC\n\n"
                + "    PROC Path_20()\n    ENDPROC\nENDMODULE\n", File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void SyncPathProcedureWithAFileIdTakesTheFileBothWays()
        {
            RsPathProcedure path;
            var station = DownloadTests.StationWithPaths(out path);
            string file = WriteFile(DownloadTests.MainModule);
            var service = new RapidSyncService();
            var log = new List<SyncLogMessage>();

            Assert.True(service.SyncPathProcedure(station.Task, "file://" + file + "/Path_10", SyncDirection.DownloadFromRobot, log, null, 0, 1));
            Assert.Equal(6, path.Instructions.Count());
            path.Instructions.Remove(path.Instructions.Last());
            Assert.True(service.SyncPathProcedure(station.Task, "file://" + file + "/Path_10", SyncDirection.FromStation, log, null, 0, 1));

            Assert.Equal(DownloadTests.MainModule.Replace("        SetDO do1,1;\n", ""), File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public async Task SyntaxErrorsAndBadArgumentsAreReported()
        {
            var station = new Station();
            var service = new RapidSyncService();
            string broken = WriteFile("MODULE MainModule\n    PROC Path_10()\n        MoveL p10,,v100;\n        counter := ;\n        MoveL a1 v100,fine,tool0;\n"
                + "        MoveL a1,v100,fine,tool0\n        MoveL a2,v100,fine,tool0;\n    ENDPROC\nENDMODULE\n");

            RapidSyncResult result = await service.SynchronizeModuleFileAsync(station.Task, broken, SyncDirection.DownloadFromRobot, null);

            Assert.False(result.Success);
            Assert.Equal(new[] { "SyntaxError (3,19)-(3,20), Expression expected", "SyntaxError (4,20)-(4,21), Expression expected",
                "SyntaxError (5,18)-(5,22), Unexpected 'v100'", "SyntaxError (7,9)-(7,14), Unexpected 'MoveL'" },
                result.LogMessages.Select(m => m.ToString()));
            // A file with syntax errors fails the sync before anything is created in the station.
            Assert.Empty(station.Task.PathProcedures);

            string file = WriteFile(DownloadTests.MainModule);
            // Misuse throws instead of returning a failed result: an unknown procedure name, a
            // name list combined with upload, or a missing file on upload gives ArgumentException,
            // and a null path gives ArgumentNullException.
            await Assert.ThrowsAsync<ArgumentException>(() => service.SynchronizeModuleFileAsync(station.Task, file, SyncDirection.DownloadFromRobot, new[] { "Path_99" }));
            await Assert.ThrowsAsync<ArgumentException>(() => service.SynchronizeModuleFileAsync(station.Task, file, SyncDirection.UploadToRobot, new[] { "Path_10" }));
            await Assert.ThrowsAsync<ArgumentException>(() => service.SynchronizeModuleFileAsync(station.Task, file + ".missing", SyncDirection.UploadToRobot, null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => service.SynchronizeModuleFileAsync(station.Task, null, SyncDirection.UploadToRobot, null));
            File.Delete(file);
            File.Delete(broken);
        }
    }
}
