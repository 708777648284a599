/*
 * Runs one call with one peer: the ringing and accept screens, ring tones played through a
 * MediaPlayer, and a WebView2 page that carries the audio and video. An outgoing call starts from
 * Loaded. It checks the microphone, loads the page, asks the realtime service to start the call
 * and arms a 45-second timeout. An incoming call waits for Accept_Click instead. Messages from the
 * page are relayed to the peer through the realtime service, and realtime events are marshalled to
 * the UI thread and replayed into the page. The flags _accepted, _webReady and _ending are shared
 * across these paths and decide which scripts and server requests still run.
 */
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;
using Messenger.Desktop.Infrastructure;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NAudio.Wave;

namespace Messenger.Desktop;

public partial class CallWindow : Window
{
  /// <summary>
  /// Subscribed to in the constructor and unsubscribed first thing in the Closed handler, so its
  /// events stop reaching a closed window.
  /// </summary>
  private readonly IRealtimeService _realtime;
  private readonly Guid _peerId;
  private readonly Guid _callId;
  private readonly bool _isVideo;
  private readonly bool _incoming;
  private readonly IAvatarService _avatars;
  private readonly string _peerName;
  private readonly string _peerInitial;
  /// <summary>
  /// Holds peer signals that arrive before the page is ready. Only the "ready" handler drains it,
  /// in arrival order.
  /// </summary>
  private readonly Queue<CallSignalEvent> _pendingSignals = new();
  /// <summary>
  /// Becomes true only after the page reports "ready" and the queue is empty. Until then, every
  /// script call except initialize is skipped or deferred.
  /// </summary>
  private bool _webReady;
  /// <summary>
  /// An outgoing call sets this when the peer's accept event arrives; an incoming call sets it in
  /// Accept_Click. No media-state is sent until it is true.
  /// </summary>
  private bool _accepted;
  private bool _muted;
  private bool _cameraEnabled = true;
  private bool _cameraAvailable = true;
  private bool _remoteMuted;
  private bool _remoteCameraEnabled = true;
  /// <summary>
  /// Once set, SendMediaStateAsync sends nothing, the timeout does nothing, and the Closed handler
  /// sends no reject or end. Each path that already told the server, or was told by it, sets this
  /// before closing.
  /// </summary>
  private bool _ending;
  private readonly DispatcherTimer _durationTimer = new() { Interval = TimeSpan.FromSeconds(1) };
  /// <summary>
  /// Stays null until the first "connected" state. Because StartDuration assigns it with ??=, a
  /// reconnect keeps the original start time.
  /// </summary>
  private DateTimeOffset? _connectedAt;
  private readonly MediaPlayer _tonePlayer = new();
  /// <summary>
  /// Read by TonePlayer_MediaEnded; StopTone clears both flags.
  /// </summary>
  private bool _loopTone;
  private bool _closeAfterTone;
  /// <summary>
  /// ShowFatalMediaError replaces this value, and OpenMediaSettings_Click opens it.
  /// </summary>
  private string _mediaSettingsUri = "ms-settings:privacy-microphone";

  public Guid CallId => _callId;
  public event EventHandler? CallClosed;

