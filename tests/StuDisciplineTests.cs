/*
 * Exercises the head-movement pipeline end to end against a synthetic ONNX model that boxes
 * whatever bright square a frame holds. Frames builds those frames either as raw BGR bytes for
 * ProcessFrame and HeadDetector or as Skia bitmaps for Predict. The engine tests keep a square
 * still, then move it, then hold it still again, checking track ids, WARNING then CLEAR events and
 * normalised boxes. The rule tests feed HungarianAlgorithm, ByteTracker and MovementAnalyzer
 * hand-built costs, detections and track boxes. Both classes share the "StuDiscipline" collection,
 * so xUnit runs them one after the other rather than in parallel.
 */
using System.Reflection;
using AIAbstractions;
using Plugin.StuDiscipline;
using Plugin.StuDiscipline.ByteTrack;
using Plugin.StuDiscipline.Models;
using SkiaSharp;

namespace Tests;

public static class Frames
{
    /// <summary>A dark BGR frame with a bright square at (x, y); stride may be wider than width x 3.</summary>
    public static byte[] Bgr(int w, int h, int x, int y, int side, int stride = 0)
    {
        // With the default stride a 320-wide frame has 960 bytes per row. A wider stride leaves
        // padding at the end of each row, and that padding stays 0 because the fill below covers
        // only w * 3 bytes.
        if (stride == 0) stride = w * 3;
        var data = new byte[stride * h];
        for (int r = 0; r < h; r++)
            for (int c = 0; c < w * 3; c++)
                data[r * stride + c] = 20;
        // The square is not clipped, so x + side must not exceed w and y + side must not exceed h.
        // Otherwise the writes spill into the next row or run past the array.
        for (int r = y; r < y + side; r++)
            for (int c = x; c < x + side; c++)
                data[r * stride + c * 3] = data[r * stride + c * 3 + 1] = data[r * stride + c * 3 + 2] = 250;
        return data;
    }

    public static SKBitmap Bitmap(int w, int h, int x, int y, int side)
    {
        // The background is the same grey 20 as Bgr, and both 250 and white exceed the head
        // model's brightness threshold of 200. Both builders therefore give the model the same
        // picture for the same arguments.
        var bmp = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(new SKColor(20, 20, 20));
        // A side of 0 skips the square and yields a frame with nothing bright in it.
        if (side > 0) canvas.DrawRect(SKRect.Create(x, y, side, side), new SKPaint { Color = SKColors.White });
        return bmp;
    }
}

