/*
 * Runs the demo and its engine in a real window and drives them through Windows Forms. Values
 * moves to the test binaries so relative data and shader paths resolve. Play arms a one-shot timer
 * before the blocking run, so the callback gets the window once it is up, and Press sends it a key
 * release that ends the loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SlimDX.DXGI;
using Xunit;

namespace Lorvetro.Tests
{
    public class DemoTests
    {
        internal static SetupValues Values(Demo.Mode mode)
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            return new SetupValues { Mode = new ModeDescription { Width = 1280, Height = 720 }, WindowMode = true, FSAA = 1, DemoMode = mode };
        }

        /// <summary>A key let go in the demo's window, as Windows Forms hands it to the form.</summary>
        internal static void Press(Form form, Keys key)
        {
            // OnKeyUp is protected, so reflection calls it on the form, which raises its KeyUp
            // handlers as a real key release would.
            typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new KeyEventArgs(key) });
        }

        /// <summary>Runs the demo, and calls then with its window once the window is up.</summary>
        internal static void Play(Action run, int milliseconds, Action<Form> then)
        {
            // This timer ticks on the message loop that run pumps, so the callback runs on the
            // window's thread; it stops on its first tick so it fires once.
            Timer timer = new Timer { Interval = milliseconds };
            timer.Tick += delegate
            {
                timer.Stop();
                // Single throws unless exactly one open form has this title.
                then(Application.OpenForms.Cast<Form>().Single(f => f.Text == "GryllVoth"));
            };
            timer.Start();
            // run blocks until the window closes, so the callback has to close it.
            run();
            timer.Dispose();
        }

        [Fact]
        public void CompoDemoPlaysItsDataUntilEscapeIsPressed()
        {
            Form window = null;
            Stopwatch watch = Stopwatch.StartNew();
            Play(() => new BootStrap().Runner(Values(Demo.Mode.COMPO)), 1500, form => { window = form; Assert.True(form.Visible); Press(form, Keys.Escape); });

            Assert.NotNull(window);
            Assert.True(window.IsDisposed);
            // The lower bound holds because Escape goes only after the 1500 ms timer.
            Assert.InRange(watch.Elapsed.TotalSeconds, 1.5, 30.0);
        }

        [Fact]
        public void WithoutASyncDeviceTheEngineRendersItsFrames()
        {
            Audio audio = AudioTests.Music();
            Engine engine = new Engine(Values(Demo.Mode.COMPO), audio);
            Form window = null;
            Play(() => engine.Render(audio), 1000, form => { window = form; Press(form, Keys.Escape); });

            Assert.True(window.IsDisposed);
        }

        [Fact]
        public void TimerSecondsKeepPaceWithRealOnes()
        {
            Engine engine = new Engine(Values(Demo.Mode.COMPO), AudioTests.Music());
            RenderContext ctx = (RenderContext)typeof(Engine).GetField("_ctx", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine);
            float start = ctx.time;
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 1000)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(1);
            }
            float passed = ctx.time - start;
            engine.Dispose();

            // Over one second of pumped messages, the context time must gain at least 0.25 seconds
            // and at most 1.2 times the measured wall time.
            Assert.InRange(passed, 0.25, watch.Elapsed.TotalSeconds * 1.2);
        }
    }
}
