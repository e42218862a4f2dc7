// Stand-in for the robot controller connection: each task's RAPID modules are texts kept in
// memory, every task starting with the system module (SystemModule.mod beside this file); the
// mastership runs the action it is given; file transfer writes local files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RobotStudio.Services.RobApi
{
    public enum RobMastershipResource
    {
        Edit
    }

    public class RobControllerConnection
    {
        public RobControllerConnection()
        {
            Rapid = new RobRapid();
            Mastership = new RobMastership();
            FileTransfer = new RobFileTransfer();
        }

        public RobRapid Rapid { get; private set; }
        public RobMastership Mastership { get; private set; }
        public RobFileTransfer FileTransfer { get; private set; }
    }

    public class RobRapid
    {
        private readonly Dictionary<string, Dictionary<string, string>> _tasks =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        private Dictionary<string, string> Modules(string taskName)
        {
            Dictionary<string, string> modules;
            if (!_tasks.TryGetValue(taskName, out modules))
            {
                modules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (var reader = new StreamReader(typeof(RobRapid).Assembly.GetManifestResourceStream("SystemModule.mod")))
                    modules.Add("BASE", reader.ReadToEnd());
                _tasks.Add(taskName, modules);
            }
            return modules;
        }

        public IEnumerable<string> GetModuleNames(string taskName)
        {
            return Modules(taskName).Keys.ToList();
        }

        /// <summary>The module's text, or null when the task has no such module.</summary>
        public string GetModuleText(string taskName, string moduleName)
        {
            string text;
            return Modules(taskName).TryGetValue(moduleName, out text) ? text : null;
        }

        public Task SetModuleText(string taskName, string moduleName, string text)
        {
            Modules(taskName)[moduleName] = text;
            return Task.CompletedTask;
        }
    }

    public class RobMastership
    {
        public Task ExecuteWithResourceAsync(RobMastershipResource resource, Func<Task> action)
        {
            return action();
        }
    }

    public class RobFileTransfer
    {
        /// <summary>Writes the text to the file item, here a local path.</summary>
        public Task PutText(string path, string text)
        {
            File.WriteAllText(path, text);
            return Task.CompletedTask;
        }
    }
}
