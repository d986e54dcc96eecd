using Alvefen.Contracts;
using Alvefen.Overlay.Map;
using Alvefen.Overlay.Utils;
using Xunit;

namespace Alvefen.Tests.Overlay.Map;

public class MapTests
{
    static readonly OverlayCalibrationDto Calibration =
        new(new OverlayCalPointDto(0.2, 0.1, 1000, 2000), new OverlayCalPointDto(0.8, 0.9, 61000, 82000));

    static AldaDexMapDefinition Verified() =>
        new(AldaDexMapDefinition.VerifiedReference.A, AldaDexMapDefinition.VerifiedReference.B);

    [Fact]
    public async Task Server_pois_land_on_the_map_where_the_server_drew_them()
    {
        var api = new ApiStub().On("GET /api/v1/me/overlay/map", """
            {"liveMapEnabled":true,"allowed":true,
             "calibration":{"a":{"u":0.2,"v":0.1,"worldX":1000,"worldY":2000},"b":{"u":0.8,"v":0.9,"worldX":61000,"worldY":82000}},
             "categories":[{"id":"Water","name":"Water","color":"#3366ff"},{"id":" ","name":"","color":"#000"}],
             "pois":[
               {"id":"lake","name":"Lake","categoryId":"water","points":[{"x":0.5,"y":0.5}]},
               {"id":"road","name":"Road","color":"#ff0000","categoryId":"water","points":[{"x":0.3,"y":0.3},{"x":0.4,"y":0.6}]},
               {"id":"zone","name":"Zone","points":[{"x":0.1,"y":0.1},{"x":0.9,"y":0.1},{"x":0.5,"y":0.8}]},
               {"id":"none","name":"Nothing","points":[]}]}
            """);
        var map = (await api.Client().GetOverlayMapAsync(CancellationToken.None)).Value!;

        var pois = OverlayPoiProjector.Project(map);
        Assert.Equal(["lake", "road", "zone"], pois.Select(p => p.Id));
        Assert.Equal([ProjectedPoiKind.Point, ProjectedPoiKind.Line, ProjectedPoiKind.Polygon], pois.Select(p => p.Kind));
        Assert.Equal(["#3366ff", "#ff0000", "#34d399"], pois.Select(p => p.Color));

        var definition = Verified();
        Assert.True(definition.Apply(map.Calibration));
        var (x, y) = definition.ProjectToPercent(pois[0].WorldPoints[0].x, pois[0].WorldPoints[0].y);
        Assert.Equal(50, x, 6);
        Assert.Equal(50, y, 6);
        var corner = pois[2].WorldPoints[1];
        Assert.Equal((90.0, 10.0), (Math.Round(definition.ProjectToPercent(corner.x, corner.y).X, 6), Math.Round(definition.ProjectToPercent(corner.x, corner.y).Y, 6)));
    }

    [Fact]
    public void Projector_takes_points_outside_the_grid_as_central_map_coordinates_and_drops_uncalibrated_ones()
    {
        var pois = new List<OverlayPoiDto>
        {
            new("far", "Far", null, null, null, null, [new(5000, -7000), new(0.5, 0.5)]),
        };

        var withCalibration = OverlayPoiProjector.Project(new OverlayMapDto(true, true, Calibration, pois, []));
        Assert.Equal([(-7000.0, 5000.0), (42000.0, 31000.0)], withCalibration[0].WorldPoints.Select(p => (Math.Round(p.x, 6), Math.Round(p.y, 6))));

        var uncalibrated = OverlayPoiProjector.Project(new OverlayMapDto(true, true, null, pois, []));
        Assert.Equal([(-7000.0, 5000.0)], uncalibrated[0].WorldPoints);
        Assert.Equal(ProjectedPoiKind.Point, uncalibrated[0].Kind);

        var flat = new OverlayCalibrationDto(new(0.5, 0.1, 0, 0), new(0.5, 0.9, 10, 10));
        Assert.Empty(OverlayPoiProjector.Project(new OverlayMapDto(true, true, flat, [pois[0] with { Points = [new(0.5, 0.5)] }], [])));
        Assert.Equal((2.0, 1.0), AldaDexWorldCoords.FromCentralOverlay(1, 2));
    }

