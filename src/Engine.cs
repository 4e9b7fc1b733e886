/*
 * Builds a Direct3D 11 window, device, swap chain and render targets, compiles every .fx effect in
 * a shaders folder, then runs a per-frame loop driven by music time and sync tracks. Scenes are
 * generated procedurally: spaceStation builds a station mesh, a camera path, orbiting probes and
 * laser and explosion particles into the *InProgress fields. Once a scene has run more than 10
 * seconds and a new build has finished, the render loop swaps those fields into the live ones and
 * starts a builder thread for the next scene. Each frame draws into an off-screen half-float
 * target, runs the glow pass, overlays a title or credits image, and post-processes onto the back
 * buffer. The constructor's order matters: the form comes before the device, the device before
 * render buffers and shaders, and "TexTri" must compile before Glow is created. Disposable
 * resources are collected in _disposables and released in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.IO;

using SlimDX;
using SlimDX.Windows;
using SlimDX.Direct3D11;
using SlimDX.D3DCompiler;
using SlimDX.DXGI;

using Device = Lorvetro.Device;
using Timer = System.Windows.Forms.Timer;

namespace Lorvetro
{
    /// <summary>
    /// Owns the window, device and every GPU resource it creates; Render blocks inside the message
    /// pump until the form closes.
    /// </summary>
    public class Engine : IDisposable
    {
        #region variables
        /// <summary>
        /// Background thread that runs spaceStation to prepare the next scene while the current one
        /// plays; Dispose aborts it if it is still running.
        /// </summary>
        private Thread _builderThread;

        private Audio _audio;

        /// <summary>
        /// Optional sync device; when it is null the Track fields keep their initial values and
        /// nothing is fetched or updated.
        /// </summary>
        private Device _sync;

        /// <summary>
        /// Set by the Escape key and checked at the end of each frame, which then closes the form.
        /// </summary>
        private bool _exitNow;

        // dx
        private SwapChain _swapChain;
        private SlimDX.Windows.RenderForm _form;
        private SlimDX.DXGI.Factory _factory;

        // render buffers

        // the back buffer we output to
        private Texture2D _backBuffer;
        /// <summary>
        /// View of the swap chain's back buffer; only the final post-process pass draws into it.
        /// </summary>
        private RenderTargetView _renderView;
        // shaders
        private Dictionary<string, Effect> _effects;

        /// <summary>
        /// Shared render state passed to every draw call: device, clock, projection and current
        /// target size; _timer_Tick advances its time.
        /// </summary>
        private RenderContext _ctx;

        /// <summary>
        /// Half-float colour target at twice the form size; the scene, glow input and overlay all
        /// go here before post-processing reads it.
        /// </summary>
        private Texture _mainRt;
        private Texture _noise;
        /// <summary>
        /// Depth-stencil at the same doubled size as _mainRt; it is also bound as a shader resource
        /// in the post-process pass.
        /// </summary>
        private Texture _depth;
        private Texture _randNorm;
        private Texture _explosionTexture;

        private Texture _lorvetro;
        private Texture _credits;

        /// <summary>
        /// Runs at a quarter of the form's width and height and uses the "TexTri" effect.
        /// </summary>
        private Glow _glow;

        // models
        Mesh _quad;
        /// <summary>
        /// Drawn every frame using the render clock, independent of the scene swap.
        /// </summary>
        Scrollzor _scrollzor;

        // syncs; without a sync device they stay these empty tracks, whose values are all 0
        Track _tSun = new Track("sun");
        Track _tBlur = new Track("blur");
        Track _tOverlay = new Track("Overlay");
        Track _tMode = new Track("mode");
        Track _tProbes = new Track("probes");
        Track _tStation = new Track("probes");
        Track _tWar = new Track("war");
        Track _tFade = new Track("fade");
        Track _tZCam = new Track("zcam");

        #region temp variables (for asynchronous modelling/animation loading)
        /// <summary>
        /// Detail texture shared by the station, probe and laser draws.
        /// </summary>
        private Texture _detailTex;
        private Texture _partTex;

        /// <summary>
        /// Background particle cloud, built only on the first spaceStation run and kept for the
        /// engine's lifetime.
        /// </summary>
        private Mesh _particles2;
        /// <summary>
        /// Live station mesh; replaced at each scene swap, and the previous one is disposed then.
        /// </summary>
        private Mesh _station;

        /// <summary>
        /// Live probe meshes, index-aligned with _probeTransform: probe i is placed by transform i.
        /// </summary>
        private List<Mesh> _probes;
        private Mesh _explosions;
        /// <summary>
        /// Built by setupProbesAndLasers; becomes _explosions at the next swap.
        /// </summary>
        private Mesh _explosionsInProgress;

        /// <summary>
        /// Orbits and shots of the live scene, read by the draw code with scene-relative time.
        /// </summary>
        private List<ProbeTransform> _probeTransform;
        private List<LaserTorpedo> _laserTorpedos;

        /// <summary>
        /// Written by the builder and moved into the live fields at the swap, then cleared.
        /// </summary>
        private List<ProbeTransform> _probeTransformInProgress;
        private List<LaserTorpedo> _laserTorpedosInProgress;

        /// <summary>
        /// Set last by spaceStation, so a non-null value tells the render loop that a complete next
        /// scene is ready.
        /// </summary>
        private Mesh _stationInProgress;
        private List<Mesh> _probesInProgress;
        #endregion

        /// <summary>
        /// Changed in steps of 0.1 by the Up and Down keys.
        /// </summary>
        private float _zcam = 10.0f;

        /// <summary>
        /// Single shared mesh drawn once per active torpedo; SetupModels reshapes and colours it.
        /// </summary>
        Mesh _Laser = new Mesh("data/hexagon_cylinder-1.rmsh");

        /// <summary>
        /// Starts true, so the first frame recompiles the shaders; the X key sets it again.
        /// </summary>
        private bool _compileShaders = true;
        private bool _compileShaders_triggered_by_demo_ui = false;

        /// <summary>
        /// The camera moves in a straight line from _camP0 toward _camP1 while looking at
        /// _camTarget.
        /// </summary>
        private Vector3 _camP0 = new Vector3();
        private Vector3 _camP1 = new Vector3();
        private Vector3 _camTarget = new Vector3();
        /// <summary>
        /// Value of _ctx.time when the current scene went live; scene time is _ctx.time minus this.
        /// </summary>
        private float _camt = 0.0f;

        /// <summary>
        /// Written by cameraPath during a build and copied to the live camera fields at the swap.
        /// </summary>
        private Vector3 _camP0InProgress = new Vector3();
        private Vector3 _camP1InProgress = new Vector3();
        private Vector3 _camTargetInProgress = new Vector3();
        
        /// <summary>
        /// Building-block meshes sprayed onto the station and probes; they are disposed directly in
        /// Dispose rather than through _disposables.
        /// </summary>
        Mesh _hex = new Mesh("data/hexagon_cylinder-1.rmsh");
        Mesh _mutter = new Mesh("data/mutter-1.rmsh");
        Mesh _solar = new Mesh("data/solar-1.rmsh");
        Mesh _taper = new Mesh("data/taper-1.rmsh");
        #endregion

        /// <summary>
        /// One shot that travels straight from origin to target between timeToFire and timeOfImpact
        /// (seconds of scene time); t, n and b orient the laser mesh.
        /// </summary>
        private struct LaserTorpedo
        {
            public Vector3 origin;
            public Vector3 target;

            public Vector3 t;
            public Vector3 n;
            public Vector3 b;

            public float timeToFire;
            public float timeOfImpact;
        }

        /// <summary>
        /// Orbit of one probe around center whose angles change linearly with time, plus four
        /// waypoint times whose ramps drive extra spin.
        /// </summary>
        private struct ProbeTransform
        {
            public Vector3 center;

            public float radius;
            public float theta;
            public float phi;
            public float deltaTheta;
            public float deltaPhi;
            public float waypointA;
            public float waypointB;
            public float waypointC;
            public float waypointD;
            public float waypointDeltaA;
            public float waypointDeltaB;
            public float waypointDeltaC;
            public float waypointDeltaD;
        }

        /// <summary>
        /// Clamped linear ramp from 0 to 1. Example: start 2, end 4, x 3 gives (3 - 2) / (4 - 2) =
        /// 0.5; x below 2 gives 0 and above 4 gives 1. The waypoint deltas built in
        /// setupProbesAndLasers are positive, so start is below end there.
        /// </summary>
        private float probeLerp(float start, float end, float x)
        {
            if (x < start) return 0.0f;
            else if (x > end) return 1.0f;

            return (x - start) / (end - start);
        }

        /// <summary>
        /// Places a probe at an orbit point whose angles advance with time, then spins it by the
        /// base angles plus the averaged waypoint ramps. Rotation is applied before translation, so
        /// the probe turns about its own centre.
        /// </summary>
        private Matrix SetupProbeTransform(ProbeTransform probe, float time)
        {
            float th = probe.theta + probe.deltaTheta * time;
            float ph = probe.phi + probe.deltaPhi * time;

            Vector3 pos;
            pos.X = probe.center.X + probe.radius * (float)(Math.Cos(ph) * Math.Sin(th));
            pos.Y = probe.center.Y + probe.radius * (float)(Math.Sin(ph) * Math.Cos(th));
            pos.Z = probe.center.Z + probe.radius * (float)(Math.Cos(th));

            float waypointPath = probeLerp(probe.waypointA - probe.waypointDeltaA,
                                           probe.waypointA + probe.waypointDeltaA,
                                           time);
            waypointPath += probeLerp(probe.waypointB - probe.waypointDeltaB,
                                           probe.waypointB + probe.waypointDeltaB,
                                           time);
            waypointPath += probeLerp(probe.waypointC - probe.waypointDeltaC,
                                           probe.waypointC + probe.waypointDeltaC,
                                           time);
            waypointPath += probeLerp(probe.waypointD - probe.waypointDeltaD,
                                           probe.waypointD + probe.waypointDeltaD,
                                           time);
            // Each ramp is within 0 to 1, so the average is too. It climbs in four steps as time
            // passes each waypoint window; after all four it is 1, which adds 3, 1.6 and 2.7
            // radians to the three angles.
            waypointPath = waypointPath / 4.0f;

            Matrix rot = Matrix.RotationYawPitchRoll(probe.theta + waypointPath * 3.0f,
                                                     probe.phi + waypointPath * 1.6f,
                                                     probe.theta + waypointPath * 2.7f);
            Matrix trans = Matrix.Translation(pos);

            return Matrix.Multiply(rot, trans);
        }

        /// <summary>
        /// Transforms the origin, so the result is the translation part of SetupProbeTransform,
        /// that is, the orbit point at that time. The laser setup uses it to aim shots.
        /// </summary>
        private Vector3 GetProbePosition(ProbeTransform probe, float time)
        {
            Matrix probeMatrix = SetupProbeTransform(probe, time);
            Vector3 pos = new Vector3(0.0f);
            Vector4 transformed = Vector3.Transform(pos, probeMatrix);
            pos.X = transformed.X; pos.Y = transformed.Y; pos.Z = transformed.Z;
            return pos;
        }

        /// <summary>
        /// Rows 0 to 2 hold the frame axes and row 3 the current point on the path. Example: fire
        /// at 2, impact at 6, time 4 gives lerpVal 0.5, the midpoint. Render only calls this
        /// strictly between fire and impact, where the denominator is positive.
        /// </summary>
        private Matrix SetupLaserTorpedoTransform(LaserTorpedo laser, float time)
        {
            float lerpVal = (time - laser.timeToFire) / (laser.timeOfImpact - laser.timeToFire);
            Vector3 lerped = Vector3.Lerp(laser.origin, laser.target, lerpVal);

            Matrix trans = Matrix.Identity;
            trans.set_Rows(0, new Vector4(laser.t, 0.0f));
            trans.set_Rows(1, new Vector4(laser.n, 0.0f));
            trans.set_Rows(2, new Vector4(laser.b, 0.0f));
            trans.set_Rows(3, new Vector4(lerped, 1.0f));

            return trans;
        }

        /// <summary>
        /// The helper direction (p0 + p1) is treated as the normal seed, then re-orthogonalised
        /// through the cross products so t, n and b are perpendicular unit vectors. If p0 + p1 is
        /// parallel to t, or p0 equals p1, the normalise calls produce NaNs.
        /// </summary>
        private void CreateFrenetFrame(Vector3 p0, Vector3 p1, out Vector3 t, out Vector3 n, out Vector3 b)
        {
            t = Vector3.Normalize(Vector3.Subtract(p1, p0));
            n = Vector3.Normalize(Vector3.Add(p0, p1));
            b = Vector3.Normalize(Vector3.Cross(t, n));
            // b and t are perpendicular unit vectors, so their cross product is already unit
            // length and needs no normalising.
            n = Vector3.Cross(b, t);
        }

        public Engine(SetupValues Setup, Audio Audio, Device SyncDevice = null)
        {
            // Must exist before anything else is created, because every setup step adds its
            // resources here.
            _disposables = new List<IDisposable>();

            _audio = Audio;
            _sync = SyncDevice;
            _setupValues = Setup;

            _factory = new SlimDX.DXGI.Factory();
            _disposables.Add(_factory);

            // The form must exist first, because the swap chain description needs its window
            // handle.
            Setup = SetupForm(Setup);
            SlimDX.Direct3D11.Device device = SetupDevice(ref Setup);

            _ctx = new RenderContext(ref device);
            _disposables.Add(_ctx);

            // Passes no flags to the DXGI window association for the form.
            _factory.SetWindowAssociation(_form.Handle, WindowAssociationFlags.None);

            // Needs both the swap chain, for the back buffer, and the form size, for the doubled
            // off-screen targets.
            SetupRenderBuffers();

            _effects = new Dictionary<string, Effect>();
            // Loads from "shaders/" relative to the working directory; if "TexTri" is missing or
            // fails to compile, the dictionary lookup on the next line throws.
            CompileShaders(false);

            _glow = new Glow(ref _ctx.d3d, _effects["TexTri"], _form.Width / 4, _form.Height / 4);
            _disposables.Add(_glow);

            // clear any pipeline state
            _ctx.d3d.ImmediateContext.ClearState();

            // setup output viewport
            _ctx.SetRenderTarget(_renderView, _depth.DsView, _form.Width, _form.Height, true);

            // Builds the first scene synchronously on this thread, so construction blocks until
            // the station, probes and shots are generated.
            SetupModels();

            // The swap chain was created windowed; full screen is applied only after all resources
            // exist.
            _swapChain.SetFullScreenState(!Setup.WindowMode, null);
            _swapChain.ResizeTarget(Setup.Mode);
            
            SetupTickTimer();

            // SetupModels has subscribed it already; twice would run each key twice.
            _form.KeyUp -= new KeyEventHandler(KeyMofo);
            _form.KeyUp += new KeyEventHandler(KeyMofo);
        }

        private void SetupTickTimer()
        {
            // SetupForm has started the tick timer already; a second one would add its own 20 ms
            // a tick and run the time twice as fast.
            if (_timer != null) return;

            _timer = new Timer();
            _disposables.Add(_timer);

            _timer.Interval = 20;
            _timer.Tick += new EventHandler(_timer_Tick);
            _timer.Start();
        }

        /// <summary>
        /// Loads the textures, prepares the building-block meshes, then builds the first scene.
        /// _taper, _hex and _solar must be centred and scaled before spaceStation sprays copies of
        /// them.
        /// </summary>
        private void SetupModels()
        {
            _quad = new Mesh();
            _quad.Quad();
            _disposables.Add(_quad);

            _partTex = new Texture(_ctx.d3d, "data/particle.png", Format.Unknown);
            _disposables.Add(_partTex);

            _detailTex = new Texture(_ctx.d3d, "data/hex.png", Format.Unknown);
            _disposables.Add(_detailTex);

            _noise = new Texture(_ctx.d3d, "data/stoy.png", Format.Unknown);
            _disposables.Add(_noise);

            _randNorm = new Texture(_ctx.d3d, "data/rand_norm.png", Format.Unknown);
            _disposables.Add(_randNorm);

            _explosionTexture = new Texture(_ctx.d3d, "data/explosions.png", Format.Unknown);
            _disposables.Add(_explosionTexture);

            _lorvetro = new Texture(_ctx.d3d, "data/lorvetro.jpg", Format.Unknown);
            _disposables.Add(_lorvetro);

            _credits = new Texture(_ctx.d3d, "data/credits.png", Format.Unknown);
            _disposables.Add(_credits);

            _scrollzor = new Scrollzor();
            _disposables.Add(_scrollzor);

            // The wait cursor is shown while the first station is generated.
            Cursor.Current = Cursors.WaitCursor;

            _taper.Center();
            _hex.Center();
 
   			_solar.Center();
    		_solar.Scale(0.35f);

            _mutter.Center();

            _Laser.Center();

            // The laser is thinned and stretched along Y, then rotated 90 degrees about Z so its
            // length lies along X. X maps to row 0 of the torpedo matrix, the direction of travel.
            _Laser.Scale(0.05f, 0.5f, 0.05f);
            
            Matrix trans = Matrix.RotationZ((float)Math.PI / 2.0f);
            _Laser.Transform(trans);
            // A red channel above 1 only makes sense because the scene target is half-float.
            _Laser.Color(5.0f, 0.5f, 0.25f, 1.0f);

            // Fills only the in-progress fields; the station becomes live at the first swap in
            // Render, once scene time passes 10 seconds.
            spaceStation();

            // start out on the inprogress camera path
            _camP1 = _camP1InProgress;
            _camP0 = _camP0InProgress;

            Cursor.Current = Cursors.Default;

            // The constructor removes and re-adds this same handler, leaving one subscription.
            _form.KeyUp += new KeyEventHandler(KeyMofo);
        }

        /// <summary>
        /// Generates 10 to 17 probes with random orbits. With usePyro it also makes shots (24
        /// probe-to-station or 128 probe-to-probe) and an explosion particle mesh. Results go only
        /// into the in-progress fields, which are nulled first so a partial result is never left
        /// behind.
        /// </summary>
        private void setupProbesAndLasers(ref Mesh spacestation, bool useProbes, bool usePyro)
        {
            _probesInProgress = null;
            _probeTransformInProgress = null;
            _laserTorpedosInProgress = null;
            _explosionsInProgress = null;

            if (!useProbes && !usePyro) return;

            Random rnd = new Random();

            // Next(8) gives 0 to 7, so there are 10 to 17 probes.
            int probeCount = 10 + rnd.Next(8);

            List<Mesh> probes = new List<Mesh>(probeCount);
            List<ProbeTransform> probeTransform = new List<ProbeTransform>(probeCount);

            for (int i = 0; i < probeCount; i++)
            {
                Mesh probe = new Mesh("data/hexagon_cylinder-1.rmsh");

                probe.Scale(0.4f - (float)rnd.NextDouble() * 0.2f);
                probe.SurfaceSpray(_taper, 8, 3.5f, 4.5f, true);
                probe.SurfaceSpray(_taper, 8, 2.0f, 3.0f, true);
                probe.SurfaceSpray(_hex, 4, 0.025f, 0.7f, true);

                probe.Color(1.0f, 1.0f, 1.025f, 1.0f);
                probe.Explode();

                probes.Add(probe);

                ProbeTransform t;
                t.center.X = 0.0f;
                t.center.Y = 0.0f;
                t.center.Z = 0.0f;

                // The first five probes orbit at radius 10 to 20 and the rest at 20 to 40.
                if (i < 5)
                {
                    t.radius = 10.0f + (float)rnd.NextDouble() * 10.0f;
                }
                else
                {
                    t.radius = 20.0f + (float)rnd.NextDouble() * 20.0f;
                }

                // Spreads the probes over roughly half a turn by index, with up to 0.4 rad of
                // jitter. Example: i 5 of 10 gives 1.57 ± 0.4.
                t.theta = (-1.0f + 2.0f * (float)rnd.NextDouble()) * 0.4f + ((float)i / probeCount) * 3.14f;
                t.phi = (-1.0f + 2.0f * (float)rnd.NextDouble()) * 0.78f;

                t.deltaTheta = (-1.0f + 2.0f * (float)rnd.NextDouble()) * 0.2f;
                t.deltaPhi = (-1.0f + 2.0f * (float)rnd.NextDouble()) * 0.05f;

                // Probes beyond radius 30 turn at half the angular speed.
                if (t.radius > 30.0f)
                {
                    t.deltaTheta = t.deltaTheta * 0.5f;
                    t.deltaPhi = t.deltaPhi * 0.5f;
                }

                // Waypoints are strictly increasing, each at least 0.1 after the previous.
                // Dividing by 4.4 and multiplying by 10 maps them into (0.22, 10), the span of one
                // scene. Example: draws of 0.5 give 0.6, 1.2, 1.8 and 2.4, which become 1.36,
                // 2.73, 4.09 and 5.45.
                t.waypointA = 0.1f + (float)rnd.NextDouble();
                t.waypointB = t.waypointA + 0.1f + (float)rnd.NextDouble();
                t.waypointC = t.waypointB + 0.1f + (float)rnd.NextDouble();
                t.waypointD = t.waypointC + 0.1f + (float)rnd.NextDouble();
                t.waypointA = t.waypointA / 4.4f;
                t.waypointB = t.waypointB / 4.4f;
                t.waypointC = t.waypointC / 4.4f;
                t.waypointD = t.waypointD / 4.4f;

                t.waypointA = t.waypointA * 10.0f;
                t.waypointB = t.waypointB * 10.0f;
                t.waypointC = t.waypointC * 10.0f;
                t.waypointD = t.waypointD * 10.0f;

                // Each ramp window is the waypoint plus or minus half the gap to the next one, so
                // the windows meet without overlapping; D reuses C's half-gap. In the example all
                // deltas are 0.68.
                t.waypointDeltaA = (t.waypointB - t.waypointA) / 2.0f;
                t.waypointDeltaB = (t.waypointC - t.waypointB) / 2.0f;
                t.waypointDeltaC = (t.waypointD - t.waypointC) / 2.0f;
                t.waypointDeltaD = t.waypointDeltaC;

                probeTransform.Add(t);
            }

            _probesInProgress = probes;
            _probeTransformInProgress = probeTransform;

            if (!usePyro) return;

            // An even chance between 24 shots at the station and 128 shots between probes; the
            // count also selects the targeting branch below.
            int laserTorpedoCount = ((rnd.NextDouble() < 0.5) ? 24 : 128);

            List<Vector4> colors = new List<Vector4>(laserTorpedoCount);

            _laserTorpedosInProgress = new List<LaserTorpedo>(laserTorpedoCount);
            for (int i = 0; i < laserTorpedoCount; i++)
            {
                LaserTorpedo laser;

                // Fire time is in [0, 9) and impact falls between fire time and 10. Example: fire
                // 6 with a draw of 0.5 gives impact 8. A draw of 0 makes impact equal fire, and
                // Render's strict comparisons then never draw that shot.
                laser.timeToFire = (float)rnd.NextDouble() * 9.0f;
                laser.timeOfImpact = laser.timeToFire + (float)rnd.NextDouble() * (10.0f - laser.timeToFire);

                if(laserTorpedoCount == 24)
                {
                    Vector3 normal, tangent;
                    // Targets a random point on the station and fires from whichever probe is
                    // nearest to it at fire time; the parity of that probe's index picks between
                    // two colours.
                    spacestation.RandomPoint(rnd, out laser.target, out normal, out tangent);
                    
                    int probeIndex = 0;
                    laser.origin = GetProbePosition(_probeTransformInProgress[0], laser.timeToFire);
                    float dist = Vector3.Distance(laser.origin, laser.target);
                    for (int j = 1; j < _probeTransformInProgress.Count; j++)
                    {
                        Vector3 po = GetProbePosition(_probeTransformInProgress[j], laser.timeToFire);
                        float tmpdist = Vector3.Distance(po, laser.target);
                        if (tmpdist < dist)
                        {
                            dist = tmpdist;
                            laser.origin = po;
                            probeIndex = j;
                        }
                    }

                    Vector4 color;
                    if ((probeIndex % 2) > 0)
                    {
                        color.X = 1.0f;
                        color.Y = 1.25f;
                        color.Z = 2.0f;
                        color.W = 1.0f;
                    }
                    else
                    {
                        color.X = 1.0f;
                        color.Y = 0.75f;
                        color.Z = 2.0f;
                        color.W = 1.0f;
                    }
                    colors.Add(color);

                    Vector3 intr;
                    // If the segment hits the station before reaching the target, the shot stops
                    // at the first hit. This needs the intersection structure that spaceStation
                    // builds before calling here.
                    if (spacestation.LineIntersects(laser.origin, laser.target, out intr))
                    {
                        laser.target = intr;
                    }
                }
                else
                {
                    // Fires from a random probe. The shot starts aimed at the next probe, wrapping
                    // around the list, at impact time, then retargets the probe nearest to the
                    // origin at impact time; the firing probe itself is skipped.
                    int fromProbe = rnd.Next(_probeTransformInProgress.Count);

                    laser.origin = GetProbePosition(_probeTransformInProgress[fromProbe], laser.timeToFire);
                    laser.target = GetProbePosition(_probeTransformInProgress[(fromProbe + 1) % _probeTransformInProgress.Count], laser.timeOfImpact);
                    float dist = Vector3.Distance(laser.origin, laser.target);


                    for (int j = 0; j < _probeTransformInProgress.Count; j++)
                    {
                        if (j == fromProbe) continue;

                        Vector3 po = GetProbePosition(_probeTransformInProgress[j], laser.timeOfImpact);
                        float tmpdist = Vector3.Distance(po, laser.origin);
                        if (tmpdist < dist)
                        {
                            dist = tmpdist;
                            laser.target = po;
                        }
                    }

                    Vector4 color;
                    if ((fromProbe % 2) > 0)
                    {
                        color.X = 1.0f;
                        color.Y = 1.25f;
                        color.Z = 2.0f;
                        color.W = 1.0f;
                    }
                    else
                    {
                        color.X = 1.0f;
                        color.Y = 0.75f;
                        color.Z = 2.0f;
                        color.W = 1.0f;
                    }
                    colors.Add(color);
                }

                // The frame orients the laser mesh along origin to target.
                CreateFrenetFrame(laser.origin, laser.target, out laser.t, out laser.n, out laser.b);

                _laserTorpedosInProgress.Add(laser);
            }

            // colors is index-aligned with _laserTorpedosInProgress because each loop pass adds
            // exactly one of each.
            _explosionsInProgress = new Mesh();

            for (int i = 0; i < _laserTorpedosInProgress.Count; i++)
            {
                Vector4 color = colors[i];

                // A burst of size 2 at the target, timed to the impact.
                _explosionsInProgress.ExplosionParticle(_laserTorpedosInProgress[i].target,
                                                        2.0f, _laserTorpedosInProgress[i].timeOfImpact,
                                                        1 + rnd.Next(7), color);


                float dist = Vector3.Distance(_laserTorpedosInProgress[i].origin, _laserTorpedosInProgress[i].target);
                // The trail is sampled at 48 particles per unit of length. Example: a distance of
                // 5 gives 240 steps, with particles at j/240 for j = 1 to 239, each timed
                // proportionally between fire and impact. Below 1/48 units there is no trail.
                int sam = (int)(dist * 48.0f);
                for( int j = 1; j < sam; j++ )
                {
                    float f = (float)j / sam;
                    Vector3 pos = Vector3.Lerp(_laserTorpedosInProgress[i].origin, _laserTorpedosInProgress[i].target, f);
                    float timeOffset = _laserTorpedosInProgress[i].timeToFire + f * (_laserTorpedosInProgress[i].timeOfImpact - _laserTorpedosInProgress[i].timeToFire);
                    _explosionsInProgress.ExplosionParticle(pos, 0.1f, timeOffset,
                                                        1 + rnd.Next(7), color);
                }
            }

            // Without probes the probe lists were only needed to aim the shots, so they are
            // dropped here.
            if (!useProbes)
            {
                _probeTransformInProgress = null;
                _probesInProgress = null;
            }
        }

        /// <summary>
        /// Builds a full scene: station, camera path, probes and shots. It runs on the constructing
        /// thread at startup and on _builderThread afterwards. _stationInProgress is assigned last,
        /// after the other in-progress fields, because the render loop swaps everything in as soon
        /// as it sees that field set.
        /// </summary>
        private void spaceStation()
        {
            _stationInProgress = null;

            _probesInProgress = null;
            _probeTransformInProgress = null;
            _explosionsInProgress = null;
            
			Mesh spacestation = new Mesh("data/ball-1.rmsh");

            spacestation.Scale(2.35f);

            spacestation.SurfaceSpray(_hex, 25, 1.0f, 0.9f, true);
            spacestation.SurfaceSpray(_taper, 40, 8.0f, 8.8f, true);
            spacestation.SurfaceSpray(_hex, 150, 0.25f, 0.25f, true);
            // Sprays copies of the station built so far back onto itself, which multiplies the
            // detail laid down before this point.
            spacestation.SurfaceSpray(spacestation, 5, 0.15f, 0.35f, true);

			// _solar is recoloured between sprays and reset to white at the end, so every build
			// starts from the same state.
			_solar.Color(3.0f, 3.0f, 3.0f, 1.0f);
            spacestation.SurfaceSpray(_solar, 1000, 1.0f, 1.0f, true);
            spacestation.SurfaceSpray(_taper, 4500, 2.0f, 1.0f, true);

            spacestation.SurfaceSpray(_hex, 125, 0.025f, 0.5f, true);
            spacestation.SurfaceSpray(spacestation, 10, 1.15f, 0.5f, true);

			_solar.Color(8.0f, 4.0f, 2.0f, 1.0f);
            spacestation.SurfaceSpray(_solar, 8000, 0.25f, 1.5f, true);
			_solar.Color(1.0f, 0.0f, 0.0f, 1.0f);
            spacestation.SurfaceSpray(_solar, 2000, 0.25f, 1.5f, true);
			_solar.Color(16.0f, 8.0f, 4.0f, 1.0f);
            spacestation.SurfaceSpray(_solar, 2000, 0.25f, 1.5f, true);

            spacestation.SurfaceSpray(_hex, 125, 0.025f, 0.5f, true);
                                
            spacestation.SurfaceSpray(_hex, 125, 0.025f, 0.7f, true);
            spacestation.SurfaceSpray(_solar, 30, 0.25f, 1.5f, true);
			_solar.Color(1.0f, 1.0f, 1.0f, 1.0f);

			// Centring before reading bounds keeps the camera box and particle cloud around the
			// origin.
			spacestation.Center();

            
            Vector3 minv, maxv;
            spacestation.GetBounds(out minv, out maxv);

            // Built before the laser setup, which tests shots against the station, and destroyed
            // once that is done.
            spacestation.CreateTriangleIntersectionStructure();
            spacestation.Explode();

            spacestation.CalculateVertexNormals();

            // Only the first build creates the background particle cloud, filling a box twice the
            // first station's bounds with 40000 particles.
            if (once == 0)
            {
                if (_particles2 != null)
                    _particles2.Dispose();
                
                _particles2 = new Mesh();
                _particles2.RandParticles(minv * 2.0f, maxv * 2.0f, 40000);
                _disposables.Add(_particles2);
                once = 1;
            }

            cameraPath(spacestation, out _camP0InProgress, out _camP1InProgress);

            setupProbesAndLasers(ref spacestation, true, true);
            spacestation.DestroyTriangleIntersectionStructure();
			_stationInProgress = spacestation;
        }

        /// <summary>
        /// Shrinks the mesh bounds by a quarter on each side so the camera stays in the middle
        /// half. Example: bounds -8 to 8 give diff 4, so the box becomes -4 to 4.
        /// </summary>
        private void cameraPath(Mesh m, out Vector3 p0, out Vector3 p1)
        {
            Vector3 minv = new Vector3();
            Vector3 maxv = new Vector3();

            m.GetBounds(out minv, out maxv);

            Vector3 diff = maxv - minv;
            diff *= 0.25f;

            minv += diff;
            maxv -= diff;

            cameraPath(minv, maxv, m, out p0, out p1);
        }

        /// <summary>
        /// Picks a random surface point as the look-at target, writing it straight into
        /// _camTargetInProgress, then draws start and end points in the box until SphereCollides
        /// reports no hit for radius 1.1. The loop does not return while every sample collides.
        /// </summary>
        private void cameraPath(Vector3 minv, Vector3 maxv, Mesh m, out Vector3 p0, out Vector3 p1)
        {
            Random rnd = new Random();
            bool valid = false;
            
            Vector3 normal, tangent;
            m.RandomPoint(rnd, out _camTargetInProgress, out normal, out tangent);

            //  Ok I know what you'll say, but I'd rather keep this than have an frick'in assert
            do
            {
                p0.X = minv.X + (maxv.X - minv.X) * (float)rnd.NextDouble();
                p1.X = minv.X + (maxv.X - minv.X) * (float)rnd.NextDouble();
                p0.Y = minv.Y + (maxv.Y - minv.Y) * (float)rnd.NextDouble();
                p1.Y = minv.Y + (maxv.Y - minv.Y) * (float)rnd.NextDouble();
                p0.Z = minv.Z + (maxv.Z - minv.Z) * (float)rnd.NextDouble();
                p1.Z = minv.Z + (maxv.Z - minv.Z) * (float)rnd.NextDouble();

                valid = m.SphereCollides(p0, p1, 1.1f);

            } while (valid);
        }

        #region rendering

        /// <summary>
        /// The depth and colour targets are twice the form size in each dimension, so the scene is
        /// rendered supersampled and reduced in the final pass.
        /// </summary>
        private void SetupRenderBuffers()
        {
            _backBuffer = SlimDX.Direct3D11.Resource.FromSwapChain<Texture2D>(_swapChain, 0);
            _disposables.Add(_backBuffer);
            _renderView = new RenderTargetView(_ctx.d3d, _backBuffer);
            _disposables.Add(_renderView);

            _depth = new Texture(_ctx.d3d, Format.D24_UNorm_S8_UInt, _form.Width * 2, _form.Height * 2, BindFlags.ShaderResource | BindFlags.DepthStencil);
            _disposables.Add(_depth);
            _mainRt = new Texture(_ctx.d3d, Format.R16G16B16A16_Float, _form.Width * 2, _form.Height * 2, BindFlags.ShaderResource | BindFlags.RenderTarget);
            _disposables.Add(_mainRt);
        }

        /// <summary>
        /// Creates a hardware device with a two-buffer swap chain using the chosen mode and FSAA
        /// sample count. It starts windowed; the constructor switches to full screen later.
        /// </summary>
        private SlimDX.Direct3D11.Device SetupDevice(ref SetupValues Setup)
        {
            SwapChainDescription desc = new SwapChainDescription
            {
                BufferCount = 2,
                ModeDescription = Setup.Mode,
                IsWindowed = true,
                OutputHandle = _form.Handle,
                SampleDescription = new SampleDescription(Setup.FSAA, 0),
                SwapEffect = SwapEffect.Discard,
                Usage = Usage.RenderTargetOutput,
                Flags = SwapChainFlags.AllowModeSwitch
            };


            try
            {
                SlimDX.Direct3D11.Device device;

                SlimDX.Direct3D11.Device.CreateWithSwapChain(SlimDX.Direct3D11.DriverType.Hardware, 
                                                             SlimDX.Direct3D11.DeviceCreationFlags.None,
                                                             desc, 
                                                             out device, 
                                                             out _swapChain);

                _disposables.Add(device);
                _disposables.Add(_swapChain);

                return device;
            }
            catch (Exception ee)
            {
                // On failure both messages are shown and the error is thrown on, so no engine is
                // built without a device.
                MessageBox.Show(ee.Message + (ee.InnerException != null ? ee.InnerException.Message : string.Empty));
                MessageBox.Show(" IsWindowed " + desc.IsWindowed +
                    "\n Modedescription " + desc.ModeDescription +
                    "\n Scaling " + desc.ModeDescription.Scaling +
                    "\n Scanline " + desc.ModeDescription.ScanlineOrdering +
                    "\n Format " + desc.ModeDescription.Format);
                throw;
            }
        }


        #endregion

        #region window/device setup
        /// <summary>
        /// The window is made 100 pixels narrower and shorter than the display mode. The tick timer
        /// started here drives _ctx.time.
        /// </summary>
        private SetupValues SetupForm(SetupValues Setup)
        {
            _form = new SlimDX.Windows.RenderForm("GryllVoth");
            _disposables.Add(_form);

            _form.FormClosed += new FormClosedEventHandler(_form_FormClosed);

            _form.Width = Setup.Mode.Width - 100;
            _form.Height = Setup.Mode.Height - 100;

            _timer = new Timer();
            _disposables.Add(_timer);

            _timer.Interval = 20;
            _timer.Tick += new EventHandler(_timer_Tick);
            _timer.Start();
            return Setup;
        }

        void _timer_Tick(object sender, EventArgs e)
        {
            // Time is advanced by a fixed 20 ms per tick rather than by measured elapsed time, so
            // _ctx.time drifts if ticks are delayed. Only the timer SetupForm starts has this
            // handler.
            _ctx.time += _timer.Interval / 1000.0f;
        }

        /// <summary>
        /// Clearing and flushing the immediate context comes before Dispose, so no pipeline state
        /// still refers to resources as they are released.
        /// </summary>
        private void _form_FormClosed(object sender, FormClosedEventArgs e)
        {
            // clear any pipeline state
            _ctx.d3d.ImmediateContext.ClearState();

            // flush the immediate context
            _ctx.d3d.ImmediateContext.Flush();

            ShutDown();
        }


        /// <summary>
        /// Escape requests exit; Space skips the music 50 rows ahead; Up and Down nudge _zcam; X
        /// queues a shader recompile from "../../../shaders/" on the next frame.
        /// </summary>
        protected void KeyMofo(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                _exitNow = true;
            }

            if (e.KeyCode == Keys.Space)
            {
                _audio.bass_set_row((int)_audio.bass_get_row() + 50);
            }

            if (e.KeyCode == Keys.Down)
            {
                _zcam -= 0.1f;
            }

            if (e.KeyCode == Keys.Up)
            {
                _zcam += 0.1f;
            }

            if (e.KeyCode == Keys.X)
            {
                _compileShaders = true;
                _compileShaders_triggered_by_demo_ui = true;
            }
        }



        private void ShutDown()
        {
            Dispose();
        }

        private SetupValues _setupValues;
        /// <summary>
        /// The builder thread is stopped first because it writes the in-progress fields and creates
        /// meshes. Listed resources are released newest first, so effects, meshes and views go
        /// before the device they came from. The stations and building-block meshes are not in the
        /// list and are disposed directly.
        /// </summary>
        public void Dispose()
        {
            if (_builderThread != null)
            {
                if (_builderThread.IsAlive) _builderThread.Abort();
                _builderThread = null;
            }

            if (_disposables.Where(n => n != null).Count() > 0)
            _disposables.Where(n => n != null).Reverse().ToList().ForEach(n => 
            { 
                n.Dispose(); 
            });

            if (_stationInProgress != null) _stationInProgress.Dispose();
            if (_station != null) _station.Dispose();

            _station = null;
            _stationInProgress = null;

            _disposables.Clear();
            _disposables = null;

            _hex.Dispose();
            _mutter.Dispose();
            _solar.Dispose();
            _taper.Dispose();

            _hex = null;
            _mutter = null;
            _solar = null;
            _taper = null;
        }

        IList<IDisposable> _disposables;
        Timer _timer;

        /// <summary>
        /// Compiles every .fx file in the folder to fx_5_0 and stores each effect under its file
        /// name. The demo UI path points three levels up, while the default path is relative to the
        /// working directory.
        /// </summary>
        public void CompileShaders(bool triggeredFromDemoUI)
        {
            // find all .fx files in the 'shaders\' directory
            DirectoryInfo directoryInfo;
            if(triggeredFromDemoUI)
                  directoryInfo = new DirectoryInfo("../../../shaders/");
            else
                	directoryInfo = new DirectoryInfo("shaders/");

            FileInfo[] fileInfo = directoryInfo.GetFiles("*.fx");

            // compile all .fx shaders
            foreach (FileInfo file in fileInfo)
            {
                // TrimEnd removes any run of trailing '.', 'f' and 'x' characters, so "TexTri.fx"
                // becomes "TexTri".
                string effectName = file.Name.TrimEnd(".fx".ToCharArray());

                try
                {
                    #region 'hot compile'
                    ShaderBytecode effectByteCode = ShaderBytecode.CompileFromFile(file.FullName, "fx_5_0", ShaderFlags.None, EffectFlags.None);

                    // Every compile adds its bytecode and effect to _disposables; a replaced
                    // effect stays there until Dispose.
                    _disposables.Add(effectByteCode);

                    Effect effect = new Effect(_ctx.d3d, effectByteCode);
                    _disposables.Add(effect);
                    #endregion

                    if (_effects.ContainsKey(effectName))
                    {
                        _effects.Remove(effectName);
                    }

                    _effects.Add(effectName, effect);
                }
                catch (Exception e)
                {
                    #region 'hot compile error'
                    // On a compile error the message is shown and any previously compiled effect
                    // with the same name stays in use.
                    MessageBox.Show(e.Message);
					if (_effects.ContainsKey(effectName))
                    {
                        continue;
                    }
                    #endregion

                }
            }
        }

        /// <summary>
        /// Set to 1 after the first spaceStation run so the particle cloud is built once.
        /// </summary>
        private int once = 0;


        /// <summary>
        /// Starts the music and runs one frame per message-pump idle until the form closes. A
        /// 1024-entry table of values, about 95% of them exactly 1 and the rest random, is
        /// interpolated every frame to modulate the scene fade.
        /// </summary>
        public void Render(Audio a)
        {
            Random rnd = new Random();

            _audio.Play();

            float[] autoFocusFuck = new float[1024];

            for (int i = 0; i < autoFocusFuck.Length; i++)
            {
                float val = (float)rnd.NextDouble();
                if (val < 0.05f)
                {
                    val = (float)rnd.NextDouble();
                }
                else
                {
                    val = 1.0f;
                }


                autoFocusFuck[i] = val;
            }


            EffectTechnique postProcTech = null;

            // postProcTech lives outside the lambda, so a technique chosen in one frame carries
            // over until the mode track, a swap or the fallback changes it.
            MessagePump.Run(_form, () =>
            {
                #region musics
                // Tracks are fetched again every frame.
                if (_sync != null)
                {
                    _tSun = _sync.sync_get_track("sun");
                    _tOverlay = _sync.sync_get_track("Overlay");
                    _tBlur = _sync.sync_get_track("blur");
                    _tMode = _sync.sync_get_track("mode");
                    _tProbes = _sync.sync_get_track("probes");
                    _tStation = _sync.sync_get_track("probes");
                    _tWar = _sync.sync_get_track("war");
                    _tFade = _sync.sync_get_track("fade");
                    _tZCam = _sync.sync_get_track("zcam");
                }

                _ctx.musicTime = _audio.bass_get_time();
                double row =
                    _audio.bass_get_row();
                
				#endregion

                // Recompiling happens on this thread between frames, before any effect is used
                // this frame.
                if (_compileShaders)
                {
                    CompileShaders(_compileShaders_triggered_by_demo_ui);
                    _compileShaders = false;
                }

                if (_sync != null)
                {
                    _sync.update((int)Math.Floor(_audio.bass_get_row()));
                }

                // setup the output buffer
                // no depth buffer here. we're just going to render entire screen quad textures
                _ctx.SetRenderTarget(_mainRt, _depth, true);

                Effect effect = _effects["TexTri"];

                // Mode values 0 to 3 pick a post-process technique; any other value keeps the
                // previous choice.
                float modetrack = _tMode.sync_get_val(row);
                if (modetrack == 0.0f)
                {
                    postProcTech = effect.GetTechniqueByName("PostProcess");
                }
                else if (modetrack == 1.0f)
                {
                    postProcTech = effect.GetTechniqueByName("Outline");
                }
                else if (modetrack == 2.0f)
                {
                    postProcTech = effect.GetTechniqueByName("PostProcess_grey");
                }
                else if (modetrack == 3.0f)
                {
                    postProcTech = effect.GetTechniqueByName("PostProcessDistorted");
                }

                // Interpolates the table every 4 rows, wrapping with & 1023. Example: row 10 gives
                // vary 2.5, so xx is halfway between entries 2 and 3.
                float vary = (float)row / 4.0f;
                int i = (int)Math.Floor(vary);
                float x0 = autoFocusFuck[i & 1023];
                float x1 = autoFocusFuck[(i + 1) & 1023];
                float lerp = vary - i;
                float xx = x0 + lerp * (x1 - x0);

                vary = (float)row / 3.0f;
                i = (int)Math.Floor(vary);
                x0 = autoFocusFuck[i & 1023];
                x1 = autoFocusFuck[(i + 1) & 1023];
                lerp = vary - i;
                // Every 3 rows this gives (1 - v) * 2.5: 0 while the table reads 1, up to 2.5 at a
                // random dip.
                float xx2 = (1.0f - (x0 + lerp * (x1 - x0))) * 2.5f;


                // Overall brightness for the scene: the fade track scaled by the first noise
                // value, plus the dip term.
                float scbF = _tFade.sync_get_val(row) * xx + xx2;
                _ctx.SetSunBlurOverlay(_tSun.sync_get_val(row), _tBlur.sync_get_val(row) * 1.0f, _tOverlay.sync_get_val(row));

                _ctx.proj = Matrix.PerspectiveFovLH(0.785f, (float)_ctx.rtw / _ctx.rth, 1.0f, 100.0f);

                {
                    // global scale fade
                    float timeVar = _ctx.time - _camt;
                    // Progress along the camera segment, covering it over 20 seconds. Scenes swap
                    // at 10, so the camera usually travels about half of it. Example: scene time 5
                    // gives z 0.25.
                    float z = timeVar / 20.0f;
                    
                    float war = _tWar.sync_get_val(row);

                    // Fades in over the first second and out between 9 and 10, clamped at 0.
                    // Example: scene time 9.5 gives 0.5 * scbF.
                    if (timeVar <= 1.0f)
                    {
                        float v = (timeVar) * scbF;
                        _ctx.SetScaleBias(v, v, v, war);
                    }
                    else if (timeVar >= 9.0f)
                    {
                        float v = 1.0f - (timeVar - 9.0f);
                        if (v < 0.0f) v = 0.0f;
                        v *= scbF;

                        _ctx.SetScaleBias(v, v, v, war);
                    }
                    else
                    {
                        _ctx.SetScaleBias(scbF, scbF, scbF, war);
                    }

                    // The swap waits for both a finished build and more than 10 seconds of scene
                    // time. If the build is late, the scene keeps running with brightness 0.
                    if (_stationInProgress != null && timeVar > 10.0f)
                    {
                        Mesh tmp = _station;

                        _station = _stationInProgress;

                        _camt = _ctx.time;
                        _camP0 = _camP0InProgress;
                        _camP1 = _camP1InProgress;
                        _camTarget = _camTargetInProgress;
                        // The last scene's probes and explosions are replaced, so their buffers go.
                        if (_probes != null) _probes.ForEach(p => p.Dispose());
                        if (_explosions != null) _explosions.Dispose();
                        _probes = _probesInProgress;
                        _probeTransform = _probeTransformInProgress;
                        _laserTorpedos = _laserTorpedosInProgress;
                        _explosions = _explosionsInProgress;

                        _probesInProgress = null;
                        _probeTransformInProgress = null;
                        _laserTorpedosInProgress = null;
                        _explosionsInProgress = null;
                        _stationInProgress = null;

                        // The next scene starts building only after this one is live, so at most
                        // one builder runs.
                        _builderThread = new Thread(spaceStation);
                        _builderThread.Start();

                        // we dont need the temporary one
                        if (tmp != null) tmp.Dispose();

                        // Clearing it falls back to PostProcess at the end of this frame unless
                        // the mode track picks another.
                        postProcTech = null;
                    }

                    // opaque mesh (not particle effect)
                    EffectTechnique litTech = effect.GetTechniqueByName("RenderLit");
                    // camera stuff
                    Vector3 pos0 = _camP0 + (_camP1 - _camP0) * z;
                    
                    Matrix view = Matrix.LookAtLH(pos0, _camTarget, Vector3.UnitY);
               
                    // draw probes
                    if (_tProbes.sync_get_val(row) > 0.0f && _station != null)
                    {
                        _station.DrawMesh(_ctx, effect, litTech, _detailTex, view);
                    }

                    if (_tProbes.sync_get_val(row) > 1.0f && _probes != null)
                    {
                        for (int i2 = 0; i2 < _probes.Count; i2++)
                        {
                            // Scene time is the same clock the orbits and shots were generated
                            // against, running 0 to 10.
                            Matrix transform = SetupProbeTransform(_probeTransform[i2], timeVar);
                            Matrix probeMatrix = Matrix.Multiply(transform, view);
                            _probes[i2].DrawMesh(_ctx, effect, litTech, _detailTex, probeMatrix);
                        }
                    }

                    _scrollzor.Draw(_ctx, _ctx.time, _detailTex, effect, litTech);
                    
                    _quad.DrawMesh(_ctx, _effects["TexTri"], _effects["TexTri"].GetTechniqueByName("KaareSol"), null, view);

                    if (_tProbes.sync_get_val(row) > 2.0f)
                    {
                        if (_laserTorpedos != null && _Laser != null)
                        {
                            EffectTechnique litTech2 = effect.GetTechniqueByName("RenderLaserTorpedo");

                            for (int i2 = 0; i2 < _laserTorpedos.Count; i2++)
                            {
                                // The comparisons are strict, so only shots in flight are drawn.
                                if (_laserTorpedos[i2].timeToFire < timeVar && _laserTorpedos[i2].timeOfImpact > timeVar)
                                {
                                    Matrix transform = SetupLaserTorpedoTransform(_laserTorpedos[i2], timeVar);
                                    Matrix laserMatrix = Matrix.Multiply(transform, view);
                                    _Laser.DrawMesh(_ctx, effect, litTech2, _detailTex, laserMatrix);
                                }
                            }
                        }

                        if (_explosions != null)
                        {
                            _explosions.DrawParticles(_ctx, effect, effect.GetTechniqueByName("Explosions"), _explosionTexture, view, timeVar, 0.0f);
                        }
                    }

                    // Uses the render clock rather than scene time, so the cloud keeps moving
                    // across swaps.
                    _particles2.DrawParticles(_ctx, effect, effect.GetTechniqueByName("Particles"), _partTex, view, _ctx.time / 5.0f, 2.0f);
                }
                                
                // we setup the glow (post processor actually)
                _glow.Prepare(ref _ctx, ref _mainRt);

                // Rebound without clearing, so the overlay is drawn on top of the scene.
                _ctx.SetRenderTarget(_mainRt, _depth, false);

                // The title image is shown for the first 160 seconds and the credits after that.
                if (_ctx.time < 160.0f)
                {
                    _quad.DrawMesh(_ctx, effect, effect.GetTechniqueByName("Overlay"), _lorvetro, Matrix.Identity);
                }
                else
                {
                    _quad.DrawMesh(_ctx, effect, effect.GetTechniqueByName("Overlay"), _credits, Matrix.Identity);
                }

                // final setup, render to quad to screen
                _ctx.SetRenderTarget(_renderView, null, _form.Width, _form.Height, true);
                _ctx.proj = Matrix.Identity;

                // Determine my post-processing effect to use
                // i render the quad on screen and uses my texturedquad-shader - as it does sampling : which I use - To apply the Post-Processes :)
                if (postProcTech == null)
                {
                    postProcTech = effect.GetTechniqueByName("PostProcess");
                }
                _quad.DrawPostProcess(_ctx, effect, postProcTech, _glow.GlowTex(), _mainRt, _noise, _depth, _randNorm);

                // clear any pipeline state
                _ctx.d3d.ImmediateContext.ClearState();

                // flush the immediate context
                _ctx.d3d.ImmediateContext.Flush();
                // A sync interval of 1 waits for one vertical blank per frame.
                _swapChain.Present(1, PresentFlags.None);

                
                // hur bus we out? 
                if (_ctx.time > 280.0 || _exitNow)
                {
                    // switcheroo
                    _swapChain.SetFullScreenState(false, null);

                    _swapChain.Device.Dispose();
                    _form.Close();
                }
            });
        }
        #endregion
    }
}
