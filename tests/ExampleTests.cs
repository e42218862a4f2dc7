/*
 * Runs the example program end to end on a temporary copy of the example target module. It checks
 * that the procedures and data appear in the written file, and it checks the exit codes: 0 on
 * success, 2 with no arguments and 1 when the sample file is missing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RapidSync.Example;
using Xunit;

namespace RapidSync.Tests
{
    public class ExampleTests
    {
        [Fact]
        public async Task TheExampleCopiesTheSampleProceduresIntoTheTarget()
        {
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mod");
            // The relative path climbs four directories from the test working directory to the
            // example folder.
            File.Copy("../../../../example/Target.mod", target);

            Assert.Equal(0, await Program.Main(new[] { "../../../../example/Sample.mod", target }));

            string text = File.ReadAllText(target);
            Assert.Contains("PROC main()", text);
            Assert.Contains("    PROC Path_10()\n        MoveAbsJ home,v1000,fine,tool0;", text);
            Assert.Contains("    CONST jointtarget home:=", text);
            Assert.Equal(2, await Program.Main(new string[0]));
            Assert.Equal(1, await Program.Main(new[] { target + ".missing", target }));
            File.Delete(target);
        }
    }
}