    [Fact]
    public void Map_definition_converts_both_ways_and_keeps_a_usable_calibration()
    {
        var def = Verified();
        var a = def.A;
        Assert.Equal((a.U, a.V), def.RawWorldToNormalized(a.WorldX, a.WorldY));
        var (rx, ry) = def.NormalizedToRawWorld(0.25, 0.75);
        var (u, v) = def.RawWorldToNormalized(rx, ry);
        Assert.Equal(0.25, u, 9);
        Assert.Equal(0.75, v, 9);
        var bounds = def.WorldBounds();
        Assert.True(bounds.MinX < bounds.MaxX && bounds.MinY < bounds.MaxY);
        Assert.Equal("verified-default", def.CalibrationSource);

        Assert.False(def.Apply(null));
        Assert.False(def.Apply(new(new(0.2, 0.1, 1000, 2000), new(0.8, 0.9, 1000, 82000))));   // same world X
        Assert.False(def.Apply(new(new(0.2, 0.1, 1000, 2000), new(0.8, double.NaN, 61000, 82000))));
        Assert.Equal(a, def.A);

        Assert.True(def.Apply(Calibration));
        Assert.Equal("aldadex-live", def.CalibrationSource);
        Assert.False(def.Apply(Calibration));                                                    // nothing changed

        Assert.Throws<ArgumentException>(() => new AldaDexMapDefinition(a, a with { WorldX = a.WorldX + 1 }));
    }

    [Theory]
    [InlineData(0, 90)]
    [InlineData(90, 180)]
    [InlineData(200, 290)]
    public void Screen_heading_turns_the_yaw_a_quarter_and_stays_in_range(double yaw, double heading) =>
        Assert.Equal(heading, Verified().ScreenHeadingFromYaw(yaw), 0);

    [Theory]
    [InlineData(Math.PI / 2, 90)]       // radians
    [InlineData(-90, 270)]              // beyond 2π: degrees
    [InlineData(double.NaN, 0)]
    public void MapYaw_reads_radians_or_degrees_into_a_compass_bearing(double yaw, double degrees)
    {
        Assert.Equal(degrees, MapYaw.YawToDegrees(yaw), 9);
        Assert.Equal(330, MapYaw.NormalizeDegrees(-30));
    }

    [Fact]
    public void Viewport_zooms_around_the_cursor_and_keeps_the_map_covering_the_view()
    {
        var vp = new MapViewport(400, 300);
        Assert.True(vp.Wheel(100, 80, 120));
        Assert.Equal(1.18, vp.Zoom, 9);
        Assert.Equal(100, (100 - vp.OffsetX) / vp.Zoom, 9);   // the point under the cursor stays put
        Assert.Equal(80, (80 - vp.OffsetY) / vp.Zoom, 9);

        Assert.True(vp.ZoomAt(0, 0, 99));
        Assert.Equal(3.2, vp.Zoom);
        Assert.False(vp.Wheel(0, 0, 120));                     // already at the limit
        Assert.True(vp.Wheel(0, 0, -120));

        vp.CenterOn(0, 0);                                     // would leave the map: clamped to its edge
        Assert.Equal((0.0, 0.0), (vp.OffsetX, vp.OffsetY));
        vp.CenterOn(400, 300);
        Assert.Equal((400 - 400 * vp.Zoom, 300 - 300 * vp.Zoom), (vp.OffsetX, vp.OffsetY));

        vp.Reset(9);
        vp.SetLimits(1.2, 1.0);
        Assert.Equal((1.2, 1.2, 1.2), (vp.MinZoom, vp.MaxZoom, vp.Zoom));
    }

    [Fact]
    public void CenterOn_zooms_in_from_the_full_map_and_centres_the_point()
    {
        var vp = new MapViewport(400, 300);
        vp.CenterOn(200, 150);
        Assert.Equal((2.0, -200.0, -150.0), (vp.Zoom, vp.OffsetX, vp.OffsetY));
    }

    [Fact]
    public void A_press_turns_into_a_drag_past_the_threshold_and_pans_only_when_zoomed_in()
    {
        var vp = new MapViewport(400, 300);
        Assert.False(vp.DragTo(50, 50));                       // no press
        vp.BeginPress(10, 10);
        Assert.False(vp.DragTo(12, 11));
        Assert.False(vp.IsDragging);
        Assert.False(vp.DragTo(40, 10));                       // a drag, but nothing to pan at 100 %
        Assert.True(vp.EndPress());

        vp.ZoomAt(0, 0, 2);
        vp.BeginPress(100, 100);
        Assert.True(vp.DragTo(80, 70));
        Assert.Equal((-20.0, -30.0), (vp.OffsetX, vp.OffsetY));
        Assert.True(vp.DragTo(-1000, 90));
        Assert.Equal((-400.0, -10.0), (vp.OffsetX, vp.OffsetY));
        Assert.True(vp.EndPress());
        Assert.False(vp.EndPress());
    }