[Collection("StuDiscipline")]
public class StuDisciplineEngineTests
{
    /// <summary>
    /// Written once per test class to a unique temp file; TestModels.Head returns the path it
    /// wrote.
    /// </summary>
    static readonly string HeadModel = TestModels.Head(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_head.xml"));

    [Fact]
    public void Engine_TracksMovingHeadWarnsThenClears()
    {
        using var engine = new StuDisciplineEngine();
        // Init with a missing file returns false, and Predict on an engine without a loaded model
        // gives (false, null) rather than throwing.
        Assert.False(engine.Init("/no/such/model.xml"));
        Assert.Equal((false, null), engine.Predict(new PredictionRequest { SKImg = Frames.Bitmap(320, 240, 40, 40, 40) }));
        Assert.True(engine.Init(HeadModel));
        var events = new List<MoveEvent>();
        engine.MoveDetected += (_, e) => events.Add(e);

        var ids = new HashSet<int>();
        // The square spans x 40..80 and y 100..140, so its centroid is (60, 120). The ranges leave
        // room for the resampling to the model's 480x480 input.
        for (int i = 0; i < 6; i++)
        {
            var still = engine.ProcessFrame(Frames.Bgr(320, 240, 40, 100, 40), 320, 240);
            var head = Assert.Single(still.Heads);
            ids.Add(head.TrackId);
            Assert.InRange(head.Centroid.X, 55, 65);
            Assert.InRange(head.Centroid.Y, 115, 125);
        }
        // Six still frames must keep one track id and raise no event.
        Assert.Single(ids);
        Assert.Empty(events);

        // The square shifts 8 px per frame until the first event arrives, for at most 25 frames. x
        // keeps the square's last position for the frames below.
        int x = 40;
        for (int i = 0; i < 25 && events.Count == 0; i++)
            engine.ProcessFrame(Frames.Bgr(320, 240, x += 8, 100, 40), 320, 240);
        var warning = Assert.Single(events);
        Assert.Equal(MoveEventType.WARNING, warning.Type);
        Assert.StartsWith("centroid ", warning.Trigger);
        Assert.Equal(ids.Single(), warning.Id);

        // While the track is flagged as moving, Predict labels its box head_moving instead of
        // head.
        var (moving, movingHeads) = engine.Predict(new PredictionRequest { SKImg = Frames.Bitmap(320, 240, x, 100, 40) });
        Assert.True(moving);
        Assert.Equal("head_moving", Assert.Single(movingHeads).Label);

        // Holding the square still for up to StableFrames + 10 frames must produce the CLEAR event
        // as the second event.
        for (int i = 0; i < Config.StableFrames + 10 && events.Count == 1; i++)
            engine.ProcessFrame(Frames.Bgr(320, 240, x, 100, 40), 320, 240);
        Assert.Equal(MoveEventType.CLEAR, events[1].Type);

        var (found, heads) = engine.Predict(new PredictionRequest { SKImg = Frames.Bitmap(320, 240, x, 100, 40) });
        Assert.True(found);
        var box = Assert.Single(heads);
        Assert.Equal("head", box.Label);
        // Predict returns boxes normalised by frame size: X and Width are divided by 320, Y and
        // Height by 240.
        Assert.Equal(x / 320f, box.X, 0.03f);
        Assert.Equal(100 / 240f, box.Y, 0.03f);
        Assert.Equal(40 / 320f, box.Width, 0.03f);
        Assert.Equal(40 / 240f, box.Height, 0.03f);
    }

    [Fact]
    public async Task Engine_PredictAsyncCallbackAndReset()
    {
        using var engine = new StuDisciplineEngine();
        Assert.True(engine.Init(HeadModel));
        var request = new PredictionRequest { SKImg = Frames.Bitmap(320, 240, 100, 60, 40) };

        var first = engine.ProcessFrame(Frames.Bgr(320, 240, 100, 60, 40), 320, 240);
        var (ok, list) = await engine.PredictAsync(request);
        Assert.True(ok);
        Assert.Equal(100 / 320f, Assert.Single(list).X, 0.03f);

        object? callback = null;
        engine.ResultCallBack += r => callback = r;
        engine.Predict_Result(request);
        var result = Assert.IsType<FrameResult>(callback);
        // FrameIndex counts every call that runs a frame: ProcessFrame is 1, PredictAsync 2 and
        // Predict_Result 3. The Predict paths therefore feed the same tracker as ProcessFrame, and
        // the track id carries over.
        Assert.Equal(3, result.FrameIndex);
        Assert.Equal(first.Heads[0].TrackId, Assert.Single(result.Heads).TrackId);

        var events = new List<MoveEvent>();
        engine.MoveDetected += (_, e) => events.Add(e);
        engine.Reset();                                   // the next video: its head sits still elsewhere
        var again = engine.ProcessFrame(Frames.Bgr(320, 240, 220, 150, 40), 320, 240);
        // After Reset, frame numbering restarts at 1 and track ids at 0. The new position is not
        // compared with the old video's track, so a still head raises no event.
        Assert.Equal(1, again.FrameIndex);
        Assert.Equal(0, Assert.Single(again.Heads).TrackId);
        for (int i = 0; i < 5; i++)
            engine.ProcessFrame(Frames.Bgr(320, 240, 220, 150, 40), 320, 240);
        Assert.Empty(events);

        engine.Reset();
        // After Reset, a frame with nothing bright gives false with an empty list, not the null
        // seen before Init.
        var (none, empty) = await engine.PredictAsync(new PredictionRequest { SKImg = Frames.Bitmap(320, 240, 0, 0, 0) });
        Assert.False(none);
        Assert.Empty(empty);

        // _monitor is read through reflection before the second Init, so the old instance can be
        // compared with the new one and inspected afterwards.
        var monitor = typeof(StuDisciplineEngine).GetField("_monitor", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var previous = monitor.GetValue(engine);
        Assert.True(engine.Init(HeadModel));              // a second Init (another model) frees the first one
        Assert.NotSame(previous, monitor.GetValue(engine));
        Assert.True((bool)typeof(Plugin.StuDiscipline.Monitor).GetField("_disposed", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(previous)!);
    }

    [Fact]
    public void HeadDetector_MapsBoxesBackForNonSquareAndPaddedStrideFrames()
    {
        using var detector = new HeadDetector(HeadModel);
        // A 200x400 frame holds a 60 px square at (50, 300). Bbox is x1, y1, x2, y2 in source
        // pixels, so mapping back from the 480x480 model input must undo a different scale on each
        // axis.
        var tall = Assert.Single(detector.Detect(Frames.Bgr(200, 400, 50, 300, 60), 200, 400, 600));
        Assert.Equal(new[] { 50, 300, 110, 360 }, tall.Bbox, new Near(3));

        // 964 bytes per row: 900 of pixels plus 64 of padding, which Detect must skip using its
        // stride argument.
        var stride = 300 * 3 + 64;
        var padded = Assert.Single(detector.Detect(Frames.Bgr(300, 150, 200, 40, 50, stride), 300, 150, stride));
        Assert.Equal(new[] { 200, 40, 250, 90 }, padded.Bbox, new Near(3));
        // The model scores count / (count + 100), so a confidence over 0.9 needs more than 900
        // bright pixels at model resolution.
        Assert.True(padded.Conf > 0.9f);
    }

    /// <summary>
    /// Treats ints within the tolerance as equal, so box corners can be compared to within a few
    /// pixels.
    /// </summary>
    sealed class Near(int tolerance) : IEqualityComparer<int>
    {
        public bool Equals(int a, int b) => Math.Abs(a - b) <= tolerance;
        /// <summary>
        /// Nearness is not tied to exact values, so a constant hash keeps any hash-based lookup
        /// from separating values that Equals treats as equal.
        /// </summary>
        public int GetHashCode(int v) => 0;
    }
}

[Collection("StuDiscipline")]
public class TrackingRulesTests
{
    [Fact]
    public void Hungarian_CheapestAssignmentOfNonSquareMatrixWithinThreshold()
    {
        // Row 1 with column 0 (0.2) plus row 0 with column 1 (0.1) costs 0.3, the lowest total.
        // Column 2 is left unmatched.
        var cost = new float[,] { { 0.9f, 0.1f, 0.5f }, { 0.2f, 0.3f, 0.95f } };
        Assert.Equal(new[] { (1, 0), (0, 1) }, HungarianAlgorithm.Solve(cost));

        // One column and three rows: only the cheapest row, 1 at 0.1, gets the column.
        var tall = new float[,] { { 0.4f }, { 0.1f }, { 0.3f } };
        Assert.Equal(new[] { (1, 0) }, HungarianAlgorithm.Solve(tall));

        // The cheapest full assignment is (0,1) at 0.85 plus (1,0) at 0.2, total 1.05, against
        // 1.85 the other way. The threshold then drops the 0.85 pair, leaving only (1,0).
        var far = new float[,] { { 0.9f, 0.85f }, { 0.2f, 0.95f } };
        Assert.Equal(new[] { (1, 0) }, HungarianAlgorithm.Solve(far, threshold: 0.8f));
    }

    /// <summary>
    /// One detection row of x1, y1, x2, y2, score, class for a 40x40 box starting at x.
    /// </summary>
    static float[][] Det(float x, float conf) => new[] { new[] { x, 50f, x + 40, 90f, conf, 0f } };

    [Fact]
    public void ByteTracker_KeepsTrackThroughMissesRemovesAfterBufferLowScoreOnlyExtends()
    {
        // Scores of 0.45 and up can start or match tracks; scores from 0.1 up to 0.45 can only
        // extend existing ones. With this buffer, a track survives 3 missed frames but not 7.
        var tracker = new ByteTracker(trackThresh: 0.45f, minConf: 0.1f, matchThresh: 0.8f, trackBuffer: 5, frameRate: 30);
        // On the tracker's first frame, a high-score detection is output at once.
        int id = Assert.Single(tracker.Update(Det(100, 0.9f))).Id;
        Assert.Equal(id, Assert.Single(tracker.Update(Det(102, 0.2f))).Id);   // a low score extends it
        // Lost tracks are not output while they wait to be matched again.
        for (int i = 0; i < 3; i++) Assert.Empty(tracker.Update(Array.Empty<float[]>()));
        Assert.Equal(id, Assert.Single(tracker.Update(Det(104, 0.9f))).Id);   // found again after 3 misses
        var withLowElsewhere = Det(104, 0.9f).Concat(Det(250, 0.3f)).ToArray();
        Assert.Equal(id, Assert.Single(tracker.Update(withLowElsewhere)).Id);  // the low one starts nothing
        Assert.Equal(id, Assert.Single(tracker.Update(withLowElsewhere)).Id);

        // Seven misses exceed the buffer, so the track is removed.
        for (int i = 0; i < 7; i++) tracker.Update(Array.Empty<float[]>());
        Assert.Empty(tracker.Update(Det(104, 0.3f)));               // removed: a low score cannot bring it back
        Assert.Empty(tracker.Update(Det(104, 0.9f)));               // a new track, confirmed on its second frame
        Assert.NotEqual(id, Assert.Single(tracker.Update(Det(104, 0.9f))).Id);

        for (int i = 0; i < 1200; i++) tracker.Update(Det(i % 2 == 0 ? 10 : 300, 0.9f));   // a new unconfirmed track each frame, removed the next
        // Over a thousand tracks are removed in the loop above, yet the removed list must hold
        // between 1 and 1000 entries.
        var removed = (List<STrack>)typeof(ByteTracker).GetField("_removedTracks", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tracker)!;
        Assert.InRange(removed.Count, 1, 1000);
    }

    /// <summary>
    /// A single track with id 1 and score 0.9, as one frame's input to MovementAnalyzer.
    /// </summary>
    static Dictionary<int, TrackOutput> One(float x1, float y1, float x2, float y2) =>
        new() { [1] = new TrackOutput(1, x1, y1, x2, y2, 0.9f) };

    [Fact]
    public void MovementAnalyzer_AreaChangeMinimumThresholdAndForgetting()
    {
        var area = new MovementAnalyzer();
        // A 40x40 box is followed by a 60x60 box on the same centre, so only the area rule can
        // fire, and the event's trigger names it.
        area.Analyze(One(100, 100, 140, 140));
        Assert.True(area.Analyze(One(90, 90, 150, 150))[1].Warning);     // same centre, area x2.25
        Assert.StartsWith("area ", Assert.Single(area.GetEvents()).Trigger);

        var floor = new MovementAnalyzer();                                // 10 px box: 0.6 x diagonal = 8.5 < 15
        floor.Analyze(One(100, 100, 110, 110));
        // A 12 px shift stays under the 15 px floor; the 17 px shift in the next analyzer passes
        // it.
        Assert.False(floor.Analyze(One(112, 100, 122, 110))[1].Warning);
        var floor2 = new MovementAnalyzer();
        floor2.Analyze(One(100, 100, 110, 110));
        Assert.True(floor2.Analyze(One(117, 100, 127, 110))[1].Warning);

        // With maxDisappeared 2, three empty frames forget track 1, so its return 100 px away
        // counts as a new target. With 5 the old centre is kept, and the same jump warns.
        var forget = new MovementAnalyzer(maxDisappeared: 2);
        forget.Analyze(One(100, 100, 140, 140));
        for (int i = 0; i < 3; i++) forget.Analyze(new());
        Assert.False(forget.Analyze(One(200, 100, 240, 140))[1].Warning);  // a new target, not a move
        var remember = new MovementAnalyzer(maxDisappeared: 5);
        remember.Analyze(One(100, 100, 140, 140));
        for (int i = 0; i < 3; i++) remember.Analyze(new());
        Assert.True(remember.Analyze(One(200, 100, 240, 140))[1].Warning);
    }
}
