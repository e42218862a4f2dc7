using System;
using System.Collections.Generic;
using System.IO;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.Services.RapidSync;
using Xunit;

namespace RapidSync.Tests
{
    public class SyncDataTests
    {
        /// <summary>
        /// The unrelated VAR n must be kept by every sync.
        /// </summary>
        private const string MainModule = "MODULE MainModule\n    VAR num n:=1;\nENDMODULE\n";

        [Fact]
        public void FromStationDeclaresThenReplacesOnlyTheValueInModuleAndFile()
        {
            var station = new Station();
            station.SetModule("MainModule", MainModule);
            var p30 = station.Data(new RsRobTarget(), "p30", "MainModule", Station.P10, RapidStorageType.PERS);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mod");
            File.WriteAllText(file, MainModule);
            var service = new RapidSyncService();
            var log = new List<SyncLogMessage>();
            // The expected text after the first sync has the new declaration inserted just before
            // ENDMODULE, after n.
            string declared = MainModule.Replace("ENDMODULE", "    PERS robtarget p30:=" + Station.P10 + ";\nENDMODULE");

            service.SyncData(station.Task, "MainModule/p30", SyncDirection.FromStation, log);
            service.SyncData(station.Task, "file://" + file + "/p30", SyncDirection.FromStation, log);

            Assert.Equal(declared, station.Module("MainModule"));
            Assert.Equal(declared, File.ReadAllText(file));
            // After the initial expression changes, the next sync rewrites only the value in both
            // module and file.
            p30.SetInitialExpression(Station.P20);
            service.SyncData(station.Task, "MainModule/p30", SyncDirection.FromStation, log);
            service.SyncData(station.Task, "file://" + file + "/p30", SyncDirection.FromStation, log);
            Assert.Equal(declared.Replace(Station.P10, Station.P20), station.Module("MainModule"));
            Assert.Equal(declared.Replace(Station.P10, Station.P20), File.ReadAllText(file));
            DateTime written = File.GetLastWriteTimeUtc(file);
            service.SyncData(station.Task, "MainModule/p30", SyncDirection.FromStation, log);
            service.SyncData(station.Task, "file://" + file + "/p30", SyncDirection.FromStation, log);
            Assert.Equal(declared.Replace(Station.P10, Station.P20), station.Module("MainModule"));
            // The third sync has nothing to change, so the file's write time stays the same, which
            // shows the file was not rewritten.
            Assert.Equal(written, File.GetLastWriteTimeUtc(file));
            Assert.DoesNotContain(log, m => m.IsError);
            File.Delete(file);
        }

        [Fact]
        public void DownloadSetsChangedValuesAndCreatesMissingDeclarations()
        {
            var station = new Station();
            station.Data(new RsRobTarget(), "p30", "MainModule", Station.P20);
            string module = "MODULE MainModule\n"
                + "    CONST robtarget p30:=" + Station.P10 + ";\n"
                + "    CONST jointtarget j30:=" + DownloadTests.J10 + ";\n"
                + "    PERS tooldata t30:=" + DownloadTests.Tool1 + ";\n"
                + "    LOCAL PERS wobjdata w30:=" + DownloadTests.Wobj1 + ";\n"
                + "    VAR num n30{3}:=[1,2,3];\n"
                + "ENDMODULE\n";
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mod");
            // The station's p30 holds P20 while the module holds P10, and the file copy differs
            // from the module only in n30's values.
            File.WriteAllText(file, module.Replace("[1,2,3]", "[4,5,6]"));
            station.SetModule("MainModule", module);
            var service = new RapidSyncService();
            var log = new List<SyncLogMessage>();

            foreach (string name in new[] { "p30", "j30", "t30", "w30", "n30" })
                service.SyncData(station.Task, "MainModule/" + name, SyncDirection.DownloadFromRobot, log);

            var task = station.Task;
            // The existing p30 takes the module's value, and each missing declaration is created
            // with the station type matching its data type.
            Assert.Equal(Station.P10, task.FindDataDeclarationFromModuleScope("p30", "MainModule").GetInitialExpression());
            Assert.IsType<RsJointTarget>(task.FindDataDeclarationFromModuleScope("j30", "MainModule"));
            Assert.IsType<RsToolData>(task.FindDataDeclarationFromModuleScope("t30", "MainModule"));
            var w30 = Assert.IsType<RsWorkObject>(task.FindDataDeclarationFromModuleScope("w30", "MainModule"));
            Assert.True(w30.Local);
            Assert.Equal(DownloadTests.Wobj1, w30.GetInitialExpression());
            // A num array becomes a generic declaration that keeps its VAR storage, its dimension
            // of 3 and its value.
            var n30 = Assert.IsType<RsGenericDataDeclaration>(task.FindDataDeclarationFromModuleScope("n30", "MainModule"));
            Assert.Equal("num", n30.DataType);
            Assert.Equal(RapidStorageType.VAR, n30.StorageType);
            Assert.Equal(3, ApiForRapidSync.RapidSyncExtensions.GetDimensions(n30)[0]);
            Assert.Equal("[1,2,3]", n30.GetInitialExpression());

            service.SyncData(task, "file://" + file + "/n30", SyncDirection.DownloadFromRobot, log);
            service.SyncData(task, "OtherModule/n30", SyncDirection.DownloadFromRobot, null);
            // After the file sync and the sync with an OtherModule id and a null log, n30 holds
            // the file's [4,5,6].
            Assert.Equal("[4,5,6]", n30.GetInitialExpression());
            Assert.DoesNotContain(log, m => m.IsError);
            File.Delete(file);
        }

        [Fact]
        public void ArraysAndMalformedIdsAreRefused()
        {
            var station = new Station();
            string module = "MODULE MainModule\n    PERS robtarget p30{2}:=[" + Station.P10 + "," + Station.P20 + "];\nENDMODULE\n";
            station.SetModule("MainModule", module);
            station.Data(new RsRobTarget(), "p30", "MainModule", Station.P10, RapidStorageType.PERS);
            var service = new RapidSyncService();
            var log = new List<SyncLogMessage>();

            service.SyncData(station.Task, "MainModule/p30", SyncDirection.FromStation, log);

            // A declaration that the module holds as an array is logged as DATA_ARRAY and the
            // module text is left unchanged.
            Assert.Contains(log, m => m.Id.Equals(RasLogMessageID.DATA_ARRAY));
            Assert.Equal(module, station.Module("MainModule"));
            // An id with no module or file part throws ArgumentException.
            Assert.Throws<ArgumentException>(() => service.SyncData(station.Task, "p30", SyncDirection.FromStation, log));
        }
    }
}
