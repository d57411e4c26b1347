/*
 * Slides a top-anchored input overlay in and out of view. It appears when the cursor rests in a
 * thin strip at the top centre of the primary screen or when a global push-to-talk hotkey arrives,
 * and it hides on Escape, on mouse leave or after a delayed deactivation. The two flags _isShowing
 * and _isAnimating gate both AnimateShow and AnimateHide, so a new slide cannot start while one is
 * still running. _cachedHeight carries the last measured height between them, so each slide starts
 * or ends fully above the screen. The view model is the DataContext and owns input, history,
 * recording and requests; this class forwards keys, drops and hotkeys to its commands and watches
 * its property changes to refocus the input and drive a bar equalizer from the audio level.
 * Overlay size, opacity, UI mode and hide delay are read from settings each time they are used,
 * but the hotkey string is read only when RegisterVoiceHotkey runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selrilix.App.ViewModels;
using Selrilix.Core;
using Selrilix.Core.Services;

namespace Selrilix.App.Views
{
    public partial class OverlayWindow : Window
    {
        private readonly OverlayViewModel _viewModel;
        private readonly IHotkeyService _hotkeyService;
        private readonly IActiveWindowService _activeWindowService;
        private readonly ISettingsService _settingsService;

        /// <summary>
        /// True from the start of either slide until its Completed handler runs; while it is set,
        /// edge ticks, deactivation and mouse leave do nothing.
        /// </summary>
        private bool _isAnimating;
        /// <summary>
        /// Set as soon as a show begins and cleared only after the hide animation has hidden the
        /// window, so it also stays true for the whole slide-out.
        /// </summary>
        private bool _isShowing;
        /// <summary>
        /// Last known ActualHeight, kept because the window reports no height while hidden; both
        /// slides use it to place the window just beyond the top edge.
        /// </summary>
        private double _cachedHeight;
        /// <summary>
        /// Replaced on every deactivation, so only the most recent loss of focus can trigger a
        /// hide.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _hideDelayTimer;

        // 顶部边缘唤起计时器
        private readonly System.Windows.Threading.DispatcherTimer _mouseEdgeTimer;
        /// <summary>
        /// The cursor must be within rows 0 to 2 of the screen, compared in raw pixels.
        /// </summary>
        private const int EdgeZoneHeight = 2; // 触发区域高度（像素）
        private const int EdgeZoneHalfWidth = 150; // 触发区域半宽（像素），中心±150px

        #region 语音快捷键
        [SuppressMessage("Style", "CA1060", Justification = "P/Invoke declaration")]
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private const int WM_HOTKEY = 0x0312;
        private const int VOICE_HOTKEY_ID = 9001;
        /// <summary>
        /// Native handle of this window, known only once OnLoaded has run; the hotkey is registered
        /// against it and WM_HOTKEY arrives through its hook.
        /// </summary>
        private IntPtr _hwnd;
        private bool _hotkeyRegistered;

        [SuppressMessage("Maintainability", "CA1051", Justification = "P/Invoke struct")]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        #endregion
        #region 动态波纹频谱动画相关
        /// <summary>
        /// Advances by 0.3 on each audio-level update, which makes the sine pattern across the bars
        /// drift sideways.
        /// </summary>
        private double _wavePhase = 0;
        private readonly Random _eqRandom = new();
        /// <summary>
        /// Filled once by CreateEqualizerBars, in the same order as the children of EqualizerPanel,
        /// so the index of a bar equals its position on screen.
        /// </summary>
        private readonly List<Border> _eqBars = new();
        private const int BarCount = 16;
        #endregion

        public OverlayWindow(OverlayViewModel viewModel, IHotkeyService hotkeyService, IActiveWindowService activeWindowService, ISettingsService settingsService)
        {
            InitializeComponent();

            _viewModel = viewModel;
            _hotkeyService = hotkeyService;
            _activeWindowService = activeWindowService;
            _settingsService = settingsService;

            DataContext = _viewModel;
            // The view model may raise this event from any thread; the handler reposts its work to
            // this window's dispatcher.
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            Loaded += OnLoaded;

            // 初始化顶部边缘检测计时器
            _mouseEdgeTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            // Polls every 100 ms for the whole life of the window and is stopped only in OnClosed.
            _mouseEdgeTimer.Tick += OnMouseEdgeTimerTick;
            _mouseEdgeTimer.Start();
        }

        /// <summary>
        /// 加载时定位窗口并隐藏
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Width comes from the XAML here, because settings are applied only later, in
            // AnimateShow.
            PositionWindow();
            CreateEqualizerBars();

            // Forces a measure and arrange pass so that ActualHeight is real before it is cached
            // and the window is hidden.
            UpdateLayout();
            _cachedHeight = ActualHeight > 0 ? ActualHeight : Height;
            // The overlay starts hidden; only AnimateShow brings it back.
            Hide();

            // 注册语音快捷键钩子
            HwndSource? source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            // The hook and the hotkey both need the native handle, which exists by the time Loaded
            // fires.
            if (source != null)
            {
                _hwnd = source.Handle;
                source.AddHook(WndProc);
                RegisterVoiceHotkey();
            }
        }

        #region 语音快捷键

        /// <summary>
        /// 注册语音输入快捷键
        /// </summary>
        private void RegisterVoiceHotkey()
        {
            // Clears any earlier registration so that calling this again does not leave a stale
            // binding behind.
            UnregisterVoiceHotkey(); // 先解注
            string hotkey = _settingsService.Current.VoicePushToTalkHotkey;
            if (string.IsNullOrEmpty(hotkey)) return;

            // With text such as "Ctrl+Alt" and no ordinary key, vk stays 0 and no hotkey is
            // registered.
            ParseHotkey(hotkey, out uint modifiers, out uint vk);
            if (vk != 0)
            {
                // The result is stored so that UnregisterVoiceHotkey only releases a hotkey that
                // was actually registered, for example when another application already holds the
                // same combination.
                _hotkeyRegistered = RegisterHotKey(_hwnd, VOICE_HOTKEY_ID, modifiers, vk);
            }
        }

        private void UnregisterVoiceHotkey()
        {
            if (_hotkeyRegistered && _hwnd != IntPtr.Zero)
            {
                UnregisterHotKey(_hwnd, VOICE_HOTKEY_ID);
                _hotkeyRegistered = false;
            }
        }

        /// <summary>
        /// Turns text such as "Ctrl+Shift+Space" into the RegisterHotKey modifier flags
        /// (MOD_CONTROL 0x2 | MOD_SHIFT 0x4 = 0x6) and the virtual key of Key.Space. Case and
        /// spaces around the parts are ignored, unknown parts are skipped, and if several ordinary
        /// keys are present the last one that parses wins.
        /// </summary>
        private static void ParseHotkey(string hotkey, out uint modifiers, out uint vk)
        {
            modifiers = 0;
            vk = 0;
            foreach (string part in hotkey.Split('+'))
            {
                string key = part.Trim();
                switch (key.ToUpperInvariant())
                {
                    case "ALT": modifiers |= 0x0001; break;
                    case "CTRL" or "CONTROL": modifiers |= 0x0002; break;
                    case "SHIFT": modifiers |= 0x0004; break;
                    default:
                        // Key names are matched case-insensitively against the WPF Key enum and
                        // then converted to a Win32 virtual-key code.
                        if (Enum.TryParse<Key>(key, true, out Key k))
                            vk = (uint)KeyInterop.VirtualKeyFromKey(k);
                        break;
                }
            }
        }
        #endregion
        /// <summary>
        /// WndProc 钩子：处理语音快捷键 WM_HOTKEY
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_HOTKEY carries the registered id in wParam, which is how the push-to-talk hotkey
            // is told apart from other hotkeys.
            if (msg == WM_HOTKEY && wParam.ToInt32() == VOICE_HOTKEY_ID)
            {
                // When voice input is off, handled stays false, so the message is left to other
                // handlers.
                if (!_settingsService.Current.EnableVoiceInput) return IntPtr.Zero;

                // 窗口模式：先切换模式再触发录音（切换后 View 变为 WindowView）
                if (_settingsService.Current.PreferredUiMode == "window")
                {
                    // 先切换模式 → 等 View 切换完成后再触发录音
                    _viewModel.SwitchModeCallback?.Invoke("window");
                    // Posting at Loaded priority lets the newly switched view finish layout before
                    // recording starts, so the toggle reaches the window view rather than the
                    // overlay.
                    Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                    {
                        _viewModel.ToggleRecordingCommand.Execute(null);
                    });
                    handled = true;
                    return IntPtr.Zero;
                }

                // 浮窗模式：按快捷键直接打开浮窗 & 切换录音
                if (!_isShowing)
                    AnimateShow();
                // The same hotkey starts and stops recording; the overlay is shown first only if
                // it is not already visible.
                _viewModel.ToggleRecordingCommand.Execute(null);
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// 定位窗口：水平居中，顶部贴屏幕
        /// </summary>
        private void PositionWindow()
        {
            // Horizontal centring uses the work area width; the vertical position is a fixed
            // margin from the top.
            Rect screen = SystemParameters.WorkArea;
            Left = (screen.Width - Width) / 2;
            Top = Constants.OverlayTopMargin; // 固定在屏幕最上方
        }

        /// <summary>
        /// 边缘检测：鼠标移至屏幕顶部中央自动唤起
        /// </summary>
        private void OnMouseEdgeTimerTick(object? sender, EventArgs e)
        {
            // Skipping ticks while the overlay is visible or sliding keeps the cursor staying in
            // the strip from restarting a show.
            if (_isShowing || _isAnimating) return;

            // 窗口模式下禁用边缘唤起
            if (_settingsService.Current.PreferredUiMode == "window")
                return;

            if (GetCursorPos(out POINT cursorPos))
            {
                // The edge zone uses the primary screen's centre in raw cursor pixels;
                // PrimaryScreenWidth is in device-independent units, so it is scaled to pixels.
                double screenCenterX = System.Windows.SystemParameters.PrimaryScreenWidth
                    * System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX / 2;

                // 鼠标在屏幕最顶端 & 在中心±150px 范围内
                bool inEdgeZone = cursorPos.Y <= EdgeZoneHeight &&
                                   cursorPos.X >= screenCenterX - EdgeZoneHalfWidth &&
                                   cursorPos.X <= screenCenterX + EdgeZoneHalfWidth;

                // For example, with a width of 1920 device-independent units at 125% scaling, the
                // centre is at 1200 px, so X must lie between 1050 and 1350 and Y must be 2 or
                // less.
                if (inEdgeZone)
                {
                    AnimateShow();
                }
            }
        }

        /// <summary>
        /// 动画显示浮窗（从顶部滑出）
        /// </summary>
        public void AnimateShow()
        {
            // Repeated triggers from the edge timer, the hotkey or external callers are ignored
            // until the current state settles.
            if (_isAnimating || _isShowing) return;
            _isAnimating = true;
            _isShowing = true;

            try
            {
                // 捕获后台活动窗口内容
                if (_settingsService.Current.EnableActiveWindowContext && _activeWindowService != null)
                {
                    // 浮窗模式：不排除自身（默认传 null，由 CaptureContext 内部排除）
                    _viewModel.CurrentWindowContext = _activeWindowService.CaptureContext(null);
                }

                // 只有在没有正在进行的请求时才调用 Reset()，避免清除 IsLoading 状态导致输入框被禁用
                if (!_viewModel.IsLoading && !_viewModel.IsExecutingTool)
                    _viewModel.Reset();

                // 读取浮窗设置并应用
                var settings = _settingsService.Current;
                // A value outside 400–900 leaves the current Width unchanged, and the same applies
                // to opacity (0.3–1.0) and font size (12–24); bad settings therefore fall back to
                // whatever the window already has.
                if (settings.OverlayWidth >= 400 && settings.OverlayWidth <= 900)
                    Width = settings.OverlayWidth;
                if (settings.OverlayOpacity >= 0.3 && settings.OverlayOpacity <= 1.0)
                    Opacity = settings.OverlayOpacity;
                if (settings.OverlayFontSize >= 12 && settings.OverlayFontSize <= 24)
                    InputBox.FontSize = settings.OverlayFontSize;

                // Called again after the width may have changed, so the window stays horizontally
                // centred.
                PositionWindow();

                double startHeight = _cachedHeight > 0 ? _cachedHeight : Height;
                // The window is moved out of sight before Show, so it never flashes at its final
                // position before the slide starts. For example, a cached height of 300 places it
                // at -320.
                SlideTransform.Y = -startHeight - 20;
                Show();

                // 使用 P/Invoke 强制激活窗口到前台，让输入框获得焦点
                try
                {
                    // Activation is attempted here and again when the slide completes, so the
                    // input box gets focus even if the first attempt loses to the foreground lock.
                    ForceForegroundAndFocus();
                }
                catch { /* 激活失败不影响动画 */ }

                // Once the window is shown its real height can be read, and it replaces the
                // estimate used above.
                if (ActualHeight > 0)
                    _cachedHeight = ActualHeight;

                double targetY = Constants.OverlayTopMargin;
                double fromY = -(_cachedHeight > 0 ? _cachedHeight : Height) - 20;

                DoubleAnimation slideAnimation = new DoubleAnimation
                {
                    From = fromY,
                    To = targetY,
                    Duration = TimeSpan.FromMilliseconds(Constants.SlideDownDurationMs),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };

                // Only _isAnimating is cleared here; _isShowing was already set at the start of
                // the show.
                slideAnimation.Completed += (_, _) =>
                {
                    _isAnimating = false;
                    try
                    {
                        ForceForegroundAndFocus();
                    }
                    catch { /* 激活失败不影响流程 */ }
                };

                SlideTransform.BeginAnimation(TranslateTransform.YProperty, slideAnimation);
            }
            catch
            {
                // If anything above throws, both flags are reset so that a later show can be
                // attempted instead of the window being stuck as "showing".
                _isAnimating = false;
                _isShowing = false;
            }
        }

        /// <summary>
        /// 当前浮窗是否正在显示
        /// </summary>
        public bool IsShowing => _isShowing;

        /// <summary>
        /// 动画隐藏浮窗（滑出到顶部）
        /// </summary>
        public void AnimateHide()
        {
            // A hide is ignored while any slide is running or when the overlay is already hidden.
            if (_isAnimating || !_isShowing) return;
            _isAnimating = true;

            try
            {
                if (ActualHeight > 0)
                    _cachedHeight = ActualHeight;

                double hideHeight = _cachedHeight > 0 ? _cachedHeight : Height;

                // The slide starts from 0, not from the top margin, and ends 20 units beyond the
                // height, so the window leaves the screen completely.
                DoubleAnimation slideAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = -(hideHeight + 20),
                    Duration = TimeSpan.FromMilliseconds(Constants.SlideUpDurationMs),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };

                // _isShowing becomes false only after the window is actually hidden, so edge
                // detection cannot re-show it mid-slide.
                slideAnimation.Completed += (_, _) =>
                {
                    try
                    {
                        Hide();
                    }
                    catch { /* 安全隐藏 */ }
                    _isShowing = false;
                    _isAnimating = false;
                };

                SlideTransform.BeginAnimation(TranslateTransform.YProperty, slideAnimation);
            }
            catch
        {
            // The flags are reset on failure so that the window can still be shown again later.
            _isShowing = false;
            _isAnimating = false;
        }
    }

    /// <summary>
    /// 支持本地文件拖拽
    /// </summary>
    private async void OnDrop(object sender, DragEventArgs e)
        {
            // The drop highlight is hidden first, whether or not the drop holds files.
            DropOverlay.Visibility = Visibility.Collapsed;

            if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                await _viewModel.HandleDroppedFilesAsync(files);
                // Focus returns to the input box after the files are handed over, so the user can
                // type a prompt for them right away.
                Keyboard.Focus(InputBox);
            }

            e.Handled = true;
        }

        /// <summary>
        /// 窗口键盘事件：处理快捷键
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // This is a preview handler on the window, so these keys are seen before the input
            // box's own KeyDown handler.
            switch (e.Key)
            {
                case Key.Escape:
                {
                    // Escape works in layers: it cancels recording and hides; otherwise it stops
                    // an active request and keeps the overlay open; otherwise it just hides.
                    if (_viewModel.IsRecording)
                    {
                        _viewModel.CancelRecordingCommand.Execute(null);
                        AnimateHide();
                        e.Handled = true;
                        return;
                    }

                    // AI 回复中：Esc 停止回复
                    if (_viewModel.IsLoading || _viewModel.IsExecutingTool)
                    {
                        _viewModel.StopCurrentRequestCommand.Execute(null);
                        e.Handled = true;
                        return;
                    }

                    AnimateHide();
                    e.Handled = true;
                    return;
                }
                case Key.Enter:
                {
                    // 录音时立即提交：停止录音 → 自动提交
                    if (_viewModel.IsRecording)
                    {
                        // The submit request is recorded before recording stops, so it is already
                        // in place when the transcription finishes.
                        _viewModel.RequestSubmitAfterTranscription();
                        _viewModel.ToggleRecordingCommand.Execute(null);
                        e.Handled = true;
                        return;
                    }
                    // When not recording, Enter is left unhandled so it reaches InputBox_KeyDown
                    // and submits the typed text.
                    break;
                }
                // Matches only when Ctrl is the sole modifier, so Ctrl+Shift+H does not switch the
                // mode.
                case Key.H when Keyboard.Modifiers == ModifierKeys.Control:
                {
                    _viewModel.SwitchModeCommand.Execute(null);
                    e.Handled = true;
                    break;
                }
            }
        }

        /// <summary>
        /// TextBox KeyDown：Enter 提交
        /// </summary>
        private void InputBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                _viewModel.SubmitCommand.Execute(null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// TextBox PreviewKeyDown：上下箭头历史轮转
        /// </summary>
        private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Up leaves the text untouched when there is no earlier entry, but Down clears the box
            // when history is exhausted, so stepping past the newest entry returns to empty input.
            if (e.Key == Key.Up)
            {
                string? prev = _viewModel.GetPreviousInput();
                if (prev != null)
                {
                    _viewModel.InputText = prev;
                    // The caret is moved to the end so that editing continues after the recalled
                    // text.
                    InputBox.CaretIndex = prev.Length;
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                string? next = _viewModel.GetNextInput();
                _viewModel.InputText = next ?? "";
                InputBox.CaretIndex = _viewModel.InputText.Length;
                e.Handled = true;
            }
        }

        /// <summary>
        /// 创建波形条
        /// </summary>
        private void CreateEqualizerBars()
        {
            // Clearing both collections first keeps _eqBars and the panel children in step if this
            // runs more than once.
            _eqBars.Clear();
            EqualizerPanel.Children.Clear();
            // Falls back to a fixed blue when the resource is missing or is not a Brush.
            Brush accentBrush = FindResource("AccentColor") as Brush ?? Brushes.DodgerBlue;
            for (int i = 0; i < BarCount; i++)
            {
                Border bar = new Border
                {
                    Width = 3,
                    Height = 6,
                    Margin = new Thickness(1.5, 0, 1.5, 0),
                    CornerRadius = new CornerRadius(1.5),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = accentBrush
                };
                _eqBars.Add(bar);
                EqualizerPanel.Children.Add(bar);
            }
        }

        /// <summary>
        /// 监听 IsLoading 变化（AI 回复完成后聚焦输入框）+ 音量变化（更新波纹动画）
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // When a request finishes, focus is posted back to the input box so the user can type
            // the next prompt.
            if (e.PropertyName == nameof(_viewModel.IsLoading))
            {
                if (!_viewModel.IsLoading)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            InputBox?.Focus();
                        }
                        catch { /* 浮窗已关闭则安全忽略 */ }
                    });
                }
            }
            else if (e.PropertyName == nameof(_viewModel.AudioLevel))
            {
                // Level updates are reposted to the UI thread, because the bars are WPF elements.
                Dispatcher.BeginInvoke(() =>
                {
                    UpdateEqualizerBars(_viewModel.AudioLevel);
                });
            }
        }

        /// <summary>
        /// 根据音量更新波形条高度
        /// </summary>
        private void UpdateEqualizerBars(double level)
        {
            // 只在录音时更新波纹
            if (!_viewModel.IsRecording) return;
            // Levels are ignored outside recording, and also before the bars have been created on
            // load.
            if (_eqBars.Count == 0) return;
            _wavePhase += 0.3;
            for (int i = 0; i < _eqBars.Count; i++)
            {
                // Maps a sine wave into 0..1, offset by 0.4 radians per bar, to form a travelling
                // ripple.
                double wave = Math.Sin(_wavePhase + i * 0.4) * 0.5 + 0.5;
                // Mixes 70% audio level, 30% ripple and ±0.05 noise, clamped to 0.05–1. For
                // example, with level 0.5 and phase 0.3 the first bar gets 0.35 + 0.3·0.648 ≈ 0.54
                // plus noise.
                double height = Math.Clamp(level * 0.7 + wave * 0.3 + (_eqRandom.NextDouble() - 0.5) * 0.1, 0.05, 1.0);
                // The clamped value is mapped to 6 + h·22, giving bar heights from about 7.1 to 28
                // units; the 0.54 above becomes roughly 18.
                double targetHeight = 6 + height * 22;
                DoubleAnimation ani = new DoubleAnimation(targetHeight, TimeSpan.FromMilliseconds(80))
                {
                    EasingFunction = new QuadraticEase()
                };
                // Each new animation replaces the bar's previous one and starts from its current
                // height, so rapid updates blend smoothly.
                _eqBars[i].BeginAnimation(HeightProperty, ani);
            }
        }

        /// <summary>
        /// 回复区域点击复制（Border 包裹时触发）
        /// </summary>
        private void Response_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Nothing is copied, and the indicator stays hidden, when there is no response or when
            // the clipboard cannot be written.
            if (string.IsNullOrEmpty(_viewModel.ResponseText)) return;
            try
            {
                System.Windows.Clipboard.SetText(_viewModel.ResponseText);
            }
            catch
            {
                return;
            }
            // 淡入淡出动画：已复制提示
            DoubleAnimationUsingKeyFrames fadeAnim = new DoubleAnimationUsingKeyFrames();
            // Fades in over 100 ms, holds full opacity until 900 ms, then fades out by 1200 ms.
            fadeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100))));
            fadeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(900))));
            fadeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1200))));
            CopiedIndicator.BeginAnimation(OpacityProperty, fadeAnim);
        }

        /// <summary>
        /// 窗口失去焦点时延迟检查隐藏，防止短暂弹窗/Alt+Tab 误触发关闭
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            if (!_isShowing || _isAnimating) return;

            // 取消之前的隐藏计时器
            _hideDelayTimer?.Stop();

            // A delay of zero or less falls back to Constants.DefaultOverlayHideDelayMs.
            int delayMs = _settingsService.Current.OverlayHideDelayMs;
            _hideDelayTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(delayMs > 0 ? delayMs : Constants.DefaultOverlayHideDelayMs)
            };
            _hideDelayTimer.Tick += (_, _) =>
            {
                // One-shot: the timer stops itself and clears the field, so it fires only once.
                _hideDelayTimer?.Stop();
                _hideDelayTimer = null;
                // State is checked again when the timer fires, since the window may have been
                // hidden, reshown, activated again or become busy during the delay.
                if (!_isShowing || _isAnimating || IsActive) return;
                // 处理中的请求不关闭浮窗
                if (_viewModel.IsLoading || _viewModel.IsRecording || _viewModel.IsExecutingTool) return;
                AnimateHide();
            };
            _hideDelayTimer.Start();
        }

        /// <summary>
        /// 支持本地文件拖拽
        /// </summary>
        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // Setting Copy only for file drops makes the cursor show that other data is refused;
            // the highlight tells the user that a drop will be accepted.
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                DropOverlay.Visibility = Visibility.Visible;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// 支持本地文件拖拽
        /// </summary>
        private void OnDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                DropOverlay.Visibility = Visibility.Visible;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// 支持本地文件拖拽
        /// </summary>
        private void OnDragLeave(object sender, DragEventArgs e)
        {
            // Collapsing the highlight on leave keeps it from staying visible when a drag passes
            // over without dropping.
            DropOverlay.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }

        /// <summary>
        /// 鼠标离开窗口后检查隐藏
        /// </summary>
        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            // Unlike deactivation there is no delay here, but the overlay hides only when it has
            // already lost activation and no recording, request or tool run is in progress.
            if (_isShowing && !IsActive && !_isAnimating && !_viewModel.IsLoading && !_viewModel.IsRecording && !_viewModel.IsExecutingTool)
                AnimateHide();
        }

        /// <summary>
        /// 浮窗关闭时清理计时器和事件
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Stopping and unhooking the edge timer keeps it from firing into a closed window, and
            // removing the view model handler stops the view model from keeping this window alive.
            _mouseEdgeTimer.Stop();
            _mouseEdgeTimer.Tick -= OnMouseEdgeTimerTick;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            Loaded -= OnLoaded;
            // Releases the global hotkey registration before the window handle is destroyed.
            UnregisterVoiceHotkey();
            base.OnClosed(e);
        }

        #region P/Invoke 强制窗口激活

        /// <summary>
        /// 使用 AttachThreadInput + SetForegroundWindow 确保窗口成为前台活动窗口
        /// 即使浮窗的触发来自托盘或后台线程
        /// </summary>
        private void ForceForegroundAndFocus()
        {
            IntPtr ourHandle = new WindowInteropHelper(this).Handle;
            IntPtr currentForeground = GetForegroundWindow();
            // When the overlay is already in the foreground, only Activate and focus are needed.
            if (currentForeground != ourHandle)
            {
                // 获取前台窗口的线程ID
                uint targetThreadId = GetWindowThreadProcessId(currentForeground, out uint _);
                uint currentThreadId = GetCurrentThreadId();

                // 附加线程输入
                if (targetThreadId != currentThreadId)
                {
                    // Windows restricts SetForegroundWindow for a thread that does not own the
                    // foreground window; attaching to that thread's input shares its input state,
                    // so the call can succeed.
                    AttachThreadInput(currentThreadId, targetThreadId, true);
                    SetForegroundWindow(ourHandle);
                    BringWindowToTop(ourHandle);
                    // Detached straight away, so the two threads do not keep sharing input state.
                    AttachThreadInput(currentThreadId, targetThreadId, false);
                }
                else
                {
                    SetForegroundWindow(ourHandle);
                }
            }

            // Activate and Keyboard.Focus then move WPF's logical and keyboard focus into the
            // input box.
            Activate();
            Keyboard.Focus(InputBox);
        }

        #endregion

    }
}
