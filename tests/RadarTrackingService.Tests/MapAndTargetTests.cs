/*
 * Checks ObjectAnalyticsService on fixed data, with no devices or service running. It covers
 * placing radar objects on the native map and on a custom map with filter areas and crosslines. It
 * also covers choosing which object a PTZ camera follows and the pan, tilt and field of view the
 * camera is aimed with.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.MetadataFormat.Analytics;
using Telvonex.RadarTracker.ObjectAnalysis;
using Telvonex.RadarTracker.Ptz;
using Telvonex.RadarTracker.Radar.Analytics;
using Telvonex.RadarTracker.Tracking;
using Xunit;

namespace RadarTrackingService.Tests
{
    public class MapAndTargetTests
    {
        private static readonly FilterArea Square = new FilterArea
        {
            Id = 1,
            Points = new List<PointF> { new PointF(2, 2), new PointF(6, 2), new PointF(6, 6), new PointF(2, 6) }
        };

        private static FrameData Frame(params (int Id, float X, float Y)[] objects)
        {
            return new FrameData
            {
                Objects = objects.Select(o => new AnalyticsObject(o.Id, new PointF(o.X, o.Y), ClassificationType.Human)).ToList()
            };
        }

        [Fact]
        public void PlacesObjectsOnNativeAndCustomMapWithFilterAreasAndCrosslines()
        {
            var service = new ObjectAnalyticsService();
            var frame = Frame((1, 0, 10), (2, 3, 4));
            var scenarios = new List<Scenario> { new Scenario(5, 2) };
            var radar = new TrackerUnit { MapPosition = new PointF(100, 50), MapRotation = 90 };

            var native = service.GetAnalyticsObjectsToNativeMap(frame, new Map(), scenarios, new List<FilterArea> { Square }).ToList();
            var custom = service.GetAnalyticsObjectsToCustomMap(frame, radar, new Map { Scale = 2 }, scenarios, new List<FilterArea> { Square }).ToList();

            // The native map keeps radar coordinates as they are.
            Assert.Equal(new PointF(0, 10), native[0].Location);
            // On the custom map, a radar rotated 90° turns (x, y) into (y, -x), scales by 2 and
            // adds the radar's position. So (0,10) gives (100+20, 50), and (3,4) gives (100+8,
            // 50-6).
            Assert.Equal(new PointF(120, 50), custom[0].Location);
            Assert.Equal(108, custom[1].Location.X, 3);
            Assert.Equal(44, custom[1].Location.Y, 3);
            Assert.False(native[0].IsExcluded);
            // Object 2 at (3,4) lies in the square and is excluded on both maps, although its
            // custom-map position (108,44) does not lie in it, so the square is tested in radar
            // coordinates.
            Assert.True(native[1].IsExcluded);
            Assert.True(custom[1].IsExcluded);
            Assert.Empty(custom[0].IncludeCrosslineList);
            Assert.Equal(5, custom[1].IncludeCrosslineList.Single().Id);
        }

        [Fact]
        public void ChoosesTargetAndComputesPanTiltAndFieldOfView()
        {
            var service = new ObjectAnalyticsService();
            var camera = new PtzCamera(new TrackerUnit
            {
                MapPosition = new PointF(0, 0),
                MapRotation = 45,
                Height = 10,
                PtzInfo = new PtzInfo { MinFieldOfView = 3, MaxFieldOfView = 60 }
            });
            var parameters = new TrackingParameters { MaxTrackingDistance = 100, ObjectSize = 10 };
            var objects = new List<AnalyticsObject>
            {
                new AnalyticsObject(10, new PointF(0, 30), ClassificationType.Human),
                new AnalyticsObject(11, new PointF(20, 0), ClassificationType.Human),
                new AnalyticsObject(13, new PointF(0, -150), ClassificationType.Human)
            };

            // Object 13 is 150 away, beyond MaxTrackingDistance 100; of the two objects in range,
            // 11 at distance 20 is chosen over 10 at distance 30.
            var ids = service.UpdateTrackingCamera(new Map(), objects, camera, new PtzState(), new List<int>(), parameters, 60);

            Assert.Equal(new[] { 11 }, ids);
            // (20,0) lies 90° clockwise from the map's y axis, which is 45° past the camera's
            // rotation. Tilt is -atan(10/20) for a camera of height 10, and the field of view
            // 2·atan(5/20) fits an object of size 10 at ground distance 20.
            Assert.Equal(45, camera.TargetPan, 3);
            Assert.Equal(-26.565, camera.TargetTilt, 3);
            Assert.Equal(28.072, camera.TargetFov, 3);
            Assert.True(camera.NewTarget);

            camera.NewTarget = false;
            objects.Add(new AnalyticsObject(14, new PointF(1, 1), ClassificationType.Human));
            // Object 14 is nearer, but the current target 11 is kept and NewTarget stays false.
            Assert.Equal(new[] { 11 }, service.UpdateTrackingCamera(new Map(), objects, camera, new PtzState(), new List<int>(), parameters, 60));
            Assert.False(camera.NewTarget);

            // Ids in the list passed are not chosen, so 10 is taken, and its bearing of 0° gives a
            // pan of -45°.
            Assert.Equal(new[] { 10 }, service.UpdateTrackingCamera(new Map(), objects, camera, new PtzState(), new List<int> { 11, 14 }, parameters, 60));
            Assert.Equal(-45, camera.TargetPan, 3);
            Assert.True(camera.NewTarget);

            // With every object in range skipped and 13 out of range, nothing is chosen and the
            // camera's tracking list is emptied.
            Assert.Empty(service.UpdateTrackingCamera(new Map(), objects, camera, new PtzState(), new List<int> { 10, 11, 14 }, parameters, 60));
            Assert.Empty(camera.TrackingObjectsIdList);
        }

        [Fact]
        public void FieldOfViewIsKeptWithinTheCameraLimits()
        {
            var service = new ObjectAnalyticsService();
            var camera = new PtzCamera(new TrackerUnit { Height = 1, PtzInfo = new PtzInfo { MinFieldOfView = 3, MaxFieldOfView = 60 } });
            var parameters = new TrackingParameters { MaxTrackingDistance = 2000, ObjectSize = 10 };

            // At ground distance 1, 2·atan(5/1) is about 157°, so the field of view is held at the
            // 60° maximum.
            service.UpdateTrackingCamera(new Map(), new List<AnalyticsObject> { new AnalyticsObject(1, new PointF(0, 1), ClassificationType.Human) },
                camera, new PtzState(), new List<int>(), parameters, 60);
            Assert.Equal(60, camera.TargetFov, 6);

            // At distance 1000, 2·atan(5/1000) is about 0.57°, so the field of view is raised to
            // the 3° minimum.
            service.UpdateTrackingCamera(new Map(), new List<AnalyticsObject> { new AnalyticsObject(2, new PointF(0, 1000), ClassificationType.Human) },
                camera, new PtzState(), new List<int>(), parameters, 60);
            Assert.Equal(3, camera.TargetFov, 6);
        }
    }
}
