/*
 * Turns a frame of radar data into analytics objects for the group's map, filtered by the given
 * scenarios and filter areas, by delegating to the object analytics service. UpdateConfiguration
 * swaps the group, and each HandleEvents call reads whichever group is current then.
 */
using System.Collections.Generic;
using System.Linq;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.MetadataFormat.Analytics;
using Telvonex.RadarTracker.Radar.Analytics;
using Telvonex.RadarTracker.ObjectAnalysis;
using Telvonex.RadarTracker.Tracking;

namespace Telvonex.RadarService.Radar
{
  using ControlGroup = Telvonex.RadarTracker.Configuration.ControlGroup;

  internal sealed class RadarAnalyticsDataService : IRadarAnalyticsDataService
  {
    private readonly IObjectAnalyticsService objectAnalyticsService;
    private ControlGroup controlGroup;

    public RadarAnalyticsDataService(ControlGroup group, IObjectAnalyticsService analyticsService)
    {
      controlGroup = group;
      objectAnalyticsService = analyticsService;
    }

    /// <inheritdoc />
    public void UpdateConfiguration(ControlGroup group)
    {
      controlGroup = group;
    }
    
    /// <inheritdoc />
    public IEnumerable<AnalyticsObject> HandleEvents(FrameData frameData, IList<Scenario> scenarios, IList<FilterArea> filterAreas)
    {
      // Null filter areas give an empty sequence without calling the analytics service.
      if (filterAreas == null)
      {
        return Enumerable.Empty<AnalyticsObject>();
      }

      if (controlGroup.IsNativeMap)
      {
        return objectAnalyticsService.GetAnalyticsObjectsToNativeMap(
          frameData, controlGroup.Map, scenarios, filterAreas);
      }

      // A custom map uses the group's first radar, so RadarList must not be empty, since First
      // throws on an empty list.
      return objectAnalyticsService.GetAnalyticsObjectsToCustomMap(
        frameData, controlGroup.RadarList.First(), controlGroup.Map, scenarios, filterAreas);
    }
  }
}
