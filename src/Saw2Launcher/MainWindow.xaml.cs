/*
 * Code-behind for the launcher window. It loads one LauncherSettings object, copies it into the
 * WPF controls with LoadUiFromSettings, and lets the user edit video, input, language and path
 * options, install game data from an ISO, or start the game. SaveUiToSettings copies the controls
 * back into the model before it is saved or the game is launched, and several change handlers also
 * write into the model straight away. Two flags stop handlers from reacting to changes the code
 * makes itself: _uiReady is false during construction and bulk updates, and _mirroringHome stops
 * the HOME quick controls and the VIDEO controls from echoing each other. Text comes from the
 * locale in _l, and ApplyLocale applies it again whenever the language changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Saw2Launcher.Models;
using Saw2Launcher.Services;

namespace Saw2Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Result of Paths.FindProjectRoot. It is the fallback install root, the base for exe
    /// discovery, and the base of the build-output folder used when the game exe path gives no
    /// usable directory.
    /// </summary>
    private readonly string _projectRoot;
    /// <summary>
    /// The single settings model that every load, save and change handler reads or writes.
    /// </summary>
    private LauncherSettings _settings;
    /// <summary>
    /// Starts as English and is replaced by ApplyLocaleFromSettings during construction and on each
    /// language change.
    /// </summary>
    private LauncherLocale _l = LauncherLocale.En;
    /// <summary>
    /// Remembered so that ApplyLocale can show the same panel again after relabelling.
    /// </summary>
    private string _activePanel = "HOME";
    /// <summary>
    /// Replaced on each install. Any previous token is cancelled first, so a second Install click
    /// cancels the install already running.
    /// </summary>
    private CancellationTokenSource? _installCts;
    /// <summary>
    /// Keyed by the same panel names as _nav, so ShowPanel can match a panel and its button by key.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _panels;
    private readonly Dictionary<string, Button> _nav;
    /// <summary>
    /// Stays false until the constructor finishes, and QualityPreset_Changed sets it false for a
    /// moment. While it is false, selection and check handlers return at once.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// True while one side of the HOME/VIDEO pair is being copied to the other. The handlers on the
    /// receiving side check it, so the copy does not bounce back.
    /// </summary>
    private bool _mirroringHome;
    /// <summary>
    /// Keyed by keybind cvar, ignoring case. BuildKeybindUi fills it, and Load, Save and Reset look
    /// boxes up through it.
    /// </summary>
    private readonly Dictionary<string, TextBox> _keybindBoxes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TextBlock> _keybindLabels = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the catalog group key, which ApplyLocale also uses as the locale key for the header
    /// text.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _keybindGroupHeaders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cvar of the keybind box that is waiting for a key press, or null when no box is capturing.
    /// </summary>
    private string? _listeningCvar;
    /// <summary>
    /// Text the capturing box held before the prompt replaced it. Escape or losing focus restores
    /// it.
    /// </summary>
    private string _listeningPrev = "";

    public MainWindow()
    {
        // Must run first, because the dictionaries and event hookups below use the named XAML
        // elements it creates.
        InitializeComponent();
        _projectRoot = Paths.FindProjectRoot();
        _settings = LauncherSettings.Load();
        _panels = new()
        {
            ["HOME"] = PanelHome,
            ["VIDEO"] = PanelVideo,
            ["INPUT"] = PanelInput,
            ["GAME"] = PanelGame,
            ["ADVANCED"] = PanelAdvanced,
            ["INFO"] = PanelInfo
        };
        _nav = new()
        {
            ["HOME"] = NavHome,
            ["VIDEO"] = NavVideo,
            ["INPUT"] = NavInput,
            ["GAME"] = NavGame,
            ["ADVANCED"] = NavAdvanced,
            ["INFO"] = NavInfo
        };

        // These handlers only refresh labels, so they can safely fire while LoadUiFromSettings
        // sets slider values.
        SldAudioQ.ValueChanged += (_, _) => RefreshAudioFramesLabel();
        SldSens.ValueChanged += (_, _) => RefreshSensLabel();
        SldFsrSharp.ValueChanged += (_, _) => TxtFsrSharp.Text = SldFsrSharp.Value.ToString("0.00");
        SldCasSharp.ValueChanged += (_, _) => TxtCasSharp.Text = SldCasSharp.Value.ToString("0.00");
        ChkPresentHdr.Checked += (_, _) => UpdateHdrUi();
        ChkPresentHdr.Unchecked += (_, _) => UpdateHdrUi();
        // Built before LoadUiFromSettings, which fills the keybind boxes through _keybindBoxes.
        BuildKeybindUi();
        // Runs before the UI is loaded so the path boxes never show blank install, data or exe
        // paths.
        ApplyDefaultsIfEmpty();
        // Any exception from restoring the boot logos is swallowed, so the window still opens.
        try
        {
            BootLogoSkip.Restore(_settings.GameDataRoot);
        }
        catch
        {
            /* ignore */
        }
        LoadUiFromSettings();
        RefreshInstallStatus();
        // When the stored language id is 0 or 1, the OS preference picks among the detected
        // languages. Otherwise the stored id is kept if it was detected. Either way,
        // RescanLanguages may overwrite UserLanguage.
        RescanLanguages(preferOs: _settings.UserLanguage == 0 || _settings.UserLanguage == 1);
        // Comes after the rescan so the locale follows whatever language the rescan selected.
        ApplyLocaleFromSettings();
        RefreshSensLabel();
        TxtFsrSharp.Text = SldFsrSharp.Value.ToString("0.00");
        TxtCasSharp.Text = SldCasSharp.Value.ToString("0.00");
        UpdateFpsUi();
        UpdateUpscaleUi();
        UpdateKeybindPanelEnabled();
        // Called explicitly because the ShowPanel call below runs while _uiReady is still false,
        // so it skips its own home sync.
        SyncHomeFromVideo();
        RefreshUpscalerStatus();
        ShowPanel("HOME");
        // Set last. Control values assigned above raise Changed events, and those handlers must
        // not write back into _settings yet.
        _uiReady = true;
    }

    /// <summary>
    /// Can be run again because it clears the panel and all three dictionaries first. Each catalog
    /// group adds a header followed by rows. Each row is a two-column grid with a star-width label
    /// and a 168-pixel key box. Labels and headers start with their raw keys, and ApplyLocale later
    /// replaces them with translated text. Each box stores its cvar in Tag, which the focus and key
    /// handlers read back.
    /// </summary>
    private void BuildKeybindUi()
    {
        PanelKeybinds.Children.Clear();
        _keybindBoxes.Clear();
        _keybindLabels.Clear();
        _keybindGroupHeaders.Clear();

        foreach (var group in KeybindCatalog.ByGroup())
        {
            var header = new TextBlock
            {
                Text = group.Key,
                Foreground = (System.Windows.Media.Brush)FindResource("Rust"),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 10, 0, 8)
            };
            PanelKeybinds.Children.Add(header);
            _keybindGroupHeaders[group.Key] = header;

            foreach (var entry in group)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(168) });

                var label = new TextBlock
                {
                    Text = entry.LabelKey,
                    Foreground = (System.Windows.Media.Brush)FindResource("Bone"),
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var box = new TextBox
                {
                    Text = entry.DefaultKeys,
                    Tag = entry.Cvar,
                    Style = (Style)FindResource("BindKeyBox"),
                    ToolTip = entry.DefaultKeys
                };
                box.GotKeyboardFocus += KeybindBox_GotFocus;
                box.LostKeyboardFocus += KeybindBox_LostFocus;
                box.PreviewKeyDown += KeybindBox_PreviewKeyDown;
                // The first click on a box that has no focus only gives it focus and swallows the
                // click. Without this, the click would place a caret inside the selected
                // "listening" prompt. Clicks on a box that already has focus pass through.
                box.PreviewMouseLeftButtonDown += (_, e) =>
                {
                    if (box.IsKeyboardFocused)
                        return;
                    box.Focus();
                    e.Handled = true;
                };

                Grid.SetColumn(label, 0);
                Grid.SetColumn(box, 1);
                row.Children.Add(label);
                row.Children.Add(box);
                PanelKeybinds.Children.Add(row);
                _keybindLabels[entry.Cvar] = label;
                _keybindBoxes[entry.Cvar] = box;
            }
        }
    }

    /// <summary>
    /// Entering a box starts capture mode. It records the box's cvar and current text, then shows
    /// the selected localised prompt.
    /// </summary>
    private void KeybindBox_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox { Tag: string cvar } box)
            return;
        _listeningCvar = cvar;
        _listeningPrev = box.Text;
        box.Text = _l["input.listening"];
        box.SelectAll();
    }

    /// <summary>
    /// Leaving without capturing a key leaves the prompt in place, and it is replaced with the
    /// previous text, or with "" if that was blank. Capture mode is cleared only if it belonged to
    /// this box.
    /// </summary>
    private void KeybindBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox { Tag: string cvar } box)
            return;
        if (_listeningCvar == cvar && box.Text == _l["input.listening"])
            box.Text = string.IsNullOrWhiteSpace(_listeningPrev) ? "" : _listeningPrev;
        if (_listeningCvar == cvar)
            _listeningCvar = null;
    }

    /// <summary>
    /// Acts only while this box is the one capturing. Marking every such key as handled keeps the
    /// TextBox from inserting characters and keeps Tab from moving focus.
    /// </summary>
    private void KeybindBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox { Tag: string cvar } box)
            return;
        if (_listeningCvar != cvar)
            return;

        // Alt combinations and F10 arrive as Key.System, and the real key is in SystemKey. For
        // example, Alt+F4 yields F4.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        e.Handled = true;

        if (key == Key.Escape)
        {
            box.Text = _listeningPrev;
            _listeningCvar = null;
            Keyboard.ClearFocus();
            return;
        }

        // Modifier, Windows and Tab keys are swallowed but do not end capture, so the box keeps
        // waiting for a real key.
        if (key is Key.Tab
            or Key.LWin or Key.RWin
            or Key.LeftShift or Key.RightShift
            or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt)
        {
            return;
        }

        box.Text = FormatCaptureKey(key);
        // Cleared before ClearFocus so that KeybindBox_LostFocus, which runs as focus leaves, does
        // not restore the previous text.
        _listeningCvar = null;
        Keyboard.ClearFocus();
    }

    /// <summary>
    /// Maps a WPF key to the stored binding name. Digits map to "0" to "9", and the listed OEM and
    /// navigation keys get short names. Any other key uses its enum name, so Key.A gives "A" and
    /// Key.F5 gives "F5".
    /// </summary>
    private static string FormatCaptureKey(Key key) => key switch
    {
        Key.Space => "Space",
        Key.Return => "Enter",
        Key.Escape => "Escape",
        Key.Back => "Backspace",
        Key.Delete => "Delete",
        Key.Left => "Left",
        Key.Right => "Right",
        Key.Up => "Up",
        Key.Down => "Down",
        Key.LeftCtrl => "LeftCtrl",
        Key.RightCtrl => "RightCtrl",
        Key.OemSemicolon => "Semicolon",
        Key.OemQuotes => "Quote",
        Key.OemComma => "Comma",
        Key.OemPeriod => "Period",
        Key.OemMinus => "Minus",
        Key.OemPlus => "Plus",
        Key.D0 => "0",
        Key.D1 => "1",
        Key.D2 => "2",
        Key.D3 => "3",
        Key.D4 => "4",
        Key.D5 => "5",
        Key.D6 => "6",
        Key.D7 => "7",
        Key.D8 => "8",
        Key.D9 => "9",
        _ => key.ToString()
    };

    /// <summary>
    /// All states here come from two checkboxes. The keybind panel needs MnK mode. Sensitivity and
    /// the mouse-look hint need both MnK mode and the mouse option. Disabled parts are dimmed to
    /// 0.45 opacity.
    /// </summary>
    private void UpdateKeybindPanelEnabled()
    {
        var mnk = ChkMnk.IsChecked == true;
        PanelKeybindsWrap.IsEnabled = mnk;
        PanelKeybindsWrap.Opacity = mnk ? 1 : 0.45;
        ChkMnkMouse.IsEnabled = mnk;
        SldSens.IsEnabled = mnk && ChkMnkMouse.IsChecked == true;
        LblSens.Opacity = SldSens.IsEnabled ? 1 : 0.45;
        TxtSens.Opacity = SldSens.IsEnabled ? 1 : 0.45;
        LblMouseLookHint.Visibility = mnk && ChkMnkMouse.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        RefreshLookBindsVisibility();
    }

    /// <summary>
    /// With mouse look active, the look-key header and rows are hidden. Each row is found as the
    /// Grid parent of its label. Header and entries are matched by the same group key,
    /// "input.group.look".
    /// </summary>
    private void RefreshLookBindsVisibility()
    {
        var mouseLook = ChkMnk.IsChecked == true && ChkMnkMouse.IsChecked == true;
        if (_keybindGroupHeaders.TryGetValue("input.group.look", out var lookHeader))
            lookHeader.Visibility = mouseLook ? Visibility.Collapsed : Visibility.Visible;

        foreach (var entry in KeybindCatalog.All.Where(e => e.GroupKey == "input.group.look"))
        {
            if (!_keybindLabels.TryGetValue(entry.Cvar, out var label))
                continue;
            if (label.Parent is FrameworkElement row)
                row.Visibility = mouseLook ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void Mnk_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored during construction, where the constructor calls UpdateKeybindPanelEnabled
        // directly once the checkboxes are loaded.
        if (!_uiReady) return;
        UpdateKeybindPanelEnabled();
    }

    /// <summary>
    /// Only resets the boxes. The defaults reach _settings.Keybinds the next time SaveUiToSettings
    /// runs.
    /// </summary>
    private void ResetBinds_Click(object sender, RoutedEventArgs e)
    {
        foreach (var entry in KeybindCatalog.All)
        {
            if (_keybindBoxes.TryGetValue(entry.Cvar, out var box))
                box.Text = entry.DefaultKeys;
        }
    }

    /// <summary>
    /// Fills blank roots from the project root. The exe path is rediscovered when it is empty, does
    /// not exist, or contains a debug build folder. For example, on Windows "C:\g\debug\game.exe"
    /// contains "\debug\" and is replaced.
    /// </summary>
    private void ApplyDefaultsIfEmpty()
    {
        if (string.IsNullOrWhiteSpace(_settings.InstallRoot))
            _settings.InstallRoot = _projectRoot;
        if (string.IsNullOrWhiteSpace(_settings.GameDataRoot))
            _settings.GameDataRoot = Paths.DefaultGameRoot(_projectRoot);
        // Prefer the release EXE over a debug build.
        var gameExe = _settings.GameExePath ?? "";
        var weakPath = string.IsNullOrWhiteSpace(gameExe)
            || !File.Exists(gameExe)
            || gameExe.Contains("win-amd64-debug", StringComparison.OrdinalIgnoreCase)
            || gameExe.Contains(Path.DirectorySeparatorChar + "debug" + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        if (weakPath)
            _settings.GameExePath = Paths.FindGameExe(_projectRoot);
    }

    /// <summary>
    /// Turns the game language id into a launcher locale and stores that locale's code back in
    /// UiLocale, so the saved UI language follows the game language.
    /// </summary>
    private void ApplyLocaleFromSettings()
    {
        _l = LauncherLocale.FromGameLanguageId(_settings.UserLanguage);
        _settings.UiLocale = _l.Code;
        ApplyLocale();
    }

    /// <summary>
    /// Re-labels the named controls from the current locale through the string indexer. It also
    /// calls refreshers whose text depends on the locale, such as the API hint, the audio frames
    /// label and the install status.
    /// </summary>
    private void ApplyLocale()
    {
        Title = _l["window.title"];
        TxtVersion.Text = _l["brand.sub"];
        NavHome.Content = _l["nav.home"];
        NavVideo.Content = _l["nav.video"];
        NavInput.Content = _l["nav.input"];
        NavGame.Content = _l["nav.game"];
        NavAdvanced.Content = _l["nav.advanced"];
        NavInfo.Content = _l["nav.info"];

        LblHomeQuick.Text = _l["home.quick"];
        LblHomeSub.Text = _l["home.sub"];
        LblHomeInternal.Text = _l["video.internal"];
        LblHomeOutput.Text = _l["video.output"];
        LblHomeFps.Text = _l["video.fps"];
        LblHomeVSync.Text = _l["video.vsync"];
        LblHomeFullscreen.Text = _l["home.display"];
        LblHomeHint.Text = _l["home.hint"];
        ChkHomeVSync.Content = _l["video.vsync"];
        ChkHomeFullscreen.Content = _l["video.fullscreen"];
        TxtReady.Text = _l["footer.ready"];

        LblExe.Text = _l["play.exe"];
        LblGameData.Text = _l["play.data"];
        BtnPlay.Content = _l["play.btn"];
        BtnOpenFolder.Content = _l["play.open"];
        BtnAdvOpenGame.Content = _l["play.open"];
        BtnSave.Content = _l["play.save"];

        LblGameTitle.Text = _l["game.title"];
        LblGameSub.Text = _l["game.sub"];
        LblSetupTitle.Text = _l["setup.your_game"];
        LblSetupSub.Text = _l["setup.sub"];
        LblIso.Text = _l["setup.iso"];
        BtnBrowseIso.Content = _l["setup.browse"];
        BtnExtract.Content = _l["setup.install"];
        LblInstallTo.Text = _l["setup.install_to"];
        LblXiso.Text = _l["setup.xiso"];

        LblVideoTitle.Text = _l["video.title"];
        LblVideoSub.Text = _l["video.sub"];
        LblDisplayHead.Text = _l["video.display_head"];
        LblQualityPreset.Text = _l["video.quality"];
        LblQualityHint.Text = _l["video.quality_hint"];
        LblInternalRes.Text = _l["video.internal"];
        LblOutputRes.Text = _l["video.output"];
        LblInternalHint.Text = _l["video.internal.hint"];
        LblOutputHint.Text = _l["video.output.hint"];
        LblWinW.Text = _l["video.width"];
        LblWinH.Text = _l["video.height"];
        ChkFullscreen.Content = _l["video.fullscreen"];
        ChkLetterbox.Content = _l["video.letterbox"];
        ChkDither.Content = _l["video.dither"];
        ChkPresentHdr.Content = _l["video.hdr"];
        LblPresentHdrHint.Text = _l["video.hdr_hint"];
        LblHdrNits.Text = _l["video.hdr_nits"];
        LblMonitor.Text = _l["video.monitor"];
        LblGfxApi.Text = _l["video.gfx_api"];
        LblGfxApiLabel.Text = _l["video.gfx_api"];
        RefreshGfxApiHint();
        UpdateHdrUi();
        LblVsyncSection.Text = _l["video.vsync_section"];
        ChkVSync.Content = _l["video.vsync"];
        ChkTearing.Content = _l["video.tearing"];
        ChkClockNoScale.Content = _l["video.clock"];
        LblFps.Text = _l["video.fps"];
        LblFpsHint.Text = _l["video.fps_hint"];
        LblUpscale.Text = _l["video.upscale"];
        TxtUpscaleNote.Text = _l["video.upscale_note"];
        LblFsrQuality.Text = _l["video.fsr_quality"];
        LblFsrSharp.Text = _l["video.fsr_sharp"];
        LblFsrPasses.Text = _l["video.fsr_passes"];
        LblCasSharp.Text = _l["video.cas_sharp"];

        LblAudioTitle.Text = _l["audio.title"];
        ChkMute.Content = _l["audio.mute"];
        LblAudioQueue.Text = _l["audio.queue"];
        LblAudioHint.Text = _l["audio.hint"];
        RefreshAudioFramesLabel();

        LblInputTitle.Text = _l["input.title"];
        LblInputSub.Text = _l["input.sub"];
        LblInputDeviceHead.Text = _l["input.device_head"];
        LblInputBackend.Text = _l["input.backend"];
        ChkMnk.Content = _l["input.mnk"];
        ChkMnkMouse.Content = _l["input.mnk_mouse"];
        ChkGuide.Content = _l["input.guide"];
        LblSens.Text = _l["input.sens"];
        LblMouseLookHint.Text = _l["input.mouse_look_hint"];
        LblKeybindsHead.Text = _l["input.keybinds_head"];
        LblKeybindsHint.Text = _l["input.keybinds_hint"];
        BtnResetBinds.Content = _l["input.reset_binds"];
        // The group key doubles as the locale key for the header text.
        foreach (var (groupKey, header) in _keybindGroupHeaders)
            header.Text = _l[groupKey];
        foreach (var entry in KeybindCatalog.All)
        {
            if (_keybindLabels.TryGetValue(entry.Cvar, out var label))
                label.Text = _l[entry.LabelKey];
        }

        LblLangField.Text = _l["lang.field"];
        BtnRescanLang.Content = _l["lang.rescan"];

        LblMods.Text = _l["adv.mods"];
        ChkHudMod.Content = _l["adv.hud_mod"];
        LblHudHint.Text = _l["adv.hud_hint"];
        LblAchievementsHead.Text = _l["adv.achievements_head"];
        ChkAchievements.Content = _l["adv.achievements"];
        LblAchievementsHint.Text = _l["adv.achievements_hint"];
        LblBoot.Text = _l["adv.boot"];
        ChkSkipBoot.Content = _l["adv.skip_boot"];
        LblSkipHint.Text = _l["adv.skip_hint"];

        LblAdvTitle.Text = _l["adv.title"];
        LblAdvSub.Text = _l["adv.sub"];
        LblAdvUpscaler.Text = _l["adv.upscaler"];
        BtnOpenLogs.Content = _l["adv.open_logs"];
        BtnOpenRuntime.Content = _l["adv.open_runtime"];
        BtnRefreshDll.Content = _l["adv.refresh_dll"];
        LblLogHead.Text = _l["adv.log_head"];
        LblDevHead.Text = _l["adv.dev_head"];
        LblLogLevel.Text = _l["adv.log_level"];
        ChkVerbose.Content = _l["adv.verbose"];
        ChkLogFile.Content = _l["adv.logfile"];
        LblCountry.Text = _l["adv.country"];
        LblExtra.Text = _l["adv.extra"];
        LblExtraHint.Text = _l["adv.extra_hint"];

        LblInfoTitle.Text = _l["info.title"];
        LblInfoHow.Text = _l["info.how"];
        TxtInfoHow.Text = _l["info.how_body"];
        LblInfoCredits.Text = _l["info.credits"];
        TxtInfoCredits.Text = _l["info.credits_body"];
        LblInfoLegal.Text = _l["info.legal"];
        TxtInfoLegal.Text = _l["info.legal_body"];

        // Both calls below depend on the locale: one renames the language entries, the other
        // rewrites TxtExe with the localised missing-exe suffix. Note that RefreshInstallStatus
        // also overwrites TxtInstallTo from _settings.
        RelabelLanguageCombo();
        RefreshInstallStatus();
        // Shows the active panel again. When it is HOME and the UI is ready, this also syncs the
        // quick controls.
        ShowPanel(_activePanel);
    }

    /// <summary>
    /// The slider value is truncated to an int, so 3.9 is shown as 3 frames.
    /// </summary>
    private void RefreshAudioFramesLabel() =>
        TxtAudioQ.Text = _l.Fmt("audio.frames", (int)SldAudioQ.Value);

    /// <summary>
    /// Two decimals with a multiplication sign, so 1.5 shows as "×1.50".
    /// </summary>
    private void RefreshSensLabel() =>
        TxtSens.Text = $"×{SldSens.Value:0.00}";

    /// <summary>
    /// Rebuilds the items as new objects carrying localised names, so the combo displays the new
    /// text. It keeps the selection by Id, falls back to the stored UserLanguage and then to the
    /// first item, and leaves UserLanguage itself unchanged.
    /// </summary>
    private void RelabelLanguageCombo()
    {
        if (CmbLanguage.ItemsSource is not IEnumerable<DetectedLanguage> src)
            return;
        var pickId = (CmbLanguage.SelectedItem as DetectedLanguage)?.Id ?? _settings.UserLanguage;
        var items = src.Select(l => new DetectedLanguage
        {
            Id = l.Id,
            Code = l.Code,
            StartupToken = l.StartupToken,
            DisplayName = _l.LangDisplayName(l.Id)
        }).ToList();
        // Detached during the swap. Otherwise Language_Changed would fire, call ApplyLocale, and
        // that would call this method again.
        CmbLanguage.SelectionChanged -= Language_Changed;
        CmbLanguage.ItemsSource = items;
        CmbLanguage.SelectedItem = items.FirstOrDefault(l => l.Id == pickId) ?? items.FirstOrDefault();
        CmbLanguage.SelectionChanged += Language_Changed;
        if (CmbLanguage.SelectedItem is DetectedLanguage sel)
        {
            StatusLang.Text = _l.Fmt("lang.status", sel.DisplayName);
            TxtLangHint.Text = items.Count == 1
                ? _l.Fmt("lang.hint_one", sel.DisplayName)
                : _l.Fmt("lang.hint_many", string.Join(", ", items.Select(x => x.DisplayName)));
        }
    }

    /// <summary>
    /// Copies the model into the controls. Some values are normalised on the way and also written
    /// back into _settings.
    /// </summary>
    private void LoadUiFromSettings()
    {
        TxtIso.Text = "";
        TxtInstallTo.Text = _settings.GameDataRoot;
        TxtXisoTool.Text = Paths.FindExtractXiso(_projectRoot);
        TxtExe.Text = _settings.GameExePath;
        TxtGame.Text = _settings.GameDataRoot;

        // Runs before the resolution combos are selected, so they read the migrated fields.
        _settings.MigrateResolutionFields();
        SelectCombo(CmbInternalRes, _settings.InternalResolution);
        SelectCombo(CmbOutputRes, _settings.OutputResolution);
        RefreshOutputPxLabel();

        ChkFullscreen.IsChecked = _settings.Fullscreen;
        ChkLetterbox.IsChecked = _settings.PresentLetterbox;
        ChkDither.IsChecked = _settings.PresentDither;
        ChkPresentHdr.IsChecked = _settings.PresentHdr;
        TxtHdrNits.Text = _settings.PresentHdrPaperWhiteNits.ToString("0");
        UpdateHdrUi();
        TxtMonitor.Text = _settings.Monitor.ToString();
        // D3D12 is the only supported path.
        _settings.GpuBackend = "d3d12";
        SelectCombo(CmbGfxApi, "d3d12");
        _settings.VulkanRtPath = "fsi";
        SelectCombo(CmbVulkanPath, "fsi");
        SelectCombo(CmbQualityPreset,
            string.IsNullOrWhiteSpace(_settings.QualityPreset) ? "balanced" : _settings.QualityPreset);
        RefreshGfxApiHint();
        ChkVSync.IsChecked = _settings.VSync;
        ChkTearing.IsChecked = _settings.AllowTearing;
        ChkClockNoScale.IsChecked = _settings.ClockNoScaling;
        // Only "30" and "60" are accepted. Any other preset is derived from RefreshRate: a rate of
        // 40 gives "30" and a rate of 120 gives "60".
        var fpsPick = string.IsNullOrWhiteSpace(_settings.FpsPreset) ? "60" : _settings.FpsPreset;
        if (fpsPick != "30" && fpsPick != "60")
            fpsPick = _settings.RefreshRate <= 45 ? "30" : "60";
        SelectCombo(CmbFpsPreset, fpsPick);
        TxtRefresh.Text = fpsPick;
        SyncHomeFromVideo();
        SelectCombo(CmbPresentEffect, _settings.PresentEffect);
        SelectCombo(CmbFsrQuality, _settings.FsrQualityMode);
        // Both sharpness sliders expect values from 0 to 1. For example, a stored 1.7 shows as 1.
        SldFsrSharp.Value = Math.Clamp(_settings.FsrSharpnessReduction, 0, 1);
        TxtFsrPasses.Text = _settings.FsrMaxUpsamplingPasses.ToString();
        SldCasSharp.Value = Math.Clamp(_settings.CasAdditionalSharpness, 0, 1);
        ChkMute.IsChecked = _settings.AudioMute;
        SldAudioQ.Value = _settings.AudioMaxQFrames;

        SelectCombo(CmbInputBackend, _settings.InputBackend);
        ChkMnk.IsChecked = _settings.MnkMode;
        ChkMnkMouse.IsChecked = _settings.MnkMouse;
        ChkGuide.IsChecked = _settings.GuideButton;
        // Clamped to the slider's own range, so an out-of-range stored value cannot throw or leave
        // the slider out of step.
        SldSens.Value = Math.Clamp(_settings.MnkSensitivity, SldSens.Minimum, SldSens.Maximum);
        RefreshSensLabel();
        // A stored binding is used only if it exists and is not blank. Otherwise the catalog
        // default is used.
        foreach (var entry in KeybindCatalog.All)
        {
            if (_keybindBoxes.TryGetValue(entry.Cvar, out var box))
                box.Text = _settings.Keybinds.TryGetValue(entry.Cvar, out var v) && !string.IsNullOrWhiteSpace(v)
                    ? v
                    : entry.DefaultKeys;
        }
        ChkSkipBoot.IsChecked = _settings.SkipBootLogos;
        // The HUD mod is switched off in both the checkbox and the model on every load.
        ChkHudMod.IsChecked = false;
        _settings.HudMod = false;
        ChkAchievements.IsChecked = _settings.Achievements;

        SelectCombo(CmbLogLevel, _settings.LogLevel);
        ChkVerbose.IsChecked = _settings.VerboseLog;
        ChkLogFile.IsChecked = _settings.WriteLogFile;
        TxtCountry.Text = _settings.UserCountry.ToString();
        TxtExtra.Text = _settings.ExtraArgs;
    }

    /// <summary>
    /// Copies the controls back into the model. It parses the text fields with fallbacks and
    /// applies the derived resolution and FPS values. It does not save to disk.
    /// </summary>
    private void SaveUiToSettings()
    {
        _settings.GameDataRoot = TxtInstallTo.Text.Trim();
        var exeText = TxtExe.Text.Trim();
        // TxtExe may carry the localised missing-exe suffix added by RefreshInstallStatus. If it
        // does, the suffix and any trailing spaces are removed so they are not stored as part of
        // the path.
        var missingSuffix = _l["play.missing_exe"].Trim();
        if (missingSuffix.Length > 0 && exeText.EndsWith(missingSuffix, StringComparison.Ordinal))
            exeText = exeText[..^missingSuffix.Length].TrimEnd();
        _settings.GameExePath = exeText;
        _settings.InternalResolution = ComboValue(CmbInternalRes);
        _settings.OutputResolution = ComboValue(CmbOutputRes);
        // Turns the chosen resolution entries into the model's derived fields. The label refresh
        // after this shows the resulting window size.
        _settings.ApplyInternalResolution();
        _settings.ApplyOutputResolution();
        RefreshOutputPxLabel();
        _settings.Fullscreen = ChkFullscreen.IsChecked == true;
        _settings.PresentLetterbox = ChkLetterbox.IsChecked == true;
        _settings.PresentDither = ChkDither.IsChecked == true;
        _settings.PresentHdr = ChkPresentHdr.IsChecked == true;
        // Parsed with the invariant culture and clamped to between 80 and 1000. "1500" becomes
        // 1000, and unparsable text becomes 200.
        _settings.PresentHdrPaperWhiteNits = double.TryParse(
                TxtHdrNits.Text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var nit)
            ? Math.Clamp(nit, 80, 1000)
            : 200;
        // Unparsable text leaves mon at 0, so that is what gets stored. The same applies to the
        // country below.
        int.TryParse(TxtMonitor.Text, out var mon);
        _settings.Monitor = mon;
        _settings.GpuBackend = ComboValue(CmbGfxApi);
        _settings.VulkanRtPath = "fsi";
        _settings.QualityPreset = ComboValue(CmbQualityPreset);
        _settings.VSync = ChkVSync.IsChecked == true;
        _settings.AllowTearing = ChkTearing.IsChecked == true;
        _settings.ClockNoScaling = ChkClockNoScale.IsChecked == true;
        _settings.FpsPreset = ComboValue(CmbFpsPreset);
        // Runs after the clock checkbox has been read. It sets ClockNoScaling to false and unticks
        // the box, so that checkbox value never survives a save.
        ApplyFpsPresetToSettings();
        _settings.PresentEffect = ComboValue(CmbPresentEffect);
        _settings.FsrQualityMode = ComboValue(CmbFsrQuality);
        _settings.FsrSharpnessReduction = SldFsrSharp.Value;
        int.TryParse(TxtFsrPasses.Text, out var passes);
        // Zero, negative or unparsable input falls back to 4 passes.
        _settings.FsrMaxUpsamplingPasses = passes > 0 ? passes : 4;
        _settings.CasAdditionalSharpness = SldCasSharp.Value;
        _settings.AudioMute = ChkMute.IsChecked == true;
        _settings.AudioMaxQFrames = (int)SldAudioQ.Value;
        _settings.InputBackend = ComboValue(CmbInputBackend);
        _settings.MnkMode = ChkMnk.IsChecked == true;
        _settings.MnkMouse = ChkMnkMouse.IsChecked == true;
        _settings.GuideButton = ChkGuide.IsChecked == true;
        _settings.MnkSensitivity = SldSens.Value;
        // Rebuilt from scratch each time. Blank boxes are left out, so a later load shows the
        // catalog default for them.
        _settings.Keybinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in KeybindCatalog.All)
        {
            if (_keybindBoxes.TryGetValue(entry.Cvar, out var box))
            {
                var v = box.Text.Trim();
                if (v.Length > 0)
                    _settings.Keybinds[entry.Cvar] = v;
            }
        }
        // Changed only when an item is selected, so with no detected languages the stored id is
        // kept.
        if (CmbLanguage.SelectedItem is DetectedLanguage sel)
            _settings.UserLanguage = sel.Id;
        _settings.SkipBootLogos = ChkSkipBoot.IsChecked == true;
        _settings.HudMod = false;
        _settings.Achievements = ChkAchievements.IsChecked == true;
        _settings.HudDemo = false;
        _settings.LogLevel = ComboValue(CmbLogLevel);
        _settings.VerboseLog = ChkVerbose.IsChecked == true;
        _settings.WriteLogFile = ChkLogFile.IsChecked == true;
        int.TryParse(TxtCountry.Text, out var country);
        _settings.UserCountry = country;
        _settings.ExtraArgs = TxtExtra.Text.Trim();
        _settings.GpuPlugin = "xenos";
        _settings.UiLocale = _l.Code;
    }

    /// <summary>
    /// "30" gives a rate of 30, and anything else gives 60. The preset string is then recomputed
    /// from the rate, so the model always holds "30" or "60". The clock option is always switched
    /// off here.
    /// </summary>
    private void ApplyFpsPresetToSettings()
    {
        var pick = ComboValue(CmbFpsPreset);
        _settings.RefreshRate = pick == "30" ? 30 : 60;
        _settings.FpsPreset = _settings.RefreshRate <= 45 ? "30" : "60";
        _settings.ClockNoScaling = false;
        ChkClockNoScale.IsChecked = false;
    }

    /// <summary>
    /// Writes into the model immediately. It skips the home sync when the change came from the HOME
    /// combo, which is already showing the value.
    /// </summary>
    private void InternalRes_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady) return;
        _settings.InternalResolution = ComboValue(CmbInternalRes);
        _settings.ApplyInternalResolution();
        if (!_mirroringHome) SyncHomeFromVideo();
    }

    private void OutputRes_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady) return;
        _settings.OutputResolution = ComboValue(CmbOutputRes);
        _settings.ApplyOutputResolution();
        RefreshOutputPxLabel();
        if (!_mirroringHome) SyncHomeFromVideo();
    }

    /// <summary>
    /// Shows WindowWidth and WindowHeight as the resolution methods left them, both in the editable
    /// boxes and in the combined label.
    /// </summary>
    private void RefreshOutputPxLabel()
    {
        TxtWinW.Text = _settings.WindowWidth.ToString();
        TxtWinH.Text = _settings.WindowHeight.ToString();
        TxtOutputPx.Text = $"{_settings.WindowWidth} × {_settings.WindowHeight}";
    }

    private void FpsPreset_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady) return;
        ApplyFpsPresetToSettings();
        if (!_mirroringHome) SyncHomeFromVideo();
    }


    /// <summary>
    /// The custom-FPS panel is always hidden, because only the 30 and 60 presets are offered.
    /// </summary>
    private void UpdateFpsUi() => PanelCustomFps.Visibility = Visibility.Collapsed;

    /// <summary>
    /// The effect name is compared in lower case. fsr, fsr2 and fsr3 show both the FSR and CAS
    /// panels, "cas" shows only CAS, and anything else hides both.
    /// </summary>
    private void UpdateUpscaleUi()
    {
        var eff = ComboValue(CmbPresentEffect).ToLowerInvariant();
        var isFsr = eff is "fsr" or "fsr2" or "fsr3";
        var isCas = eff == "cas" || isFsr;
        PanelFsr.Visibility = isFsr ? Visibility.Visible : Visibility.Collapsed;
        PanelCas.Visibility = isCas ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateHdrUi()
    {
        PanelHdrNits.Visibility = ChkPresentHdr.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void PresentEffect_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady) return;
        UpdateUpscaleUi();
    }

    /// <summary>
    /// Applies the preset to the model, then pushes the dependent values into their controls.
    /// </summary>
    private void QualityPreset_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady) return;
        _settings.ApplyQualityPreset(ComboValue(CmbQualityPreset));
        // Suppresses the selection handlers that SelectCombo triggers, so they do not write combo
        // values back over the preset's values. The finally block restores the flag even if an
        // update throws.
        _uiReady = false;
        try
        {
            SelectCombo(CmbInternalRes, _settings.InternalResolution);
            SelectCombo(CmbOutputRes, _settings.OutputResolution);
            SelectCombo(CmbPresentEffect, _settings.PresentEffect);
            SelectCombo(CmbFsrQuality, _settings.FsrQualityMode);
            SldFsrSharp.Value = Math.Clamp(_settings.FsrSharpnessReduction, 0, 1);
            SldCasSharp.Value = Math.Clamp(_settings.CasAdditionalSharpness, 0, 1);
            // Called explicitly because OutputRes_Changed, which would normally refresh this
            // label, returned early.
            RefreshOutputPxLabel();
            UpdateUpscaleUi();
            SyncHomeFromVideo();
        }
        finally
        {
            _uiReady = true;
        }
    }

    private void GfxApi_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady) return;
        RefreshGfxApiHint();
    }

    /// <summary>
    /// Only the value "vulkan", in any case, gets the Vulkan hint. Every other API shows the
    /// general hint.
    /// </summary>
    private void RefreshGfxApiHint()
    {
        var id = ComboValue(CmbGfxApi).ToLowerInvariant();
        LblGfxApiHint.Text = id == "vulkan"
            ? _l["video.gfx_api_hint_vulkan"]
            : _l["video.gfx_api_hint"];
    }

    /// <summary>
    /// Stores the chosen id, relabels the window and saves the model to disk at once. Only the
    /// language and locale fields change, so other edits not yet copied from the controls are not
    /// included in this save.
    /// </summary>
    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady) return;
        if (CmbLanguage.SelectedItem is not DetectedLanguage sel) return;
        _settings.UserLanguage = sel.Id;
        // Kept and restored because ApplyLocale rewrites TxtInstallTo from _settings through
        // RefreshInstallStatus, which would drop an unsaved edit.
        var installTo = TxtInstallTo.Text;
        ApplyLocaleFromSettings();
        TxtInstallTo.Text = installTo;
        _settings.Save();
    }

    /// <summary>
    /// Rewrites the status line and the path boxes from the model, appends the missing-exe suffix
    /// to the exe box when the file is absent, and then updates the Play button.
    /// </summary>
    private void RefreshInstallStatus()
    {
        var ready = IsGameDataReady();
        var exeOk = File.Exists(_settings.GameExePath);
        StatusInstall.Text = ready ? _l["status.ready"] : _l["status.no_dump"];
        StatusInstall.Foreground = ready
            ? (System.Windows.Media.Brush)FindResource("Bone")
            : (System.Windows.Media.Brush)FindResource("Rust");
        TxtExe.Text = _settings.GameExePath + (exeOk ? "" : _l["play.missing_exe"]);
        TxtGame.Text = _settings.GameDataRoot;
        TxtInstallTo.Text = _settings.GameDataRoot;
        UpdatePlayEnabled();
    }

    /// <summary>
    /// Requires the root folder and Default.xex. After that it accepts SAW2GAME\CookedXenon, or any
    /// direct subfolder holding CookedXenon or CookedXbox360. As a last resort it accepts any *.xxx
    /// file at any depth below the root. Take(1) stops the search at the first match.
    /// </summary>
    private bool IsGameDataReady()
    {
        var root = _settings.GameDataRoot;
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return false;
        if (!File.Exists(Path.Combine(root, "Default.xex")))
            return false;
        if (Directory.Exists(Path.Combine(root, "SAW2GAME", "CookedXenon")))
            return true;
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            if (Directory.Exists(Path.Combine(dir, "CookedXenon"))
                || Directory.Exists(Path.Combine(dir, "CookedXbox360")))
                return true;
        }

        return Directory.EnumerateFiles(root, "*.xxx", SearchOption.AllDirectories).Take(1).Any();
    }

    /// <summary>
    /// When launching is blocked, the missing exe is reported ahead of missing data. When it is
    /// possible, the message is cleared only if it is one of those two notices, so messages such as
    /// "launched" or "saved" stay.
    /// </summary>
    private void UpdatePlayEnabled()
    {
        var ok = IsGameDataReady() && File.Exists(_settings.GameExePath);
        BtnPlay.IsEnabled = ok;
        BtnPlay.Opacity = ok ? 1 : 0.45;
        if (!ok)
        {
            if (!File.Exists(_settings.GameExePath))
                TxtPlayMsg.Text = _l["play.need_exe"];
            else if (!IsGameDataReady())
                TxtPlayMsg.Text = _l["play.need_setup"];
        }
        else if (TxtPlayMsg.Text == _l["play.need_exe"] || TxtPlayMsg.Text == _l["play.need_setup"])
        {
            TxtPlayMsg.Text = "";
        }
    }

    /// <summary>
    /// Detects the languages present in the data folder. It selects either the OS preference or the
    /// stored id, falling back to the first entry, and writes the selected id back to UserLanguage.
    /// With nothing detected, the selection is null and UserLanguage and the status texts stay as
    /// they were.
    /// </summary>
    private void RescanLanguages(bool preferOs)
    {
        var detected = LanguageCatalog.DetectFromGameRoot(_settings.GameDataRoot);
        var pick = preferOs ? LanguageCatalog.PreferForOs(detected) : _settings.UserLanguage;
        var items = detected.Select(l => new DetectedLanguage
        {
            Id = l.Id,
            Code = l.Code,
            StartupToken = l.StartupToken,
            DisplayName = _l.LangDisplayName(l.Id)
        }).ToList();
        var selected = items.FirstOrDefault(l => l.Id == pick) ?? items.FirstOrDefault();
        CmbLanguage.SelectionChanged -= Language_Changed;
        CmbLanguage.ItemsSource = items;
        CmbLanguage.SelectedItem = selected;
        CmbLanguage.SelectionChanged += Language_Changed;
        if (selected != null)
        {
            _settings.UserLanguage = selected.Id;
            StatusLang.Text = _l.Fmt("lang.status", selected.DisplayName);
            TxtLangHint.Text = items.Count == 1
                ? _l.Fmt("lang.hint_one", selected.DisplayName)
                : _l.Fmt("lang.hint_many", string.Join(", ", items.Select(x => x.DisplayName)));
        }
    }

    /// <summary>
    /// Shows only the named panel and sets Tag to "active" on the matching nav button and to null
    /// on the others. The home sync runs only once construction is complete.
    /// </summary>
    private void ShowPanel(string name)
    {
        _activePanel = name;
        foreach (var (key, panel) in _panels)
            panel.Visibility = key == name ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (key, btn) in _nav)
            btn.Tag = key == name ? "active" : null;

        if (name == "HOME" && _uiReady)
            SyncHomeFromVideo();
    }

    /// <summary>
    /// Finds the panel key by the button's identity rather than by its text, because the text
    /// changes with the locale.
    /// </summary>
    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        foreach (var (key, b) in _nav)
        {
            if (ReferenceEquals(b, btn))
            {
                ShowPanel(key);
                return;
            }
        }
    }

    /// <summary>
    /// Only fills in the ISO path. Nothing is installed until Install_Click runs.
    /// </summary>
    private void BrowseIso_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = _l["setup.filter"],
            Title = _l["setup.iso_dialog"]
        };
        if (dlg.ShowDialog() == true)
            TxtIso.Text = dlg.FileName;
    }

    /// <summary>
    /// An async void handler, so every exception has to be caught here. It checks that the ISO and
    /// the extraction tool exist before starting.
    /// </summary>
    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        var iso = TxtIso.Text.Trim();
        var dest = TxtInstallTo.Text.Trim();
        var xiso = TxtXisoTool.Text.Trim();
        if (string.IsNullOrWhiteSpace(iso) || !File.Exists(iso))
        {
            TxtInstallStatus.Text = _l["setup.need_iso"];
            return;
        }
        if (string.IsNullOrWhiteSpace(xiso) || !File.Exists(xiso))
        {
            TxtInstallStatus.Text = _l["setup.need_xiso"];
            return;
        }

        _installCts?.Cancel();
        _installCts = new CancellationTokenSource();
        InstallProgress.Value = 0;
        TxtInstallStatus.Text = _l["setup.starting"];
        // The Progress object is created on the UI thread, so its callback runs there and can
        // update controls. A negative fraction leaves the bar as it is. The phase is turned into
        // the locale key "setup.phase." followed by the phase name.
        var progress = new Progress<IsoInstallProgress>(p =>
        {
            if (p.Fraction >= 0)
                InstallProgress.Value = p.Fraction;
            var phaseText = _l["setup.phase." + p.Phase];
            TxtInstallStatus.Text = string.IsNullOrWhiteSpace(p.Detail) ? phaseText : $"{phaseText} {p.Detail}";
        });
        try
        {
            var installer = new IsoInstaller();
            await installer.InstallAsync(iso, dest, xiso, progress, _installCts.Token);
            // The order matters. The model gets the new root first, so the status refresh writes
            // dest into TxtInstallTo and the language scan reads the new folder. SaveUiToSettings
            // then reads that box back before the model is saved.
            _settings.GameDataRoot = dest;
            RefreshInstallStatus();
            RescanLanguages(preferOs: true);
            ApplyLocaleFromSettings();
            SaveUiToSettings();
            _settings.Save();
            TxtInstallStatus.Text = _l["setup.done"];
            ShowPanel("GAME");
        }
        catch (OperationCanceledException)
        {
            TxtInstallStatus.Text = _l["setup.cancelled"];
        }
        catch (Exception ex)
        {
            TxtInstallStatus.Text = _l.Fmt("setup.failed", ex.Message);
            MessageBox.Show(ex.Message, _l["setup.failed_title"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Saves the controls first so the combo's current choice becomes UserLanguage. The rescan can
    /// then keep that choice, because preferOs is false.
    /// </summary>
    private void RescanLang_Click(object sender, RoutedEventArgs e)
    {
        SaveUiToSettings();
        RescanLanguages(preferOs: false);
        ApplyLocaleFromSettings();
    }

    /// <summary>
    /// Saves and refreshes first, so BtnPlay.IsEnabled reflects the current paths. A blocked launch
    /// shows the reason UpdatePlayEnabled wrote, or the setup notice if no reason was written. Any
    /// failure from GameProcess.Start is reported in the same way.
    /// </summary>
    private void Play_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveUiToSettings();
            _settings.Save();
            RefreshInstallStatus();
            if (!BtnPlay.IsEnabled)
            {
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(TxtPlayMsg.Text) ? _l["play.need_setup"] : TxtPlayMsg.Text,
                    _l["play.cannot"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            GameProcess.Start(_settings);
            TxtPlayMsg.Text = _l["play.launched"];
        }
        catch (Exception ex)
        {
            TxtPlayMsg.Text = ex.Message;
            MessageBox.Show(ex.Message, _l["play.cannot"], MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Shows the settings file path in the message line after saving.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        SaveUiToSettings();
        _settings.Save();
        TxtPlayMsg.Text = _l.Fmt("play.saved", LauncherSettings.DefaultPath());
    }

    /// <summary>
    /// Opens the data folder in the shell. A missing folder only shows a message box.
    /// </summary>
    private void OpenGameFolder_Click(object sender, RoutedEventArgs e)
    {
        var path = _settings.GameDataRoot;
        if (!Directory.Exists(path))
        {
            MessageBox.Show(_l["play.missing_folder"], _l["play.missing_folder_title"]);
            return;
        }
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    /// <summary>
    /// The logs folder is saw2 under the user's Documents folder. It is created if missing so the
    /// shell always has something to open.
    /// </summary>
    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        var docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "saw2");
        Directory.CreateDirectory(docs);
        Process.Start(new ProcessStartInfo { FileName = docs, UseShellExecute = true });
    }

    /// <summary>
    /// Uses the exe's folder. If there is no exe path or that folder is missing, it falls back to
    /// the relwithdebinfo build output under the project root.
    /// </summary>
    private void OpenRuntime_Click(object sender, RoutedEventArgs e)
    {
        var exe = _settings.GameExePath;
        var dir = !string.IsNullOrWhiteSpace(exe) ? Path.GetDirectoryName(exe) : null;
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            dir = Path.Combine(_projectRoot, "out", "build", "win-amd64-relwithdebinfo");
        if (!Directory.Exists(dir))
        {
            MessageBox.Show(_l["play.missing_folder"], _l["play.missing_folder_title"]);
            return;
        }
        Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
    }

    private void RefreshUpscaler_Click(object sender, RoutedEventArgs e) => RefreshUpscalerStatus();

    /// <summary>
    /// The folder is taken from the exe only when the exe file exists. Otherwise the same
    /// build-output fallback is used. The folder is then passed to UpscalerStatus.Describe.
    /// </summary>
    private void RefreshUpscalerStatus()
    {
        var exe = _settings.GameExePath;
        var dir = !string.IsNullOrWhiteSpace(exe) && File.Exists(exe)
            ? Path.GetDirectoryName(exe)
            : Path.Combine(_projectRoot, "out", "build", "win-amd64-relwithdebinfo");
        TxtUpscalerStatus.Text = UpscalerStatus.Describe(dir);
    }

    /// <summary>
    /// Copies the VIDEO values into the HOME quick controls. The flag makes the Home*_Changed
    /// handlers that these assignments trigger return at once. With fallbackFirst false, a value
    /// missing from a home combo leaves that combo's current selection unchanged.
    /// </summary>
    private void SyncHomeFromVideo()
    {
        _mirroringHome = true;
        try
        {
            SelectCombo(CmbHomeInternal, ComboValue(CmbInternalRes), fallbackFirst: false);
            SelectCombo(CmbHomeOutput, ComboValue(CmbOutputRes), fallbackFirst: false);
            SelectCombo(CmbHomeFps, ComboValue(CmbFpsPreset), fallbackFirst: false);
            ChkHomeVSync.IsChecked = ChkVSync.IsChecked == true;
            ChkHomeFullscreen.IsChecked = ChkFullscreen.IsChecked == true;
        }
        finally
        {
            _mirroringHome = false;
        }
    }

    /// <summary>
    /// Forwards the HOME choice to the VIDEO combo while the flag is set. InternalRes_Changed still
    /// fires and updates the model but skips the sync back. The model is then updated again here
    /// from the VIDEO combo's value.
    /// </summary>
    private void HomeInternal_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady || _mirroringHome) return;
        _mirroringHome = true;
        try
        {
            SelectCombo(CmbInternalRes, ComboValue(CmbHomeInternal), fallbackFirst: false);
            _settings.InternalResolution = ComboValue(CmbInternalRes);
            _settings.ApplyInternalResolution();
        }
        finally
        {
            _mirroringHome = false;
        }
    }

    private void HomeOutput_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady || _mirroringHome) return;
        _mirroringHome = true;
        try
        {
            SelectCombo(CmbOutputRes, ComboValue(CmbHomeOutput), fallbackFirst: false);
            _settings.OutputResolution = ComboValue(CmbOutputRes);
            _settings.ApplyOutputResolution();
            RefreshOutputPxLabel();
        }
        finally
        {
            _mirroringHome = false;
        }
    }

    /// <summary>
    /// FpsPreset_Changed also applies the preset when CmbFpsPreset changes. Applying it again here
    /// gives the same result, and it also covers the case where the selection did not change.
    /// </summary>
    private void HomeFps_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady || _mirroringHome) return;
        _mirroringHome = true;
        try
        {
            SelectCombo(CmbFpsPreset, ComboValue(CmbHomeFps), fallbackFirst: false);
            ApplyFpsPresetToSettings();
        }
        finally
        {
            _mirroringHome = false;
        }
    }

    /// <summary>
    /// Only the VIDEO checkbox changes. The model's VSync flag is updated when SaveUiToSettings
    /// next runs. The flag stops VideoVSync_Changed from copying the value back.
    /// </summary>
    private void HomeVSync_Changed(object sender, RoutedEventArgs e)
    {
        if (!_uiReady || _mirroringHome) return;
        _mirroringHome = true;
        try { ChkVSync.IsChecked = ChkHomeVSync.IsChecked == true; }
        finally { _mirroringHome = false; }
    }

    private void HomeFullscreen_Changed(object sender, RoutedEventArgs e)
    {
        if (!_uiReady || _mirroringHome) return;
        _mirroringHome = true;
        try { ChkFullscreen.IsChecked = ChkHomeFullscreen.IsChecked == true; }
        finally { _mirroringHome = false; }
    }

    /// <summary>
    /// The guard skips changes that come from the HOME checkbox. Other changes are copied to HOME.
    /// </summary>
    private void VideoVSync_Changed(object sender, RoutedEventArgs e)
    {
        if (!_uiReady || _mirroringHome) return;
        SyncHomeFromVideo();
    }

    private void VideoFullscreen_Changed(object sender, RoutedEventArgs e)
    {
        if (!_uiReady || _mirroringHome) return;
        SyncHomeFromVideo();
    }

    /// <summary>
    /// A ComboBoxItem matches when its Tag or Content equals the value, ignoring case, so
    /// "BALANCED" selects an item tagged "balanced". Any other item matches by ToString. If nothing
    /// matches, the first item is selected when fallbackFirst is set and the list is not empty.
    /// Otherwise the selection stays as it is.
    /// </summary>
    private static void SelectCombo(ComboBox box, string value, bool fallbackFirst = true)
    {
        foreach (var item in box.Items)
        {
            if (item is ComboBoxItem cbi)
            {
                var tag = cbi.Tag?.ToString() ?? "";
                var label = cbi.Content?.ToString() ?? "";
                if (!string.Equals(tag, value, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(label, value, StringComparison.OrdinalIgnoreCase))
                    continue;
                box.SelectedItem = item;
                return;
            }
            if (string.Equals(item?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        }
        if (fallbackFirst && box.Items.Count > 0)
            box.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns a ComboBoxItem's Tag when it is a non-empty string, or else its Content. Plain
    /// strings are returned as they are, and a language item returns its display name. With no
    /// selection, the box's Text is returned, or "" if it is null.
    /// </summary>
    private static string ComboValue(ComboBox box)
    {
        return box.SelectedItem switch
        {
            ComboBoxItem cbi => cbi.Tag is string tag && tag.Length > 0
                ? tag
                : cbi.Content?.ToString() ?? "",
            string s => s,
            DetectedLanguage lang => lang.DisplayName,
            _ => box.Text ?? ""
        };
    }
}
