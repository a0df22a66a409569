/*
 * PdfViewer is a user control that shows one PDF page as a bitmap in a picture box inside a
 * scrolling panel, and it holds all editing state for the open document. That state includes a
 * renderer for drawing pages, an editor for changing the file, a document model with page metadata
 * and annotations, per-page undo histories and a flag for each tool mode. LoadDocument builds this
 * state from a PDF plus the JSON side files next to it. LoadFromDika decrypts and unpacks a .dika
 * archive into a temporary folder and then runs LoadDocument on the PDF inside it.
 * LoadPdfForConversion reads only the PDF so that ConvertPdfToDika can write it straight out as
 * .dika, and CloseProject releases everything and shows the empty placeholder again. Public events
 * tell the host form about page, zoom, modification, selection and OCR changes.
 */
using PelsaTor.Forms;
using PelsaTor.Models;
using PelsaTor.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Windows.Forms;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using Timer = System.Windows.Forms.Timer;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        #region Импорт Windows API (P/Invoke)
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();

        /// <summary>
        /// The two SendMessage overloads call the same Win32 function and differ only in how lParam
        /// is passed: by reference to a CHARFORMAT2W structure, or as a raw pointer.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref CHARFORMAT2W lParam);

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        #endregion
        #region Поля и свойства элемента интерфейса

        #region Поля и свойства для unit тестов, которые имитируют работу с визуальными компонентами

        #region PictureBox

        /// <summary>
        /// Holds the rendered page bitmap. AutoSize makes it take the bitmap's size, so the
        /// enclosing panel's AutoScroll can scroll over pages larger than the view.
        /// </summary>
        private PictureBox _pictureBox;

        #endregion
        #region Panel

        private Panel _panel;

        #endregion

        #endregion
        #region Поля и свойства для unit тестов, которые устанавливают/сбрасывают значения

        #region Поле для хранения объекта рендеринга

        /// <summary>
        /// Draws pages of the loaded file. Each load disposes the previous instance and creates a
        /// new one with the same path and password as the editor.
        /// </summary>
        private PdfRenderer _renderer;

        #endregion
        #region Поле для хранения объекта редактирования

        /// <summary>
        /// Opened on the same file as the renderer. It stays null when construction throws, and
        /// LoadPdfForConversion treats that as an unsupported or locked document.
        /// </summary>
        private PdfEditor _editor;

        #endregion
        #region Поле хранения внутреннего состояния

        /// <summary>
        /// Null when no document is loaded; TotalPages then reports 0 instead of throwing.
        /// </summary>
        private PdfDocumentModel _document;

        #endregion
        #region Поле хранения номера страницы

        /// <summary>
        /// Zero-based page index. Loads set it to the first active page, and CloseProject resets it
        /// to 0.
        /// </summary>
        private int _currentPage;
        public int CurrentPage => _currentPage;
        public int TotalPages => _document?.TotalPages ?? 0;

        #endregion
        #region Поле хранения масштаба

        /// <summary>
        /// Current zoom factor. CloseProject resets it to 1.
        /// </summary>
        private float _zoom = 1f;

        #endregion
        #region Поле для хранения минимального размера области выделения

        private const int THUMBNAIL_WIDTH = 255;
        private const int THUMBNAIL_HEIGHT = 255;
        /// <summary>
        /// Besides the thumbnail use, this is the lowest factor SetZoomToRealSize will pass to
        /// SetZoom.
        /// </summary>
        private const float THUMBNAIL_ZOOM_FACTOR = 0.3f;
        private const int MIN_SELECTION_SIZE = 5;

        #endregion
        #region Поля для хранения координат начала и конца выделения

        private Point _selectionStart;
        private bool _isSelecting;
        private System.Drawing.Rectangle _currentSelection;

        #endregion
        #region Поле для позиции последнего клика мыши

        private Point _lastClickPosition;

        #endregion

        #endregion

        #region Константы для работы с иконками заметок

        private const int NOTE_ICON_SIZE = 20;          // размер иконки заметки
        private const int NOTE_ICON_OFFSET_X = 6;       // смещение иконки относительно левого верхнего угла текста
        private const int NOTE_ICON_OFFSET_Y = 14;      // смещение иконки относительно левого верхнего угла текста

        #endregion
        #region Константы для водяного знака и пустого вида

        private const float WATERMARK_OPACITY_MULTIPLIER = 2.55f;
        private const int EMPTY_VIEW_MARGIN = 40;
        private const int EMPTY_VIEW_FONT_SIZE_LARGE = 16;
        private const int EMPTY_VIEW_FONT_SIZE_SMALL = 12;
        private const int EMPTY_VIEW_OFFSET_MAIN = -30;
        private const int EMPTY_VIEW_OFFSET_SUB = 10;

        #endregion
        #region Поля для работы с линиями (1/2)

        private bool _lineMode;
        private float _lineThickness = 2f;
        private DashStyle _lineDashStyle = DashStyle.Solid;
        private Point? _lineStartPoint;
        private System.Drawing.Color _lineColor = System.Drawing.Color.Black;

        #endregion
        #region Поля для работы с изображениями (1/2)

        private bool _imageMode;                // включен ли режим вставки изображений
        private string _imagePath = "";         // путь к выбранному изображению
        private float _imageWidth = 100f;       // выбранная ширина изображения
        private float _imageHeight = 100f;      // выбранная высота изображения
        private byte[] _imageData;              // выбранный файл изображения (для .dika файлов)

        #endregion
        #region Поля для работы с фигурами (1/2)

        private bool _shapeMode;
        private ShapeType _currentShapeType = ShapeType.RoundedRectangle;
        private System.Drawing.Color _shapeColor = System.Drawing.Color.Black;
        private float _shapeLineWidth = 2f;
        private bool _shapeFilled;
        private int _shapeFillOpacity = 255;
        private TriangleOrientation _currentTriangleOrientation = TriangleOrientation.Top;
        private float _shapeCornerRadius = 10f;             // радиус закругления углов для квадрата
        /// <summary>
        /// Items that can be picked on the page. CloseProject empties this list, and LoadDocument
        /// rebuilds it through RebuildSelectableList after the page is rendered.
        /// </summary>
        private System.Collections.Generic.List<ISelectable> _selectableItems = new();

        #endregion

        #region Константы и настройки для линеек

        /// <summary>
        /// This flag and _gridVisible are re-read from the application settings on every
        /// LoadDocument and switched off by CloseProject.
        /// </summary>
        private bool _rulersVisible;
        private const int RULER_MAIN_LINE_WIDTH = 4;   // толщина 4️ пикселей
        private const int RULER_TICK_LONG = 15;        // длинный штрих (каждые 5 см)
        private const int RULER_TICK_MEDIUM = 10;      // средний штрих (каждый 1 см)
        private const int RULER_TICK_SHORT = 5;        // короткий штрих (если шаг 0.5 см)
        private const int RULER_FONT_SIZE = 9;         // размер шрифта подписей

        #endregion

        #region Поля для работы с сеткой

        private bool _gridVisible;  // флаг видимости сетки
        /// <summary>
        /// An alpha of 100 out of 255 leaves the grid lines partly transparent over the page.
        /// </summary>
        private System.Drawing.Color _gridColor = System.Drawing.Color.FromArgb(100, 200, 200, 200);    // цвет сетки (полупрозрачный серый)
        private float _gridSpacing = 5f; // шаг сетки

        public bool IsGridVisible => _gridVisible;

        public float GetGridSpacing()
        {
            return _gridSpacing;
        }

        #endregion

        #region Поле для хранения истории изменений по страницам

        /// <summary>
        /// Undo histories keyed by zero-based page index. CurrentPageHistory or GetHistoryForPage
        /// creates each one on first request, and CloseProject drops them all at once.
        /// </summary>
        private Dictionary<int, HistoryManager> _pageHistory = new Dictionary<int, HistoryManager>();

        public event EventHandler CurrentPageHistoryChanged;

        #endregion

        #region Поле для модификации изменений в PDF-файле

        /// <summary>
        /// Unsaved-changes flag. Every place in this code that resets it also raises
        /// ModifiedStateChanged, so the host can update its title or save buttons.
        /// </summary>
        private bool _isModified;

        public bool IsModified => _isModified;

        public event EventHandler ModifiedStateChanged;
        public event EventHandler ThumbnailsChanged;

        #endregion

        #region Поля для работы с фрагментами текста (1/2)

        private bool _textEditMode;

        /// <summary>
        ///     Текущие настройки текста
        /// </summary>
        private TextSettings _currentTextSettings;

        /// <summary>
        ///     Точка вставки текста
        /// </summary>
        private Point _textInsertPosition;

        /// <summary>
        ///     Многострочное поле ввода текста при вставке фрагмента текста
        /// </summary>
        private RichTextBox _textEditor;

        #endregion
        #region Поля и свойство для работы с подсказками редактора текста

        private ToolTip _textEditorToolTip;

        #endregion

        #region Поля для работы с формулами
        private bool _formulaPreviewMode;
        private IFormulaElement _pendingFormulaRoot;
        private FormulaStorage _formulaStorage;
        private string _pendingFormulaId;
        private string _pendingFormulaJson = "";
        private SizeF _pendingFormulaSize = SizeF.Empty;
        private string _pendingFormulaPreview;
        #endregion

        #region Поля для работы с химическими формулами
        private bool _chemFormulaPreviewMode;
        private IChemFormulaElement _pendingChemFormulaRoot;
        private ChemFormulaStorage _chemFormulaStorage;
        private string _pendingChemFormulaId;
        private SizeF _pendingChemFormulaSize = SizeF.Empty;
        private string _pendingChemFormulaJson = "";
        private string _pendingChemFormulaPreview;
        #endregion

        #region Поля для ручного изменения размера фрагментов текста

        private bool _isResizing;
        private Point _resizeStartPoint;
        private Size _originalSize;
        private ResizeDirection _resizeDirection;


        #endregion

        #region Поля и константы для штампов / графитовых аннотаций

        private bool _isWarningShown;

        /// <summary>
        /// Cleared at the start of each LoadDocument so that mappings from a previously opened file
        /// do not carry over into the new one.
        /// </summary>
        private Dictionary<string, string> _stampByPdfRef = new();

        #endregion
        #region Поля и методы для менеджера управления страницами
        /// <summary>
        /// Rebuilt for each LoadDocument from the freshly loaded model, and only after LoadMetadata
        /// has run, because it works on that metadata.
        /// </summary>
        private PageManager _pageManager;
        #endregion
        #region Поле для управления настройками приложения

        private Settings _appSettings;

        /// <summary>
        /// Converts screen pixels to PDF points. At 96 dpi this gives 72 / 96 = 0.75, and at 144
        /// dpi it gives 0.5. A missing settings object or a zero or negative DPI falls back to 96,
        /// so the result stays finite and positive.
        /// </summary>
        private float DisplayScale
        {
            get
            {
                float dpi = _appSettings?.GetScreenDPI() ?? 96f;
                if (dpi <= 0f)
                    dpi = 96f;
                return 72f / dpi;
            }
        }

        #endregion
        #region Поля, методы и свойства для управления заметками

        /// <summary>
        /// Created with this control in the constructor, and handed the new editor after each
        /// LoadDocument through UpdateEditor.
        /// </summary>
        private NoteManager _noteManager;
        #endregion

        #region Поля для работы со скриншотами

        private bool _screenshotMode;
        private System.Drawing.Rectangle _screenshotRect = System.Drawing.Rectangle.Empty;

        #endregion

        #region Поля для работы с ОКР (табличный вид)

        private bool _ocrSelectionMode;
        private Rectangle _ocrSelectionRect = Rectangle.Empty;
        private Point _ocrSelectionStart;

        #endregion

        #region Поля для системы аннотаций (1/3)

        private bool _highlightMode = false;
        private System.Drawing.Color _currentHighlightColor = System.Drawing.Color.Yellow;
        private System.Drawing.Color _highlightColor = System.Drawing.Color.Yellow;
        private int _highlightOpacity = 100;
        private bool _highlightUseBorder = false;
        private System.Drawing.Color _highlightBorderColor = System.Drawing.Color.Red;
        private float _highlightBorderWidth = 1f;
        private System.Drawing.Drawing2D.DashStyle _highlightBorderStyle = System.Drawing.Drawing2D.DashStyle.Solid;
        private bool _highlightBorderLeft = false;
        private bool _highlightBorderRight = false;
        private bool _highlightBorderTop = false;
        private bool _highlightBorderBottom = false;
        private bool _imageUseBorder = false;
        private System.Drawing.Color _imageBorderColor = System.Drawing.Color.Black;
        private float _imageBorderWidth = 1f;
        public string PendingImageCaption { get; set; }

        private Annotation _editingAnnotation;
        private bool _isDialogOpen;

        #region Поля для ручного рисования в pdf (2/2)

        private bool _gridSpacingIsCm;
        private bool _penMode;
        private bool _isPenDrawing;
        private Color _penColor = Color.Black;
        private float _penThickness = 2f;
        private List<PointF> _currentPenStroke = new();

        #endregion

        #endregion

        #region Поля для работы с OCR-флагом

        private OcrService _ocrService;
        private RectangleF? _ocrFlagBounds = null;  // bounding box флага в исходных координатах изображения
        /// <summary>
        /// A value of -1 means no page has an OCR flag; CloseProject resets it to this.
        /// </summary>
        private int _ocrFlagPage = -1;              // страница, для которой был активирован OCR

        #endregion

        #region Поля для системы операционной системы и сохранения в нативном формате .dika

        /// <summary>
        /// Set by LoadFromDika after the archive has been unpacked and loaded, and cleared by
        /// CloseProject. IsDikaProject is true exactly when this is non-null.
        /// </summary>
        private string _currentDikaPath;        // путь к текущему .dika файлу
        /// <summary>
        /// CloseProject deletes this folder recursively on a best-effort basis and then forgets it.
        /// </summary>
        private string _tempProjectFolder;      // временная папка с распакованным проектом
        /// <summary>
        /// Remembers the password that opened the PDF in LoadPdfForConversion, so it is still
        /// available after the load completes.
        /// </summary>
        private string _pendingPdfPassword;

        public bool IsDikaProject => _currentDikaPath != null;

        #endregion

        #region Поля и константы для управления коррекцией позиции текста для редактирования

        private float _textVerticalCorrection = 0f;
        private float _textLeftMargin = 0f;

        #endregion

        #region Поле для ссылок на странице

        private List<LinkRect> _linkRects = new();

        #endregion

        #region Event-методы

        #region события изменения страницы

        /// <summary>
        /// The argument is the new zero-based page index.
        /// </summary>
        public event EventHandler<int> PageChanged;
        public event EventHandler DocumentLoaded;

        #endregion
        #region событие редактирования
        public event EventHandler<EditTextEventArgs> EditTextRequested;
        #endregion
        #region событие запроса вставки заметки
        public event EventHandler RequestNoteMode;
        #endregion
        #region событие сигнализирующее о вызове контекстного меню в режиме редактирования заметки
        public event EventHandler<Annotation> NoteRightClicked;
        #endregion
        #region события по завершению ОКР
        public event EventHandler<string> OcrCompleted;
        #endregion
        #region событие сохранения фрагмента
        public event EventHandler<string> FragmentSaved;
        #endregion

        #region Свойства для аннотирования

        #region TextExportForPrint

        private bool _textExportForPrint = true;
        public bool TextExportForPrint => _textExportForPrint;

        #endregion
        #region SelectedAnnotation

        public Annotation SelectedAnnotation => _selectedAnnotation;
        private bool _annotationSelectionMode;
        private Annotation _selectedAnnotation;
        private bool _isDraggingAnnotation;
        private Point _dragAnnotationStartPoint;
        private RectangleF _originalAnnotationBounds;
        private bool _isResizingAnnotation;
        private AnnotationResizeHandle _currentResizeHandle;
        private const int ANNOTATION_HANDLE_SIZE = 8;

        public event EventHandler<List<ISelectable>> AnnotationSelectionRequested;
        public event EventHandler SelectionCleared;
        public event EventHandler AnnotationPositionChanged;

        #endregion

        #region SelectedItem

        public ISelectable SelectedItem => _selectedItem;
        private ISelectable _selectedItem;

        #endregion

        #region События для двойного клика

        public event EventHandler<Annotation> EditPenRequested;
        public event EventHandler<Annotation> EditShapeRequested;
        public event EventHandler<Annotation> EditLineRequested;
        public event EventHandler<Annotation> EditHighlightRequested;
        public event EventHandler<Annotation> EditImageRequested;
        public event EventHandler<Annotation> EditTableRequested;

        #endregion

        #endregion
        #region события лупы

        private bool _isMagnifierActive;
        private float _savedZoomBeforeMagnifier = 1f;
        private Point _savedScrollPosition = Point.Empty;

        public event EventHandler MagnifierZoomCompleted;
        public event EventHandler MagnifierZoomReset;
        public event EventHandler ZoomChanged;
        #endregion

        #region события вставки изображения
        public event EventHandler<Annotation> ImageInserted;

        // Ctrl+ЛКМ на изображении — всегда открывает диалог сохранения изображения, независимо от текущего режима
        public event EventHandler CtrlLmbOnImage;
        // Shift+ЛКМ на изображении — открывает контекстное меню (вырезать/скопировать/удалить)
        public event EventHandler ShiftLmbOnImage;
        #endregion

        #endregion

        #region Поля для работы с OCR-выделением

        public Rectangle OcrSelectionRect => _ocrSelectionRect;
        public void ClearOcrSelectionRect()
        {
            _ocrSelectionRect = Rectangle.Empty;
        }
        #endregion

        #region Поля для работы с ImportPdfAnnotations
        private List<Tuple<string, PdfReference>> _pendingReplies = new();
        private Dictionary<PdfReference, string> _refToIdMap = new();
        #endregion

        #region Поля для рамки формата А4
        private bool   _a4FrameVisible = false;
        private bool   _a4FrameLandscape = false;
        private float  _a4FrameScale = A4_FRAME_SCALE_DEFAULT;
        /// <summary>Границы Кадра А4 в координатах PDF (pt).</summary>
        private RectangleF _a4FrameInPdf = RectangleF.Empty;

        /// <summary>
        /// Масштаб рамки А4 относительно видимого поля просмотра.
        /// Ограничения: 0.5 … 1.2.
        /// </summary>
        public float A4FrameScale
        {
            get => _a4FrameScale;
            set
            {
                // NaN and infinity are ignored outright, because clamping them would not yield a
                // usable scale.
                if (float.IsNaN(value) || float.IsInfinity(value)) return;
                // Clamps into 0.5–1.2, so a request of 1.5 becomes 1.2 and a request of 0.3
                // becomes 0.5.
                value = Math.Max(A4_FRAME_SCALE_MIN, Math.Min(A4_FRAME_SCALE_MAX, value));
                // Changes smaller than 0.001 are dropped. This avoids a settings write and a frame
                // resize for values that are effectively equal.
                if (Math.Abs(_a4FrameScale - value) < 0.001f) return;
                _a4FrameScale = value;
                // The new scale is stored in the settings and saved immediately, and only then is
                // the visible frame resized around its current center.
                if (_appSettings != null)
                {
                    _appSettings.A4FrameScale = value;
                    _appSettings.Save();
                }
                ResizeVisibleFrameKeepingCenter();
            }
        }
        /// <summary>
        /// The constructor clamps the stored setting into this same range, and uses the default
        /// when the stored value is zero or negative.
        /// </summary>
        public const float A4_FRAME_SCALE_MIN = 0.50f;
        public const float A4_FRAME_SCALE_MAX = 1.20f;
        public const float A4_FRAME_SCALE_DEFAULT = 0.70f;

        // Drag content
        private bool   _isDraggingA4Content = false;
        private Point  _dragA4StartScreenPoint;
        private RectangleF _dragA4StartFrame;
        private int _lastDragDx = 0;
        private int _lastDragDy = 0;
        private Point _dragA4StartPictureLocation;
        #endregion

        #region Свойства для работы Notes.cs
        public bool IsA4FrameLandscape => _a4FrameLandscape;
        private bool _waitingForNotePlacement = false;
        private string _pendingNoteText;
        private string _pendingNoteAuthor;
        /// <summary>
        /// WM_SETREDRAW turns repainting of a window off and on. EM_GETCHARFORMAT with
        /// SCF_SELECTION asks a RichEdit control for the character format of its current selection.
        /// </summary>
        private const int WM_SETREDRAW = 0x0B;
        private const int EM_GETCHARFORMAT = 0x043A;
        private const int SCF_SELECTION = 0x0001;
        /// <summary>
        /// CFE_* bits are effect flags in dwEffects. CFM_* bits in dwMask tell which CHARFORMAT2W
        /// fields the control actually filled in.
        /// </summary>
        private const uint CFE_BOLD = 0x00000001;
        private const uint CFE_ITALIC = 0x00000002;
        private const uint CFE_UNDERLINE = 0x00000004;
        private const uint CFM_COLOR = 0x40000000;
        private const uint CFM_FACE = 0x20000000;
        private const uint CFM_SIZE = 0x80000000;
        private Image _cachedNoteIcon;
        private bool _noteIconLoaded;

        #region Прочитать формат символа в RichTextBox
        /// <summary>
        /// Returns the face name, point size, effect bits and color of the single character at pos.
        /// It does this by selecting that character, so the caller's previous selection is not
        /// restored here.
        /// </summary>
        private static (string, float, uint, Color) ReadFormatAt(RichTextBox rtb, int pos)
        {
            rtb.Select(pos, 1);
            // cbSize must be set to the structure's real size so that the control knows which
            // CHARFORMAT version it is filling.
            var format = new CHARFORMAT2W { cbSize = Marshal.SizeOf(typeof(CHARFORMAT2W)) };
            SendMessage(rtb.Handle, EM_GETCHARFORMAT, (IntPtr)SCF_SELECTION, ref format);
            // A control that reports no attribute at all (under Mono the RichTextBox is no
            // RichEdit control) gives them from the selected character instead.
            Font selected = format.dwMask == 0 ? rtb.SelectionFont : null;

            string fontName = (format.dwMask & CFM_FACE) == 0
                ? selected?.Name ?? "Arial"
                : format.szFaceName ?? "Arial";
            // yHeight is in twips, so 240 / 20 = 12 pt. Otherwise every attribute whose dwMask bit
            // is clear falls back to Arial, 12 pt or black.
            float fontSize = (format.dwMask & CFM_SIZE) != 0 ? format.yHeight / 20f : selected?.SizeInPoints ?? 12f;
            // The color arrives as a COLORREF, with red in the low byte, then green, then blue.
            // For example, 0x0000FF becomes red 255, green 0, blue 0.
            Color color = (format.dwMask & CFM_COLOR) != 0
                ? Color.FromArgb(format.crTextColor & 0xFF, (format.crTextColor >> 8) & 0xFF, (format.crTextColor >> 16) & 0xFF)
                : selected != null ? rtb.SelectionColor : Color.Black;
            // FontStyle's Bold, Italic and Underline bits are the CFE_* bits.
            uint effects = selected != null ? (uint)selected.Style & (CFE_BOLD | CFE_ITALIC | CFE_UNDERLINE) : format.dwEffects;

            return (fontName, fontSize, effects, color);
        }
        #endregion
        #endregion

        #region Конструктор экземпляра элемента интерфейса

        /// <summary>
        /// Builds the controls, wires their events and the text editor, then loads the settings and
        /// clamps the A4 frame scale. No document is loaded here.
        /// </summary>
        public PdfViewer()
        {
            // Must run before SetupEvents, because the handlers attach to _pictureBox and _panel,
            // which are created here.
            InitializeComponent();
            SetupEvents();
            InitializeTextEditor();
            // The tooltip MouseMove handler from SetupEvents reads _noteManager only when the
            // mouse moves. The manager therefore only has to exist before the first mouse
            // movement, not before the handler is wired.
            _noteManager = new NoteManager(this);
            _appSettings = Settings.Load();
            // A stored scale of 0 falls back to 0.70, and a stored 2.0 is cut to 1.20. The field
            // is set directly, so the property setter's save and resize do not run during
            // construction.
            _a4FrameScale = Math.Max(A4_FRAME_SCALE_MIN, Math.Min(A4_FRAME_SCALE_MAX,
                _appSettings.A4FrameScale > 0f ? _appSettings.A4FrameScale : A4_FRAME_SCALE_DEFAULT));

            _ocrService = new OcrService();
            // When the control first loads without a document having been opened, the empty
            // placeholder view is shown.
            this.Load += (s, e) =>
            {
                if (_renderer == null)
                    ClearViewer();
            };
        }
        #endregion

        #endregion

        #region Методы для отладки / открытия pdf

        #region Для работы с текущей/определённой страницей

        #region Свойство CurrentPageHistory

        /// <summary>
        /// Creates the history for the current page on first access and relays its HistoryChanged
        /// to OnCurrentPageHistoryChanged. Later reads return the same instance until CloseProject
        /// clears the dictionary.
        /// </summary>
        public HistoryManager CurrentPageHistory
        {
            get
            {
                if (!_pageHistory.ContainsKey(_currentPage))
                {
                    _pageHistory[_currentPage] = new HistoryManager();
                    _pageHistory[_currentPage].HistoryChanged += (s, e) => OnCurrentPageHistoryChanged();
                }
                return _pageHistory[_currentPage];
            }
        }

        #endregion
        #region Метода GetHistoryForPage

        /// <summary>
        /// Returns an existing history as is, whichever path created it. A history created here
        /// relays HistoryChanged and also calls SaveHistoryToJson whenever it raises NeedSave.
        /// </summary>
        public HistoryManager GetHistoryForPage(int pageNumber)
        {
            if (!_pageHistory.ContainsKey(pageNumber))
            {
                var hm = new HistoryManager();
                hm.NeedSave += (s, e) => SaveHistoryToJson();
                hm.HistoryChanged += (s, e) => OnCurrentPageHistoryChanged();
                _pageHistory[pageNumber] = hm;
            }
            return _pageHistory[pageNumber];
        }

        #endregion

        #endregion
        #region Для работы с компонентом интерфейса

        #region Метод InitializeComponent

        /// <summary>
        /// Builds the grey scrolling panel with the white picture box inside it. DoubleBuffered is
        /// a protected property, so it is set through reflection to reduce flicker while
        /// repainting. The null-conditional call simply skips the step if the property cannot be
        /// found.
        /// </summary>
        private void InitializeComponent()
        {
            // Panel
            _panel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.FromArgb(200, 200, 200)
            };

            // Picture Box
            _pictureBox = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.AutoSize,
                BackColor = Color.White,
                Margin = new Padding(10)
            };

            typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance)?.SetValue(_panel, true);

            typeof(PictureBox).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance)?.SetValue(_pictureBox, true);

            _panel.Controls.Add(_pictureBox);
            this.Controls.Add(_panel);
        }

        #endregion
        #region Метод SetupEvents

        /// <summary>
        /// Two MouseMove handlers are attached. They run in subscription order, so
        /// PictureBox_MouseMove runs before the note tooltip handler on each move.
        /// </summary>
        private void SetupEvents()
        {
            _pictureBox.MouseDown += PictureBox_MouseDown;
            _pictureBox.MouseMove += PictureBox_MouseMove;
            _pictureBox.MouseUp += PictureBox_MouseUp;
            _pictureBox.Paint += PictureBox_Paint;
            _pictureBox.Click += PictureBox_Click;
            _pictureBox.MouseMove += (s, e) => _noteManager.PictureBox_MouseMove_ShowNoteToolTip(s, e);
            _panel.Scroll += Panel_Scroll;
        }

        #endregion
        #region Методы, вызываемые по событиям

        #region Метод SetZoomToRealSize

        /// <summary>
        /// Picks a zoom at which one PDF point covers one screen point. For example, at 96 dpi the
        /// factor is 96 / 72 ≈ 1.33. The result is clamped to 0.3–3.0, so 300 dpi (about 4.17)
        /// becomes 3.0.
        /// </summary>
        public void SetZoomToRealSize()
        {
            float dpi = _appSettings.GetScreenDPI();
            float factor = dpi / 72f;

            // Ограничиваем сверху и снизу
            if (factor < THUMBNAIL_ZOOM_FACTOR) factor = THUMBNAIL_ZOOM_FACTOR;
            if (factor > 3.0f) factor = 3.0f;   // защита от очень больших масштабов

            SetZoom(factor);
        }

        #endregion

        #endregion

        #endregion

        #endregion

        #region Файловая операции

        #region Статический метод ConvertPdfToDika

        /// <summary>
        /// Uses a hidden, temporary viewer that is disposed when the method returns. It only writes
        /// the .dika file when the load produced a document model.
        /// </summary>
        public static void ConvertPdfToDika(string pdfPath, string dikaPath, string password = null)
        {
            using var viewer = new PdfViewer();
            viewer.LoadPdfForConversion(pdfPath, password);
            if (viewer.GetDocument() == null) return; // отмена при запросе пароля
            viewer.SaveAsNewDika(dikaPath);
        }

        #endregion
        #region Метод LoadPdfForConversion

        /// <summary>
        /// Loads just the PDF and its page sizes, with no side files, annotations or histories.
        /// This gives SaveAsNewDika a clean model to write out.
        /// </summary>
        public void LoadPdfForConversion(string pdfPath, string password = null)
        {
            try
            {
                // The previous renderer, editor and model are released first, so a failure below
                // leaves no mix of old and new state.
                _renderer?.Dispose();
                _editor?.Dispose();
                _document?.ClearCache();
                _document = null;

                // ОТКРЫВАЕМ И ЗАЩИЩЕННЫЙ ФАЙЛ ПРИ переходе в режим конвертации
                _renderer = string.IsNullOrEmpty(password)
                    ? new PdfRenderer(pdfPath, null)
                    : new PdfRenderer(pdfPath, password);

                try
                {
                    // Any exception while opening the editor is swallowed and turned into a null
                    // editor, which the next check handles.
                    _editor = new PdfEditor(pdfPath, password);
                }
                catch { _editor = null; }
                // A null editor or one with zero pages is reported as an unsupported protection
                // scheme. Both objects are then released and the placeholder is shown, leaving
                // _document null, and that null is what ConvertPdfToDika checks.
                if (_editor == null || _editor.PageCount == 0)
                {
                    CustomMessageBox.Show("Документ защищён алгоритмом, который не поддерживается в этой версии программы.\n\n"
                        + "Поддерживается AES-128.", "Документ заблокирован.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    _renderer?.Dispose(); _renderer = null;
                    _editor?.Dispose(); _editor = null;
                    ClearViewer();
                    return;
                }

                // Kept only once the editor has opened successfully.
                _pendingPdfPassword = password;

                _document = new PdfDocumentModel
                {
                    FilePath = pdfPath,
                    TotalPages = _renderer.PageCount,
                    Annotations = new List<Annotation>(),
                    Replacements = new List<TextReplacement>()
                };

                // Both the metadata object and its page-size list are created when missing, so the
                // size loop below can write into them.
                if (_document.Metadata == null)
                {
                    _document.Metadata = new DocumentMetadata();
                }

                // размеры страниц (чтобы Save() сохранял правильные размеры)
                if (_document.Metadata.PageSizes == null)
                {
                    _document.Metadata.PageSizes = new List<PageSizeInfo>();
                }

                // Records the renderer's size for each page that has no stored size yet. Pages
                // that already have a size keep it.
                for (int i = 0; i < _renderer.PageCount; i++)
                {
                    if (_document.Metadata.GetPageSize(i) == null)
                    {
                        var size = _renderer.GetPageSize(i);
                        _document.Metadata.SetPageSize(i, size.Width, size.Height);
                    }
                }

                // The model is new and unchanged, so the modified flag is cleared and announced
                // before the first render.
                _currentPage = 0;
                _isModified = false;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                RenderCurrentPage();
            }
            catch (Exception ex)
            {
                // Any failure shows the message and falls back to the placeholder view.
                CustomMessageBox.Show("Ошибка загрузки PDF для конвертации: " + ex.Message, "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                ClearViewer();
            }
        }

        #endregion
        #region Метод LoadDocument

        /// <summary>
        /// Opens a PDF together with its side files: per-page annotation JSON, metadata, page
        /// layouts and histories. It then shows the first active page. Every step runs inside one
        /// try block, so any exception ends in an error message and the placeholder view.
        /// </summary>
        public void LoadDocument(string filePath, string password = null)
        {
            try
            {
                // The flag is cleared before loading and again at the end. Whatever the steps in
                // between did to it, a freshly opened document starts out unmodified.
                _isModified = false;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);

                _renderer?.Dispose();
                _editor?.Dispose();
                // Annotations created from PDF stamps belong to the previous file, so their
                // mapping is reset.
                _stampByPdfRef.Clear();
                _document = null;

                // перезагрузить состояния интерфейса из AppSettings
                if (_appSettings != null)
                {
                    // Grid and ruler visibility come from the application settings on every open,
                    // replacing whatever the previous document had.
                    _gridVisible = _appSettings.GridVisible;
                    _rulersVisible = _appSettings.RulersVisible;
                }

                // An empty password is passed as null.
                _renderer = string.IsNullOrEmpty(password)
                    ? new PdfRenderer(filePath, null)
                    : new PdfRenderer(filePath, password);

                // The editor is optional here. If it fails to open, loading continues with a null
                // editor, and that null is also handed to the note manager.
                try { _editor = new PdfEditor(filePath, password); }
                catch { _editor = null; }

                // The note manager receives the new editor, or null, before any annotations are
                // loaded.
                _noteManager?.UpdateEditor(_editor);

                // === 1. ОПРЕДЕЛЯЕМ РЕАЛЬНОЕ КОЛИЧЕСТВО СТРАНИЦ ===

                int pdfTotalPages = _renderer.PageCount;

                // Ищем максимальный номер страницы в файлах памяти
                int maxMemoryPage = -1;
                // Looks for side files named {name}_page_{i}.json next to the PDF for i from 0 to
                // 999, and keeps the highest index found. For example, report.pdf with 3 pages and
                // a report_page_4.json file gives maxMemoryPage = 4, so actualTotalPages = max(3,
                // 5) = 5.
                string dir = Path.GetDirectoryName(filePath);
                string name = Path.GetFileNameWithoutExtension(filePath);

                for (int i = 0; i < 1000; i++)
                {
                    string f = Path.Combine(dir, $"{name}_page_{i}.json");
                    if (File.Exists(f)) maxMemoryPage = i;
                }

                // если файл памяти есть, но страницы нет в PDF - добавляем
                int actualTotalPages = Math.Max(pdfTotalPages, maxMemoryPage + 1);

                // === 2. СОЗДАЕМ ДОКУМЕНТ И ЗАГРУЖАЕМ ИЗ ФАЙЛА ===

                _document = new PdfDocumentModel
                {
                    FilePath = filePath,
                    TotalPages = actualTotalPages
                };
                _document.LoadMetadata();   // ← загружаются ActivePages / DeletedPages из файла

                // Formula storage comes from the loaded model. Chemical formula storage is keyed
                // by the PDF path.
                _formulaStorage = _document.FormulaStorage;
                _chemFormulaStorage = new ChemFormulaStorage(filePath);

                // размеры для отсутствующих страниц в PDF и новых пустых
                if (_document.Metadata.PageSizes == null)
                {
                    _document.Metadata.PageSizes = new List<PageSizeInfo>();
                }
                // Pages that exist in the PDF take their size from the renderer unless the
                // metadata already stores one.
                for (int i = 0; i < pdfTotalPages; i++)
                {
                    if (_document.Metadata.GetPageSize(i) == null)
                    {
                        var size = _renderer.GetPageSize(i);
                        _document.Metadata.SetPageSize(i, size.Width, size.Height);
                    }
                }
                // Pages that exist only through side files get 595 × 842 points, which is A4 in
                // PDF units, unless a size is already stored.
                for (int i = pdfTotalPages; i < actualTotalPages; i++)
                {
                    if (_document.Metadata.GetPageSize(i) == null)
                    {
                        _document.Metadata.SetPageSize(i, 595f, 842f);// A4 по умолчанию
                    }
                }

                // === 3. ИНИЦИАЛИЗИРУЕМ PageManager — ПОСЛЕ загрузки _document.Metadata ===
                _pageManager = new PageManager(_document);
                // Validation runs on the freshly created manager, before the event handlers are
                // attached, so it raises nothing to them.
                _pageManager.ValidateAllPages();

                // === 4. ПОДПИСЫВАЕМСЯ НА СОБЫТИЯ PageManager ===
                _pageManager.PagesChanged += (s, e) =>
                {
                    // проверяем, что текущая страница ещё активна
                    if (!_document.IsPageActive(_currentPage))
                    {
                        // If a page change deactivated the shown page, the view jumps to the first
                        // active page and announces it. Thumbnails are refreshed and the page is
                        // re-rendered in every case.
                        _currentPage = GetFirstActivePage();
                        PageChanged?.Invoke(this, _currentPage);
                    }
                    ThumbnailsChanged?.Invoke(this, EventArgs.Empty);
                    RenderCurrentPage();
                };

                // A reorder refreshes thumbnails but re-renders only when the shown page is no
                // longer active. This path does not raise PageChanged.
                _pageManager.PageOrderChanged += (s, e) =>
                {
                    ThumbnailsChanged?.Invoke(this, EventArgs.Empty);
                    if (!_document.IsPageActive(_currentPage))
                    {
                        _currentPage = GetFirstActivePage();
                        RenderCurrentPage();
                    }
                };

                // === 5. ЕСЛИ В ФАЙЛЕ НЕТ ДАННЫХ - ИНИЦИАЛИЗИРУЕМ ===
                if (_document.Metadata.ActivePages.Count == 0)
                {
                    // When the metadata lists no active pages, the document is treated as new. All
                    // pages become active in their natural order, and none are permanently
                    // deleted.
                    _document.Metadata.TotalPages = actualTotalPages;

                    for (int i = 0; i < actualTotalPages; i++)
                    {
                        _document.Metadata.ActivePages.Add(i);
                    }

                    _document.Metadata.PageOrder = Enumerable.Range(0, actualTotalPages).ToList();
                    _document.Metadata.PermanentlyDeletedPages = new HashSet<int>();

                    // Создаем файлы памяти для всех страниц
                    for (int i = 0; i < actualTotalPages; i++)
                    {
                        // Each page without an annotation file gets one containing an empty JSON
                        // array, so later loads find a file for every page. Existing files are
                        // left untouched.
                        string ap = DocumentMetadata.GetPageAnnotationsPath(filePath, i);
                        if (!File.Exists(ap))
                        {
                            File.WriteAllText(ap, "[]");
                        }
                    }

                    // The initial metadata is written at once, so the next open reads it instead
                    // of initializing again.
                    _document.Metadata.Save(filePath);
                }

                // === 6. ЗАГРУЖАЕМ АННОТАЦИИ ===
                _document.LoadAnnotationsFromJson();
                // JSON annotations are loaded first, and the importers then add annotations read
                // from the PDF. Each importer receives the path of the PDF being opened.
                ImportShapeAndStampAnnotations(filePath);
                ImportInkAnnotations(filePath);
                ImportLineAnnotations(filePath);
                ImportTextAnnotationsFromPdf(filePath);
                ImportPdfAnnotations(filePath);

                // === Очищаем фоновые прямоугольники из старых таблиц ===
                foreach (var orphanedTextAnn in _document.Annotations
                    .Where(a => a.Type == AnnotationType.Text)
                    .ToList())
                {
                    // Text annotations that still list background image ids have those image
                    // annotations removed from the model, and the id list is then emptied. The
                    // outer ToList takes a snapshot, because the annotation list is changed inside
                    // the loop.
                    if (orphanedTextAnn.BackgroundImageIds != null && orphanedTextAnn.BackgroundImageIds.Count > 0)
                    {
                        foreach (var bgId in orphanedTextAnn.BackgroundImageIds)
                        {
                            var bgAnn = _document.Annotations.FirstOrDefault(a => a.Id == bgId && a.Type == AnnotationType.Image);
                            if (bgAnn != null)
                                _document.Annotations.Remove(bgAnn);
                        }
                        orphanedTextAnn.BackgroundImageIds.Clear();
                    }
                }

                // === Page Layout ===
                for (int i = 0; i < actualTotalPages; i++)
                {
                    // Loads the stored layout for every page, including pages that exist only
                    // through side files.
                    _document.Metadata.LoadPageLayout(i);
                }

                // Restores the undo histories after all annotations are in place.
                LoadHistoryFromJson();

                // === ВОДЯНОЙ ЗНАК ИЗ ФАЙЛА ===
                if (_document.Metadata.IsWatermarkVisible)
                {
                    // A watermark saved as visible is reapplied to every page from the stored
                    // text, color, size, opacity, rotation and tile settings.
                    ApplyWatermarkToAllPagesInternal(_document.Metadata.WatermarkText, _document.Metadata.WatermarkColor, _document.Metadata.WatermarkFontSize, _document.Metadata.WatermarkOpacity, _document.Metadata.WatermarkRotation, _document.Metadata.WatermarkTileMode);
                }

                // === 7. ПРОВЕРЯЕМ ТЕКУЩУЮ СТРАНИЦУ ===
                _currentPage = GetFirstActivePage();

                // The page is rendered first, then thumbnails, the document-loaded event and the
                // page number are announced, and only after that is the selectable list rebuilt.
                RenderCurrentPage();
                ThumbnailsChanged?.Invoke(this, EventArgs.Empty);
                DocumentLoaded?.Invoke(this, EventArgs.Empty);
                PageChanged?.Invoke(this, _currentPage);
                RebuildSelectableList();
                _isModified = false;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // The error message is shown first, and then the viewer is reset to the
                // placeholder.
                CustomMessageBox.Show("Ошибка загрузки PDF: " + ex.Message, "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                ClearViewer();
            }
        }
        #endregion
        #region Метод CloseProject
        /// <summary>
        /// Releases the renderer and editor, removes the temporary .dika folder, and resets the
        /// page, zoom, pen, OCR, grid, ruler and selection state. It finishes by showing the
        /// placeholder. Each step can run with nothing loaded.
        /// </summary>
        public void CloseProject()
        {
            // Закрываем и освобождаем ресурсы
            _renderer?.Dispose();
            _editor?.Dispose();
            _renderer = null;
            _editor = null;

            // Deleting the temporary folder is best effort: a failure is ignored, and the
            // reference is cleared in either case.
            if (_tempProjectFolder != null && System.IO.Directory.Exists(_tempProjectFolder))
            {
                try { System.IO.Directory.Delete(_tempProjectFolder, recursive: true); }
                catch (Exception) { /* не критично — временный мусор */ }
                _tempProjectFolder = null;
            }
            if (_document != null)
            {
                _document.ClearCache();
                _document = null;
            }
            _formulaStorage = null;
            _chemFormulaStorage = null;
            // Histories belong to the closed document, so all of them are dropped together.
            _pageHistory.Clear();

            _currentDikaPath = null;
            _isModified      = false;
            _currentPage     = 0;
            _zoom            = 1f;

            _isPenDrawing      = false;
            _currentPenStroke.Clear();
            _ocrFlagBounds     = null;
            _ocrFlagPage       = -1;
            _gridVisible       = false;
            _rulersVisible     = false;

            ResetSelection();
            _selectableItems?.Clear();

            // The shown bitmap is disposed before it is detached, so its memory is freed right
            // away instead of waiting for collection.
            if (_pictureBox.Image != null)
            {
                _pictureBox.Image.Dispose();
                _pictureBox.Image = null;
            }
            // Показываем заглушку
            ClearViewer();
        }
        #endregion
        #region Метод LoadFromDika

        /// <summary>
        /// Распаковывает .dika в LocalApplicationData/PelsaTor/TempProjects/{GUID}/
        /// и открывает оттуда.
        /// </summary>
        public void LoadFromDika(string dikaPath)
        {
            // A missing file is reported before any temporary folder is created.
            if (!File.Exists(dikaPath))
            {
                CustomMessageBox.Show(
                    "Файл .dika не найден.",
                    "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Создаём уникальный подкаталог для этого проекта
            string tempRoot = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelsaTor", "TempProjects");
            System.IO.Directory.CreateDirectory(tempRoot);
            // Each opening gets a fresh GUID folder under
            // LocalApplicationData\PelsaTor\TempProjects, so two opened projects never share
            // extracted files.
            string projectDir = System.IO.Path.Combine(tempRoot, Guid.NewGuid().ToString());
            System.IO.Directory.CreateDirectory(projectDir);

            try
            {
                // The whole file is read into memory and decrypted, and the result is opened as a
                // read-only zip archive.
                using var ms = new MemoryStream(Decrypt(System.IO.File.ReadAllBytes(dikaPath), "DIKA_ARCHIVE_PASSWORD"));
                using var archive = new System.IO.Compression.ZipArchive(
                    ms, System.IO.Compression.ZipArchiveMode.Read);

                foreach (var entry in archive.Entries)
                {
                    // An entry is extracted only if its fully resolved path lies strictly inside
                    // projectDir; entries that resolve elsewhere, for example through "..", are
                    // skipped. The comparison ignores case, and existing files are overwritten.
                    string target = System.IO.Path.GetFullPath(System.IO.Path.Combine(projectDir, entry.FullName));
                    if (target.StartsWith(projectDir + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        System.IO.Directory.CreateDirectory(
                            System.IO.Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, overwrite: true);
                    }
                }

                // A file named document.pdf is preferred. Otherwise the first .pdf in the folder's
                // top level is used, and an archive with none is reported as an error.
                string internalPdf = System.IO.Path.Combine(projectDir, "document.pdf");
                if (!System.IO.File.Exists(internalPdf))
                {
                    var pdfs = System.IO.Directory.GetFiles(projectDir, "*.pdf");
                    if (pdfs.Length == 0)
                        throw new Exception("В архиве нет PDF-файла.");
                    internalPdf = pdfs[0];
                }

                // The extracted PDF is opened like any other, so its side files are read from, and
                // created in, the temporary folder.
                LoadDocument(internalPdf);

                // The .dika path and temporary folder are recorded only after LoadDocument
                // returns, so CloseProject can clean up that folder later.
                _currentDikaPath = dikaPath;
                _tempProjectFolder = projectDir;   // ← запоминаем для очистки при закрытии
            }
            catch (Exception ex)
            {
                // On failure, the error is shown and the folder just created for this attempt is
                // deleted, ignoring any error while deleting.
                CustomMessageBox.Show(
                    "Ошибка открытия: " + ex.Message,
                    "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Удаляем временную папку при неудаче
                try { System.IO.Directory.Delete(projectDir, recursive: true); } catch { }
            }
        }
        #endregion

        #endregion
    }
}
