using System.Diagnostics;
using System.Text;
using System.Threading.Channels;
using System.Windows;
using DalbeVik.Windows.Services;
using DalbeVik.Windows.Services.Audio;
using DalbeVik.Windows.Services.Brain;
using DalbeVik.Windows.Services.Diagnostics;
using DalbeVik.Windows.Services.Transcription;
using DalbeVik.Windows.Utils;
using DalbeVik.Windows.Views;

namespace DalbeVik.Windows.Controllers;

/// <summary>
/// The live session: transcripts are gathered into questions, which are answered one at a time
/// into the overlay. Closing the overlay ends the session and the program.
/// </summary>
public sealed class DalbeVikController
{
    private static readonly string[] SampleQuestions =
    {
        "Tell me about yourself and your most recent role.",
        "What is the most challenging project you have worked on and why?",
        "How do you handle disagreements with teammates?",
        "Why do you want to work here?",
    };

    private readonly AppConfig _config;
    private readonly DalbeVikRuntimeOptions _runtime;
    private readonly CancellationTokenSource _sessionCts = new();
    private readonly Channel<QueuedQuestion> _questions = Channel.CreateUnbounded<QueuedQuestion>();
    private readonly object _bufferLock = new();
    private readonly List<string> _fragments = new();
    private DateTime _bufferStartedUtc;
    private DateTime _lastFragmentUtc;
    private string? _lastQuestion;
    private string _licenseKey = string.Empty;
    private string _resumeText = string.Empty;
    private string _jobDescriptionText = string.Empty;
    private LlmOptions _llmOptions = new();
    private LlmService? _llm;
    private OverlayWindow? _overlay;
    private MicVadMonitor? _micVad;
    private bool _stopped;

    public DalbeVikController(AppConfig config, DalbeVikRuntimeOptions runtime)
    {
        _config = config;
        _runtime = runtime;
    }

    public async Task StartAsync()
    {
        var licenseKey = LicenseService.LoadLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            throw new InvalidOperationException("License key is required. Save a valid license key in Settings.");
        }

        _llm = new LlmService(_config.DalbeVikApiBaseUrl);
        var validation = await _llm.ValidateLicenseAsync(licenseKey);
        if (!validation.IsValid)
        {
            throw new InvalidOperationException("Invalid License Key. Please check your web dashboard.");
        }

        _licenseKey = licenseKey;
        AppLogger.Info("DalbeVikController", "License valid; credits remaining: {0}", validation.CreditsRemaining);

        var consent = new AudioConsentWindow();
        if (consent.ShowDialog() != true || !consent.Accepted)
        {
            AppLogger.Info("DalbeVikController", "Audio consent declined; exiting.");
            Application.Current.Shutdown(0);
            return;
        }

        LoadContext();
        _llmOptions = new LlmOptions
        {
            Model = AppConfigLoader.ResolveOpenAiModel(_config, _runtime.LlmModel, _runtime.LlmQualityMode),
            Temperature = _runtime.LlmTemperature ?? _config.LlmTemperature,
            MaxTokens = _runtime.LlmMaxTokens ?? _config.LlmMaxTokens,
            AnswerStyle = AppConfigLoader.NormalizeAnswerStyle(_runtime.LlmAnswerStyle ?? _config.LlmAnswerStyle),
            SystemPrompt = _config.LlmSystemPrompt
        };

        _overlay = new OverlayWindow(
            "DalbeVik is listening...",
            _config.OverlayFontSize,
            _config.OverlayTextColor,
            _config.OverlayOpacity,
            _runtime.OverlayStealth,
            new Dictionary<string, string>
            {
                ["toggle_locked"] = _config.HotkeyToggleLocked,
                ["toggle_stealth"] = _config.HotkeyToggleStealth,
                ["exit_overlay"] = _config.HotkeyExitOverlay
            });
        _overlay.Closed += (_, _) =>
        {
            Stop();
            Application.Current.Shutdown(0);
        };
        _overlay.Show();

        if (_runtime.ShowSettings)
        {
            new SettingsWindow(_runtime.SettingsPath, _config.DalbeVikApiBaseUrl).Show();
        }

        var token = _sessionCts.Token;
        StartMicVad();
        _ = Task.Run(() => RunTranscriptionAsync(token));
        _ = Task.Run(() => RunFlushTimerAsync(token));
        _ = Task.Run(() => RunAnswerLoopAsync(token));