  public CallWindow(IRealtimeService realtime, IAvatarService avatars, Guid peerId, Guid callId, string peerName, bool isVideo, bool incoming)
  {
    InitializeComponent();
    _realtime = realtime;
    _avatars = avatars;
    _peerId = peerId;
    _callId = callId;
    _isVideo = isVideo;
    _incoming = incoming;
    _peerName = peerName;
    // Takes the first character of the trimmed name and upper-cases it. For example, "  anna"
    // gives "A", while an empty or blank name gives "?".
    _peerInitial = string.IsNullOrWhiteSpace(peerName)
      ? "?"
      : peerName.Trim()[0].ToString().ToUpperInvariant();
    Title = isVideo ? "Talvelio — видеозвонок" : "Talvelio — аудиозвонок";
    CallKindText.Text = isVideo ? "Видеозвонок" : "Аудиозвонок";
    PeerNameText.Text = AudioPeerName.Text = IncomingName.Text = peerName;
    PeerInitial.Text = IncomingInitial.Text = _peerInitial;
    IncomingKind.Text = isVideo ? "Входящий видеовызов" : "Входящий аудиовызов";
    CameraControl.Visibility = isVideo ? Visibility.Visible : Visibility.Collapsed;
    AudioBackdrop.Visibility = isVideo ? Visibility.Collapsed : Visibility.Visible;
    // For audio calls the web view is hidden rather than collapsed. The page is still loaded,
    // because it carries the audio.
    CallWebView.Visibility = isVideo ? Visibility.Visible : Visibility.Hidden;
    IncomingPanel.Visibility = incoming ? Visibility.Visible : Visibility.Collapsed;
    ControlsBorder.Visibility = incoming ? Visibility.Collapsed : Visibility.Visible;
    // Audio calls set the first grid row to zero height.
    if (!isVideo) RootGrid.RowDefinitions[0].Height = new GridLength(0);
    _realtime.EventReceived += Realtime_EventReceived;
    _durationTimer.Tick += (_, _) => UpdateDuration();
    _tonePlayer.MediaEnded += TonePlayer_MediaEnded;
    // Only a tone meant to close the window acts on failure: it closes at once, with _ending set
    // so Closed sends nothing. A failed looping ring is ignored.
    _tonePlayer.MediaFailed += (_, _) =>
    {
      if (_closeAfterTone)
      {
        _ending = true;
        Close();
      }
    };
    Loaded += CallWindow_Loaded;
    Closed += CallWindow_Closed;
  }

  /// <summary>
  /// An incoming call stops at ringing. An outgoing call that fails the microphone check never
  /// sends a start request, because ShowFatalMediaError has already set _ending.
  /// </summary>
  private async void CallWindow_Loaded(object sender, RoutedEventArgs e)
  {
    await LoadPeerAvatarAsync();
    if (_incoming)
    {
      CallStatusText.Text = "Входящий вызов";
      PlayTone("incoming-call.mp3", loop: true);
      return;
    }
    if (!EnsureMicrophoneAvailable())
      return;
    CallStatusText.Text = "Вызов…";
    PlayTone("outgoing-call.mp3", loop: true);
    await InitializeMediaAsync();
    await _realtime.StartCallAsync(_peerId, _callId, _isVideo);
    // Not awaited, so Loaded returns while the timeout runs.
    _ = TimeoutOutgoingAsync();
  }

  /// <summary>
  /// Any failure while fetching or decoding leaves the initials showing. OnLoad reads the whole
  /// stream inside EndInit, so disposing the MemoryStream afterwards is fine. Freeze lets both
  /// brushes share one bitmap.
  /// </summary>
  private async Task LoadPeerAvatarAsync()
  {
    try
    {
      var data = await _avatars.GetAsync(_peerId);
      if (data is null || data.Length == 0)
        return;
      using var stream = new MemoryStream(data);
      var bitmap = new BitmapImage();
      bitmap.BeginInit();
      bitmap.CacheOption = BitmapCacheOption.OnLoad;
      bitmap.StreamSource = stream;
      bitmap.EndInit();
      bitmap.Freeze();
      PeerAvatarBrush.ImageSource = IncomingAvatarBrush.ImageSource = bitmap;
      PeerInitial.Visibility = IncomingInitial.Visibility = Visibility.Collapsed;
    }
    catch { /* Аватар не обязателен для работы вызова. */ }
  }

