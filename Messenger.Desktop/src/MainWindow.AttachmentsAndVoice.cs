/*
 * Handles attachments and voice messages for the main window's chat composer and message list.
 * Clipboard pastes and attachment clicks feed files into the view model or download them to disk.
 * Voice recording runs in stages: RecordVoice_Click starts NAudio capture into a temporary 16 kHz
 * mono WAV file, and stopping the capture fires VoiceCapture_RecordingStopped, which switches the
 * panel to a preview state from which the recording can be played, sought, sent or cancelled. A
 * single shared media player and progress timer serve both that preview and playback of received
 * voice attachments, so starting either one resets the other through ResetVoicePlayback.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Messenger.Desktop.Contracts;
using Messenger.Desktop.ViewModels;
using Microsoft.Win32;
using NAudio.Wave;

namespace Messenger.Desktop;

/// <summary>Main Talvelio application window.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true when the paste was handled here, including when it failed and a status was
    /// shown, and false when normal paste handling should run. File lists are checked before text,
    /// and any text on the clipboard wins over an image.
    /// </summary>
    private async Task<bool> TryPasteAttachmentAsync()
    {
        if (DataContext is not MainViewModel vm || vm.SelectedChat is null || vm.IsUploading)
        {
            return false;
        }

        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                // Only paths that still exist are kept; if none remain, the paste falls through as
                // unhandled.
                var files = Clipboard.GetFileDropList().Cast<string>()
                    .Where(File.Exists)
                    .ToArray();
                if (files.Length == 0)
                {
                    return false;
                }

                vm.AddPendingFiles(files, isTemporary: false);
                return true;
            }

            // When text is present, returning false lets the text paste into the input box, even
            // if an image is also on the clipboard.
            if (Clipboard.ContainsText())
            {
                return false;
            }

            if (!Clipboard.ContainsImage())
            {
                return false;
            }

            var image = Clipboard.GetImage();
            if (image is null)
            {
                return false;
            }

            // The image is written to a PNG in the temp folder, named after the local time to the
            // second, and handed over as a temporary file.
            var temporary = Path.Combine(Path.GetTempPath(), $"Снимок экрана {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png");
            try
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                // The stream is disposed before AddPendingFiles runs, so the file is complete and
                // closed when the view model takes it.
                await using (var stream = File.Create(temporary))
                {
                    encoder.Save(stream);
                    await stream.FlushAsync();
                }

                vm.AddPendingFiles([temporary], isTemporary: true);
            }
            catch
            {
                // Removes a partly written PNG before rethrowing, so the outer handler reports the
                // error and no stray file is left behind.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }

                throw;
            }

            return true;
        }
        catch (Exception exception)
        {
            vm.Status = "Не удалось вставить файл: " + exception.Message;
            // Returns true even on failure, because the paste was consumed and the error is
            // already in the status line.
            return true;
        }
    }

    private async void Attachment_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: AttachmentDto attachment } ||
            DataContext is not MainViewModel vm)
        {
            return;
        }

        // For images, a retry of the preview comes first; only when RetryAttachmentPreviewAsync
        // returns false is the file downloaded and opened.
        if (attachment.IsImage && await vm.RetryAttachmentPreviewAsync(attachment.Id))
        {
            return;
        }

        await OpenAttachmentAsync(vm, attachment);
    }

    private async void GroupMediaItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: GroupMediaCatalogItem item } ||
            DataContext is not MainViewModel vm)
        {
            return;
        }

        // A link item is opened by the shell and never falls through to the attachment branch; a
        // shell failure is only reported in the status.
        if (item.Url is not null)
        {
            try
            {
                Process.Start(new ProcessStartInfo(item.Url) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                vm.Status = "Не удалось открыть ссылку: " + exception.Message;
            }
            return;
        }

        if (item.Attachment is not null)
        {
            await OpenAttachmentAsync(vm, item.Attachment);
        }
    }

    /// <summary>
    /// Images are saved straight into the user's Downloads folder under a name that does not clash
    /// with existing files, and are then opened. Every other file goes through a save dialog. Any
    /// exception, including from the download, ends up in the status line.
    /// </summary>
    private async Task OpenAttachmentAsync(MainViewModel vm, AttachmentDto attachment)
    {
        try
        {
            // A blank server file name falls back to a fixed default so that the dialog and
            // UniqueFileName always get a name.
            var fileName = string.IsNullOrWhiteSpace(attachment.FileName)
                ? "вложение"
                : attachment.FileName;

            if (attachment.IsImage)
            {
                var downloads = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");
                Directory.CreateDirectory(downloads);
                var destination = UniqueFileName(downloads, fileName);
                await vm.DownloadAttachmentAsync(attachment, destination);
                // The existence check covers a download that returned without writing the file.
                if (File.Exists(destination))
                {
                    // The file is opened in its default viewer only if its content decodes as an
                    // image whose codec lists this extension; otherwise only the saved path is
                    // reported.
                    if (IsImageMatchingExtension(destination))
                    {
                        Process.Start(new ProcessStartInfo(destination) { UseShellExecute = true });
                    }
                    else
                    {
                        vm.Status = "Файл сохранён: " + destination;
                    }
                }
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Сохранить файл",
                FileName = fileName,
                OverwritePrompt = true
            };
            // ShowDialog returns null or false on cancel, so nothing is downloaded then.
            if (dialog.ShowDialog(this) == true)
            {
                await vm.DownloadAttachmentAsync(attachment, dialog.FileName);
            }
        }
        catch (Exception exception)
        {
            vm.Status = "Не удалось скачать файл: " + exception.Message;
        }
    }

    private void RecordVoice_Click(object sender, RoutedEventArgs e)
    {
        // Recording is offered only in a selected chat where the current user is a member.
        if (DataContext is not MainViewModel vm
            || vm.SelectedChat is not { IsCurrentUserMember: true })
        {
            return;
        }

        if (WaveInEvent.DeviceCount <= 0)
        {
            ShowVoiceDeviceError(
                "Микрофон не найден",
                "Подключите микрофон или гарнитуру и повторите попытку. Если устройство уже подключено, проверьте доступ к микрофону в параметрах Windows.");
            return;
        }

        try
        {
            // Tears down any earlier recording and deletes its file before a new one starts, so
            // that only one capture and writer exist at a time.
            CleanupVoiceRecording(deleteFile: true);

            var folder = Path.Combine(Path.GetTempPath(), "Ralnerel", "voice");
            Directory.CreateDirectory(folder);
            _recordingPath = Path.Combine(folder, $"Голосовое сообщение {DateTime.Now:yyyy-MM-dd HH-mm-ss}.wav");
            // 16 kHz, 16-bit mono with 80 ms buffers gives 1280 samples, or 2560 bytes, per
            // DataAvailable call.
            _voiceCapture = new WaveInEvent
            {
                WaveFormat = new WaveFormat(16000, 16, 1),
                BufferMilliseconds = 80
            };
            // The writer is created and both handlers are attached before StartRecording, so the
            // first buffer already has somewhere to go.
            _voiceWriter = new WaveFileWriter(_recordingPath, _voiceCapture.WaveFormat);
            _voiceCapture.DataAvailable += VoiceCapture_DataAvailable;
            _voiceCapture.RecordingStopped += VoiceCapture_RecordingStopped;
            _recordingStartedAt = DateTime.UtcNow;
            _recordingFinished = false;
            _voiceRecordingPaused = false;
            _voicePauseStartedAt = null;
            _voicePausedDuration = TimeSpan.Zero;
            _sendVoiceWhenStopped = false;
            _liveVoiceSamples.Clear();
            RecordingTimeText.Text = "0:00";
            RecordingDot.Visibility = Visibility.Visible;
            // The duration of 1 is a placeholder until the real length is read from the finished
            // file in VoiceCapture_RecordingStopped.
            _recordingDurationSeconds = 1;
            LiveRecordingWaveform.Position = 0;
            LiveRecordingWaveform.Duration = 1;
            LiveRecordingWaveform.IsLive = true;
            LiveRecordingWaveform.IsHitTestVisible = false;
            LiveRecordingWaveform.Samples = [];
            RecordingStateText.Text = "Запись";
            PauseVoiceGlyph.Text = "❚❚";
            PauseVoiceButton.ToolTip = "Приостановить запись";
            PauseVoiceButton.Visibility = Visibility.Visible;
            SendVoiceButton.Visibility = Visibility.Visible;
            MessageInputBorder.Visibility = Visibility.Collapsed;
            SendMessageButton.Visibility = Visibility.Collapsed;
            RecordVoiceButton.Visibility = Visibility.Collapsed;
            VoiceRecorderPanel.Visibility = Visibility.Visible;
            // The view model is told about the recording without awaiting the call, so the UI
            // switch and the capture start are not delayed.
            _ = vm.SetVoiceRecordingAsync(true);

            _voiceCapture.StartRecording();
            _recordingTimer.Start();
            vm.Status = "Идёт запись голосового сообщения";
        }
        catch (Exception exception)
        {
            // On failure, the recording flag and all capture state are rolled back before the
            // error overlay is shown.
            _ = vm.SetVoiceRecordingAsync(false);
            CleanupVoiceRecording(deleteFile: true);
            vm.Status = "Микрофон недоступен";
            ShowVoiceDeviceError("Не удалось включить микрофон", GetMicrophoneErrorText(exception));
        }
    }

    /// <summary>
    /// Appends each buffer to the WAV file and turns it into a single level for the live waveform.
    /// Buffers that arrive while paused are dropped entirely.
    /// </summary>
    private void VoiceCapture_DataAvailable(object? sender, WaveInEventArgs e)
    {
        if (_voiceRecordingPaused)
        {
            return;
        }

        _voiceWriter?.Write(e.Buffer, 0, e.BytesRecorded);
        _voiceWriter?.Flush();

        double sumOfSquares = 0;
        var sampleCount = 0;
        // Reads little-endian 16-bit samples two bytes at a time; the index + 1 bound skips a
        // trailing odd byte instead of reading past BytesRecorded.
        for (var index = 0; index + 1 < e.BytesRecorded; index += 2)
        {
            var sample = BitConverter.ToInt16(e.Buffer, index) / 32768d;
            sumOfSquares += sample * sample;
            sampleCount++;
        }

        // The RMS is scaled and curved, then clamped to [0.025, 1]. Example: RMS 0.1 gives
        // (0.52)^0.72 ≈ 0.62, silence gives the 0.025 floor, and any RMS above about 0.19 hits 1.
        var rms = sampleCount == 0 ? 0 : Math.Sqrt(sumOfSquares / sampleCount);
        var level = Math.Clamp(
            Math.Pow(rms * 5.2, 0.72),
            0.025,
            1);
        // This handler may run off the UI thread, so the sample list and the control are updated
        // through the dispatcher. Beyond 9,000 levels (about 12 minutes at 80 ms buffers) the
        // oldest is dropped.
        Dispatcher.BeginInvoke(() =>
        {
            _liveVoiceSamples.Add(level);
            if (_liveVoiceSamples.Count > 9_000)
            {
                _liveVoiceSamples.RemoveAt(0);
            }

            LiveRecordingWaveform.Samples = _liveVoiceSamples.ToArray();
        });
    }

    /// <summary>
    /// Runs after StopRecording, whether from finishing, pausing, sending or the time limit, and
    /// after device errors. It either shows an error and discards the recording, or switches the
    /// panel to preview.
    /// </summary>
    private void VoiceCapture_RecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (DataContext is MainViewModel recordingViewModel)
        {
            _ = recordingViewModel.SetVoiceRecordingAsync(false);
        }

        // Dispatcher.Invoke keeps the rest of this handler on the UI thread. The writer is
        // disposed first so the WAV file is finished before its length is checked and it is
        // reopened for reading.
        Dispatcher.Invoke(() =>
        {
            _recordingTimer.Stop();
            _voiceWriter?.Dispose();
            _voiceWriter = null;
            _voiceCapture?.Dispose();
            _voiceCapture = null;

            // A capture error, a missing file, or a file of 44 bytes or less counts as a failed
            // recording; the last case is reported as a recording with no sound.
            if (e.Exception is not null
                || _recordingPath is null
                || !File.Exists(_recordingPath)
                || new FileInfo(_recordingPath).Length <= 44)
            {
                if (DataContext is MainViewModel failedRecordingViewModel)
                {
                    failedRecordingViewModel.Status = e.Exception is null
                        ? "Запись получилась пустой"
                        : "Ошибка записи: " + e.Exception.Message;
                }

                ShowVoiceDeviceError(
                    e.Exception is null ? "Не удалось записать сообщение" : "Микрофон перестал отвечать",
                    e.Exception is null
                        ? "Запись не содержит звука. Проверьте выбранный микрофон и уровень входного сигнала."
                        : GetMicrophoneErrorText(e.Exception));
                CleanupVoiceRecording(deleteFile: true);
                return;
            }

            _recordingFinished = true;
            RecordingDot.Visibility = Visibility.Collapsed;
            using (var reader = new WaveFileReader(_recordingPath))
            {
                // The duration is read back from the file and floored at 0.1 s, so the preview
                // waveform never gets a zero length.
                _recordingDurationSeconds = Math.Max(0.1, reader.TotalTime.TotalSeconds);
            }

            LiveRecordingWaveform.IsLive = false;
            LiveRecordingWaveform.IsHitTestVisible = true;
            LiveRecordingWaveform.Position = 0;
            LiveRecordingWaveform.Duration = _recordingDurationSeconds;
            UpdateRecordingPreviewTime(0);
            RecordingStateText.Text = "Готово";
            // From here on, the pause button acts as a play/pause toggle for the recording, and
            // its glyph text is also used as the playback state.
            PauseVoiceGlyph.Text = "▶";
            PauseVoiceButton.ToolTip = "Прослушать запись";
            PauseVoiceButton.IsEnabled = true;
            PauseVoiceButton.Visibility = Visibility.Visible;
            SendVoiceButton.Visibility = Visibility.Visible;

            if (DataContext is MainViewModel vm)
            {
                vm.Status = "Прослушайте или отправьте голосовое сообщение";
            }

            // A send requested during recording is carried out now that the file is complete; the
            // flag is cleared first so the send runs once.
            if (_sendVoiceWhenStopped)
            {
                _sendVoiceWhenStopped = false;
                SendVoice_Click(this, new RoutedEventArgs());
            }
        });
    }

    /// <summary>
    /// Elapsed time is wall-clock time since the start, minus the finished pauses and minus any
    /// pause still in progress, floored at zero. Example: 75.4 s shows as "1:15". At 15 minutes the
    /// recording is stopped automatically.
    /// </summary>
    private void RecordingTimer_Tick(object? sender, EventArgs e)
    {
        var currentPauseDuration =
            _voicePauseStartedAt is DateTime pauseStartedAt
                ? DateTime.UtcNow - pauseStartedAt
                : TimeSpan.Zero;
        var duration =
            DateTime.UtcNow - _recordingStartedAt - _voicePausedDuration - currentPauseDuration;
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }
        RecordingTimeText.Text = $"{(int)duration.TotalMinutes}:{duration.Seconds:00}";
        if (duration >= TimeSpan.FromMinutes(15))
        {
            FinishVoice_Click(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Two known low-level message patterns get a fixed explanation without the raw text; any other
    /// message is appended after the general hint.
    /// </summary>
    private static string GetMicrophoneErrorText(Exception exception)
    {
        var message = exception.Message;
        if (message.Contains("Unspecified error", StringComparison.OrdinalIgnoreCase)
            || message.Contains("MMSYSERR", StringComparison.OrdinalIgnoreCase))
        {
            return "Windows не смогла открыть устройство записи. Возможно, микрофон используется другой программой, отключён или для Talvelio запрещён доступ к нему.";
        }

        return "Windows не смогла открыть устройство записи. Проверьте подключение, разрешение на использование микрофона и повторите попытку.\n\n" + message;
    }

    private void ShowVoiceDeviceError(string title, string message)
    {
        VoiceDeviceErrorTitle.Text = title;
        VoiceDeviceErrorText.Text = message;
        VoiceDeviceErrorOverlay.Visibility = Visibility.Visible;
    }

    private void CloseVoiceDeviceError_Click(object sender, RoutedEventArgs e)
    {
        VoiceDeviceErrorOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Only stops the capture; the rest happens in VoiceCapture_RecordingStopped.
    /// </summary>
    private void FinishVoice_Click(object sender, RoutedEventArgs e)
    {
        _voiceCapture?.StopRecording();
    }

    /// <summary>
    /// Once the recording is finished, this toggles preview playback. During recording, it stops
    /// the capture and shows a preparing state until VoiceCapture_RecordingStopped switches to the
    /// preview.
    /// </summary>
    private void PauseVoice_Click(object sender, RoutedEventArgs e)
    {
        if (_recordingFinished)
        {
            if (_recordingPath is null || !File.Exists(_recordingPath))
            {
                return;
            }

            // The shared player may still hold a chat voice message; the recording takes its place.
            if (_voicePlayer.Source is null || _playingAttachmentId is not null)
            {
                ResetVoicePlayback();
                _voicePlayer.Open(new Uri(_recordingPath));
                _voicePlayer.Play();
                _voiceProgressTimer.Start();
                PauseVoiceGlyph.Text = "❚❚";
                PauseVoiceButton.ToolTip = "Приостановить прослушивание";
                return;
            }

            // Uses the glyph text as the playback state: the pause glyph means it is playing now.
            if (PauseVoiceGlyph.Text == "❚❚")
            {
                _voicePlayer.Pause();
                _voiceProgressTimer.Stop();
                PauseVoiceGlyph.Text = "▶";
                PauseVoiceButton.ToolTip = "Продолжить прослушивание";
            }
            else
            {
                // When playback has reached the end, within 0.05 s, playing again restarts from
                // the beginning instead of resuming at the end.
                if (_voicePlayer.Position.TotalSeconds >= _recordingDurationSeconds - 0.05)
                {
                    _voicePlayer.Position = TimeSpan.Zero;
                }

                _voicePlayer.Play();
                _voiceProgressTimer.Start();
                PauseVoiceGlyph.Text = "❚❚";
                PauseVoiceButton.ToolTip = "Приостановить прослушивание";
            }
            return;
        }

        if (_voiceCapture is null)
        {
            return;
        }

        RecordingDot.Visibility = Visibility.Collapsed;
        RecordingStateText.Text = "Подготовка";
        // The button stays disabled until the stop completes; CleanupVoiceRecording enables it
        // again.
        PauseVoiceButton.IsEnabled = false;
        _voiceCapture.StopRecording();
    }

    private void CancelVoice_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel recordingViewModel)
        {
            _ = recordingViewModel.SetVoiceRecordingAsync(false);
        }

        CleanupVoiceRecording(deleteFile: true);
        if (DataContext is MainViewModel vm)
        {
            vm.Status = "Запись удалена";
        }
    }

    /// <summary>
    /// Sending before the recording is finished only sets _sendVoiceWhenStopped and stops the
    /// capture; VoiceCapture_RecordingStopped then calls this method again to do the actual send.
    /// </summary>
    private async void SendVoice_Click(object sender, RoutedEventArgs e)
    {
        if (!_recordingFinished)
        {
            if (_voiceCapture is null)
            {
                return;
            }

            _sendVoiceWhenStopped = true;
            SendVoiceButton.IsEnabled = false;
            _voiceCapture.StopRecording();
            return;
        }

        if (_recordingPath is null || DataContext is not MainViewModel vm)
        {
            return;
        }

        var path = _recordingPath;
        SendVoiceButton.IsEnabled = false;
        try
        {
            // Closes the preview player so it no longer has the file open while it is sent and
            // then deleted.
            _voicePlayer.Close();
            await vm.SendVoiceAsync(path);
            CleanupVoiceRecording(deleteFile: true);
        }
        catch
        {
            SendVoiceButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Clicking the attachment that is already loaded toggles pause and play. Any other attachment
    /// replaces the current playback, using a cached temp WAV per attachment id and downloading it
    /// only when the cached file is missing.
    /// </summary>
    private async void VoiceAttachment_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AttachmentListItem item } ||
            DataContext is not MainViewModel vm)
        {
            return;
        }

        var attachment = item.Attachment;
        if (_playingAttachmentId == attachment.Id)
        {
            if (item.IsAudioPlaying)
            {
                _voicePlayer.Pause();
                item.IsAudioPlaying = false;
                _voiceProgressTimer.Stop();
            }
            else
            {
                _voicePlayer.Play();
                item.IsAudioPlaying = true;
                _voiceProgressTimer.Start();
            }
            return;
        }

        try
        {
            ResetVoicePlayback();
            if (!_voiceFiles.TryGetValue(attachment.Id, out var path) || !File.Exists(path))
            {
                var folder = Path.Combine(Path.GetTempPath(), "Ralnerel", "playback");
                Directory.CreateDirectory(folder);
                // The file is named after the attachment id in "N" format (32 hex digits with no
                // hyphens), so each attachment maps to one reusable file.
                path = Path.Combine(folder, $"{attachment.Id:N}.wav");
                var bytes = await vm.GetAttachmentBytesAsync(attachment.Id);
                await File.WriteAllBytesAsync(path, bytes);
                _voiceFiles[attachment.Id] = path;
            }

            _playingAttachmentId = attachment.Id;
            _playingVoiceItem = item;
            // MediaOpened is attached before Open so the duration and any pending seek can be
            // applied; ResetVoicePlayback detaches it first, so it is never attached twice.
            _voicePlayer.MediaOpened += VoicePlayer_MediaOpened;
            _voicePlayer.Open(new Uri(path));
            _voicePlayer.Play();
            item.IsAudioPlaying = true;
            _voiceProgressTimer.Start();
        }
        catch (Exception exception)
        {
            ResetVoicePlayback();
            vm.Status = "Не удалось воспроизвести запись: " + exception.Message;
        }
    }

    /// <summary>
    /// Stops and closes the shared player and returns the previously playing attachment row to its
    /// idle state and position 0; after this call, no attachment counts as current.
    /// </summary>
    private void ResetVoicePlayback()
    {
        _voiceProgressTimer.Stop();
        _voicePlayer.MediaOpened -= VoicePlayer_MediaOpened;
        _voicePlayer.Stop();
        _voicePlayer.Close();
        if (_playingVoiceItem is not null)
        {
            _playingVoiceItem.IsAudioPlaying = false;
            _playingVoiceItem.AudioPosition = 0;
        }

        _playingVoiceItem = null;
        _playingAttachmentId = null;
        _pendingAttachmentSeekSeconds = null;
        _resumeAttachmentAfterSeek = false;
    }

    private void VoicePlayer_MediaOpened(object? sender, EventArgs e)
    {
        if (_playingVoiceItem is null || !_voicePlayer.NaturalDuration.HasTimeSpan)
        {
            return;
        }

        // Uses the media's natural duration, but at least 1 second, so the row's waveform always
        // has a positive length.
        _playingVoiceItem.AudioDurationSeconds = Math.Max(
            1,
            _voicePlayer.NaturalDuration.TimeSpan.TotalSeconds);
        ApplyPendingAttachmentSeek();
    }

    /// <summary>
    /// The shared timer drives either the recording preview (when a recording is finished and the
    /// player has a source) or the current attachment row. The position is capped at the known
    /// duration in both cases.
    /// </summary>
    private void VoiceProgressTimer_Tick(object? sender, EventArgs e)
    {
        if (_recordingFinished && _voicePlayer.Source is not null)
        {
            var position = Math.Clamp(
                _voicePlayer.Position.TotalSeconds,
                0,
                _recordingDurationSeconds);
            LiveRecordingWaveform.Position = position;
            UpdateRecordingPreviewTime(position);
            return;
        }

        if (_playingVoiceItem is null)
        {
            return;
        }

        _playingVoiceItem.AudioPosition = Math.Min(
            _playingVoiceItem.AudioDurationSeconds,
            _voicePlayer.Position.TotalSeconds);
    }

    /// <summary>
    /// The waveform's Position already holds the point the user picked. It is clamped to 0.02 s
    /// before the end. If the player has no source yet, the file is opened and the seek is left
    /// pending for PreviewVoicePlayer_MediaOpened.
    /// </summary>
    private void LiveRecordingWaveform_SeekRequested(object? sender, RoutedEventArgs e)
    {
        if (!_recordingFinished || _recordingPath is null)
        {
            return;
        }

        // Whether preview playback was running is read from the glyph before anything changes.
        var wasPlaying = PauseVoiceGlyph.Text == "❚❚";
        var requested = Math.Clamp(
            LiveRecordingWaveform.Position,
            0,
            Math.Max(0, _recordingDurationSeconds - 0.02));
        if (_voicePlayer.Source is null)
        {
            _pendingPreviewSeekSeconds = requested;
            _resumePreviewAfterOpen = wasPlaying;
            _voicePlayer.Open(new Uri(_recordingPath));
        }
        else
        {
            _voicePlayer.Position = TimeSpan.FromSeconds(requested);
            if (wasPlaying)
            {
                _voicePlayer.Play();
                _voiceProgressTimer.Start();
            }
        }

        LiveRecordingWaveform.Position = requested;
        UpdateRecordingPreviewTime(requested);
    }

    private void PreviewVoicePlayer_MediaOpened(object? sender, EventArgs e)
    {
        // Only applies a seek left pending by LiveRecordingWaveform_SeekRequested; the value is
        // cleared before it is applied, so it is used once.
        if (!_recordingFinished || _pendingPreviewSeekSeconds is not double requested)
        {
            return;
        }

        _pendingPreviewSeekSeconds = null;
        _voicePlayer.Position = TimeSpan.FromSeconds(requested);
        if (_resumePreviewAfterOpen)
        {
            _voicePlayer.Play();
            _voiceProgressTimer.Start();
        }
        _resumePreviewAfterOpen = false;
    }

    /// <summary>
    /// Shows the position and the total as m:ss. Example: 65 s of 130 s gives "1:05 / 2:10".
    /// </summary>
    private void UpdateRecordingPreviewTime(double position)
    {
        static string Format(double seconds)
        {
            var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return $"{(int)time.TotalMinutes}:{time.Seconds:00}";
        }

        RecordingTimeText.Text = Format(position) + " / " + Format(_recordingDurationSeconds);
    }

    /// <summary>
    /// Seeks only the attachment that is currently loaded; the waveform has already written the
    /// chosen point into item.AudioPosition.
    /// </summary>
    private void VoiceWaveform_SeekRequested(object? sender, RoutedEventArgs e)
    {
        if (sender is not VoiceWaveformControl { Tag: AttachmentListItem item } ||
            _playingAttachmentId != item.Id)
        {
            return;
        }

        SeekPlayingAttachment(item, item.AudioPosition);
    }

    /// <summary>
    /// Clamps the target to 0.02 s before the end, for example a 10 s clip limits a request of 12
    /// to 9.98. It pauses if playing and applies the seek later at Background dispatcher priority
    /// instead of right away.
    /// </summary>
    private void SeekPlayingAttachment(AttachmentListItem item, double requested)
    {
        if (_playingAttachmentId != item.Id || _voicePlayer.Source is null)
        {
            return;
        }

        _pendingAttachmentSeekSeconds = Math.Clamp(
            requested,
            0,
            Math.Max(0, item.AudioDurationSeconds - 0.02));
        _resumeAttachmentAfterSeek = item.IsAudioPlaying;
        item.AudioPosition = _pendingAttachmentSeekSeconds.Value;
        if (_resumeAttachmentAfterSeek)
        {
            _voicePlayer.Pause();
        }
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(ApplyPendingAttachmentSeek));
    }

    /// <summary>
    /// Called both from VoicePlayer_MediaOpened and from the deferred dispatcher call. Clearing the
    /// pending value makes whichever call comes second do nothing.
    /// </summary>
    private void ApplyPendingAttachmentSeek()
    {
        if (_pendingAttachmentSeekSeconds is not double requested
            || _playingVoiceItem is null
            || _voicePlayer.Source is null)
        {
            return;
        }

        _voicePlayer.Position = TimeSpan.FromSeconds(requested);
        _playingVoiceItem.AudioPosition = requested;
        _pendingAttachmentSeekSeconds = null;
        if (_resumeAttachmentAfterSeek)
        {
            _voicePlayer.Play();
            _voiceProgressTimer.Start();
        }
        _resumeAttachmentAfterSeek = false;
    }

    /// <summary>
    /// Returns the whole recorder to idle, from any state. Capture handlers are detached before
    /// StopRecording so the stop does not run VoiceCapture_RecordingStopped. Errors from the stop
    /// are ignored, and each control is null-checked before it is reset.
    /// </summary>
    private void CleanupVoiceRecording(bool deleteFile)
    {
        _recordingTimer.Stop();
        _voiceProgressTimer.Stop();
        var capture = _voiceCapture;
        _voiceCapture = null;
        if (capture is not null)
        {
            capture.DataAvailable -= VoiceCapture_DataAvailable;
            capture.RecordingStopped -= VoiceCapture_RecordingStopped;
            try { capture.StopRecording(); } catch { }
            capture.Dispose();
        }

        _voiceWriter?.Dispose();
        _voiceWriter = null;
        ResetVoicePlayback();
        if (deleteFile && _recordingPath is not null)
        {
            TryDelete(_recordingPath);
        }

        _recordingPath = null;
        _recordingFinished = false;
        _recordingDurationSeconds = 1;
        _pendingPreviewSeekSeconds = null;
        _resumePreviewAfterOpen = false;
        _pendingAttachmentSeekSeconds = null;
        _resumeAttachmentAfterSeek = false;
        _voiceRecordingPaused = false;
        _voicePauseStartedAt = null;
        _voicePausedDuration = TimeSpan.Zero;
        _sendVoiceWhenStopped = false;
        _liveVoiceSamples.Clear();
        if (LiveRecordingWaveform is not null)
        {
            LiveRecordingWaveform.Samples = [];
            LiveRecordingWaveform.Position = 0;
            LiveRecordingWaveform.Duration = 1;
            LiveRecordingWaveform.IsLive = true;
            LiveRecordingWaveform.IsHitTestVisible = false;
        }
        if (VoiceRecorderPanel is not null)
        {
            VoiceRecorderPanel.Visibility = Visibility.Collapsed;
        }
        if (MessageInputBorder is not null)
        {
            MessageInputBorder.Visibility = Visibility.Visible;
        }
        if (SendMessageButton is not null)
        {
            SendMessageButton.Visibility = Visibility.Visible;
        }
        if (RecordVoiceButton is not null)
        {
            RecordVoiceButton.Visibility = Visibility.Visible;
        }
        if (SendVoiceButton is not null)
        {
            SendVoiceButton.IsEnabled = true;
        }
        if (PauseVoiceButton is not null)
        {
            PauseVoiceButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Decodes the file's header and checks whether its own extension is in the decoder's
    /// comma-separated extension list, ignoring case. A missing extension or any decode failure
    /// gives false.
    /// </summary>
    private static bool IsImageMatchingExtension(string path)
    {
        var extension = Path.GetExtension(path);
        if (string.IsNullOrEmpty(extension))
        {
            return false;
        }

        try
        {
            using var stream = File.OpenRead(path);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
            var extensions = decoder.CodecInfo?.FileExtensions ?? string.Empty;
            return extensions
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(extension, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Keeps only the last path segment of the name, with a fixed default when that is blank, and
    /// adds " (n)" until the path is free. Example: if "photo.jpg" exists, the result is "photo
    /// (1).jpg", then "photo (2).jpg".
    /// </summary>
    private static string UniqueFileName(string directory, string fileName)
    {
        var name = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Изображение.png";
        }

        var path = Path.Combine(directory, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var index = 1; File.Exists(path); index++)
        {
            path = Path.Combine(directory, $"{stem} ({index}){extension}");
        }

        return path;
    }
}
