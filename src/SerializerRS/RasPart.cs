/*
 * Identifies one program part by a kind tag, plus a settable instruction number, data id and
 * routine id that are not checked against the kind.
 */
using System;

namespace RobotStudio.Services.RapidSync.SerializerRS
{
    class RasPart
    {
        public enum PartType
        {
            Routine = 0,
            Instruction = 1,
            Data = 2
        }

        public PartType Type { get; set; }

        public int Instruction { get; set; }

        public RasDataId Data { get; set; }


        public RasRoutineId RoutineId { get; set; }
    }
}