  private async Task InitializeMediaAsync()
  {
    // Returns at once if the web view already has a core, so a second call does nothing.
    if (CallWebView.CoreWebView2 is not null)
      return;
    Directory.CreateDirectory(AppPaths.WebView2);
    var environment = await CoreWebView2Environment.CreateAsync(
      userDataFolder: AppPaths.WebView2);
    await CallWebView.EnsureCoreWebView2Async(environment);
    var web = CallWebView.CoreWebView2 ?? throw new InvalidOperationException("Не удалось запустить модуль видеосвязи.");
    web.Settings.AreDefaultContextMenusEnabled = false;
    web.Settings.AreDevToolsEnabled = false;
    // Grants microphone and camera requests automatically. Other permission kinds keep their
    // default handling.
    web.PermissionRequested += (_, e) =>
    {
      if (e.PermissionKind is
          CoreWebView2PermissionKind.Microphone or
          CoreWebView2PermissionKind.Camera)
        e.State = CoreWebView2PermissionState.Allow;
    };
    web.WebMessageReceived += WebMessageReceived;
    var root = Path.Combine(AppContext.BaseDirectory, "Assets", "Call");
    // Serves the local call assets folder under a virtual https host, which the Source URI below
    // points at.
    web.SetVirtualHostNameToFolderMapping(
      "ralnerel.local",
      root,
      CoreWebView2HostResourceAccessKind.DenyCors);
    // Runs after each completed navigation. JsonSerializer.Serialize turns the name and initial
    // into quoted, escaped script strings, so a name with quotes cannot break the call.
    CallWebView.NavigationCompleted += async (_, _) =>
    {
      await CallWebView.ExecuteScriptAsync(
        $"initialize({(_isVideo ? "true" : "false")},{JsonSerializer.Serialize(_peerName)},{JsonSerializer.Serialize(_peerInitial)})");
    };
    CallWebView.Source = new Uri("https://ralnerel.local/call.html");
  }

  /// <summary>
  /// Counts recording devices through NAudio. Zero devices and any exception both lead to the error
  /// panel, which also ends the call, and a false return.
  /// </summary>
  private bool EnsureMicrophoneAvailable()
  {
    try
    {
      if (WaveInEvent.DeviceCount > 0)
        return true;
    }
    catch { /* Любая ошибка устройства обрабатывается единообразно. */ }
    ShowFatalMediaError(
      "Микрофон не найден",
      "Подключите микрофон или выберите исправное устройство записи в настройках Windows, затем повторите вызов.",
      "ms-settings:sound");
    return false;
  }

  /// <summary>
  /// Always updates the panel and stops the tone. The end request is sent only if nothing has ended
  /// the call yet. The window stays open until the user closes it.
  /// </summary>
  private async void ShowFatalMediaError(string title, string description, string settingsUri)
  {
    _mediaSettingsUri = settingsUri;
    MediaErrorTitle.Text = title;
    MediaErrorDescription.Text = description;
    CallStatusText.Text = title;
    MediaErrorPanel.Visibility = Visibility.Visible;
    StopTone();
    if (_ending)
      return;
    _ending = true;
    try { await _realtime.EndCallAsync(_peerId, _callId); }
    catch { /* Локальное окно уже сообщило о невозможности использовать вызов. */ }
  }

  /// <summary>
  /// After this runs, Camera_Click returns early and the media-state sent to the peer reports the
  /// camera as off.
  /// </summary>
  private void SetCameraUnavailable()
  {
    _cameraAvailable = false;
    _cameraEnabled = false;
    CameraSlash.Visibility = Visibility.Visible;
    CameraButton.IsEnabled = false;
    CameraButton.Opacity = 0.55;
    CameraButton.ToolTip = "Камера недоступна";
    CameraLabel.Text = "Камера";
  }

