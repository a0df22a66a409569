/*
 * Loads the configured AI models from a JSON file into a combo box. The file is written with
 * defaults on first use. The selected model's type decides which area buttons are visible and what
 * BtnSend_Click puts into a JSON request. A text model gets the question plus the current page or
 * selection text. An analysis model gets the question plus a PNG snapshot of an area. A generation
 * model gets a prompt. PostAsync posts the request to the model's endpoint, and the reply's
 * "error" or "answer" is appended to the answers box. A generated image is inserted on the current
 * page. Document actions need SetViewer first; until then HasDocument is false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using PelsaTor.Properties;

namespace PelsaTor.Controls
{
    /// <summary>
    /// One configured AI model. The entries live in %APPDATA%\PelsaTor\ai_models.json beside the
    /// settings; a missing file is written with one entry per kind for the local stand-in server.
    /// </summary>
    public class AiModelConfig
    {
        /// <summary>
        /// Shown in the combo box through DisplayMember and sent as "model" in every request.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Stored in the file as the enum name, for example "ImageGen"; the request sends it
        /// lower-cased as "imagegen".
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ModelType Type { get; set; }
        public string Endpoint { get; set; }
        public string ApiKey { get; set; }

        public static string ConfigPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelsaTor", "ai_models.json");

        /// <summary>
        /// When the file is absent, the defaults are written first and then read back like any
        /// saved file. A file holding JSON null yields an empty list, and malformed JSON throws to
        /// the caller.
        /// </summary>
        public static List<AiModelConfig> Load()
        {
            string path = ConfigPath;
            if (!File.Exists(path))
            {
                const string standIn = "http://127.0.0.1:5055/";
                var defaults = new List<AiModelConfig>
                {
                    new AiModelConfig { Name = "Заглушка: текст", Type = ModelType.Text, Endpoint = standIn, ApiKey = "" },
                    new AiModelConfig { Name = "Заглушка: генерация изображений", Type = ModelType.ImageGen, Endpoint = standIn, ApiKey = "" },
                    new AiModelConfig { Name = "Заглушка: анализ изображений", Type = ModelType.ImageAnalyze, Endpoint = standIn, ApiKey = "" }
                };
                // Creates the PelsaTor folder before the first write; it does nothing if the
                // folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(defaults, Formatting.Indented));
            }
            return JsonConvert.DeserializeObject<List<AiModelConfig>>(File.ReadAllText(path)) ?? new List<AiModelConfig>();
        }
    }

    /// <summary>
    /// Side panel "Чат AI": questions about the text of a selected page area (or the whole page),
    /// analysis of a snapshot of an area, and generation of a picture inserted on the current page.
    /// Requests go as JSON over HTTP to the endpoint of the chosen model (protocol described in
    /// stubs/ChatAI/Program.cs).
    /// </summary>
    public class ChatAIPanel : UserControl
    {
        /// <summary>
        /// One static client is shared by every panel instance and reused for all requests.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();

        private PdfViewer _viewer;
        private ComboBox _cmbModel;
        private TextBox _txtAnswers;
        private TextBox _txtQuestion;
        private CustomButton _btnSelectArea;
        private CustomButton _btnScreenshot;
        private CustomButton _btnSend;

        public event EventHandler Cancelled;

        /// <summary>
        /// A failed load is reported in the answers box, leaving the combo box empty. Setting
        /// SelectedIndex to 0 raises SelectedIndexChanged, which runs UpdateButtons for the first
        /// model.
        /// </summary>
        public ChatAIPanel()
        {
            InitializeComponent();
            try
            {
                foreach (var model in AiModelConfig.Load())
                    _cmbModel.Items.Add(model);
            }
            catch (Exception ex)
            {
                AppendLine("Ошибка чтения " + AiModelConfig.ConfigPath + ": " + ex.Message);
            }
            // With no models, SelectedIndex stays -1 and SelectedModel is null, so both area
            // buttons stay hidden.
            if (_cmbModel.Items.Count > 0)
                _cmbModel.SelectedIndex = 0;
        }

        public void SetViewer(PdfViewer viewer)
        {
            _viewer = viewer;
        }

        private AiModelConfig SelectedModel => _cmbModel.SelectedItem as AiModelConfig;

        private bool HasDocument => _viewer?.GetDocument() != null;

        /// <summary>
        /// Controls are placed at absolute positions down a running y. The area-selection and
        /// snapshot buttons share one spot, and UpdateButtons shows at most one of them.
        /// </summary>
        private void InitializeComponent()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(60, 60, 60);
            Padding = new Padding(10);

            int y = 10;
            Controls.Add(new Label
            {
                Text = "ЧАТ AI",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(250, 25),
                TextAlign = ContentAlignment.MiddleCenter
            });

            var btnClose = new Button
            {
                Name = "btnClose",
                Text = "✖",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Location = new Point(265, y),
                Size = new Size(25, 25),
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) =>
            {
                _viewer?.ExitOcrSelectionMode();
                _viewer?.ExitScreenshotMode();
                Cancelled?.Invoke(this, EventArgs.Empty);
            };
            Controls.Add(btnClose);
            y += 35;

            Controls.Add(new Label
            {
                Text = "Модель:",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9),
                Location = new Point(10, y),
                AutoSize = true
            });
            y += 22;

            _cmbModel = new ComboBox
            {
                Name = "cmbModel",
                DropDownStyle = ComboBoxStyle.DropDownList,
                DisplayMember = nameof(AiModelConfig.Name),
                Location = new Point(10, y),
                Width = 280
            };
            _cmbModel.SelectedIndexChanged += (s, e) => UpdateButtons();
            Controls.Add(_cmbModel);
            y += 35;

            var grpAnswers = new GroupBox
            {
                Text = "Ответы",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(280, 330)
            };
            _txtAnswers = new TextBox
            {
                Name = "txtAnswers",
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White,
                ForeColor = Color.Black,
                Font = new Font("Segoe UI", 9),
                Location = new Point(5, 20),
                Size = new Size(270, 303)
            };
            grpAnswers.Controls.Add(_txtAnswers);
            Controls.Add(grpAnswers);
            y += 340;

            Controls.Add(new Label
            {
                Text = "Вопрос:",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9),
                Location = new Point(10, y),
                AutoSize = true
            });
            y += 22;

            _txtQuestion = new TextBox
            {
                Name = "txtQuestion",
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 9),
                Location = new Point(10, y),
                Size = new Size(280, 80)
            };
            Controls.Add(_txtQuestion);
            y += 90;

            _btnSelectArea = CreateButton("btnSelectArea", "Выделить область", Resources.AttachIcon,
                new Point(10, y), Color.FromArgb(100, 100, 100));
            _btnSelectArea.Click += (s, e) =>
            {
                if (!HasDocument) { AppendLine("Нет открытого документа."); return; }
                _viewer.StartOcrSelectionMode();
                AppendLine("Выделите область на странице мышью. Без выделения вопрос задаётся по всей странице.");
            };
            Controls.Add(_btnSelectArea);

            _btnScreenshot = CreateButton("btnScreenshot", "Снимок области", Resources.ImageAnalyzeIcon,
                new Point(10, y), Color.FromArgb(100, 100, 100));
            _btnScreenshot.Click += (s, e) =>
            {
                if (!HasDocument) { AppendLine("Нет открытого документа."); return; }
                // OCR selection takes the mouse before the screenshot mode does, so it is left first.
                _viewer.ExitOcrSelectionMode();
                _viewer.StartScreenshotMode();
                AppendLine("Выделите на странице область для снимка.");
            };
            Controls.Add(_btnScreenshot);

            _btnSend = CreateButton("btnSend", "Отправить", Resources.ChatIcon,
                new Point(155, y), Color.FromArgb(212, 12, 12));
            _btnSend.Click += BtnSend_Click;
            Controls.Add(_btnSend);

            UpdateButtons();
        }

        private CustomButton CreateButton(string name, string text, Image image, Point location, Color backColor)
        {
            return new CustomButton
            {
                Name = name,
                Text = text,
                Image = image,
                ImageAlign = ContentAlignment.MiddleLeft,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                Location = location,
                Size = new Size(135, 30),
                BackColor = backColor,
                BorderSize = 1,
                BorderColor = Color.White
            };
        }

        /// <summary>
        /// With a Text model only "select area" shows, with ImageAnalyze only "snapshot" shows, and
        /// with ImageGen both are hidden and Send reads "Создать". With no model both are hidden.
        /// </summary>
        private void UpdateButtons()
        {
            ModelType? type = SelectedModel?.Type;
            _btnSelectArea.Visible = type == ModelType.Text;
            _btnScreenshot.Visible = type == ModelType.ImageAnalyze;
            _btnSend.Text = type == ModelType.ImageGen ? "Создать" : "Отправить";
        }

        private void AppendLine(string line)
        {
            _txtAnswers.AppendText(line + Environment.NewLine);
        }

        /// <summary>
        /// All input checks return before the button is disabled. The button stays disabled across
        /// the await, so a second click cannot start an overlapping request.
        /// </summary>
        private async void BtnSend_Click(object sender, EventArgs e)
        {
            var model = SelectedModel;
            if (model == null) { AppendLine("Нет настроенных моделей (" + AiModelConfig.ConfigPath + ")."); return; }

            // Every request carries "context" and "image", as JSON null unless filled below;
            // "question" or "prompt" is added per model type.
            var request = new JObject
            {
                ["model"] = model.Name,
                ["type"] = model.Type.ToString().ToLowerInvariant(),
                ["context"] = null,
                ["image"] = null
            };
            string question = _txtQuestion.Text.Trim();

            switch (model.Type)
            {
                case ModelType.Text:
                    if (question.Length == 0) { AppendLine("Введите вопрос."); return; }
                    request["question"] = question;
                    if (HasDocument)
                    {
                        // An empty OcrSelectionRect means nothing was selected, so the whole
                        // current page's text becomes the context.
                        Rectangle area = _viewer.OcrSelectionRect;
                        request["context"] = area.IsEmpty
                            ? _viewer.GetFullPageText(_viewer.CurrentPage)
                            : _viewer.GetFullTextInSelection(area);
                    }
                    AppendLine("Вы: " + question);
                    break;

                case ModelType.ImageAnalyze:
                    if (question.Length == 0) { AppendLine("Введите вопрос."); return; }
                    // A null picture, whether there is no document or no snapshot area, stops the
                    // send.
                    Image shot = HasDocument ? _viewer.GetScreenshotWithAnnotations(_viewer.ScreenshotRect) : null;
                    if (shot == null) { AppendLine("Сначала выделите область кнопкой «Снимок области»."); return; }
                    // The snapshot is disposed once it has been encoded as Base64 PNG.
                    using (shot)
                    using (var ms = new MemoryStream())
                    {
                        shot.Save(ms, ImageFormat.Png);
                        request["image"] = Convert.ToBase64String(ms.ToArray());
                    }
                    // The area is cleared after encoding, so the next analysis needs a new
                    // snapshot.
                    _viewer.ClearScreenshotRect();
                    request["question"] = question;
                    AppendLine("Вы (снимок области): " + question);
                    break;

                case ModelType.ImageGen:
                    if (!HasDocument) { AppendLine("Нет открытого документа для вставки изображения."); return; }
                    // The dialog is prefilled with the question box text; a null result means it
                    // was cancelled and the click ends silently.
                    string prompt = ImagePromptDialog.Show("Генерация изображения", "Опишите изображение:", question);
                    if (prompt == null) return;
                    if (prompt.Trim().Length == 0) { AppendLine("Введите описание изображения."); return; }
                    request["prompt"] = prompt.Trim();
                    AppendLine("Вы (изображение): " + prompt.Trim());
                    break;
            }

            _btnSend.Enabled = false;
            try
            {
                JObject reply = await PostAsync(model, request);
                // An error reply ends the send without clearing the question, so it can be resent.
                // The finally block still re-enables the button.
                string error = (string)reply["error"];
                if (error != null)
                {
                    AppendLine("Ошибка: " + error);
                    return;
                }
                // A missing "answer" appends just the model name and colon.
                AppendLine(model.Name + ": " + (string)reply["answer"]);

                string image = (string)reply["image"];
                // A returned image is used only for generation models; for other types it is
                // ignored.
                if (model.Type == ModelType.ImageGen && image != null)
                {
                    using (var ms = new MemoryStream(Convert.FromBase64String(image)))
                    using (var picture = Image.FromStream(ms))
                    {
                        // The trimmed prompt stored in the request is passed along with the
                        // picture.
                        _viewer.InsertImageOnCurrentPage(picture, (string)request["prompt"]);
                    }
                    // The page is shown as CurrentPage + 1, so index 0 reads as page 1.
                    AppendLine("Изображение вставлено на страницу " + (_viewer.CurrentPage + 1) + ".");
                }
                // The question is cleared only after a successful reply.
                _txtQuestion.Clear();
            }
            catch (Exception ex)
            {
                // GetBaseException reports the innermost cause, such as a connection failure
                // wrapped inside HttpRequestException.
                AppendLine("Ошибка запроса к " + model.Endpoint + ": " + ex.GetBaseException().Message);
            }
            finally
            {
                _btnSend.Enabled = true;
            }
        }

        /// <summary>
        /// Error replies carry their message in "error" with a non-success status, so the body is
        /// read whatever the status; a body that is not JSON throws.
        /// </summary>
        private static async Task<JObject> PostAsync(AiModelConfig model, JObject request)
        {
            using (var message = new HttpRequestMessage(HttpMethod.Post, model.Endpoint))
            {
                // The request is sent as compact UTF-8 JSON.
                message.Content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
                // Without a key, no Authorization header is sent.
                if (!string.IsNullOrEmpty(model.ApiKey))
                    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", model.ApiKey);
                using (var response = await _http.SendAsync(message))
                {
                    string body = await response.Content.ReadAsStringAsync();
                    // A body that is a JSON array also throws, because only an object is accepted.
                    return JObject.Parse(body);
                }
            }
        }
    }
}
