/*
 * Hosts a video conference page inside WebView2 and keeps the native toolbar in step with it.
 * Button clicks flip local flags, redraw their buttons and call functions in the page with
 * ExecuteScriptAsync. JSON messages from the page reach several handlers, which report errors,
 * close on removal or end, sync device lists and presence, and undo screen or camera state when
 * the page reports a failure. Moderation events from the realtime service are passed into the
 * page. Presence is sent once per window after the page reports "connected", and again as false
 * when the window closes.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;
using Microsoft.Web.WebView2.Core;
namespace Messenger.Desktop;
public partial class ConferenceWindow : Window { private readonly VideoConferenceJoinDto _join; private readonly IRealtimeService _realtime; private readonly Guid _chatId; private bool _muted = true, _camera, _screen, _fullScreen, _loadingDevices, _presenceJoined, _screenChanging; private readonly Guid _conferenceSessionId = Guid.NewGuid(); private int _qualityIndex = 1; private WindowStyle _restoreWindowStyle; private ResizeMode _restoreResizeMode; private WindowState _restoreWindowState;
 /// <summary>
 /// Both slashes start visible to match the starting flags, muted and camera off. Closing
 /// unsubscribes from the realtime service so a closed window gets no more moderation events.
 /// </summary>
 public ConferenceWindow(VideoConferenceJoinDto join, string title, IRealtimeService realtime, Guid chatId) { InitializeComponent(); MuteSlash.Visibility = CameraSlash.Visibility = Visibility.Visible; _join = join; _realtime = realtime; _chatId = chatId; Title = "Qorgan — " + title; _realtime.EventReceived += Realtime_EventReceived; Loaded += OnLoaded; Closed += async (_, _) => { _realtime.EventReceived -= Realtime_EventReceived; if (Web.CoreWebView2 != null) await Web.ExecuteScriptAsync("leave()"); }; }
 /// <summary>
 /// The WebView2 data folder gets the process id as its name, so each running process has a folder
 /// of its own. Microphone and camera requests are granted without a prompt, and other permission
 /// kinds keep their default handling. All four message handlers see every page message and each
 /// parses it on its own. Url and token go through JsonSerializer so they reach connect() as
 /// quoted, escaped script strings. connect() runs after every completed navigation, and a failure
 /// there shows a warning.
 /// </summary>
 async void OnLoaded(object sender, RoutedEventArgs e) { var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Messenger.Desktop.Infrastructure.AppPaths.WebView2, Environment.ProcessId.ToString())); await Web.EnsureCoreWebView2Async(environment); var core = Web.CoreWebView2; core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.AreDevToolsEnabled = false; core.PermissionRequested += (_, e) => { if (e.PermissionKind is CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera) e.State = CoreWebView2PermissionState.Allow; }; core.WebMessageReceived += HandleWebMessage; core.WebMessageReceived += HandlePresenceMessage; core.WebMessageReceived += HandleScreenFailure; core.WebMessageReceived += HandleCameraFailure; Closed += HandleClosed; var root = Path.Combine(AppContext.BaseDirectory, "Assets", "Conference"); core.SetVirtualHostNameToFolderMapping("conference.app.example", root, CoreWebView2HostResourceAccessKind.DenyCors); Web.NavigationCompleted += async (_, _) => { try { await Web.ExecuteScriptAsync($"connect({JsonSerializer.Serialize(_join.Url)},{JsonSerializer.Serialize(_join.Token)},{(_join.IsModerator ? "true" : "false")})"); } catch (Exception ex) { WhatsAppDialog.Warn(this, "Видеоконференция", ex.Message); } };
   // Setting Source starts navigation only after every handler above is attached, so no early
   // message or NavigationCompleted is missed.
   Web.Source = new Uri("https://conference.app.example/conference.html"); }
 /// <summary>
 /// The flag and the button's look change even before the WebView is ready; setMuted is only sent
 /// once CoreWebView2 exists.
 /// </summary>
 async void Mute_Click(object sender, RoutedEventArgs e) { _muted = !_muted; Mute.ToolTip = _muted ? "Включить звук" : "Выключить звук"; MuteSlash.Visibility = _muted ? Visibility.Visible : Visibility.Collapsed; Mute.Background = _muted ? new SolidColorBrush(Color.FromRgb(32, 53, 62)) : new SolidColorBrush(Color.FromRgb(0, 168, 132)); if (Web.CoreWebView2 != null) await Web.ExecuteScriptAsync("setMuted(" + (_muted ? "true" : "false") + ")"); }
 /// <summary>
 /// Works like the mute toggle. HandleCameraFailure can later set the flag back to off if the page
 /// cannot start the camera.
 /// </summary>
 async void Camera_Click(object sender, RoutedEventArgs e) { _camera = !_camera; Camera.ToolTip = _camera ? "Выключить камеру" : "Включить камеру"; CameraSlash.Visibility = _camera ? Visibility.Collapsed : Visibility.Visible; Camera.Background = _camera ? new SolidColorBrush(Color.FromRgb(0, 168, 132)) : new SolidColorBrush(Color.FromRgb(32, 53, 62)); if (Web.CoreWebView2 != null) await Web.ExecuteScriptAsync("setCamera(" + (_camera ? "true" : "false") + ")"); }
 /// <summary>
 /// Visibility only: the device lists are filled by ApplyDevices when the page sends a "devices"
 /// message.
 /// </summary>
 void Devices_Click(object sender, RoutedEventArgs e) { var show = DevicePanel.Visibility != Visibility.Visible; DevicePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed; Devices.ToolTip = show ? "Скрыть устройства" : "Устройства"; }
 /// <summary>
 /// The index starts at 1 (standard) and cycles modulo 3: clicks go 1 to 2 (high), then 0
 /// (economy), then 1 again. The mode string and the tooltip share that index.
 /// </summary>
 async void Quality_Click(object sender, RoutedEventArgs e) { _qualityIndex = (_qualityIndex + 1) % 3; var mode = new[] { "economy", "standard", "high" }[_qualityIndex]; Quality.ToolTip = new[] { "Качество: экономия", "Качество: стандарт", "Качество: высокое" }[_qualityIndex]; if (Web.CoreWebView2 != null) await Web.ExecuteScriptAsync("setCameraQuality(" + JsonSerializer.Serialize(mode) + ")"); }
 /// <summary>
 /// The _screenChanging guard drops clicks while a share toggle is still awaiting the page. The UI
 /// flips before the call; if the call throws, the state and its look go back to what they were.
 /// </summary>
 async void Screen_Click(object sender, RoutedEventArgs e) { if (_screenChanging) return; _screenChanging = true; var previous = _screen; _screen = !_screen; Screen.ToolTip = _screen ? "Остановить демонстрацию" : "Начать демонстрацию"; Screen.Background = _screen ? new SolidColorBrush(Color.FromRgb(0, 168, 132)) : new SolidColorBrush(Color.FromRgb(32, 53, 62)); try { if (Web.CoreWebView2 != null) await Web.ExecuteScriptAsync("setScreenShare(" + (_screen ? "true" : "false") + ")"); } catch { _screen = previous; Screen.ToolTip = _screen ? "Остановить демонстрацию" : "Начать демонстрацию"; Screen.Background = _screen ? new SolidColorBrush(Color.FromRgb(0, 168, 132)) : new SolidColorBrush(Color.FromRgb(32, 53, 62)); } finally { _screenChanging = false; } }
 /// <summary>
 /// Entering full screen saves style, resize mode and state before removing the frame and
 /// maximizing. Leaving sets Normal first, then restores style and resize mode, then the saved
 /// state, so a window that was maximized before comes back maximized with its frame.
 /// </summary>
 void FullScreen_Click(object sender, RoutedEventArgs e) { if (!_fullScreen) { _restoreWindowStyle = WindowStyle; _restoreResizeMode = ResizeMode; _restoreWindowState = WindowState; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; WindowState = WindowState.Maximized; FullScreen.ToolTip = "Обычный режим"; _fullScreen = true; return; } WindowState = WindowState.Normal; WindowStyle = _restoreWindowStyle; ResizeMode = _restoreResizeMode; WindowState = _restoreWindowState; FullScreen.ToolTip = "Полный экран"; _fullScreen = false; }
 /// <summary>
 /// Only moderation events for this window's chat pass. The action is read before the UI-thread
 /// hop, and script errors there are ignored.
 /// </summary>
 void Realtime_EventReceived(object? sender, object value) { if (value is not ConferenceModerationEvent moderation || moderation.ChatId != _chatId) return; var action = moderation.Action; _ = Dispatcher.InvokeAsync(async () => { try { if (Web.CoreWebView2 != null) await Web.ExecuteScriptAsync("applyModeration(" + JsonSerializer.Serialize(action) + ")"); } catch { } }); }
 /// <summary>
 /// Id goes to setDevice; Name is what the combo box shows.
 /// </summary>
 record DeviceChoice(string Id, string Name);
 /// <summary>
 /// While _loadingDevices is set, the SelectionChanged events raised by setting ItemsSource and
 /// SelectedIndex reach SwitchDeviceAsync and return without calling setDevice. Unknown kinds are
 /// skipped. A missing id becomes an empty string and a missing name a fallback label. An empty
 /// list leaves nothing selected. A missing property throws; finally still clears the flag, and
 /// HandleWebMessage swallows the error.
 /// </summary>
 void ApplyDevices(JsonElement root) { _loadingDevices = true; try { foreach (var item in root.GetProperty("items").EnumerateArray()) { var devices = item.GetProperty("devices").EnumerateArray().Select(x => new DeviceChoice(x.GetProperty("id").GetString() ?? "", x.GetProperty("name").GetString() ?? "Устройство")).ToList(); ComboBox? box = item.GetProperty("kind").GetString() switch { "audioinput" => Microphones, "videoinput" => Cameras, "audiooutput" => Speakers, _ => null }; if (box != null) { box.ItemsSource = devices; if (devices.Count > 0) box.SelectedIndex = 0; } } } finally { _loadingDevices = false; } }
 /// <summary>
 /// Returns without a call while lists are loading, when nothing is selected, or before the WebView
 /// is ready.
 /// </summary>
 async Task SwitchDeviceAsync(string kind, ComboBox box) { if (_loadingDevices || box.SelectedItem is not DeviceChoice device || Web.CoreWebView2 == null) return; await Web.ExecuteScriptAsync($"setDevice({JsonSerializer.Serialize(kind)},{JsonSerializer.Serialize(device.Id)})"); }
 /// <summary>
 /// Each of the three handlers passes the kind string that matches the one ApplyDevices read for
 /// that box.
 /// </summary>
 async void Microphone_Changed(object sender, SelectionChangedEventArgs e) { await SwitchDeviceAsync("audioinput", Microphones); }
 async void Camera_Changed(object sender, SelectionChangedEventArgs e) { await SwitchDeviceAsync("videoinput", Cameras); }
 async void Speaker_Changed(object sender, SelectionChangedEventArgs e) { await SwitchDeviceAsync("audiooutput", Speakers); }
 /// <summary>
 /// Only a moderator who confirms ends the meeting for everyone; everyone else just closes the
 /// window. In both cases the Closed handler then calls leave(); a failed end is shown before the
 /// window closes.
 /// </summary>
 async void Leave_Click(object sender, RoutedEventArgs e) { if (_join.IsModerator && WhatsAppDialog.Confirm(this, "Завершение конференции", "Отключить всех участников?", "Завершить")) { try { await _realtime.EndConferenceAsync(_chatId); } catch (Exception ex) { WhatsAppDialog.Warn(this, "Видеоконференция", ex.Message); } } Close(); }
 /// <summary>
 /// Owner is captured before Close(), and the warning is queued after it, so the dialog is parented
 /// to the owner window rather than the closed one. A blocked microphone shows the slash and sets
 /// _muted, because the page turns the microphone off and leaves it off once unblocked. For
 /// "moderate", only "remove" asks for confirmation; other actions go straight to the server. Any
 /// malformed message is ignored.
 /// </summary>
 async void HandleWebMessage(object? _, CoreWebView2WebMessageReceivedEventArgs e) { try { using var doc = JsonDocument.Parse(e.WebMessageAsJson); var root = doc.RootElement; var type = root.GetProperty("type").GetString(); if (type == "error") { WhatsAppDialog.Warn(this, "Видеоконференция", root.GetProperty("message").GetString() ?? "Неизвестная ошибка"); return; } if (type == "removed") { var owner = Owner; Close(); _ = Dispatcher.BeginInvoke(() => WhatsAppDialog.Warn(owner, "Видеоконференция", "Администратор исключил вас из конференции.")); return; } if (type == "ended") { var owner = Owner; Close(); _ = Dispatcher.BeginInvoke(() => WhatsAppDialog.Warn(owner, "Видеоконференция", "Администратор завершил видеоконференцию.")); return; } if (type == "microphoneBlocked") { var blocked = root.GetProperty("blocked").GetBoolean(); _muted = true; Mute.IsEnabled = !blocked; Mute.ToolTip = blocked ? "Микрофон отключён администратором" : "Включить звук"; MuteSlash.Visibility = Visibility.Visible; Mute.Background = blocked ? new SolidColorBrush(Color.FromRgb(234, 59, 69)) : new SolidColorBrush(Color.FromRgb(32, 53, 62)); return; } if (type == "devices") { Dispatcher.Invoke(() => ApplyDevices(root)); return; } if (type == "moderate") { var action = root.GetProperty("action").GetString(); if (action != "remove" || WhatsAppDialog.Confirm(this, "Исключить участника", "Исключить участника из конференции?", "Исключить")) await _realtime.ModerateConferenceAsync(_chatId, Guid.Parse(root.GetProperty("userId").GetString()!), action!); } } catch { } }
 /// <summary>
 /// The flag is set before the await, so a second "connected" message sends no second presence
 /// update. Each window has its own session id, made when it is created, and the same id is sent
 /// when leaving.
 /// </summary>
 async void HandlePresenceMessage(object? _, CoreWebView2WebMessageReceivedEventArgs e) { try { using var doc = JsonDocument.Parse(e.WebMessageAsJson); if (doc.RootElement.GetProperty("type").GetString() == "connected" && !_presenceJoined) { _presenceJoined = true; await _realtime.SetConferencePresenceAsync(_chatId, _conferenceSessionId, true); } } catch { } }
/// <summary>
/// Only a window whose presence was sent reports leaving, with the same chat and session ids.
/// </summary>
async void HandleClosed(object? _, EventArgs __) { if (_presenceJoined) await _realtime.SetConferencePresenceAsync(_chatId, _conferenceSessionId, false); }
 /// <summary>
 /// Both failure and cancel reset sharing to off and redraw the button as idle. Screen_Click's own
 /// rollback covers script errors, not these page-side failures.
 /// </summary>
 void HandleScreenFailure(object? _, CoreWebView2WebMessageReceivedEventArgs e) { try { using var doc = JsonDocument.Parse(e.WebMessageAsJson); var type = doc.RootElement.GetProperty("type").GetString(); if (type is "screenShareFailed" or "screenShareCancelled") Dispatcher.Invoke(() => { _screen = false; Screen.ToolTip = "Начать демонстрацию"; Screen.Background = new SolidColorBrush(Color.FromRgb(32, 53, 62)); }); } catch { } }
 /// <summary>
 /// A page-side camera failure sets the flag to off and shows the slash again, so the next click
 /// tries to turn the camera on.
 /// </summary>
 void HandleCameraFailure(object? _, CoreWebView2WebMessageReceivedEventArgs e) { try { using var doc = JsonDocument.Parse(e.WebMessageAsJson); if (doc.RootElement.GetProperty("type").GetString() == "cameraFailed") Dispatcher.Invoke(() => { _camera = false; Camera.ToolTip = "Включить камеру"; CameraSlash.Visibility = Visibility.Visible; Camera.Background = new SolidColorBrush(Color.FromRgb(32, 53, 62)); }); } catch { } }
}