  /// <summary>
  /// The page posts JSON objects with a "type" field. A missing property or a failed relay throws,
  /// and the message is shown in the status text.
  /// </summary>
  private async void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
  {
    try
    {
      using var doc = JsonDocument.Parse(e.WebMessageAsJson);
      var type = doc.RootElement.GetProperty("type").GetString();
      if (type == "ready")
      {
        // Signals that arrive before the page reports "ready" are queued and replayed here in
        // arrival order, so the page sees them in the order the peer sent them. The page counts
        // as ready only once the queue is empty, so signals arriving during the replay queue up
        // behind it.
        while (_pendingSignals.Count > 0)
          await ApplySignalAsync(_pendingSignals.Dequeue());
        _webReady = true;
        // Mute and camera choices made while the page loaded are handed to it now.
        if (_muted)
          await CallWebView.ExecuteScriptAsync("setMuted(true)");
        if (!_cameraEnabled)
          await CallWebView.ExecuteScriptAsync("setCamera(false)");
        // Only the caller creates the offer, and only once the page is ready and the peer has
        // accepted.
        if (_accepted && !_incoming)
          await CallWebView.ExecuteScriptAsync("startOffer()");
        if (_accepted)
          await SendMediaStateAsync();
      }
      else if (type == "signal")
      {
        await _realtime.RelayCallSignalAsync(
          _peerId,
          _callId,
          doc.RootElement.GetProperty("kind").GetString()!,
          doc.RootElement.GetProperty("payload").GetString()!);
      }
      else if (type == "state")
      {
        var state = doc.RootElement.GetProperty("state").GetString();
        if (state == "connected")
        {
          // The ring tone stops only when media actually connects.
          StopTone();
          StartDuration();
          await SendMediaStateAsync();
        }
        else if (state is "failed" or "disconnected")
        {
          // _connectedAt is kept, so a later "connected" resumes counting from the first
          // connection.
          _durationTimer.Stop();
          CallStatusText.Text = "Соединение потеряно";
        }
      }
      else if (type == "warning" &&
               doc.RootElement.TryGetProperty("kind", out var warningKind) &&
               warningKind.GetString() == "camera")
      {
        SetCameraUnavailable();
        if (_accepted)
          await SendMediaStateAsync();
      }
      else if (type == "error")
      {
        // A missing kind is treated as a microphone fault. Only "permission" points the user at
        // the privacy settings.
        var kind = doc.RootElement.TryGetProperty("kind", out var errorKind)
          ? errorKind.GetString()
          : "microphone";
        var permission = kind == "permission";
        ShowFatalMediaError(
          permission ? "Нет доступа к микрофону" : "Микрофон недоступен",
          permission
            ? "Разрешите Talvelio доступ к микрофону в параметрах конфиденциальности Windows, затем повторите вызов."
            : "Микрофон занят другим приложением, отключён или работает с ошибкой. Проверьте устройство и повторите вызов.",
          permission
            ? "ms-settings:privacy-microphone"
            : "ms-settings:sound");
      }
    }
    catch (Exception ex)
    {
      CallStatusText.Text = ex.Message;
    }
  }

  private void Realtime_EventReceived(object? sender, object value)
  {
    // Realtime events are handled on the window's dispatcher. Events for any other call id are
    // ignored.
    _ = Dispatcher.BeginInvoke(async () =>
    {
      if (value is CallAcceptedEvent accepted && accepted.CallId == _callId)
      {
        _accepted = true;
        StopTone();
        CallStatusText.Text = "Соединение…";
        if (_webReady && !_incoming)
          await CallWebView.ExecuteScriptAsync("startOffer()");
        await SendMediaStateAsync();
      }
      else if (value is CallSignalEvent signal && signal.CallId == _callId)
      {
        // Media-state never goes to the page or the queue. It is applied straight away, even
        // before the page is ready.
        if (signal.Kind == "media-state")
          ApplyRemoteMediaState(signal.Payload);
        else if (_webReady)
          await ApplySignalAsync(signal);
        else
          _pendingSignals.Enqueue(signal);
      }
      else if (value is CallRejectedEvent rejected && rejected.CallId == _callId)
      {
        _ending = true;
        CallStatusText.Text = rejected.Reason == "busy" ? "Занято" : "Вызов отклонён";
        // A one-shot tone closes the window when it ends. If the file is missing, PlayTone closes
        // the window at once.
        PlayTone("call-rejected.mp3", false, closeAfter: true);
      }
      else if (value is CallEndedEvent ended && ended.CallId == _callId)
      {
        _ending = true;
        StopTone();
        CallStatusText.Text = "Вызов завершён";
        // The final status stays visible briefly. _ending is already set, so closing sends nothing
        // back.
        await Task.Delay(500);
        Close();
      }
    });
  }

  /// <summary>
  /// Kind and payload are JSON-serialized into script string literals.
  /// </summary>
  private Task ApplySignalAsync(CallSignalEvent signal) =>
    CallWebView.ExecuteScriptAsync(
      $"receiveSignal({JsonSerializer.Serialize(signal.Kind)},{JsonSerializer.Serialize(signal.Payload)})");

