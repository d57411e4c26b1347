/*
 * Shows the active conversation of an OverlayViewModel in a movable window and keeps the chat
 * scrolled to the newest bubble. It animates an equalizer while the view model is recording and
 * turns keys, drags, drops and clicks into view-model commands. The constructor subscribes to the
 * active conversation's Bubbles collection and to view-model property changes. When
 * ActiveConversation changes, the collection subscription moves to the new conversation, and
 * _subscribedConversation records which one holds it. Closing only hides the window so the
 * instance can be shown again, and the close button and Escape hand control back to panel mode
 * through ReturnToPanel.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Selrilix.App.ViewModels;
using Selrilix.Core.Services;

namespace Selrilix.App.Views;

public partial class ChatWindow : Window
{
    /// <summary>
    /// Set as the DataContext for the XAML bindings and used for every command this window runs.
    /// </summary>
    private readonly OverlayViewModel _viewModel;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Adds a small random jitter to each bar height so the equalizer never looks perfectly
    /// regular.
    /// </summary>
    private readonly Random _eqRandom = new();
    /// <summary>
    /// Advances by 0.3 on each audio update, which moves the sine wave along the row of bars.
    /// </summary>
    private double _wavePhase;
    /// <summary>
    /// Filled by CreateEqualizerBars once the window has loaded; until then it is empty and audio
    /// updates are ignored.
    /// </summary>
    private readonly List<Border> _eqBars = new();
    private const int BarCount = 16;
    /// <summary>
    /// The conversation whose Bubbles collection currently has OnChatHistoryChanged attached, kept
    /// so that exact handler can be removed when the active conversation changes.
    /// </summary>
    private Conversation? _subscribedConversation;

    public ChatWindow(OverlayViewModel viewModel, ISettingsService settingsService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _settingsService = settingsService;
        DataContext = _viewModel;

        // ActiveConversation is dereferenced without a null check, so the view model must already
        // have a conversation when the window is built.
        _subscribedConversation = _viewModel.ActiveConversation;
        _subscribedConversation.Bubbles.CollectionChanged += OnChatHistoryChanged;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // Opacity is applied again on every show or hide, and the placeholder animation restarts
        // only when the window becomes visible.
        IsVisibleChanged += (_, e) =>
        {
            ApplyOpacity();
            if (e.NewValue is true)
            {
                _viewModel.StartPlaceholderAnimation();
            }
        };

        // Sizing, bar creation and scrolling wait for Loaded, because they need the window's named
        // elements and a measured scroll viewer.
        Loaded += (_, _) =>
        {
            ApplyDefaultSize();
            CreateEqualizerBars();
            ScrollToBottom();
            ApplyOpacity();
        };

        _settingsService.SettingsChanged += (_, _) =>
        {
            // Posted through the Dispatcher so the opacity is set on the window's thread,
            // whichever thread raises SettingsChanged.
            Dispatcher.BeginInvoke(ApplyOpacity);
        };
    }

    /// <summary>
    /// Height is 70% of the work area, Width keeps its XAML value, and the window is centered; for
    /// a work area 1040 high starting at 0, Height is 728 and Top is (1040 - 728) / 2 = 156.
    /// </summary>
    private void ApplyDefaultSize()
    {
        var workArea = SystemParameters.WorkArea;
        Height = workArea.Height * 0.7;
        Left = workArea.Left + (workArea.Width - Width) / 2;
        Top = workArea.Top + (workArea.Height - Height) / 2;
    }

    private void ApplyOpacity()
    {
        var opacity = _settingsService.Current.OverlayOpacity;
        // Values outside 0.3 to 1.0 are ignored and the current opacity stays, so a setting of 0.2
        // changes nothing.
        if (opacity >= 0.3 && opacity <= 1.0)
        {
            Opacity = opacity;
        }
    }

    private void OnChatHistoryChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only added bubbles scroll the view. Background priority runs after layout, so
        // ScrollToEnd sees the new bubble's height.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
        {
            Dispatcher.BeginInvoke(() => ScrollToBottom(), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When loading ends, focus returns to the input box; errors from Focus are swallowed.
        if (e.PropertyName == nameof(OverlayViewModel.IsLoading) && !_viewModel.IsLoading)
        {
            Dispatcher.BeginInvoke(() =>
            {
                try { InputBox?.Focus(); }
                catch { /* ignore */ }
            });
        }

        if (e.PropertyName == nameof(OverlayViewModel.AudioLevel))
        {
            Dispatcher.BeginInvoke(() => UpdateEqualizerBars(_viewModel.AudioLevel));
        }

        // Detaches from the old conversation before attaching to the new one, so bubbles from a
        // conversation no longer shown never scroll the view.
        if (e.PropertyName == nameof(OverlayViewModel.ActiveConversation))
        {
            if (_subscribedConversation is not null)
                _subscribedConversation.Bubbles.CollectionChanged -= OnChatHistoryChanged;
            _subscribedConversation = _viewModel.ActiveConversation;
            _subscribedConversation.Bubbles.CollectionChanged += OnChatHistoryChanged;
            Dispatcher.BeginInvoke(() =>
            {
                ScrollToBottom();
                try { InputBox?.Focus(); }
                catch { /* ignore */ }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Clearing both the list and the panel first means a second Loaded builds 16 bars again rather
    /// than 32.
    /// </summary>
    private void CreateEqualizerBars()
    {
        _eqBars.Clear();
        EqualizerPanel.Children.Clear();

        // Falls back to DodgerBlue when AccentColor is not a Brush.
        var accentBrush = FindResource("AccentColor") as Brush ?? Brushes.DodgerBlue;

        for (var i = 0; i < BarCount; i++)
        {
            // Each bar takes 3 px plus 1.5 px margin on each side, so 16 bars span 96 px. The
            // starting height of 6 matches the minimum animated height.
            var bar = new Border
            {
                Width = 3,
                Height = 6,
                Margin = new Thickness(1.5, 0, 1.5, 0),
                CornerRadius = new CornerRadius(1.5),
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = accentBrush
            };

            _eqBars.Add(bar);
            EqualizerPanel.Children.Add(bar);
        }
    }

    private void UpdateEqualizerBars(double level)
    {
        // No movement outside recording, and none before the bars exist.
        if (!_viewModel.IsRecording) return;
        if (_eqBars.Count == 0) return;

        _wavePhase += 0.3;

        for (var i = 0; i < _eqBars.Count; i++)
        {
            // Maps the sine into 0 to 1, and the 0.4 offset per bar turns the row into a
            // travelling wave.
            var baseWave = Math.Sin(_wavePhase + i * 0.4) * 0.5 + 0.5;
            var audioIntensity = level * 0.7;
            var randomVariation = (_eqRandom.NextDouble() - 0.5) * 0.1;

            // Example: with level 0.5 the audio part is 0.35, a wave peak adds 0.3 for 0.65, and
            // jitter moves it by up to 0.05. The target is 6 + 0.65 * 22 = 20.3 px, and the clamp
            // keeps heights between 7.1 and 28 px.
            var barLevel = Math.Clamp(audioIntensity + baseWave * 0.3 + randomVariation, 0.05, 1.0);
            var targetHeight = 6 + barLevel * 22;

            // No From is set, so each 80 ms animation starts from the bar's current animated
            // height and updates blend smoothly.
            var animation = new System.Windows.Media.Animation.DoubleAnimation
            {
                To = targetHeight,
                Duration = TimeSpan.FromMilliseconds(80),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase()
            };

            _eqBars[i].BeginAnimation(FrameworkElement.HeightProperty, animation);
        }
    }

    private void ScrollToBottom()
    {
        ChatScrollViewer.ScrollToEnd();
    }

    /// <summary>
    /// A press that lands on a button or list item inside the title bar is left to that control.
    /// The upward walk stops at the title bar itself, and only single clicks start DragMove.
    /// </summary>
    private void TitleBar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        if (source is not null)
        {
            DependencyObject? current = source;
            while (current is not null && current != sender)
            {
                if (current is System.Windows.Controls.Primitives.ButtonBase || current is ListBoxItem)
                    return;
                current = VisualTreeHelper.GetParent(current);
            }
        }

        if (e.ClickCount == 1)
        {
            DragMove();
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.OpenSettingsCallback?.Invoke();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        ReturnToPanel();
    }

    /// <summary>
    /// Hides first, then records panel mode in both the view model and the settings. The save is
    /// started without awaiting, and finally the mode switch callback is invoked.
    /// </summary>
    private void ReturnToPanel()
    {
        Hide();
        _viewModel.CurrentUiMode = "panel";
        _settingsService.Current.PreferredUiMode = "panel";
        _ = _settingsService.SaveAsync();
        _viewModel.SwitchModeCallback?.Invoke("panel");
    }

    /// <summary>
    /// Runs and Hyperlinks are content elements rather than Visuals, so the walk uses the visual
    /// parent for Visuals and the logical Parent otherwise. Without that, it would stop before
    /// reaching a Hyperlink.
    /// </summary>
    private void Bubble_Click(object sender, MouseButtonEventArgs e)
    {
        // 如果点到了链接，让 Hyperlink 自己处理
        if (e.OriginalSource is DependencyObject source)
        {
            var current = source;
            while (current is not null)
            {
                if (current is System.Windows.Documents.Hyperlink) return;
                current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                    : (current as FrameworkContentElement)?.Parent;
            }
        }

        // Any other click copies the bubble's whole text, and clipboard failures are ignored.
        if (sender is FrameworkElement element &&
            element.DataContext is ChatBubble bubble)
        {
            try
            {
                Clipboard.SetText(bubble.Content);
            }

            catch
            {
                // ignored
            }
        }
    }

    private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only a bare Enter submits. With a modifier held, the key goes on to the text box.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            // 直接提交，不插入换行
            _viewModel.SubmitCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Up && !InputText_HasMultipleLines())
        {
            var prev = _viewModel.GetPreviousInput();
            // At the start of history nothing changes, but the key is still consumed.
            if (prev != null)
            {
                _viewModel.InputText = prev;
                InputBox.CaretIndex = prev.Length;
            }

            e.Handled = true;
        }
        else if (e.Key == Key.Down && !InputText_HasMultipleLines())
        {
            var next = _viewModel.GetNextInput();
            // Past the newest entry the input is cleared.
            _viewModel.InputText = next ?? string.Empty;
            InputBox.CaretIndex = _viewModel.InputText.Length;
            e.Handled = true;
        }
    }

    private bool InputText_HasMultipleLines() => _viewModel.InputText?.Contains('\n') == true;

    /// <summary>
    /// The order of branches matters: Escape first cancels recording, then stops a running request
    /// or tool, and only then returns to panel mode. Enter during recording is caught here in the
    /// tunnelling phase, before the input box would submit.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _viewModel.IsRecording)
        {
            _viewModel.CancelRecordingCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && _viewModel.IsRecording)
        {
            // The submit request is set before the toggle stops recording.
            _viewModel.RequestSubmitAfterTranscription();
            _viewModel.ToggleRecordingCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && (_viewModel.IsLoading || _viewModel.IsExecutingTool))
        {
            _viewModel.StopCurrentRequestCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            ReturnToPanel();
            e.Handled = true;
        }
        else if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.Control)
        {
            _viewModel.NewConversationCommand.Execute(null);
            FocusInput();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Focus is posted rather than set directly, so it happens after the current input or command
    /// handling finishes.
    /// </summary>
    public void FocusInput()
    {
        Dispatcher.BeginInvoke(() =>
        {
            try { InputBox?.Focus(); }
            catch { /* ignore */ }
        });
    }

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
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
    /// DragOver repeats the DragEnter check because the drop effect is evaluated again on every
    /// move. Only file drops show the overlay and allow Copy.
    /// </summary>
    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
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

    private void OnDragLeave(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        e.Handled = true;
    }

    /// <summary>
    /// The overlay is hidden first whatever was dropped. Only a non-empty file list goes to the
    /// view model, and focus comes back after it finishes.
    /// </summary>
    private async void OnDrop(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;

        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
        {
            await _viewModel.HandleDroppedFilesAsync(files);
            FocusInput();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Cancelling the close and hiding keeps this window instance alive to be shown again.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // 关闭仅隐藏，缓存复用
        e.Cancel = true;
        Hide();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Removes the handlers from the view model and the conversation, which outlive the window.
        if (_subscribedConversation is not null)
            _subscribedConversation.Bubbles.CollectionChanged -= OnChatHistoryChanged;
        else
            _viewModel.ActiveConversation.Bubbles.CollectionChanged -= OnChatHistoryChanged;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        base.OnClosed(e);
    }
}
