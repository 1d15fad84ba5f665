/*
 * Decides whether a tracked analytics object passes the tracking settings' filters.
 * IsIncludedScenarios accepts an object that lies in an included zone or has triggered an included
 * crossline, and IsIncludedClassType maps its classification onto the object-class filter set.
 * Null settings or a disabled filter accepts the object for class and zone checks. In
 * single-scenario mode both the zone and the crossline checks narrow to the configured scenario's
 * id.
 */
using System.Linq;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarTracker.MetadataFormat.Analytics;
using Telvonex.RadarTracker.ObjectAnalysis;
using Telvonex.RadarTracker.Tracking;

namespace Telvonex.RadarService.ControlGroup.Extensions
{
    internal static class AnalyticsExtensions
    {
        internal static bool IsIncludedScenarios(
            this AnalyticsObject analyticsObject,
            TrackingSettings settings)
        {
            // The zone check runs first and returns true whenever scenarios are off, so the
            // crossline check only decides the result when scenario filtering is on and no zone
            // matched.
            return IsIncludedZone(analyticsObject, settings) ||
                   IsIncludedCrosslineScenario(analyticsObject, settings);
        }

        internal static bool IsIncludedClassType(
            this AnalyticsObject analyticsObject,
            TrackingSettings settings)
        {
            if (settings == null || !settings.UseObjectClassFilters)
            {
                return true;
            }
            
            switch (analyticsObject.Type)
            {
                case ClassificationType.Human:
                    return settings.ObjectClassFilterSet.Any(t => t == ObjectClassFilter.Human);
                case ClassificationType.Vehicle:
                    return settings.ObjectClassFilterSet.Any(t => t == ObjectClassFilter.Vehicle);
                // Any classification other than Human or Vehicle counts as Rest, and an empty
                // filter set rejects every type.
                default: 
                    return settings.ObjectClassFilterSet.Any(t => t == ObjectClassFilter.Rest);
            }
        }

        private static bool IsIncludedZone(this AnalyticsObject analyticsObject, TrackingSettings settings)
        {
            if (settings == null || !settings.UseScenario)
            {
                return true;
            }

            if (!settings.OnlyOneScenario)
            {
                // Membership in any included zone of any scenario is enough here, and an empty
                // zone list rejects the object.
                return analyticsObject.IncludeZoneIdList.Any();
            }

            // Logged on every call while single-scenario mode is on.
            Log.Info("Only one scenario active now.");
            return analyticsObject.IncludeZoneIdList.Any(id => id == settings.Scenario.Id);
        }

        private static bool IsIncludedCrosslineScenario(
            this AnalyticsObject analyticsObject, 
            TrackingSettings settings)
        {
            if (settings == null || !settings.UseScenario)
            {
                return analyticsObject.IncludeCrosslineList.Any(
                    crossLine => crossLine.HasBeenTriggered(analyticsObject.ObjectId));
            }

            if (settings.OnlyOneScenario)
            {
                return analyticsObject.IncludeCrosslineList.Any(
                    crossLine => crossLine.CorrectScenarioAndFrame(settings.Scenario.Id, analyticsObject.ObjectId));
            }

            return analyticsObject.IncludeCrosslineList.Any(
                crossLine => crossLine.HasBeenTriggered(analyticsObject.ObjectId));
        }
    }
}
