/*
 * Runs ChatAIPanel end to end against a local ChatAIStub.exe process that listens on a loopback
 * port and prints one output line per request. The constructor points XDG_CONFIG_HOME and
 * XDG_DATA_HOME at the test folder, installs a Windows Forms synchronization context, starts the
 * process and waits for its listening line. It then writes ai_models.json with one reachable model
 * and one whose port has no listener. Each test drives the panel through its named controls and
 * pumps the message loop until the awaited reply or error appears, then checks both the answer box
 * and the captured process output. Dispose kills the process and restores the context and
 * variables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using PdfSharp.Drawing;
using PelsaTor.Controls;
using Xunit;

namespace PelsaTor.Tests
{
    // ai_models.json lives under ApplicationData, which Mono takes from XDG_CONFIG_HOME at each
    // call; the tests point it at a temporary folder, so they must not run beside others.
    [CollectionDefinition("ChatAIConfig", DisableParallelization = true)]
    public class ChatAIConfigCollection { }

    [Collection("ChatAIConfig")]
    public class ChatAIPanelTests : TempFolderTest
    {
        /// <summary>
        /// Saved before the constructor overrides them, so Dispose can put the environment and
        /// context back for test classes that run later.
        /// </summary>
        private readonly string _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly SynchronizationContext _oldContext = SynchronizationContext.Current;
        private readonly Process _stub;
        /// <summary>
        /// Lines the process writes are appended here from the output-reading thread and are read
        /// only through StubLog's locked copy.
        /// </summary>
        private readonly List<string> _stubLog = new List<string>();

        public ChatAIPanelTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", PathOf("config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", PathOf("data"));
            // Application.Run installs this context in the program; the panel's awaits resume on it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            int port = FreePort();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChatAIStub.exe");
            // Under Mono the exe is not run directly, so the command becomes mono with the quoted
            // exe path and the port; elsewhere the exe gets just the port.
            bool mono = Type.GetType("Mono.Runtime") != null;
            _stub = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = mono ? "mono" : exe,
                    Arguments = (mono ? "\"" + exe + "\" " : "") + port,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8
                }
            };
            // The handler runs off the UI thread, hence the lock; a null Data marks the end of the
            // stream and is not logged.
            _stub.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_stubLog) _stubLog.Add(e.Data); };
            _stub.Start();
            _stub.BeginOutputReadLine();
            // The panel must not send before the process accepts connections, and its first line,
            // containing listening, is the signal; later tests skip that line as the start line.
            PumpUntil(() => StubLog().Any(l => l.Contains("listening")));

            string config = Path.Combine(PathOf("config"), "PelsaTor", "ai_models.json");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // Index 0 uses the live port; index 1 uses a newly freed port that nothing listens on,
            // so selecting it must end in a connection error.
            File.WriteAllText(config, JsonConvert.SerializeObject(new[]
            {
                new AiModelConfig { Name = "Заглушка", Type = ModelType.Text, Endpoint = $"http://127.0.0.1:{port}/", ApiKey = "k" },
                new AiModelConfig { Name = "Недоступная", Type = ModelType.Text, Endpoint = $"http://127.0.0.1:{FreePort()}/", ApiKey = "" }
            }));
        }

        public override void Dispose()
        {
            // Kill throws if the process has already exited; that is ignored so the rest of the
            // cleanup still runs.
            try { _stub.Kill(); } catch { }
            _stub.Dispose();
            SynchronizationContext.SetSynchronizationContext(_oldContext);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            base.Dispose();
        }

        [Fact]
        public void TextQuestion_SendsSelectedAreaText_AndShowsAnswer()
        {
            // Two lines far apart; only the upper one is selected.
            string pdf = PathOf("page.pdf");
            using (var doc = new PdfSharp.Pdf.PdfDocument())
            {
                var page = doc.AddPage();
                using (var gfx = XGraphics.FromPdfPage(page))
                {
                    var font = new XFont("Arial", 28);
                    gfx.DrawString("Alpha Bravo Charlie", font, XBrushes.Black, new XPoint(60, 100));
                    gfx.DrawString("Zulu Yankee", font, XBrushes.Black, new XPoint(60, 600));
                }
                doc.Save(pdf);
            }
            string dika = PathOf("page.dika");
            PdfViewer.ConvertPdfToDika(pdf, dika);

            using (var form = new Form { Width = 1200, Height = 900 })
            {
                var viewer = new PdfViewer { Dock = DockStyle.Fill };
                var panel = new ChatAIPanel { Dock = DockStyle.Right, Width = 300 };
                form.Controls.Add(viewer);
                form.Controls.Add(panel);
                form.Show();
                viewer.LoadFromDika(dika);
                panel.SetViewer(viewer);
                // Recognition is asynchronous and its continuations run through the installed
                // context, so the loop is pumped while it runs, for up to two minutes.
                Task ocr = viewer.RecognizeCurrentPage();
                PumpUntil(() => ocr.IsCompleted, 120000);

                Find<Button>(panel, "btnSelectArea").PerformClick();
                float zoom = viewer.GetZoom();
                // Page units are scaled by zoom into picture box pixels: at zoom 1.5 the drag runs
                // from (60, 82) to (750, 172). It spans the upper line drawn at y 100 and stops
                // far above the one at y 600.
                Drag(viewer.GetPictureBox(), new Point((int)(40 * zoom), (int)(55 * zoom)), new Point((int)(500 * zoom), (int)(115 * zoom)));
                Assert.False(viewer.OcrSelectionRect.IsEmpty);

                Find<TextBox>(panel, "txtQuestion").Text = "О чём текст?";
                Find<Button>(panel, "btnSend").PerformClick();
                var answers = Find<TextBox>(panel, "txtAnswers");
                // Waiting for either outcome lets a failed request show up in the assertion below
                // instead of as a timeout.
                PumpUntil(() => answers.Text.Contains("Заглушка:") || answers.Text.Contains("Ошибка"));

                Assert.Contains("Заглушка: Вопрос: О чём текст?; число слов в присланном тексте: 3; первые слова: Alpha Bravo Charlie", answers.Text);
                // Exactly one logged line may describe a text request; it must carry only the
                // selected words as context.
                string request = StubLog().Single(l => l.Contains(" text "));
                Assert.Contains("context=\"Alpha Bravo Charlie\"", request);
                Assert.DoesNotContain("Zulu", request);
            }
        }

        [Fact]
        public void EmptyQuestion_IsRefusedWithoutRequest()
        {
            using (var panel = new ChatAIPanel())
            {
                var question = Find<TextBox>(panel, "txtQuestion");
                var send = Find<Button>(panel, "btnSend");
                var answers = Find<TextBox>(panel, "txtAnswers");
                // Whitespace alone counts as empty, so the panel answers with a prompt instead of
                // sending.
                question.Text = "   ";
                send.PerformClick();
                Assert.Contains("Введите вопрос.", answers.Text);

                // A request from the refused click would reach the stand-in before this one.
                question.Text = "Второй";
                send.PerformClick();
                PumpUntil(() => answers.Text.Contains("Заглушка:"));

                // After the start line exactly one request may be logged, and it must hold the
                // second question, proving the refused click sent nothing.
                var requests = StubLog().Skip(1).ToList();   // past the start line
                Assert.Single(requests);
                Assert.Contains("question=\"Второй\"", requests[0]);
            }
        }

        [Fact]
        public void UnreachableEndpoint_ShowsErrorInPanel()
        {
            using (var panel = new ChatAIPanel())
            {
                Find<ComboBox>(panel, "cmbModel").SelectedIndex = 1;
                Find<TextBox>(panel, "txtQuestion").Text = "Есть связь?";
                var send = Find<Button>(panel, "btnSend");
                send.PerformClick();
                var answers = Find<TextBox>(panel, "txtAnswers");
                // The send button stays disabled while a request runs; its return to enabled marks
                // the request as finished, whether it failed or not.
                PumpUntil(() => send.Enabled);

                Assert.Contains("Ошибка запроса к http://127.0.0.1:", answers.Text);
                // A failed request must not also add an answer labelled with the model's name.
                Assert.DoesNotContain("Недоступная:", answers.Text);
            }
        }

        private List<string> StubLog()
        {
            // Returns a copy taken under the lock, so LINQ never enumerates the list while the
            // output thread appends to it.
            lock (_stubLog) return _stubLog.ToList();
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port; the listener is stopped at once, so
            // the number is only reported, not held.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Searches all nested controls; Single throws if the name is missing or appears twice.
        /// </summary>
        private static T Find<T>(Control parent, string name) where T : Control =>
            (T)parent.Controls.Find(name, true).Single();

        /// <summary>
        /// A left-button drag as the mouse makes it: down, move, up on the viewer's picture box.
        /// </summary>
        private static void Drag(PictureBox box, Point from, Point to)
        {
            // The On... methods are protected, so reflection calls them on the picture box as the
            // message loop would; a single move to the end point comes before the release.
            void Raise(string method, Point p) =>
                typeof(Control).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(box, new object[] { new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0) });
            Raise("OnMouseDown", from);
            Raise("OnMouseMove", to);
            Raise("OnMouseUp", to);
        }

        /// <summary>
        /// Checks the condition before each round and fails with timed out once the limit passes;
        /// otherwise DoEvents runs queued messages, including continuations posted to the Windows
        /// Forms context.
        /// </summary>
        private static void PumpUntil(Func<bool> done, int timeoutMs = 30000)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private static void Pump(int ms)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
