using System;
using System.IO;
using RapidSync.Example;
using Xunit;

namespace RapidSync.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void TheExampleCopiesTheSampleProceduresIntoTheTarget()
        {
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mod");
            File.Copy("../../../../example/Target.mod", target);

            Assert.Equal(0, Program.Main(new[] { "../../../../example/Sample.mod", target }).Result);

            string text = File.ReadAllText(target);
            Assert.Contains("PROC main()", text);
            Assert.Contains("    PROC Path_10()\n        MoveAbsJ home,v1000,fine,tool0;", text);
            Assert.Contains("    CONST jointtarget home:=", text);
            Assert.Equal(2, Program.Main(new string[0]).Result);
            Assert.Equal(1, Program.Main(new[] { target + ".missing", target }).Result);
            File.Delete(target);
        }
    }
}