  /// <summary>
  /// cameraEnabled is true only for a video call whose camera is available and on. A video call
  /// with the camera turned off sends {"muted":false,"cameraEnabled":false}. Send failures are
  /// swallowed.
  /// </summary>
  private async Task SendMediaStateAsync()
  {
    if (!_accepted || _ending)
      return;
    var payload = JsonSerializer.Serialize(new
    {
      muted = _muted,
      cameraEnabled = _isVideo && _cameraAvailable && _cameraEnabled
    });
    try
    {
      await _realtime.RelayCallSignalAsync(_peerId, _callId, "media-state", payload);
    }
    catch { }
  }

  /// <summary>
  /// A missing property counts as false. If parsing throws, the badges are not updated.
  /// </summary>
  private void ApplyRemoteMediaState(string payload)
  {
    try
    {
      using var doc = JsonDocument.Parse(payload);
      _remoteMuted = doc.RootElement.TryGetProperty("muted", out var muted) && muted.GetBoolean();
      _remoteCameraEnabled = doc.RootElement.TryGetProperty("cameraEnabled", out var camera) && camera.GetBoolean();
      RemoteMutedBadge.Visibility = _remoteMuted ? Visibility.Visible : Visibility.Collapsed;
      RemoteCameraOffBadge.Visibility = _isVideo && !_remoteCameraEnabled
        ? Visibility.Visible
        : Visibility.Collapsed;
    }
    catch { }
  }

  private void StartDuration()
  {
    _connectedAt ??= DateTimeOffset.Now;
    UpdateDuration();
    _durationTimer.Start();
  }

  private void UpdateDuration()
  {
    if (_connectedAt is null)
      return;
    var span = DateTimeOffset.Now - _connectedAt.Value;
    // Shows minutes and seconds under an hour and adds hours from then on. For example, 125 s
    // shows "02:05" and 3725 s shows "01:02:05".
    CallStatusText.Text = span.TotalHours >= 1
      ? $"Соединено · {span:hh\\:mm\\:ss}"
      : $"Соединено · {span:mm\\:ss}";
  }

  /// <summary>
  /// Stopping first clears the previous tone's flags. A missing file plays nothing, and closes the
  /// window if closeAfter is set.
  /// </summary>
  private void PlayTone(string fileName, bool loop, bool closeAfter = false)
  {
    StopTone();
    _loopTone = loop;
    _closeAfterTone = closeAfter;
    var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Call", fileName);
    if (!File.Exists(path))
    {
      if (closeAfter)
        Close();
      return;
    }
    _tonePlayer.Open(new Uri(path));
    _tonePlayer.Volume = 0.85;
    _tonePlayer.Play();
  }

  private void StopTone()
  {
    // The flags are cleared before stopping, so a MediaEnded raised now neither loops nor closes.
    _loopTone = _closeAfterTone = false;
    _tonePlayer.Stop();
    _tonePlayer.Close();
  }

  private void TonePlayer_MediaEnded(object? sender, EventArgs e)
  {
    // A looping tone restarts from the beginning. A one-shot closing tone clears its flag and
    // closes the window with _ending set.
    if (_loopTone)
    {
      _tonePlayer.Position = TimeSpan.Zero;
      _tonePlayer.Play();
      return;
    }
    if (!_closeAfterTone)
      return;
    _closeAfterTone = false;
    _ending = true;
    Close();
  }

  private async void Accept_Click(object sender, RoutedEventArgs e)
  {
    // A missing microphone shows the error panel and ends the call instead of accepting it.
    if (!EnsureMicrophoneAvailable())
      return;
    StopTone();
    IncomingPanel.Visibility = Visibility.Collapsed;
    ControlsBorder.Visibility = Visibility.Visible;
    CallStatusText.Text = "Соединение…";
    await InitializeMediaAsync();
    // This is set before AcceptCallAsync, so a "ready" arriving during that await also sends
    // media-state.
    _accepted = true;
    await _realtime.AcceptCallAsync(_peerId, _callId);
    await SendMediaStateAsync();
  }

  private async void Reject_Click(object sender, RoutedEventArgs e)
  {
    _ending = true;
    StopTone();
    // A failed request still closes the window.
    try { await _realtime.RejectCallAsync(_peerId, _callId, "rejected"); }
    catch { /* Окно и так закрывается. */ }
    Close();
  }

