/*
 * Draws an animated eclipse scene as a WPF element, combining bitmaps baked once on first render
 * with shapes redrawn each frame. A host drives it through SetActive, which hooks or unhooks the
 * per-frame CompositionTarget.Rendering callback, SetState, which supplies the stage name and
 * 0–100 progress, and SetPointer for parallax. SetPreview instead poses one still frame. Each
 * frame, OnFrame advances the clocks, eases energy, arc visibility, progress and pointer toward
 * their targets, moves the sparks and invalidates. OnRender then draws everything in a 960x640
 * logical space centred on the eclipse. The stages "download", "verify", "install" and "done"
 * select spin speed and the progress arc's look, and "welcome" also dims the arc.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Luma.Setup.Mockup
{
    /// <summary>
    /// Animated "orbital nexus" background rendered on an eclipse with a dark
    /// photosphere and warm corona, orbit rings, dust, sparks and a progress arc.
    /// </summary>
    public sealed class OrbitScene : FrameworkElement
    {
        /// <summary>
        /// Ten-step alpha ramps of a single colour each, so per-frame drawing picks a prebuilt
        /// frozen brush through PickAlpha instead of allocating a brush for every dot.
        /// </summary>
        private static readonly SolidColorBrush[] GoldAlpha = BuildAlphaPalette(0xE2, 0xBE, 0x72);
        private static readonly SolidColorBrush[] PaleAlpha = BuildAlphaPalette(0xFF, 0xF2, 0xCE);
        private static readonly SolidColorBrush[] DimAlpha = BuildAlphaPalette(0x8E, 0x74, 0x42);
        private static readonly SolidColorBrush PaleGoldBrush = FreezeBrush("#FFF2CE");
        private static readonly SolidColorBrush DeepCoreBrush = FreezeBrush("#08080A");

        /// <summary>
        /// Static frozen pens shared by all instances; freezing lets WPF skip change tracking on
        /// them.
        /// </summary>
        private static readonly Pen ThinOrbitPen = FreezePen("#44D6B46C", 0.85);
        private static readonly Pen FadedOrbitPen = FreezePen("#26D6B46C", 0.85);
        private static readonly Pen MidOrbitPen = FreezePen("#78E4C178", 1.15);
        private static readonly Pen MainRingGlowPen = FreezePen("#32E6BE6A", 7.0);
        private static readonly Pen MainRingCorePen = FreezePen("#CCEAC980", 1.35);
        private static readonly Pen DiskRimPen = FreezePen("#E8D29D", 1.4);
        private static readonly Pen DiskInnerShadowPen = FreezePen("#40000000", 4.0);
        private static readonly Pen ReticlePen = FreezePen("#7AE2BE72", 0.9);
        private static readonly Pen BracketPen = FreezePen("#B8D9B56A", 1.4);
        private static readonly Pen ArcTrackPen = FreezePen("#38A88948", 5.0, PenLineCap.Round);
        private static readonly Pen ArcTrackInnerPen = FreezePen("#26F2D796", 1.2, PenLineCap.Round);
        private static readonly Pen ArcGlowOuterPen = FreezePen("#2CE8BE65", 14.0, PenLineCap.Round);
        private static readonly Pen ArcGlowMidPen = FreezePen("#78F2CE7E", 7.0, PenLineCap.Round);
        private static readonly Pen ArcCorePen = FreezePen("#FFF9E3", 2.4, PenLineCap.Round);
        private static readonly Pen ShockwavePen = FreezePen("#E8F2D288", 1.8);
        /// <summary>
        /// Transparent at both ends and strongest at offset 0.5; OnRender stretches it across the
        /// full 1040-unit scene width through the hotspot.
        /// </summary>
        private static readonly Brush FlareStreakBrush = LinearHorizontal(
            (0.0, "#00F2D185"), (0.22, "#1AF2D185"), (0.42, "#4CFFE8B2"), (0.50, "#C8FFF9E6"),
            (0.58, "#4CFFE8B2"), (0.78, "#1AF2D185"), (1.0, "#00F2D185"));
        private static readonly Brush FlareStreakSoftBrush = LinearHorizontal(
            (0.0, "#00F2D185"), (0.30, "#14F2D185"), (0.50, "#3CFFE8B2"), (0.70, "#14F2D185"), (1.0, "#00F2D185"));

        /// <summary>
        /// Smallest simulated step; Rendering callbacks that arrive sooner are accumulated instead
        /// of advancing the scene. At a 60 Hz render rate each callback gap (about 0.0167 s)
        /// already exceeds it.
        /// </summary>
        private const double TargetFrameInterval = 1.0 / 120.0;

        /// <summary>
        /// Filled from a fixed seed in the constructor, so the star and dust layout comes out the
        /// same on each run.
        /// </summary>
        private readonly Star[] _twinkleStars;
        private readonly DustParticle[] _dust;
        private readonly Spark[] _sparks;
        /// <summary>
        /// Restarted on every frame, so Elapsed is always the gap since the previous Rendering
        /// callback.
        /// </summary>
        private readonly Stopwatch _clock = new Stopwatch();
        /// <summary>
        /// Drives spark emission and is kept apart from the layout seeds, so spark randomness
        /// cannot shift the layout.
        /// </summary>
        private readonly Random _rng = new Random(42);

        // Baked bitmap layers, built once on first render.
        private BitmapSource? _staticBgLayer;
        /// <summary>
        /// Frozen bitmaps in scene units, all assigned in one pass of EnsureBakedLayers, which uses
        /// _staticBgLayer alone as its "already built" check.
        /// </summary>
        private BitmapSource? _coronaRaysLayer;
        private BitmapSource? _hotspotLayer;
        private BitmapSource? _sparkGlowLayer;
        /// <summary>
        /// The track and end brackets never change, so they are built once; the moving arc pieces
        /// are rebuilt per frame.
        /// </summary>
        private StreamGeometry? _arcTrackGeometry;
        private StreamGeometry? _arcBracketsGeometry;

        /// <summary>
        /// _active is what the host asked for; _hooked is whether OnFrame is really subscribed,
        /// which also requires not being paused.
        /// </summary>
        private bool _active;
        private bool _paused;
        private bool _hooked;
        private double _time;
        /// <summary>
        /// Time weighted by energy, so a change of energy changes how fast the orbits turn without
        /// jumping them to another angle.
        /// </summary>
        private double _spinTime;
        /// <summary>
        /// Seconds since start, used for the fade-in; OnRender reaches full opacity at 1.35.
        /// </summary>
        private double _intro;
        /// <summary>
        /// Real time carried between Rendering callbacks until it reaches TargetFrameInterval.
        /// </summary>
        private double _accum;
        private string _stage = "welcome";
        private double _progress;
        /// <summary>
        /// The progress actually drawn, eased toward _progress so jumps in reported progress sweep
        /// instead of snapping.
        /// </summary>
        private double _shownProgress;
        /// <summary>
        /// Seconds since entering "done", driving the shockwave; -1 means no shockwave is running.
        /// </summary>
        private double _completion = -1;
        /// <summary>
        /// Spin multiplier, eased toward a per-stage target in OnFrame.
        /// </summary>
        private double _energy = 1;
        private double _arcVisibility;
        /// <summary>
        /// Eased pointer position in -1..1; _targetPointer holds the latest value from SetPointer.
        /// </summary>
        private Point _pointer;
        private Point _targetPointer;

        public OrbitScene()
        {
            // Linear filtering for the baked bitmaps when the scene scale stretches them.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Linear);

            var seed = new Random(1337);
            // Stars span ±470 in X and ±300 in Y around the eclipse; OnRender shifts them 100
            // units down when drawing.
            _twinkleStars = new Star[16];
            for (int i = 0; i < _twinkleStars.Length; i++)
            {
                _twinkleStars[i] = new Star(
                    (seed.NextDouble() - 0.5) * 940d,
                    (seed.NextDouble() - 0.5) * 600d,
                    1.0 + seed.NextDouble() * 1.1,
                    0.35 + seed.NextDouble() * 0.55,
                    seed.NextDouble() * Math.PI * 2,
                    1.1 + seed.NextDouble() * 1.8);
            }

            // 28 inner specks + 16 outer dust motes for depth.
            _dust = new DustParticle[44];
            // Draws from the same seed after the stars, so changing the star count or the draws
            // per star also reshuffles the dust.
            for (int i = 0; i < _dust.Length; i++)
            {
                // Indices below 28 sit at radius 118–186; the other 16 at 185–340.
                double radius = i < 28
                    ? 118 + seed.NextDouble() * 68
                    : 185 + seed.NextDouble() * 155;
                // Speed is 0.08–0.30 radians per unit of _spinTime, with a random sign so motes
                // orbit both ways.
                _dust[i] = new DustParticle(
                    radius,
                    seed.NextDouble() * Math.PI * 2,
                    (0.08 + seed.NextDouble() * 0.22) * (seed.Next(2) == 0 ? 1 : -1),
                    0.8 + seed.NextDouble() * 1.7,
                    0.32 + seed.NextDouble() * 0.65,
                    seed.NextDouble() * Math.PI * 2);
            }
            // Fixed spark pool; a slot with Life at or below zero is free, and default structs
            // start free.
            _sparks = new Spark[20];

            // CompositionTarget.Rendering is a static event, so without this a remaining
            // subscription would keep calling OnFrame after the element leaves the tree.
            Unloaded += (_, _) => SetActive(false);
        }

        // ---- Baked bitmap layers (built once) ----

        private void EnsureBakedLayers()
        {
            // OnRender calls this before touching any layer; once the first bitmap exists the rest
            // were assigned in the same pass.
            if (_staticBgLayer is not null)
            {
                return;
            }

            // Corona base: warm champagne/obsidian gradients + dark core.
            const double BgWidth = 1040;
            // The background is 1040x700 units with the eclipse centre at (520,245); OnRender
            // draws it at (-520,-245), so that point lands on the scene origin.
            const double BgHeight = 700;
            const double BgCenterX = 520;
            const double BgEclipseY = 245;
            const double RaysSize = 360;

            // One generator feeds the star field and then the rays. The background lambda runs
            // inside BakeBitmap before the rays are baked, so the order of these bakes fixes both
            // patterns.
            var seed = new Random(777);

            var ambientCorona = Radial(
                (0.0, "#75D6A954"), (0.28, "#44B58838"), (0.58, "#187B591E"), (1.0, "#007B591E"));
            var innerCorona = Radial(
                (0.0, "#00F5DC9B"), (0.5, "#00F5DC9B"), (0.62, "#C8FFF0C2"),
                (0.72, "#78E2B862"), (0.86, "#24B58835"), (1.0, "#00B58835"));
            var diskFill = Radial(
                (0.0, "#11100E"), (0.76, "#09090B"), (0.95, "#050507"), (1.0, "#0C0A07"));
            var textVignette = Radial(
                (0.0, "#CC070709"), (0.6, "#88070709"), (1.0, "#00070709"));

            // Supersample 1.5 renders 1560x1050 pixels, keeping edges sharp when the scene scale
            // exceeds 1.
            _staticBgLayer = BakeBitmap(BgWidth, BgHeight, 1.5, dc =>
            {
                // Faint stellar field framing the rim of the eclipse.
                for (int i = 0; i < 65; i++)
                {
                    double x = seed.NextDouble() * BgWidth;
                    double y = seed.NextDouble() * BgHeight;
                    double size = 0.6 + seed.NextDouble() * 1.25;
                    bool pale = i % 4 == 0;
                    var brush = PickAlpha(pale ? PaleAlpha : DimAlpha,
                        0.25 + seed.NextDouble() * 0.55);
                    dc.DrawEllipse(brush, null, new Point(x, y), size, size);
                }

                // Later shapes are positioned relative to the eclipse centre; the matching Pop
                // closes the transform before BakeBitmap rasterises.
                dc.PushTransform(new TranslateTransform(BgCenterX, BgEclipseY));

                // Diffuse ambient corona bleeding past the eclipse rim.
                dc.DrawEllipse(ambientCorona, null, new Point(0, 0), 280, 255);

                // Quiet champagne orbit-arc trace behind the nexus.
                dc.DrawEllipse(null, ThinOrbitPen, new Point(0, 0), 252, 252);
                dc.DrawEllipse(null, FadedOrbitPen, new Point(0, 0), 358, 358);

                // Main ring: soft champagne glow + crisp pale core.
                dc.DrawEllipse(null, MainRingGlowPen, new Point(0, 0), 154, 154);
                dc.DrawEllipse(null, MainRingCorePen, new Point(0, 0), 154, 154);

                // Compact bright corona ring wrapping the photosphere rim.
                dc.DrawEllipse(innerCorona, null, new Point(0, 0), 126, 126);

                // Photosphere: dark disk with warm crisp rim and inner shadow.
                dc.DrawEllipse(diskFill, DiskRimPen, new Point(0, 0), 78, 78);
                // The 4-wide shadow band covers radius 73.5–77.5, just inside the rim stroke's
                // 77.3–78.7, so the rim stays visible on top.
                dc.DrawEllipse(null, DiskInnerShadowPen, new Point(0, 0), 75.5, 75.5);

                // Text vignette backing the wordmark/caption area below disk.
                dc.DrawEllipse(textVignette, null, new Point(0, 200), 355, 128);

                dc.Pop();
            });

            // Radial corona rays: 64 warm gold/ivory tapered beams
            // bursting outward from the photosphere's dark knockout. Radiate
            // from local (0,0); center of the baked layer is the offset.
            var rayBrush = LinearVertical(
                (0.0, "#00F3D58D"), (0.18, "#3FF6DC9E"), (0.55, "#1CD9B05B"), (1.0, "#00D9B05B"));

            // Rays radiate from the layer centre (180,180), so OnRender can rotate the bitmap
            // about the eclipse centre.
            _coronaRaysLayer = BakeBitmap(RaysSize, RaysSize, 1.5, dc =>
            {
                dc.PushTransform(new TranslateTransform(RaysSize * 0.5, RaysSize * 0.5));
                for (int i = 0; i < 64; i++)
                {
                    // 64 evenly spaced angles, each jittered by up to ±0.02 rad.
                    double angle = i * (Math.PI * 2) / 64 + (seed.NextDouble() - 0.5) * 0.04;
                    double inner = 36 + seed.NextDouble() * 48;
                    double width = 1.4 + seed.NextDouble() * 3.4;
                    // RotateTransform takes degrees, hence the conversion.
                    dc.PushTransform(new RotateTransform(angle * 180.0 / Math.PI));
                    // Each beam's base is at y=-73, 5 units inside the 78-unit disk edge. Its tip
                    // reaches at most 161 units out, inside the layer's 180 half-size. With
                    // LinearVertical, gradient offset 0 falls on the base.
                    dc.DrawRectangle(rayBrush, null, new Rect(-width * 0.5, -77 - inner, width, inner + 4));
                    dc.Pop();
                }
                dc.Pop();
            });

            // Hotspot glow (positioned per frame).
            var hotspotGlow = Radial(
                (0.0, "#FFFFFFFF"), (0.14, "#F0FFF3CF"), (0.35, "#88F0C972"), (0.68, "#22C4963D"), (1.0, "#00C4963D"));
            // A 96-unit glow that OnRender and the progress arc draw at several sizes.
            _hotspotLayer = BakeBitmap(96, 96, 1.5, dc =>
            {
                dc.DrawEllipse(hotspotGlow, null, new Point(48, 48), 46, 46);
            });

            // Spark glow blobs.
            var sparkGlow = Radial(
                (0.0, "#FFFFFFFF"), (0.28, "#C8F5D88F"), (0.65, "#36D6AD58"), (1.0, "#00D6AD58"));
            _sparkGlowLayer = BakeBitmap(40, 40, 1.5, dc =>
            {
                dc.DrawEllipse(sparkGlow, null, new Point(20, 20), 19, 19);
            });

            // Orbital arc geometry: sweeps from 122 to 58 degrees below the eclipse.
            var arcCenter = new Point(0, -60);
            const double arcRadius = 365;
            double arcStartRad = (122 * Math.PI) / 180;
            double arcEndRad = (58 * Math.PI) / 180;
            // A counterclockwise sweep from 122° to 58° takes the short 64° path through the
            // bottom, not the 296° path over the top.
            _arcTrackGeometry = BuildArcGeometry(arcCenter, arcRadius, arcStartRad, arcEndRad, SweepDirection.Counterclockwise);
            _arcBracketsGeometry = BuildArcBracketsGeometry(arcCenter, arcRadius, arcStartRad, arcEndRad);
        }

        // ---- Public API ----

        public void SetActive(bool active)
        {
            // _hooked prevents a second subscription, which would run OnFrame twice per rendered
            // frame.
            _active = active;
            if (active && !_paused)
            {
                if (!_hooked)
                {
                    // Restarting the clock and clearing _accum keeps time spent unhooked from
                    // arriving as one large first step.
                    _clock.Restart();
                    _accum = 0;
                    CompositionTarget.Rendering += OnFrame;
                    _hooked = true;
                }
            }
            else if (_hooked)
            {
                CompositionTarget.Rendering -= OnFrame;
                _clock.Reset();
                _hooked = false;
            }
        }

        /// <summary>
        /// Entering "done" from another stage starts the shockwave at 0, staying in "done" leaves
        /// it running, and any other stage cancels it. For example, "install" then "done" twice
        /// gives 0 after the first "done" and keeps counting after the second.
        /// </summary>
        public void SetState(string stage, double progress, bool paused = false)
        {
            if (_stage != "done" && stage == "done")
            {
                _completion = 0;
            }
            if (stage != "done")
            {
                _completion = -1;
            }

            _stage = stage;
            // Out-of-range progress clamps: 130 becomes 100 and -5 becomes 0.
            _progress = Math.Clamp(progress, 0, 100);
            _paused = paused;

            // Resuming re-hooks only if the host has activated the scene.
            if (_active && !_paused && !_hooked)
            {
                SetActive(true);
            }
            else if (_paused && _hooked)
            {
                // With _paused now true, SetActive(_active) takes its unhook branch but keeps
                // _active, so a later unpaused SetState resumes the loop.
                SetActive(_active);
            }

            // Requests a redraw even with the loop stopped, so a paused scene still shows the new
            // stage and progress.
            InvalidateVisual();
        }

        public void SetPointer(double normX, double normY)
        {
            // OnRender turns the eased value into a shift of up to 10 units horizontally and 6
            // vertically.
            _targetPointer = new Point(Math.Clamp(normX, -1, 1), Math.Clamp(normY, -1, 1));
        }

        /// <summary>
        /// Stops the loop and sets the eased values straight to their settled state, so a single
        /// render shows the stage as it looks after easing.
        /// </summary>
        public void SetPreview(string stage, double progress)
        {
            SetActive(false);
            _stage = stage;
            _progress = _shownProgress = progress;
            // 2 is past the 1.35 s fade-in, so the still draws at full opacity.
            _intro = 2;
            _time = 6.4;
            _energy = stage == "download" || stage == "verify" || stage == "install" ? 1.8 : 1;
            // Keeps _spinTime consistent with the chosen energy, as if the scene had spun at that
            // rate from time zero.
            _spinTime = _time * _energy;
            _arcVisibility = stage == "welcome" ? 0.35 : 1;
            // 0.38 s into the 2.6 s shockwave, so a "done" still shows the ring part way out.
            _completion = stage == "done" ? 0.38 : -1;
            InvalidateVisual();
        }

        // ---- Frame loop ----

        private void OnFrame(object? sender, EventArgs e)
        {
            double elapsed = _clock.Elapsed.TotalSeconds;
            _clock.Restart();
            // A single gap adds at most 0.1 s to the accumulator.
            _accum += Math.Min(0.1, elapsed);
            // Below the minimum step, time stays in _accum and no redraw is requested.
            if (_accum < TargetFrameInterval)
            {
                return;
            }

            // Each step is capped at 0.05 s and any excess dropped, so a 0.3 s stall adds 0.1 to
            // _accum and advances only 0.05.
            double dt = Math.Min(0.05, _accum);
            _accum = 0;

            _time += dt;
            _intro += dt;

            double desiredEnergy = _stage switch
            {
                "download" => 1.85,
                "verify" => 2.15,
                "install" => 2.35,
                "done" => 0.85,
                _ => 1.0,
            };
            // Frame-rate-independent exponential easing. At dt = 1/120 the factor is about 0.029,
            // so moving from 1 toward 1.85 the first step adds about 0.025. About 63% of the gap
            // closes in 1/3.5 s.
            _energy += (desiredEnergy - _energy) * (1 - Math.Exp(-dt * 3.5));
            // Integrating energy, instead of multiplying _time by it, keeps angles continuous when
            // energy changes.
            _spinTime += dt * _energy;

            double desiredArc = _stage == "welcome" ? 0.25 : 1.0;
            _arcVisibility += (desiredArc - _arcVisibility) * (1 - Math.Exp(-dt * 6));

            // Same easing at rate 10, so about 63% of a progress jump shows within 0.1 s.
            _shownProgress += (_progress - _shownProgress) * (1 - Math.Exp(-dt * 10));

            _pointer = new Point(
                _pointer.X + (_targetPointer.X - _pointer.X) * (1 - Math.Exp(-dt * 8)),
                _pointer.Y + (_targetPointer.Y - _pointer.Y) * (1 - Math.Exp(-dt * 8)));

            // Counts only while a shockwave runs and keeps growing past 2.6 s, after which
            // OnRender no longer draws it.
            if (_completion >= 0)
            {
                _completion += dt;
            }

            UpdateArcSparks(dt);
            InvalidateVisual();
        }

        /// <summary>
        /// Moves live sparks and refills free slots at the arc's leading point, in the arc's own
        /// coordinates so drawing needs no conversion.
        /// </summary>
        private void UpdateArcSparks(double dt)
        {
            bool emitting = (_stage is "download" or "verify" or "install") && !_paused;
            // In "download" the emitter follows the eased progress, clamped to 0.02–0.995 of the
            // arc. Otherwise it cycles along the arc every 1/0.42 ≈ 2.4 s, on the same phase as
            // the verify/install comet.
            double head = _stage == "download"
                ? Math.Clamp(_shownProgress / 100d, 0.02, 0.995)
                : (_time * 0.42) % 1.0;
            double start = (122 * Math.PI) / 180;
            double end = (58 * Math.PI) / 180;
            double tip = start + (end - start) * head;
            // For example, head 0.5 gives tip 90°, placing the emitter at (0, 305), the bottom of
            // the arc.
            double headX = 0 + Math.Cos(tip) * 365;
            double headY = -60 + Math.Sin(tip) * 365;

            for (int i = 0; i < _sparks.Length; i++)
            {
                // ref is needed because Spark is a mutable struct; working on a copy would discard
                // the updates.
                ref var sp = ref _sparks[i];
                if (sp.Life > 0)
                {
                    sp.Life -= dt;
                    sp.X += sp.Vx * dt;
                    sp.Y += sp.Vy * dt;
                    // With y pointing down, reducing Vy pulls sparks upward over their life.
                    sp.Vy -= 14 * dt;
                }
                else if (emitting && _rng.NextDouble() < dt * 15)
                {
                    sp.X = headX + (_rng.NextDouble() - 0.5) * 6;
                    sp.Y = headY + (_rng.NextDouble() - 0.5) * 6;
                    // Horizontal speed spans -24.7 to 13.3, so most sparks drift left.
                    sp.Vx = (_rng.NextDouble() - 0.65) * 38;
                    sp.Vy = (_rng.NextDouble() - 0.5) * 28;
                    // Lifetime is 0.45–1.1 s; MaxLife keeps the starting value so drawing can fade
                    // by remaining life.
                    sp.MaxLife = 0.45 + _rng.NextDouble() * 0.65;
                    sp.Life = sp.MaxLife;
                    sp.Size = 1.0 + _rng.NextDouble() * 1.7;
                }
            }
        }

        // ---- Rendering ----

        protected override void OnRender(DrawingContext dc)
        {
            // Skips drawing and postpones baking while the element has no size.
            if (ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }

            EnsureBakedLayers();

            // Everything is authored on a 960x640 logical canvas.
            double scale = Math.Min(ActualWidth / 960d, ActualHeight / 640d);
            var center = new Point(ActualWidth * 0.5, ActualHeight * 0.336);
            double intro = EaseOutCubic(Math.Min(1.0, _intro / 1.35));
            double breathe = 1 + Math.Sin(_time * 1.35) * 0.022;

            // The parallax shift is applied before scaling, so it stays in element units at any
            // size.
            dc.PushTransform(new TranslateTransform(center.X + _pointer.X * 10, center.Y + _pointer.Y * 6));
            dc.PushTransform(new ScaleTransform(scale, scale));
            // Opacity is pushed only while fading in; the Pop further down uses the same test so
            // pushes and pops stay balanced.
            if (intro < 0.999)
            {
                dc.PushOpacity(intro);
            }

            // 1) Baked corona/disk/ambient layer.
            dc.DrawImage(_staticBgLayer, new Rect(-520, -245, 1040, 700));

            // 2) Corona rays: a slow continuous-rotation group for bursting ray motion.
            dc.PushTransform(new RotateTransform((_spinTime * 1.8) % 360));
            dc.PushTransform(new ScaleTransform(breathe, breathe));
            dc.DrawImage(_coronaRaysLayer, new Rect(-180, -180, 360, 360));
            dc.Pop();
            dc.Pop();

            // 3) Starfield around the rim.
            for (int i = 0; i < _twinkleStars.Length; i++)
            {
                var st = _twinkleStars[i];
                // The factor swings from -0.2 to 1.0; negative values pick the faintest palette
                // brush, so stars dim but never vanish.
                double opacity = st.Opacity * (0.4 + 0.6 * Math.Sin(_time * st.Speed + st.Phase));
                dc.DrawEllipse(PickAlpha(PaleAlpha, opacity), null, new Point(st.X, st.Y + 100), st.Size, st.Size);
            }

            // 4) Distant secondary satellites.
            DrawSatellites(dc);

            // 5) Decorative orbital comet around the main ring.
            double cometAngle = -Math.PI * 0.32 + (_spinTime * 0.14);
            DrawOrbitComet(dc, 154, cometAngle);

            // 6) HUD reticle chasing the main orbit.
            DrawHudReticle(dc, 154, 0.16 + Math.Sin(_time * 0.35) * 0.06);

            // 7) Outer dust motes.
            DrawDust(dc);

            // 8) Corona hotspot flare: an intense knot of plasma on the rim,
            // with a highlight streak across the scene.
            double hotAngle = (-38 * Math.PI) / 180 + Math.Sin(_time * 0.45) * 0.03;
            // Radius 78.5 sits just outside the 78-unit disk, at about -38°, which is upper right
            // with y pointing down.
            var hotspot = new Point(Math.Cos(hotAngle) * 78.5, Math.Sin(hotAngle) * 78.5);
            double flare = 0.88 + 0.12 * Math.Sin(_time * 2.4);
            // Both streaks are centred vertically on the hotspot, at 2 and 8 units thick.
            dc.DrawRectangle(FlareStreakBrush, null, new Rect(-520, hotspot.Y - 1, 1040, 2));
            dc.DrawRectangle(FlareStreakSoftBrush, null, new Rect(-440, hotspot.Y - 4, 880, 8));
            // flare ranges 0.76–1.0, so the glow image is about 67–88 units wide.
            double hsSize = 44 * flare;
            dc.DrawImage(_hotspotLayer, new Rect(hotspot.X - hsSize, hotspot.Y - hsSize, hsSize * 2, hsSize * 2));
            dc.DrawEllipse(PaleGoldBrush, null, hotspot, 4 * flare, 4 * flare);

            // 9) Completion shockwave.
            if (_completion >= 0 && _completion < 2.6)
            {
                // For example, at 1.3 s t is 0.5, eased is 0.875, the ring radius is 82+236=318
                // and the opacity is 0.5² = 0.25.
                double t = _completion / 2.6;
                double eased = EaseOutCubic(t);
                double fade = Math.Pow(1 - t, 2);
                dc.PushOpacity(fade);
                double ringR = 82 + eased * 270;
                dc.DrawEllipse(null, ShockwavePen, new Point(0, 0), ringR, ringR);
                dc.DrawEllipse(null, ThinOrbitPen, new Point(0, 0), ringR * 0.82, ringR * 0.82);
                for (int i = 0; i < 18; i++)
                {
                    double ang = i * (Math.PI * 2 / 18) + 0.15;
                    // Four distance groups by i % 4 end at 200, 232, 264 and 296 units from the
                    // centre.
                    double dist = 90 + eased * (110 + (i % 4) * 32);
                    dc.DrawEllipse(PaleGoldBrush, null, new Point(Math.Cos(ang) * dist, Math.Sin(ang) * dist), 2, 2);
                }
                dc.Pop();
            }

            // 10) Progress arc + comet + sparks.
            DrawOrbitalProgressArc(dc);

            if (intro < 0.999)
            {
                dc.Pop();
            }

            // Pops the scale, then the parallax translation.
            dc.Pop();
            dc.Pop();
        }

        /// <summary>
        /// The first two satellites rock about fixed angles on the 252 and 358 orbit traces baked
        /// into the background. The third point travels the 252 orbit with _spinTime.
        /// </summary>
        private void DrawSatellites(DrawingContext dc)
        {
            // Secondary satellite 1.
            double ang1 = Math.PI * 0.94 + Math.Sin(_time * 0.22) * 0.08;
            var p1 = new Point(Math.Cos(ang1) * 252, Math.Sin(ang1) * 252);
            dc.DrawEllipse(DeepCoreBrush, MidOrbitPen, p1, 9.5, 9.5);
            dc.DrawEllipse(null, ThinOrbitPen, p1, 14.5, 14.5);

            // Secondary satellite 2 + trailing ion spark.
            double ang2 = Math.PI * 0.91 - Math.Cos(_time * 0.16) * 0.06;
            var p2 = new Point(Math.Cos(ang2) * 358, Math.Sin(ang2) * 358);
            dc.DrawEllipse(DeepCoreBrush, MidOrbitPen, p2, 11, 11);
            // The glow rect is centred at (p2.X+4, p2.Y-4), up and to the right of the body.
            dc.DrawImage(_sparkGlowLayer, new Rect(p2.X - 6, p2.Y - 14, 20, 20));

            double ang3 = -Math.PI * 0.38 + (_spinTime * 0.05);
            var p3 = new Point(Math.Cos(ang3) * 252, Math.Sin(ang3) * 252);
            dc.DrawImage(_sparkGlowLayer, new Rect(p3.X - 14, p3.Y - 14, 28, 28));
            dc.DrawEllipse(PaleGoldBrush, null, p3, 2.2, 2.2);
        }

        /// <summary>
        /// The trail covers the 0.26 rad behind the head. Clockwise matches increasing angle on a
        /// y-down screen, so it follows the ring the short way.
        /// </summary>
        private void DrawOrbitComet(DrawingContext dc, double radius, double angle)
        {
            const double span = 0.26;
            var trail = BuildArcGeometry(new Point(0, 0), radius, angle - span, angle, SweepDirection.Clockwise);
            if (trail is not null)
            {
                dc.DrawGeometry(null, ArcGlowMidPen, trail);
            }

            var p = new Point(Math.Cos(angle) * radius, Math.Sin(angle) * radius);
            // Warm glow accent at the comet head.
            dc.DrawImage(_sparkGlowLayer, new Rect(p.X - 15, p.Y - 15, 30, 30));
            dc.DrawEllipse(PaleGoldBrush, null, p, 2.4, 2.4);
        }

        /// <summary>
        /// The rings are centred on the point, and nine ticks sit at x=27 to the right of it. The
        /// ticks are not rotated, so they stay horizontal anywhere on the orbit.
        /// </summary>
        private void DrawHudReticle(DrawingContext dc, double orbitR, double angle)
        {
            var p = new Point(Math.Cos(angle) * orbitR, Math.Sin(angle) * orbitR);
            dc.PushTransform(new TranslateTransform(p.X, p.Y));
            dc.DrawEllipse(null, ReticlePen, new Point(0, 0), 21, 21);
            dc.DrawEllipse(null, ThinOrbitPen, new Point(0, 0), 14, 14);
            for (int i = -4; i <= 4; i++)
            {
                double y = i * 3.4;
                double length = i == 0 ? 7 : 4.2;
                dc.DrawLine(ReticlePen, new Point(27, y), new Point(27 + length, y));
            }
            dc.Pop();
        }

        private void DrawDust(DrawingContext dc)
        {
            for (int i = 0; i < _dust.Length; i++)
            {
                var p = _dust[i];
                // The angle follows _spinTime, so motes speed up with energy; the radius wobbles
                // ±5.5 on plain _time.
                double angle = p.Phase + _spinTime * p.Speed;
                double radius = p.Radius + Math.Sin(_time * 0.9 + p.Wobble) * 5.5;
                var point = new Point(Math.Cos(angle) * radius, Math.Sin(angle) * radius);
                // The factor spans -0.1 to 1.0 of base opacity; PickAlpha clamps negative values
                // to its faintest brush.
                double opacity = p.Opacity * (0.45 + 0.55 * Math.Sin(_time * 2.1 + p.Wobble));
                var brush = PickAlpha(i % 3 == 0 ? PaleAlpha : GoldAlpha, opacity);
                dc.DrawEllipse(brush, null, point, p.Size, p.Size);
            }
        }

        /// <summary>
        /// Draws the fixed track and brackets, then a stage-specific highlight, then the live
        /// sparks, all under one optional opacity for _arcVisibility. The `!` uses rely on OnRender
        /// having run EnsureBakedLayers first.
        /// </summary>
        private void DrawOrbitalProgressArc(DrawingContext dc)
        {
            var center = new Point(0, -60);
            const double radius = 365;
            double startRad = (122 * Math.PI) / 180;  // lower-left end of the arc
            double endRad = (58 * Math.PI) / 180;     // lower-right end of the arc
            bool fading = _arcVisibility < 0.999;
            if (fading)
            {
                dc.PushOpacity(_arcVisibility);
            }

            dc.DrawGeometry(null, ArcTrackPen, _arcTrackGeometry!);
            dc.DrawGeometry(null, ArcTrackInnerPen, _arcTrackGeometry!);
            dc.DrawGeometry(null, BracketPen, _arcBracketsGeometry!);

            if (_stage == "download")
            {
                // For example, t = 0.25 puts tipRad at 106°, so the lit arc runs from 122° to
                // 106°.
                double t = Math.Clamp(_shownProgress / 100d, 0, 1);
                if (t > 0.005)
                {
                    double tipRad = startRad + (endRad - startRad) * t;
                    var geo = BuildArcGeometry(center, radius, startRad, tipRad, SweepDirection.Counterclockwise);
                    if (geo is not null)
                    {
                        dc.DrawGeometry(null, ArcGlowOuterPen, geo);
                        dc.DrawGeometry(null, ArcGlowMidPen, geo);
                        dc.DrawGeometry(null, ArcCorePen, geo);
                    }
                    var tip = new Point(center.X + Math.Cos(tipRad) * radius, center.Y + Math.Sin(tipRad) * radius);
                    dc.DrawImage(_hotspotLayer, new Rect(tip.X - 18, tip.Y - 18, 36, 36));
                    dc.DrawEllipse(PaleGoldBrush, null, tip, 2.8, 2.8);
                }
            }
            else if (_stage is "verify" or "install")
            {
                double phase = (_time * 0.42) % 1.0;
                // A tail of 0.28 ending 0.04 ahead of the phase. At phase 0.5 it covers 0.22–0.54
                // of the arc; near the start the tail is clipped at 0, so the segment grows in.
                double start = Math.Max(0, phase - 0.28);
                double segStart = startRad + (endRad - startRad) * start;
                double segEnd = startRad + (endRad - startRad) * Math.Min(1, phase + 0.04);
                var comet = BuildArcGeometry(center, radius, segStart, segEnd, SweepDirection.Counterclockwise);
                if (comet is not null)
                {
                    dc.DrawGeometry(null, ArcGlowOuterPen, comet);
                    dc.DrawGeometry(null, ArcGlowMidPen, comet);
                    dc.DrawGeometry(null, ArcCorePen, comet);
                }
                // Once phase passes 0.96, segEnd is clamped to the arc's right end and the glow
                // waits there.
                var tip = new Point(center.X + Math.Cos(segEnd) * radius, center.Y + Math.Sin(segEnd) * radius);
                dc.DrawImage(_hotspotLayer, new Rect(tip.X - 16, tip.Y - 16, 32, 32));
            }
            else if (_stage == "done")
            {
                // Steady full-arc glow - no moving comet, no pulsing.
                dc.DrawGeometry(null, ArcGlowOuterPen, _arcTrackGeometry!);
                dc.DrawGeometry(null, ArcGlowMidPen, _arcTrackGeometry!);
                dc.DrawGeometry(null, ArcCorePen, _arcTrackGeometry!);
            }

            // Sparks are drawn in every stage until their Life runs out, including after emission
            // stops.
            for (int i = 0; i < _sparks.Length; i++)
            {
                ref var sp = ref _sparks[i];
                if (sp.Life <= 0)
                {
                    continue;
                }
                // The fraction of life left picks the alpha: a spark at half life gets index 5
                // (alpha 153). It fades in tenths down to alpha 26, not to zero.
                double t = Math.Clamp(sp.Life / sp.MaxLife, 0, 1);
                dc.DrawEllipse(PickAlpha(PaleAlpha, t), null, new Point(sp.X, sp.Y), sp.Size, sp.Size);
            }

            if (fading)
            {
                dc.Pop();
            }
        }

        // ---- Bitmap baking ----

        private static BitmapSource BakeBitmap(double dipWidth, double dipHeight, double supersample, Action<DrawingContext> draw)
        {
            // Records the drawing into a DrawingVisual and rasterises it at 96 × supersample DPI.
            // The bitmap gets more pixels but still measures dipWidth × dipHeight units when
            // drawn; it is frozen for reuse on every frame.
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                draw(dc);
            }

            // Ceiling rounds fractional sizes up: 1040 × 1.5 is exactly 1560, while 95 × 1.5
            // becomes 143.
            int pxWidth = (int)Math.Ceiling(dipWidth * supersample);
            int pxHeight = (int)Math.Ceiling(dipHeight * supersample);
            var bmp = new RenderTargetBitmap(pxWidth, pxHeight, 96 * supersample, 96 * supersample, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// Returns null for spans under 0.001 rad, so callers skip drawing on null. The large-arc
        /// flag turns on past π, and dir selects which way round the arc goes.
        /// </summary>
        private static StreamGeometry? BuildArcGeometry(Point center, double radius, double startRad, double endRad, SweepDirection dir)
        {
            if (Math.Abs(endRad - startRad) < 0.001)
            {
                return null;
            }

            var a = new Point(center.X + Math.Cos(startRad) * radius, center.Y + Math.Sin(startRad) * radius);
            var b = new Point(center.X + Math.Cos(endRad) * radius, center.Y + Math.Sin(endRad) * radius);
            bool large = Math.Abs(endRad - startRad) > Math.PI;

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(a, isFilled: false, isClosed: false);
                ctx.ArcTo(b, new Size(radius, radius), 0, large, dir, isStroked: true, isSmoothJoin: false);
            }
            geo.Freeze();
            return geo;
        }

        /// <summary>
        /// Both bracket figures go into one frozen geometry, so a single pen draws them.
        /// </summary>
        private static StreamGeometry BuildArcBracketsGeometry(Point center, double radius, double startRad, double endRad)
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                AppendBracket(ctx, center, radius, startRad, isLeft: true);
                AppendBracket(ctx, center, radius, endRad, isLeft: false);
            }
            geo.Freeze();
            return geo;
        }

        private static void AppendBracket(StreamGeometryContext ctx, Point center, double radius, double rad, bool isLeft)
        {
            double px = center.X + Math.Cos(rad) * radius;
            double py = center.Y + Math.Sin(rad) * radius;
            // Since tx = rad + π/2, local lx runs along the tangent toward increasing angle, and
            // ly points toward the centre.
            double tx = rad + Math.PI / 2;
            double cos = Math.Cos(tx);
            double sin = Math.Sin(tx);

            Point Map(double lx, double ly) => new(
                px + lx * cos - ly * sin,
                py + lx * sin + ly * cos);

            // Each bracket's back sits 3 units past its arc end, with 8-unit arms pointing back
            // along the arc, 9 units either side of it. dir flips the arms for the two ends.
            double dir = isLeft ? -1 : 1;
            ctx.BeginFigure(Map(dir * 8, -9), isFilled: false, isClosed: false);
            ctx.LineTo(Map(-dir * 3, -9), isStroked: true, isSmoothJoin: false);
            ctx.LineTo(Map(-dir * 3, 9), isStroked: true, isSmoothJoin: false);
            ctx.LineTo(Map(dir * 8, 9), isStroked: true, isSmoothJoin: false);
        }

        // ---- Palettes & factories ----

        private static SolidColorBrush[] BuildAlphaPalette(byte r, byte g, byte b)
        {
            // Step i has alpha round(255·(i+1)/10): index 0 is 26 and index 9 is 255, so no entry
            // is fully transparent.
            var palette = new SolidColorBrush[10];
            for (int i = 0; i < palette.Length; i++)
            {
                byte alpha = (byte)Math.Round(255.0 * (i + 1) / palette.Length);
                var brush = new SolidColorBrush(Color.FromArgb(alpha, r, g, b));
                brush.Freeze();
                palette[i] = brush;
            }
            return palette;
        }

        /// <summary>
        /// Maps 0–1 to an index by truncating after clamping: 0.37 gives 3 (alpha 102), 1.0 gives
        /// 9, and any negative value gives 0.
        /// </summary>
        private static SolidColorBrush PickAlpha(SolidColorBrush[] palette, double alpha)
        {
            int index = (int)Math.Clamp(alpha * palette.Length, 0, palette.Length - 1);
            return palette[index];
        }

        /// <summary>
        /// Fast start, slow finish; 0.5 maps to 0.875. Callers keep t within 0–1.
        /// </summary>
        private static double EaseOutCubic(double t) => 1 - Math.Pow(1 - t, 3);

        private static SolidColorBrush FreezeBrush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The same cap goes on both ends. Flat stops exactly at path endpoints, while Round
        /// extends by half the width, rounding the arc ends.
        /// </summary>
        private static Pen FreezePen(string hex, double width, PenLineCap cap = PenLineCap.Flat)
        {
            var pen = new Pen(FreezeBrush(hex), width) { StartLineCap = cap, EndLineCap = cap };
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Default mapping is relative to the filled shape's bounds, so one gradient fits every
        /// ellipse it fills.
        /// </summary>
        private static RadialGradientBrush Radial(params (double Offset, string Color)[] stops)
        {
            var brush = new RadialGradientBrush();
            foreach (var (offset, color) in stops)
            {
                brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(color), offset));
            }
            brush.Freeze();
            return brush;
        }

        private static LinearGradientBrush LinearHorizontal(params (double Offset, string Color)[] stops)
        {
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
            foreach (var (offset, color) in stops)
            {
                brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(color), offset));
            }
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Runs bottom to top: offset 0 is the bottom edge of the filled rectangle, which for the
        /// rays is the end nearest the disk.
        /// </summary>
        private static LinearGradientBrush LinearVertical(params (double Offset, string Color)[] stops)
        {
            var brush = new LinearGradientBrush { StartPoint = new Point(0.5, 1), EndPoint = new Point(0.5, 0) };
            foreach (var (offset, color) in stops)
            {
                brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(color), offset));
            }
            brush.Freeze();
            return brush;
        }

        // ---- Embedded data structs ----

        private readonly record struct Star(double X, double Y, double Size, double Opacity, double Phase, double Speed);

        /// <summary>
        /// Radius, Phase and Speed set the orbit; Wobble offsets both the radius wobble and the
        /// flicker.
        /// </summary>
        private readonly record struct DustParticle(double Radius, double Phase, double Speed, double Size, double Opacity, double Wobble);

        /// <summary>
        /// Mutable so UpdateArcSparks can change slots in place through ref. Life counts down in
        /// seconds and MaxLife keeps its starting value.
        /// </summary>
        private struct Spark
        {
            public double X, Y, Vx, Vy;
            public double Life, MaxLife;
            public double Size;
        }
    }
}
