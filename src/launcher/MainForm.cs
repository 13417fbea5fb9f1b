/*
 * A borderless launcher window that compares a game folder with a server, downloads missing files
 * and starts the game. Several sources lead into CheckAsync: edits to the folder box after a 600
 * ms pause, the Shown event, the action button and a 20 s quiet timer. CheckAsync runs the updater
 * on the thread pool and passes its outcome to ApplyCheckResult or ShowFailure, which set the
 * LauncherState; SetState then picks the action button caption and whether the folder can be
 * edited. Status and server texts are kept as functions, so ApplyTexts can rebuild them when
 * L.Changed fires. Each check and each notes load owns a CancellationTokenSource; starting a new
 * one cancels the previous one, and results from a cancelled source are dropped.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Threading;

namespace CrimeAndPunishmentLauncher;

/// <summary>
/// The form draws its own chrome in OnPaintBackground, OnPaint and OnResize (glow, logo, chip,
/// footer, rounded border), while the child controls take all input except window dragging.
/// </summary>
internal sealed class MainForm : Form
{
    // Layout in pixels, already scaled by UiScale.
    private static readonly int WindowWidth = S(960);
    private static readonly int WindowHeight = S(480);
    private static readonly int CornerRadius = S(12);
    private static readonly int ColumnLeft = S(40);
    private static readonly int LogoTop = S(58);
    private static readonly int LogoWidth = S(400);
    private static readonly int FolderLabelTop = S(262);
    /// <summary>
    /// SetServer also uses this as the top of the footer strip it repaints.
    /// </summary>
    private static readonly int FooterTop = S(436);

    private readonly LauncherSettings _settings;
    private readonly GameUpdater _updater;
    private readonly ToolTip _tip;
    /// <summary>
    /// Restarted on every keystroke in the folder box, so a check runs only once typing has paused
    /// for 600 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _folderDebounce;
    /// <summary>
    /// Fires a quiet check every 20 s, unless the Tick handler finds the launcher busy.
    /// </summary>
    private readonly System.Windows.Forms.Timer _autoCheckTimer;

    private readonly Image? _gameLogo;
    private readonly Image? _studioLogo;
    private readonly Font _labelFont;
    private readonly Font _chipFont;
    private readonly Font _footerFont;
    private readonly Font _fallbackTitleFont;

    private readonly CaptionButton _minimizeButton;
    private readonly CaptionButton _closeButton;
    private readonly LanguageSwitch _languageSwitch;
    private readonly RoundedPanel _folderField;
    private readonly TextBox _folderBox;
    private readonly FlatButton _browseButton;
    private readonly StatusLine _status;
    private readonly GameProgressBar _progress;
    private readonly FlatButton _actionButton;
    private readonly ReleaseNotesView _notesView;

    /// <summary>
    /// Read by OnActionAsync to choose the button action, by the auto-check guard, and by
    /// ApplyCheckResult to detect whether a quiet check changed anything.
    /// </summary>
    private LauncherState _state = LauncherState.Checking;
    /// <summary>
    /// Always the source of the newest check; older checks compare against it to learn that they
    /// were superseded.
    /// </summary>
    private CancellationTokenSource? _checkCts;
    /// <summary>
    /// Cleared only by the check that still owns _checkCts, so a cancelled check finishing late
    /// cannot clear the flag while a newer one runs.
    /// </summary>
    private bool _checkRunning;
    /// <summary>
    /// The text before the first colon of the last logged progress message; reset at the start of
    /// each update so that its first phase is always logged.
    /// </summary>
    private string _lastPhase = "";

    // Current status text as a function of language, re-evaluated by ApplyTexts().
    private Func<string> _statusText = () => "";

    /// <summary>
    /// Picks the color of the footer status dot in OnPaint: green for Online, the error color for
    /// Offline, muted otherwise.
    /// </summary>
    private ServerState _server = ServerState.Checking;
    private Func<string> _serverText = () => L.T("ServerConnecting");

    // Cached update notes: the last loaded raw text, its language and the load request in flight.
    private string _notesSource = "";
    private string _notesLanguage = "";
    private CancellationTokenSource? _notesCts;

    // Whether the game folder contains the game, drives the button caption.
    private bool _installed = true;

    public MainForm()
    {
        _settings = LauncherSettings.Load();
        _updater = new GameUpdater();
        _tip = new ToolTip();
        _folderDebounce = new System.Windows.Forms.Timer { Interval = 600 };
        _autoCheckTimer = new System.Windows.Forms.Timer { Interval = 20_000 };

        _gameLogo = BrandImages.Load("gu4");
        _studioLogo = BrandImages.Load("ptw");
        _labelFont = UiScale.Font("Segoe UI Semibold", 8f);
        _chipFont = UiScale.Font("Segoe UI Semibold", 7.5f);
        _footerFont = UiScale.Font("Segoe UI", 8.5f);
        _fallbackTitleFont = UiScale.Font("Segoe UI Black", 26f);

        _minimizeButton = new CaptionButton(closing: false);
        _closeButton = new CaptionButton(closing: true);
        _languageSwitch = new LanguageSwitch(L.Languages.Select(l => l.ToUpperInvariant()).ToArray());

        _folderField = new RoundedPanel { Location = new Point(ColumnLeft, S(282)), Size = new Size(S(404), S(40)) };
        _folderBox = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = UiScale.Font("Segoe UI", 10f),
        };
        _browseButton = new FlatButton { Location = new Point(S(452), S(282)), Size = new Size(S(104), S(40)) };

        _status = new StatusLine
        {
            ForeColor = Theme.TextMuted,
            BackColor = Theme.Background,
            Font = UiScale.Font("Segoe UI", 9.5f),
            Location = new Point(ColumnLeft, S(350)),
            Size = new Size(S(300), S(22)),
        };
        _progress = new GameProgressBar { Location = new Point(ColumnLeft, S(378)), Width = S(300) };
        _actionButton = new FlatButton
        {
            Primary = true,
            Font = UiScale.Font("Segoe UI Semibold", 11.5f),
            Location = new Point(S(356), S(346)),
            Size = new Size(S(200), S(56)),
            Radius = S(10),
        };
        _notesView = new ReleaseNotesView { Location = new Point(S(588), S(58)), Size = new Size(S(332), S(344)) };

        // Uses the saved language when L.Normalize returns a value for it, otherwise the result of
        // L.DetectLanguage. This runs before ApplyTexts is attached to L.Changed.
        L.SetLanguage(L.Normalize(_settings.Language) ?? L.DetectLanguage());

        // Every size here is already scaled by S, so automatic WinForms scaling is turned off to
        // keep it from scaling them a second time.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Background;
        Font = UiScale.Font("Segoe UI", 9f);
        ClientSize = new Size(WindowWidth, WindowHeight);
        MaximizeBox = false;
        DoubleBuffered = true;
        // The icon is read from an embedded resource; when the resource is absent the form keeps
        // its default icon.
        using (var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("app.ico"))
        {
            if (iconStream is not null)
            {
                Icon = new Icon(iconStream);
            }
        }

        // The caption controls are placed from the right edge leftward: close, then minimize, then
        // the language switch S(10) further left, centered on the close button height and shifted
        // down by S(2).
        _closeButton.Location = new Point(WindowWidth - _closeButton.Width, 0);
        _minimizeButton.Location = new Point(_closeButton.Left - _minimizeButton.Width, 0);
        _languageSwitch.Location = new Point(_minimizeButton.Left - S(10) - _languageSwitch.Width,
            (_closeButton.Height - _languageSwitch.Height) / 2 + S(2));
        // Array.IndexOf gives -1 when the current language is not in L.Languages.
        _languageSwitch.Selected = Array.IndexOf(L.Languages, L.Language);

        // Centers the borderless text box vertically in the rounded panel with an S(14) inset on
        // both sides, which is why the width is reduced by S(28).
        _folderBox.Location = new Point(S(14), (_folderField.Height - _folderBox.PreferredHeight) / 2);
        _folderBox.Width = _folderField.Width - S(28);
        _folderField.Controls.Add(_folderBox);

        Controls.AddRange(new Control[]
        {
            _closeButton, _minimizeButton, _languageSwitch, _folderField, _browseButton,
            _status, _progress, _actionButton, _notesView,
        });

        // Only clicks on the bare form surface start a drag, since child controls receive their
        // own mouse events.
        MouseDown += DragOnMouseDown;
        _minimizeButton.Click += (_, _) => WindowState = FormWindowState.Minimized;
        _closeButton.Click += (_, _) => Close();
        _browseButton.Click += (_, _) => BrowseFolder();
        _actionButton.Click += async (_, _) => await OnActionAsync();
        // The choice is saved as an explicit language, which later makes PlayGame pass it on to
        // the game.
        _languageSwitch.SelectedChanged += index =>
        {
            _settings.Language = L.Languages[index];
            _settings.Save();
            L.SetLanguage(L.Languages[index]);
            Log($"Язык окна: {L.Language} (выбран)");
        };
        L.Changed += ApplyTexts;

        // The saved folder is assigned before TextChanged is attached, so loading it does not
        // start the debounce; the first check comes from Shown instead.
        _folderBox.Text = _settings.GameFolder;
        // Any edit cancels the running check, shows the Checking state right away and restarts the
        // 600 ms wait.
        _folderBox.TextChanged += (_, _) =>
        {
            _checkCts?.Cancel();
            SetState(LauncherState.Checking);
            _folderDebounce.Stop();
            _folderDebounce.Start();
        };
        _folderDebounce.Tick += async (_, _) =>
        {
            // Stopping first makes the timer fire once per pause instead of every 600 ms.
            _folderDebounce.Stop();
            await CheckAsync();
        };
        Shown += async (_, _) =>
        {
            // Clear focus from the folder field: WinForms focuses the first control when the
            // form opens, and that selects the path text.
            ActiveControl = null;
            await CheckAsync();
        };
        _autoCheckTimer.Tick += async (_, _) =>
        {
            // Do not interrupt a running check or downloading game files.
            // The folder debounce timer may also be running at the same time.
            if (_checkRunning || _folderDebounce.Enabled
                || _state is LauncherState.Checking or LauncherState.Updating)
            {
                return;
            }
            await CheckAsync(quiet: true);
        };
        _autoCheckTimer.Start();

        // Disables the action button until the first check, which Shown starts.
        SetState(LauncherState.Checking);
        ApplyTexts();
        // Records the server URL, the language and whether it was chosen or detected, and the
        // scale factor.
        Log($"Запуск, сервер {GameUpdater.ServerUrl}, язык {L.Language} ({(_settings.Language == null ? "по раскладкам" : "выбран")}), масштаб {UiScale.Factor:0.##}");
    }

    // Scales a design value to the current DPI.
    private static int S(int value) => UiScale.S(value);

    /// <summary>
    /// Runs once from the constructor and on every L.Changed. It rebuilds the captions, the button
    /// caption through SetState(_state), the status from the stored _statusText function, and the
    /// notes from the local copy.
    /// </summary>
    private void ApplyTexts()
    {
        Text = L.T("WindowTitle");
        _browseButton.Text = L.T("Browse");
        _tip.SetToolTip(_minimizeButton, L.T("Minimize"));
        _tip.SetToolTip(_closeButton, L.T("Close"));
        _tip.SetToolTip(_languageSwitch, L.T("LanguageTip"));

        SetState(_state);                       // Button caption follows the language.
        SetStatus(_statusText, _status.ForeColor);
        ShowNotes(ReleaseNotes.LoadLocal(L.Language), L.Language);
        Invalidate();
        // The fetched text follows the local one after a network round-trip,
        // so a switch never waits on the network.
        if (IsHandleCreated)
        {
            _ = RefreshNotesAsync();
        }
    }

    /// <summary>
    /// Parses the notes source into blocks and shows them. The last argument of
    /// <see cref="ReleaseNotesView.SetContent"/> tells whether the language stayed the same.
    /// </summary>
    private void ShowNotes(string source, string language)
    {
        // showFull implies localFallback, so the value passed on is true exactly when the language
        // is the same as in the previous call. Example: a server text arriving in the same
        // language passes true; switching language passes false.
        var showFull = source == _notesSource && language == _notesLanguage;
        var localFallback = language == _notesLanguage;
        // Stored after the comparison, so the next call compares against this content.
        _notesSource = source;
        _notesLanguage = language;
        _notesView.SetContent(ReleaseNotes.Parse(source), L.T("NotesTitle"), L.T("NotesEmpty"),
            showFull || localFallback);
    }

    /// <summary>
    /// Loads the release notes from the server for the current language. The result is
    /// ignored if the language has been switched while the request was in flight, or
    /// nothing came from the server.
    /// </summary>
    private async Task RefreshNotesAsync()
    {
        // Cancels any earlier load. The local cts keeps referring to this request even after a
        // later call replaces _notesCts.
        _notesCts?.Cancel();
        var cts = _notesCts = new CancellationTokenSource();
        // Captured before the await so the result can be matched against the language that is
        // current when it arrives.
        var language = L.Language;
        try
        {
            // The await resumes on the UI thread, so ShowNotes below may touch controls.
            var text = await Task.Run(() => ReleaseNotes.FetchAsync(language, cts.Token), cts.Token);
            // Drops the result if nothing came back, if this load was superseded, if the form is
            // gone or if the language has changed since the request.
            if (text is null || cts.IsCancellationRequested || IsDisposed || language != L.Language)
            {
                return;
            }
            // An identical text is not parsed and shown again.
            if (text != _notesSource)
            {
                ShowNotes(text, language);
            }
        }
        catch (OperationCanceledException) { }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Rounded window corners via the window region.
        using var path = Theme.RoundedRect(new RectangleF(0, 0, Width, Height), CornerRadius);
        // The previous region is disposed only after the new one is in place.
        var old = Region;
        Region = new Region(path);
        old?.Dispose();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Stops the background work first so that no check or notes load completes into a closing
        // form.
        _autoCheckTimer.Stop();
        _checkCts?.Cancel();
        _notesCts?.Cancel();
        // Detaches ApplyTexts so the closed form no longer reacts to L.Changed.
        L.Changed -= ApplyTexts;
        base.OnFormClosing(e);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Dark plate plus a soft, barely noticeable glow of the accent color in the corner.
        var g = e.Graphics;
        // The whole surface is cleared before the glow because the default background painting is
        // replaced.
        g.Clear(Theme.Background);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var warm = new GraphicsPath();
        // The ellipse starts above and left of the window, so only its lower right part shows; the
        // gradient falls from alpha 26 at the center point to fully transparent at the rim.
        warm.AddEllipse(new RectangleF(-S(160), -S(170), S(820), S(420)));
        using var glow = new PathGradientBrush(warm)
        {
            CenterPoint = new PointF(S(250), S(110)),
            CenterColor = Color.FromArgb(26, Theme.Accent),
            SurroundColors = new[] { Color.FromArgb(0, Theme.Accent) },
        };
        g.FillPath(glow, warm);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // Default bottom used by the text wordmark, so the chip sits at the same height with or
        // without an image: 58 + 119 + 14 = 191 design pixels.
        var logoBottom = LogoTop + S(119);
        if (_gameLogo is not null)
        {
            // Keeps the image aspect ratio at a fixed width; for example a 1600 x 400 image at
            // width 400 gets height 100.
            var logoHeight = (int)Math.Round(LogoWidth * (double)_gameLogo.Height / _gameLogo.Width);
            var logoRect = new Rectangle(ColumnLeft - S(6), LogoTop, LogoWidth, logoHeight);
            BrandImages.Draw(g, _gameLogo, logoRect, 1f);
            logoBottom = logoRect.Bottom;
        }
        else
        {
            // No logo file: a plain text wordmark.
            TextRenderer.DrawText(g, "GIVEN UP: CODE 4", _fallbackTitleFont,
                new Point(ColumnLeft, LogoTop + S(30)), Theme.Text);
        }

        const TextFormatFlags Line = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        const TextFormatFlags Mid = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

        // Chip "Early Access" under the logo: accent color with a faint fill and outline.
        var chipText = L.T("EarlyAccess");
        // Adds S(20) to the measured text, which leaves S(10) on each side because the text is
        // drawn centered.
        var chipWidth = TextRenderer.MeasureText(g, chipText, _chipFont, Size.Empty, Line).Width + S(20);
        var chipRect = new Rectangle(ColumnLeft, logoBottom + S(14), chipWidth, S(22));
        // The half-pixel inset makes the one-pixel outline fall on pixel centers inside chipRect.
        using (var chipPath = Theme.RoundedRect(
            new RectangleF(chipRect.X + 0.5f, chipRect.Y + 0.5f, chipRect.Width - 1, chipRect.Height - 1), S(4)))
        using (var fill = new SolidBrush(Color.FromArgb(24, Theme.Accent)))
        using (var outline = new Pen(Color.FromArgb(150, Theme.Accent)))
        {
            g.FillPath(fill, chipPath);
            g.DrawPath(outline, chipPath);
        }
        TextRenderer.DrawText(g, chipText, _chipFont, chipRect, Theme.Accent, Mid);

        TextRenderer.DrawText(g, L.T("FolderLabel"), _labelFont,
            new Point(ColumnLeft, FolderLabelTop), Theme.TextMuted, Line);
        using (var pen = new Pen(Theme.Outline))
        {
            g.DrawLine(pen, ColumnLeft, FooterTop, WindowWidth - ColumnLeft, FooterTop);
        }

        // Vertical center of the footer strip: (436 + 480) / 2 = 458 design pixels.
        var middle = (FooterTop + WindowHeight) / 2;
        if (_studioLogo is not null)
        {
            var logoH = S(15);
            // Scales the studio image to S(15) height keeping its aspect ratio, for example 60 x
            // 30 becomes 30 x 15; the division is skipped when the height already matches.
            var logoW = _studioLogo.Height == logoH ? _studioLogo.Width : (int)Math.Round(logoH * (double)_studioLogo.Width / _studioLogo.Height);
            BrandImages.Draw(g, _studioLogo, new Rectangle(ColumnLeft, middle - logoH / 2, logoW, logoH), 0.6f);
        }

        var serverText = _serverText();
        var serverSize = TextRenderer.MeasureText(g, serverText, _footerFont, Size.Empty, Line);
        // Right-aligns the server text to the right margin; the status dot is placed to the left
        // of it.
        var rightX = WindowWidth - ColumnLeft - serverSize.Width;
        TextRenderer.DrawText(g, serverText, _footerFont,
            new Point(rightX, middle - serverSize.Height / 2), Theme.TextMuted, Line);

        var dot = S(8);
        var dotColor = _server switch
        {
            ServerState.Online => Theme.Online,
            ServerState.Offline => Theme.Error,
            _ => Theme.TextMuted,
        };
        using (var glow = new SolidBrush(Color.FromArgb(50, dotColor)))
        {
            // The halo is the dot enlarged by S(3) on each side. The dot starts S(14) left of the
            // text, which with its S(8) width leaves an S(6) gap.
            g.FillEllipse(glow, rightX - S(14) - S(3), middle - dot / 2f - S(3), dot + S(6), dot + S(6));
        }
        using (var brush = new SolidBrush(dotColor))
        {
            g.FillEllipse(brush, rightX - S(14), middle - dot / 2f, dot, dot);
        }

        // Window border outline (alongside the rounded corner region).
        using var border = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), CornerRadius);
        using var borderPen = new Pen(Theme.Outline);
        g.DrawPath(borderPen, border);
    }

    private void DragOnMouseDown(object? sender, MouseEventArgs e)
    {
        // Only the left button starts a move; the handle is passed to NativeMethods.DragWindow.
        if (e.Button == MouseButtons.Left)
        {
            NativeMethods.DragWindow(Handle);
        }
    }

    private void SetServer(ServerState state, Func<string> text)
    {
        _server = state;
        _serverText = text;
        // Repaints only the strip below the divider line at FooterTop, so the rest of the window
        // is not redrawn when the server state changes.
        Invalidate(new Rectangle(0, FooterTop + 1, WindowWidth, WindowHeight - FooterTop - 1));
    }

    private void BrowseFolder()
    {
        // The dialog opens at the typed path only when that directory exists; otherwise it gets an
        // empty starting path.
        using var dialog = new FolderBrowserDialog
        {
            Description = L.T("BrowseTitle"),
            ShowNewFolderButton = true,
            SelectedPath = Directory.Exists(_folderBox.Text) ? _folderBox.Text : "",
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // Changing the text triggers a folder check through TextChanged.
            _folderBox.Text = dialog.SelectedPath;
        }
    }

    private async Task OnActionAsync()
    {
        // Checking and Updating have no case because SetState disables the button in both states.
        switch (_state)
        {
            case LauncherState.NeedUpdate:
                await UpdateAsync();
                break;
            case LauncherState.Ready:
                // Check one more time, this time show progress: Maybe there is an update by now or modifications appeared.
                var result = await CheckAsync();
                if (result is not null && result.ToDownload == 0)
                {
                    PlayGame();
                }
                else if (result is not null)
                {
                    // The size is copied into a local so the status function keeps only the number
                    // and not the whole result.
                    var size = result.DownloadBytes;
                    SetStatus(() => L.F("UpdateBeforePlay", GameUpdater.FormatSize(size)), Theme.Text);
                }
                break;
            case LauncherState.Failed:
                await CheckAsync();
                break;
        }
    }

    /// <summary>
    /// Compares the game to the server. In quiet mode (auto check) it does not save the folder
    /// or show progress, and keeps the screen unless the result changes the state.
    /// </summary>
    private async Task<CheckResult?> CheckAsync(bool quiet = false)
    {
        // Supersedes any earlier check; its results are then dropped through the cancellation
        // checks below.
        _checkCts?.Cancel();
        var cts = _checkCts = new CancellationTokenSource();
        _ = RefreshNotesAsync();           // New release notes while we are here, in parallel with the hash comparison.

        // An empty or invalid path fails at once, in quiet mode too, and leaves _checkRunning
        // untouched.
        if (!TryGetFolder(out var folder))
        {
            SetState(LauncherState.Failed);
            SetStatus(() => L.T("NeedFolder"), Theme.Error);
            return null;
        }

        // Only a visible check saves the folder and resets the screen; a quiet check keeps
        // whatever is shown until ApplyCheckResult decides otherwise.
        if (!quiet)
        {
            _settings.GameFolder = folder;
            _settings.Save();

            SetState(LauncherState.Checking);
            SetServer(ServerState.Checking, () => L.T("ServerConnecting"));
            _progress.Reset();
            _progress.SetIndeterminate(true);
            SetStatus(() => L.T("StatusChecking"), Theme.TextMuted);
        }

        // Progress is created on the UI thread, so the callback runs there. Messages are shown
        // only for visible checks that are still current, and empty messages are skipped.
        var progress = new Progress<UpdateProgress>(p =>
        {
            if (!quiet && !cts.IsCancellationRequested && p.Message.Length > 0)
            {
                SetStatus(p.Message, Theme.TextMuted);
            }
        });

        _checkRunning = true;
        try
        {
            var result = await Task.Run(() => _updater.CheckAsync(folder, progress, cts.Token), cts.Token);
            // A check cancelled after the updater finished still returns null, so an older result
            // never overwrites the state set up by a newer check.
            if (cts.IsCancellationRequested)
            {
                return null;
            }
            ApplyCheckResult(folder, result, quiet);
            return result;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            return null;   // A newer check has superseded this one.
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidDataException or UnauthorizedAccessException)
        {
            if (cts.IsCancellationRequested)
            {
                return null;
            }
            // A quiet check that fails again while the failure is already shown is not logged,
            // so the log does not grow every 20 s.
            ShowFailure(ex, "CheckFailed", log: !quiet || _state != LauncherState.Failed);
            return null;
        }
        finally
        {
            // A superseded check leaves the flag alone, since the newer check that replaced
            // _checkCts is still running.
            if (ReferenceEquals(_checkCts, cts))
            {
                _checkRunning = false;
            }
        }
    }

    private void ApplyCheckResult(string folder, CheckResult result, bool quiet)
    {
        var built = result.Built;
        // A successful result means the server answered, so it is marked online, with the build
        // time when the result has one.
        SetServer(ServerState.Online, () => ServerText(built));

        var state = result.ToDownload == 0 ? LauncherState.Ready : LauncherState.NeedUpdate;
        // Computed before SetState so the NeedUpdate caption is install or update according to
        // whether the executable exists.
        _installed = File.Exists(GameUpdater.GameExePath(folder));

        // The server indicator and _installed above are still updated on this early return.
        if (quiet && state == _state)
        {
            return;         // Nothing changed: leave the screen and the log alone.
        }

        _progress.Reset();
        SetState(state);

        var download = result.DownloadBytes;
        if (state == LauncherState.Ready)
        {
            SetStatus(() => L.T("UpToDate"), Theme.TextMuted);
        }
        else if (!_installed)
        {
            SetStatus(() => L.F("NotInstalled", GameUpdater.FormatSize(download)), Theme.TextMuted);
        }
        else
        {
            // An update found by the quiet timer uses a different message and the brighter text
            // color, so it stands out from a manual check.
            SetStatus(() => L.F(quiet ? "UpdateReleased" : "UpdateAvailable", GameUpdater.FormatSize(download)),
                quiet ? Theme.Text : Theme.TextMuted);
        }
        Log($"Проверка{(quiet ? " (авто)" : "")} {folder}: файлов {result.Total}, докачать {result.ToDownload} ({GameUpdater.FormatSize(download)})");
    }

    private async Task UpdateAsync()
    {
        // An invalid folder returns without changing state or status.
        if (!TryGetFolder(out var folder))
        {
            return;
        }

        // Cancelling makes any running check drop its result, so it cannot reset the state during
        // the download.
        _checkCts?.Cancel();       // Stop any check in progress before loading files.
        SetState(LauncherState.Updating);
        _lastPhase = "";
        _progress.Reset();
        _progress.SetIndeterminate(true);
        SetStatus(() => L.T("ServerConnecting"), Theme.TextMuted);
        Log("Обновление: " + folder);

        var progress = new Progress<UpdateProgress>(ShowProgress);

        try
        {
            // The update runs with CancellationToken.None, so neither a folder edit nor the check
            // cancellation above stops it.
            var result = await Task.Run(() => _updater.UpdateAsync(folder, progress, CancellationToken.None));
            _progress.SetIndeterminate(false);
            _progress.SetFraction(1);
            Log($"Готово: проверено {result.Total} файлов, скачано {result.Downloaded} " +
                $"({GameUpdater.FormatSize(result.DownloadedBytes)}), удалено лишних {result.Removed}");
            // Set before SetState so a later NeedUpdate shows the update caption rather than the
            // install one.
            _installed = true;
            SetState(LauncherState.Ready);
            SetStatus(() => L.T("Updated"), Theme.TextMuted);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidDataException or UnauthorizedAccessException)
        {
            _progress.SetIndeterminate(false);
            ShowFailure(ex, "UpdateFailed");
        }
    }

    private void ShowFailure(Exception ex, string whatKey, bool log = true)
    {
        // Only this exception type changes the server indicator; other failures leave it as it
        // was.
        if (ex is ServerUnavailableException)
        {
            SetServer(ServerState.Offline, () => L.T("ServerOffline"));
        }

        // A locked file usually means the game is currently running: add a hint to close it.
        var busy = ex is IOException and not ServerUnavailableException;
        // For a server failure, Describe is kept as a method group and called again each time the
        // status is rebuilt; for other exceptions the message is fixed text.
        Func<string> message = ex is ServerUnavailableException so ? so.Describe : () => ex.Message;
        _progress.Reset();
        SetState(LauncherState.Failed);
        // Built as a function so the key and the hint are looked up again when ApplyTexts runs;
        // the exception message itself stays as it is.
        SetStatus(() => L.T(whatKey) + ": " + message() + (busy ? L.T("CloseGameHint") : ""), Theme.Error);
        if (log)
        {
            Log($"{L.T(whatKey)}: {ex}");
        }
    }

    private void ShowProgress(UpdateProgress progress)
    {
        // A zero fraction leaves the bar as it is, so it stays indeterminate until the first real
        // fraction arrives.
        if (progress.Fraction > 0)
        {
            _progress.SetIndeterminate(false);
            _progress.SetFraction(progress.Fraction);
        }
        if (string.IsNullOrEmpty(progress.Message))
        {
            return;
        }
        SetStatus(progress.Message, Theme.TextMuted);

        // As soon as the next phase begins, add its first line to the log.
        var phase = progress.Message.Split(':')[0];
        if (phase != _lastPhase)
        {
            _lastPhase = phase;
            Log(progress.Message);
        }
    }

    private void PlayGame()
    {
        if (!TryGetFolder(out var folder))
        {
            return;
        }

        var exe = GameUpdater.GameExePath(folder);
        // A missing executable switches to NeedUpdate; the caption uses the _installed value from
        // the last check, because it is not changed here.
        if (!File.Exists(exe))
        {
            SetState(LauncherState.NeedUpdate);
            SetStatus(() => L.T("GameNotFound"), Theme.Error);
            return;
        }

        try
        {
            var startInfo = new ProcessStartInfo(exe)
            {
                WorkingDirectory = folder,
                UseShellExecute = true,
            };
            // An explicitly chosen language (not the one detected by keyboard layout) is passed to the game.
            var language = L.Normalize(_settings.Language);
            if (language is not null)
            {
                startInfo.Arguments = "-LauncherCulture=" + language;
            }
            Process.Start(startInfo);
            SetStatus(() => L.T("GameStarted"), Theme.TextMuted);
            // Arguments is an empty string when no language was added, so only the start is
            // logged.
            Log("Игра запущена" + (startInfo.Arguments.Length > 0 ? " " + startInfo.Arguments : ""));
        }
        catch (Win32Exception ex)
        {
            var message = ex.Message;
            SetStatus(() => L.F("StartFailed", message), Theme.Error);
            Log("Запуск: " + ex);
        }
    }

    private void SetState(LauncherState state)
    {
        _state = state;
        // Checking and Updating disable the button; Failed falls to the last branch, the enabled
        // retry caption.
        var (text, icon, enabled) = state switch
        {
            LauncherState.Checking => (L.T("BtnChecking"), ButtonIcon.None, false),
            LauncherState.NeedUpdate => (L.T(_installed ? "BtnUpdate" : "BtnInstall"), ButtonIcon.Download, true),
            LauncherState.Updating => (L.T("BtnUpdating"), ButtonIcon.None, false),
            LauncherState.Ready => (L.T("BtnPlay"), ButtonIcon.Play, true),
            _ => (L.T("BtnRetry"), ButtonIcon.None, true),
        };
        _actionButton.Text = text;
        _actionButton.Icon = icon;
        _actionButton.Enabled = enabled;

        // The folder stays editable while checking, so typing a new path simply restarts the
        // check; it is locked only while files are written.
        var editable = state != LauncherState.Updating;
        _folderBox.Enabled = editable;
        _browseButton.Enabled = editable;
    }

    private bool TryGetFolder(out string folder)
    {
        folder = "";
        // Surrounding spaces are trimmed; a blank box counts as no folder.
        var text = _folderBox.Text.Trim();
        if (text.Length == 0)
        {
            return false;
        }
        try
        {
            // Path.GetFullPath resolves a relative entry against the process current directory; a
            // path it rejects makes the method return false with folder left empty.
            folder = Path.GetFullPath(text);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Without a build time the plain online text is used. Otherwise the time is converted to local
    /// time and formatted with the pattern from the BuildDateFormat key under the invariant
    /// culture, then passed to L.F.
    /// </summary>
    private static string ServerText(DateTimeOffset? built) => built is { } stamp
        ? L.F("ServerOnlineBuilt", stamp.ToLocalTime().ToString(L.T("BuildDateFormat"), System.Globalization.CultureInfo.InvariantCulture))
        : L.T("ServerOnline");

    /// <summary>
    /// Wraps fixed text, which stays unchanged after a language switch; used for messages that come
    /// from the updater.
    /// </summary>
    private void SetStatus(string text, Color color) => SetStatus(() => text, color);

    /// <summary>
    /// Evaluates the function once now and keeps it for ApplyTexts. The tooltip carries the full
    /// text because the label is only S(300) wide.
    /// </summary>
    private void SetStatus(Func<string> text, Color color)
    {
        _statusText = text;
        var value = text();
        _status.Text = value;
        _status.ForeColor = color;
        _tip.SetToolTip(_status, value);
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the images and fonts created in the constructor; child controls are disposed by
        // the base class through Controls.
        if (disposing)
        {
            _gameLogo?.Dispose();
            _studioLogo?.Dispose();
            _labelFont.Dispose();
            _chipFont.Dispose();
            _footerFont.Dispose();
            _fallbackTitleFont.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Forwards to LauncherLog.Write.
    /// </summary>
    private static void Log(string text) => LauncherLog.Write(text);

    /// <summary>
    /// Drives the action button through SetState: Checking and Updating disable it, NeedUpdate
    /// downloads, Ready plays and Failed retries the check.
    /// </summary>
    private enum LauncherState
    {
        Checking,
        NeedUpdate,
        Updating,
        Ready,
        Failed,
    }
}
