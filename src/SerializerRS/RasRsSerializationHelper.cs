/*
 * Creates an inline robtarget or jointtarget data declaration under a new task-unique name and
 * adds it to the task's data declarations. The caller gets back the same instance that was added.
 * Any other data type is rejected with an exception.
 */
using System;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.RapidSync.SerializerRS
{
    class RasRsSerializationHelper
    {
        public static RsDataDeclaration CreateInlineDataDeclaration(RsTask task, string moduleName, string dataType)
        {
            // The name is requested with the "il_" prefix before the data type is checked, so this
            // call runs even when the type is rejected below.
            string dataName = TaskHelper.CreateUniqueNameInTask(task, "il_", true);
            RsDataDeclaration declaration = null;
            // The comparison ignores case, so "RobTarget" or "ROBTARGET" also select this branch.
            if (string.Compare(dataType, "robtarget", StringComparison.OrdinalIgnoreCase) == 0)
            {
                RsRobTarget r = new RsRobTarget();
                r.IsInline = true;
                declaration = r;
            }
            else if (string.Compare(dataType, "jointtarget", StringComparison.OrdinalIgnoreCase) == 0)
            {
                RsJointTarget r = new RsJointTarget();
                r.IsInline = true;
                declaration = r;
            }
            else
            {
                // This is thrown before any declaration is created or added, so the task's data
                // declarations are left unchanged.
                throw new Exception("Only robtargets and jointtargets can be declared inline");
            }
            declaration.Name = dataName;
            declaration.ModuleName = moduleName;
            // The declaration is always marked local to its module, whichever type was chosen.
            declaration.Local = true;
            task.DataDeclarations.Add(declaration);
            return declaration;
        }
    }
}