  private async void End_Click(object sender, RoutedEventArgs e)
  {
    _ending = true;
    StopTone();
    // A failed request still closes the window.
    try { await _realtime.EndCallAsync(_peerId, _callId); }
    catch { /* Окно и так закрывается. */ }
    Close();
  }

  private async void Mute_Click(object sender, RoutedEventArgs e)
  {
    _muted = !_muted;
    MuteSlash.Visibility = _muted ? Visibility.Visible : Visibility.Collapsed;
    MuteLabel.Text = _muted ? "Включить звук" : "Микрофон";
    // A muted microphone shows an inverted button, white with black text.
    MuteButton.Background = _muted ? Brushes.White : new SolidColorBrush(Color.FromRgb(38, 54, 64));
    MuteButton.Foreground = _muted ? Brushes.Black : Brushes.White;
    MuteButton.ToolTip = _muted ? "Включить микрофон" : "Выключить микрофон";
    // Before the page is ready only the local flag changes; the "ready" handler hands it to the
    // page.
    if (_webReady)
      await CallWebView.ExecuteScriptAsync($"setMuted({(_muted ? "true" : "false")})");
    await SendMediaStateAsync();
  }

  private async void Camera_Click(object sender, RoutedEventArgs e)
  {
    // Once the camera is marked unavailable, clicks do nothing.
    if (!_cameraAvailable)
      return;
    _cameraEnabled = !_cameraEnabled;
    CameraSlash.Visibility = _cameraEnabled ? Visibility.Collapsed : Visibility.Visible;
    CameraLabel.Text = _cameraEnabled ? "Камера" : "Включить видео";
    CameraButton.Background = _cameraEnabled ? new SolidColorBrush(Color.FromRgb(38, 54, 64)) : Brushes.White;
    CameraButton.Foreground = _cameraEnabled ? Brushes.White : Brushes.Black;
    CameraButton.ToolTip = _cameraEnabled ? "Выключить камеру" : "Включить камеру";
    if (_webReady)
      await CallWebView.ExecuteScriptAsync($"setCamera({(_cameraEnabled ? "true" : "false")})");
    await SendMediaStateAsync();
  }

  private void OpenMediaSettings_Click(object sender, RoutedEventArgs e)
  {
    try
    {
      // The settings URI is opened through the shell, and failures are ignored.
      Process.Start(new ProcessStartInfo(_mediaSettingsUri) { UseShellExecute = true });
    }
    catch { }
  }

  private void CloseMediaError_Click(object sender, RoutedEventArgs e)
  {
    // ShowFatalMediaError has already set _ending, so closing sends no second end request.
    Close();
  }

  private async Task TimeoutOutgoingAsync()
  {
    await Task.Delay(TimeSpan.FromSeconds(45));
    // IsVisible is false once the window has closed, and _ending is set once the call was ended
    // otherwise (a media error keeps the window open on its panel), so a call that is already
    // gone is not ended a second time.
    if (!_accepted && !_ending && IsVisible)
    {
      // Reached only while the caller is still ringing unanswered.
      StopTone();
      CallStatusText.Text = "Нет ответа";
      _ending = true;
      await _realtime.EndCallAsync(_peerId, _callId);
      await Dispatcher.InvokeAsync(Close);
    }
  }

  private async void CallWindow_Closed(object? sender, EventArgs e)
  {
    // Cleanup order: unsubscribe, stop the timer and tone, stop page media if the page was ready,
    // then reject an unanswered incoming call or end any other call unless already ending.
    // CallClosed is raised even if those requests fail.
    _realtime.EventReceived -= Realtime_EventReceived;
    _durationTimer.Stop();
    StopTone();
    _tonePlayer.MediaEnded -= TonePlayer_MediaEnded;
    try
    {
      if (_webReady) await CallWebView.ExecuteScriptAsync("stopMedia()");
      if (!_ending) await (_incoming && !_accepted
        ? _realtime.RejectCallAsync(_peerId, _callId, "rejected")
        : _realtime.EndCallAsync(_peerId, _callId));
    }
    catch { /* Окно и так закрывается. */ }
    CallClosed?.Invoke(this, EventArgs.Empty);
  }
}