        if (_runtime.AutoStopSeconds is > 0)
        {
            _ = Task.Delay(TimeSpan.FromSeconds(_runtime.AutoStopSeconds.Value), token)
                .ContinueWith(_ => Application.Current.Dispatcher.BeginInvoke(() => _overlay.Close()),
                    TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        AppTelemetry.Increment("session.started");
    }

    private void LoadContext()
    {
        if (!string.IsNullOrWhiteSpace(_runtime.ResumePath))
        {
            _resumeText = ResumeParser.LoadResumeText(_runtime.ResumePath).Text;
        }
        else
        {
            _resumeText = _runtime.ResumeText ?? ResumeParser.LoadResumeText(_config.ResumePath).Text;
        }

        if (!string.IsNullOrWhiteSpace(_runtime.JobDescriptionPath) || !string.IsNullOrWhiteSpace(_runtime.JobDescriptionUrl))
        {
            _jobDescriptionText = JobDescriptionLoader.LoadJobDescriptionText(_runtime.JobDescriptionPath, _runtime.JobDescriptionUrl).Text;
        }
        else
        {
            _jobDescriptionText = _runtime.JobDescriptionText
                                  ?? JobDescriptionLoader.LoadJobDescriptionText(_config.JobDescriptionPath, _config.JobDescriptionUrl).Text;
        }

        _resumeText = ResumeParser.TrimResumeText(_resumeText);
        _jobDescriptionText = JobDescriptionLoader.TrimJobDescriptionText(_jobDescriptionText);
        AppLogger.Info("DalbeVikController", "Context loaded: resume {0} chars, job description {1} chars",
            _resumeText.Length, _jobDescriptionText.Length);
    }

    private void StartMicVad()
    {
        if (!_runtime.MicVadEnabled)
        {
            return;
        }

        try
        {
            _micVad = new MicVadMonitor(
                _runtime.MicDeviceName ?? string.Empty,
                16000,
                1,
                _runtime.FrameMs,
                _runtime.MicVadThreshold,
                _runtime.MicVadHoldMs,
                onStateChange: speaking =>
                {
                    // The candidate starting to answer means the interviewer's question is over.
                    if (speaking)
                    {
                        FlushQuestion("mic_vad");
                    }
                },
                onError: ex => AppLogger.Warning("DalbeVikController", "Mic VAD error: {0}", ex.Message));
            _micVad.Start();
        }
        catch (Exception ex)
        {
            AppLogger.Warning("DalbeVikController", "Mic VAD disabled: {0}", ex.Message);
            _micVad?.Dispose();
            _micVad = null;
        }
    }

    private async Task RunTranscriptionAsync(CancellationToken token)
    {
        try
        {
            if (_runtime.MockInterviewer && string.IsNullOrWhiteSpace(_runtime.MockLiveAudioPath))
            {
                await RunMockInterviewerAsync(token);
                return;
            }

            await LiveTranscriptionService.TranscribeLiveAudioAsync(
                _config.DeepgramApiKey ?? string.Empty,
                _runtime.DeviceName,
                _runtime.SampleRate,
                _runtime.Channels,
                _runtime.FrameMs,
                _runtime.DeepgramMaxSeconds,
                _runtime.DeepgramModel,
                _runtime.DeepgramReconnectRetries,
                _runtime.DeepgramReconnectBackoffSeconds,
                _runtime.DeepgramReconnectBackoffMaxSeconds,
                _runtime.DeepgramReconnectBackoffJitter,
                onEvent: HandleTranscriptEvent,
                onAudioLevel: null,
                cancellationToken: token,
                mockAudioPath: _runtime.MockLiveAudioPath,
                mockAudioLoop: _runtime.MockLiveAudioLoop);
            FlushQuestion("stream_end");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            AppTelemetry.Increment("session.transcription.failed");
            AppLogger.Error("DalbeVikController", "Transcription failed: {0}", ex.Message);
            ShowInOverlay($"Transcription failed: {ex.Message}");
        }
    }

    private async Task RunMockInterviewerAsync(CancellationToken token)
    {
        var script = string.IsNullOrWhiteSpace(_runtime.MockScriptPath)
            ? SampleQuestions
            : File.ReadAllLines(_runtime.MockScriptPath).Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
        for (var index = 0; !token.IsCancellationRequested && script.Length > 0; index = (index + 1) % script.Length)
        {
            await Task.Delay(TimeSpan.FromSeconds(_runtime.MockQuestionIntervalSeconds), token);
            HandleTranscriptEvent(new TranscriptEvent
            {
                EventType = "Results",
                IsFinal = true,
                SpeechFinal = true,
                Transcript = script[index].Trim()
            });
        }
    }

    private void HandleTranscriptEvent(TranscriptEvent evt)
    {
        if (evt.EventType == "Results" && evt.IsFinal && !string.IsNullOrWhiteSpace(evt.Transcript))
        {
            lock (_bufferLock)
            {
                var now = DateTime.UtcNow;
                if (_fragments.Count == 0)
                {
                    _bufferStartedUtc = now;
                }

                _fragments.Add(evt.Transcript);
                _lastFragmentUtc = now;
            }
        }

        if (evt.EventType == "Results" && evt.SpeechFinal)
        {
            FlushQuestion("speech_final");
        }
        else if (evt.EventType == "UtteranceEnd")
        {
            FlushQuestion("utterance_end");
        }
    }

    private async Task RunFlushTimerAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                string? trigger = null;
                lock (_bufferLock)
                {
                    var now = DateTime.UtcNow;
                    if (_fragments.Count > 0 && (now - _lastFragmentUtc).TotalSeconds >= _runtime.QuestionFlushSilenceSeconds)
                    {
                        trigger = "silence";
                    }
                    else if (_fragments.Count > 0 && (now - _bufferStartedUtc).TotalSeconds >= _runtime.QuestionBufferMaxSeconds)
                    {
                        trigger = "buffer_max";
                    }
                }

                if (trigger is not null)
                {
                    FlushQuestion(trigger);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void FlushQuestion(string trigger)
    {
        string question;
        lock (_bufferLock)
        {
            if (_fragments.Count == 0)
            {
                return;
            }

            question = QuestionUtils.BuildQuestionFromFragments(_fragments);
            _fragments.Clear();
            if (!QuestionUtils.LooksLikeQuestion(question)
                || !QuestionUtils.ShouldSubmitQuestion(question, _runtime.MinQuestionWords, _lastQuestion))
            {
                AppLogger.Debug("DalbeVikController", "Skipped transcript ({0}): {1}", trigger, question);
                return;
            }

            _lastQuestion = question;
        }

        AppTelemetry.Increment("session.question.queued");
        AppLogger.Info("DalbeVikController", "Question queued ({0}): {1}", trigger, question);
        _questions.Writer.TryWrite(new QueuedQuestion { Text = question, Trigger = trigger });
    }

    private async Task RunAnswerLoopAsync(CancellationToken token)
    {
        try
        {
            await foreach (var question in _questions.Reader.ReadAllAsync(token))
            {
                await AnswerAsync(question, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task AnswerAsync(QueuedQuestion question, CancellationToken token)
    {
        var header = $"Q: {question.Text}\n\n";
        var answer = new StringBuilder();
        var stopwatch = Stopwatch.StartNew();
        ShowInOverlay(header + "Thinking...");
        try
        {
            await foreach (var piece in _llm!.GenerateFrameworkAsync(
                               _licenseKey, question.Text, _resumeText, _jobDescriptionText, _llmOptions, token))
            {
                if (answer.Length == 0)
                {
                    AppTelemetry.ObserveLatency("session.answer.first_token", stopwatch.Elapsed);
                }

                answer.Append(piece);
                ShowInOverlay(header + answer);
            }

            AppTelemetry.Increment("session.answer.success");
            AppTelemetry.ObserveLatency("session.answer.total", stopwatch.Elapsed);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppTelemetry.Increment("session.answer.failed");
            AppLogger.Error("DalbeVikController", "Answer failed: {0}", ex.Message);
            ShowInOverlay(header + $"Answer failed: {ex.Message}");
        }
    }

    private void ShowInOverlay(string text)
    {
        Application.Current.Dispatcher.BeginInvoke(() => _overlay?.SetText(text));
    }

    private void Stop()
    {
        if (_stopped)
        {
            return;
        }

        _stopped = true;
        _sessionCts.Cancel();
        _micVad?.Dispose();
        _micVad = null;
        AppTelemetry.Increment("session.stopped");
        AppLogger.Info("DalbeVikController", "Session stopped.");
    }
}
