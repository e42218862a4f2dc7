/*
 * Declares a data series that adds two operations on a robtarget map to the base sentence series.
 */
using System.Collections.Generic;

namespace RobotStudio.Services.RapidSync
{
    /// <summary>
    /// Data series interface.
    /// </summary>
    public interface IRasDataSeries : IRasSeries
    {
        void EnsureRobTargetData(Dictionary<object, object> robTargetMap);

        void InitRobtargetScopeChangedMap(Dictionary<object, object> robTargetMap);
    }
}
