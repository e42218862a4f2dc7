/*
 * Pairs the data series and the instruction series of one routine; SyncRoutineAsync picks master
 * and target from the station and RAPID containers.
 */
namespace RobotStudio.Services.RapidSync
{
    public class RasSeriesContainer
    {
        public IRasDataSeries DataSeries { get; private set; }
        public IRasInstructionSeries InstructionSeries { get; private set; }
        public RasSeriesContainer(IRasDataSeries dataSeries, IRasInstructionSeries instructionSeries)
        {
            DataSeries = dataSeries;
            InstructionSeries = instructionSeries;
        }
    }
}
