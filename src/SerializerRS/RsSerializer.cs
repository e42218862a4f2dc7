/*
 * Builds series objects for a path routine or a single data item. Each call gives new instances
 * the controller, task and path-instruction map passed to the constructor, then initializes them
 * for the requested part. A routine gets both a data series and an instruction series; a data item
 * gets only a data series.
 */
using ABB.Robotics.RobotStudio.Stations;
using ApiForRapidSync;
using System.Collections.Generic;

namespace RobotStudio.Services.RapidSync.SerializerRS
{
    class RsSerializer : IRasSerializer
    {
        private RsIrc5Controller _controllerData = null;
        private RsTask _task = null;
        private IDictionary<string, RasPathInstruction> _pathInstructions = null;

        public RsSerializer(RsIrc5Controller controller, RsTask task, IDictionary<string, RasPathInstruction> instructions)
        {
            _controllerData = controller;
            _task = task;
            _pathInstructions = instructions;
        }

        /// <summary>
        /// Both series are initialized with the same routine id. Init throws ApplicationException
        /// when the task or procedure cannot be found, so no container is returned in that case.
        /// </summary>
        public virtual RasSeriesContainer SerializePath(RasRoutineId routineId)
        {
            RasRsDataSeries dataSeries = new RasRsDataSeries();
            RasRsInstructionSeries instructionSeries = new RasRsInstructionSeries();
            dataSeries.ControllerData = _controllerData;
            dataSeries.Task = _task;
            instructionSeries.ControllerData = _controllerData;
            instructionSeries.Task = _task;
            instructionSeries.PathInstructions = _pathInstructions;
            dataSeries.PathInstructions = _pathInstructions;
            dataSeries.Init(routineId);
            instructionSeries.Init(routineId);

            return new RasSeriesContainer(dataSeries, instructionSeries);
        }

        /// <summary>
        /// Init(RasDataId) does no lookup, so an unknown task or data name is not reported here.
        /// </summary>
        public virtual IRasDataSeries SerializeData(RasDataId rData)
        {
            RasRsDataSeries dataSeries = new RasRsDataSeries();
            dataSeries.ControllerData = _controllerData;
            dataSeries.Task = _task;
            dataSeries.PathInstructions = _pathInstructions;
            dataSeries.Init(rData);

            return dataSeries;
        }
    }
}