    [Fact]
    public void Minimap_marker_glides_to_new_samples_and_settles()
    {
        var m = new MiniMapMotion();
        Assert.Equal(MiniMapSampleKind.First, m.AddSample(0, 0, 90, 0, 50));
        Assert.Equal(MiniMapSampleKind.Unchanged, m.AddSample(0.0005, 0, 90.001, 0.1, 50));

        Assert.Equal(MiniMapSampleKind.Interpolating, m.AddSample(10, 0, 90, 0.2, 50));
        Assert.Equal((0.0, 10.0), (m.DisplayedX, m.AuthoritativeX));
        Assert.Equal(0.41, m.ChangeIntervalSeconds, 9);
        Assert.True(m.Advance(0.26));                          // half-way in time, eased ahead
        Assert.Equal(7.5, m.DisplayedX, 9);
        Assert.True(m.IsAnimating(0.26));
        m.Advance(0.5);
        Assert.Equal((10.0, 0.0), (m.DisplayedX, m.DistanceToAuthoritative));
        Assert.False(m.IsAnimating(0.5));
        Assert.False(m.Advance(0.6));
    }

    [Fact]
    public void Minimap_turns_the_short_way_round_and_drops_a_lost_heading()
    {
        var m = new MiniMapMotion();
        m.AddSample(0, 0, 350, 0, 0);
        Assert.Equal(MiniMapSampleKind.Interpolating, m.AddSample(0, 0, 370, 0.5, 0));   // 10°: 20° clockwise
        m.Advance(0.56);
        Assert.Equal(5, m.DisplayedYaw!.Value, 9);

        Assert.Equal(MiniMapSampleKind.Interpolating, m.AddSample(0, 0, null, 1, 0));
        Assert.Null(m.DisplayedYaw);
        Assert.Null(m.AuthoritativeYaw);
    }

    [Fact]
    public void Minimap_snaps_after_a_long_gap_or_a_teleport_and_ignores_broken_samples()
    {
        var m = new MiniMapMotion();
        Assert.Equal(MiniMapSampleKind.Ignored, m.AddSample(double.NaN, 0, null, 0, 50));
        Assert.False(m.HasPosition);

        m.AddSample(0, 0, null, 0, 50);
        Assert.Equal(MiniMapSampleKind.Snapped, m.AddSample(100, 0, null, 0.5, 50));
        Assert.Equal(100, m.DisplayedX);
        Assert.Equal(MiniMapSampleKind.Snapped, m.AddSample(101, 0, null, 5, 50));
        Assert.Equal(101, m.DisplayedX);

        m.Reset();
        Assert.Equal(MiniMapSampleKind.First, m.AddSample(3, 3, null, 6, 50));
        Assert.Equal(MiniMapMotion.DefaultIntervalSeconds, m.ChangeIntervalSeconds);
    }

    [Fact]
    public void Trail_adds_nodes_every_few_metres_and_starts_a_new_segment_after_a_jump_or_a_pause()
    {
        var t = new PositionTracker();
        Assert.Equal(new SampleOutcome(false, true, true), t.AddSample(0, 0, 0, 0));
        Assert.Equal(new SampleOutcome(true, false, false), t.AddSample(0.5, 0, 0, 1));      // half a centimetre
        Assert.Equal(new SampleOutcome(false, false, false), t.AddSample(300, 0, 0, 2));     // 3 m
        Assert.Equal(new SampleOutcome(false, false, true), t.AddSample(1300, 0, 0, 3));     // 10 m
        Assert.Equal(new SampleOutcome(false, true, true), t.AddSample(40000, 0, 0, 4));     // teleport
        Assert.Equal(new SampleOutcome(false, true, true), t.AddSample(40100, 0, 0, 1000));  // long pause

        Assert.Equal([[(0.0, 0.0), (1300.0, 0.0)], [(40000.0, 0.0)], [(40100.0, 0.0)]], t.Segments);

        t.ClearTrail();
        t.AddSample(41100, 0, 0, 1001);
        Assert.Equal([[(41100.0, 0.0)]], t.Segments);
    }

    [Fact]
    public void Heading_needs_a_recent_move_of_twenty_metres()
    {
        var t = new PositionTracker();
        Assert.Null(t.Heading(0));
        Assert.Null(t.BearingTo(1, 1));
        t.AddSample(0, 0, 0, 0);
        t.AddSample(0, 1000, 0, 1);                                   // 10 m
        Assert.Null(t.Heading(2));
        t.AddSample(0, 4000, 0, 2);                                   // 30 m
        Assert.Equal(PositionTracker.BearingDeg(0, 1000, 0, 4000), t.Heading(3));
        Assert.Null(t.Heading(700));

        var (bearing, distance) = t.BearingTo(0, -6000)!.Value;
        Assert.Equal((270.0, 100.0), (bearing, distance));
    }
}
