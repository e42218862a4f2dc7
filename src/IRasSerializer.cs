/*
 * Turns a routine into a series container and data into a data series.
 */
namespace RobotStudio.Services.RapidSync
{
	/// <summary>
	///     serializer interface
	/// </summary>
	public interface IRasSerializer
	{
		RasSeriesContainer SerializePath(RasRoutineId routineId);

		IRasDataSeries SerializeData(RasDataId rData);
	}
}
