using System;
using System.Collections.Generic;
using System.Linq;

namespace RobotStudio.Services.RapidSync
{
    public class RasInstructionParameter
    {
        public string Name
        {
            get;
            private set;
        }

        public string Datatype
        {
            get;
            set;
        }

        public Int32 Dimensions
        {
            get;
            private set;
        }

        /// <summary>
        /// Name and Dimensions are fixed after construction, while Datatype may still be
        /// reassigned.
        /// </summary>
        public RasInstructionParameter(string dataType, string name, int dimensions)
        {
            Datatype = dataType;
            Name = name;
            Dimensions = dimensions;
        }
    }

    public class RasPathInstruction
    {
        /// <summary>
        /// A Path Instruction is a procedure that can be called from within a path (path caller)
        /// </summary>
        /// <param name="routineName"></param>
        public RasPathInstruction(string routineName)
        {
            // Parameters starts empty so callers can append without a null check.
            Parameters = new List<RasInstructionParameter>();
            RoutineName = routineName;
        }

        public string RoutineName
        {
            get;
            private set;
        }

        public List<RasInstructionParameter> Parameters
        {
            get;
            private set;
        }

        /// <summary>
        /// Indicates that the Path Instruction will call itself from within another Path Instruction
        /// </summary>
        public Boolean IsPathCallInstruction { get; set; }

        /// <summary>
        /// Returns only the routine name, without parameters.
        /// </summary>
        public override string ToString()
        {
            return RoutineName;
        }
    }

}
