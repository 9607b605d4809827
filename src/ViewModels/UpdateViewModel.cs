/*
 * A WPF view model drives an update panel through a set of stages: a check asks UpdateService for
 * a manifest, then a download reports progress and launches the installer. The Stage setter is the
 * hub. Each stage change re-raises every derived flag and text and makes WPF re-evaluate the
 * commands' CanExecute. Install needs a manifest from an earlier check, and a downloaded installer
 * path is kept after a failed launch so it can be launched again without downloading.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SyveTix.Infrastructure.Commands;
using SyveTix.Infrastructure.Localization;
using SyveTix.Infrastructure.Update;

namespace SyveTix.ViewModels
{
    public sealed class UpdateViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Read after each call for LastFailure, so failure text comes from whichever service call
        /// ran last.
        /// </summary>
        private readonly UpdateService _service = new UpdateService();
        private UpdateManifest _manifest;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Non-null means a downloaded installer exists that can be launched again; CheckAsync
        /// clears it.
        /// </summary>
        private string _installerPath;
        private UpdateStage _stage;
        private double _progress;

        public UpdateViewModel()
        {
            CheckCommand = new AsyncRelayCommand(() => CheckAsync(userInitiated: true), () => !IsBusy);
            InstallCommand = new AsyncRelayCommand(DownloadAndInstallAsync, () => CanInstall);
            // Skipping is offered only in Available, not once a download has reached Ready.
            SkipCommand = new RelayCommand(_ => SkipThisVersion(), _ => Stage == UpdateStage.Available);

            // Bound labels built from Loc.T change language only when their property is re-raised.
            Loc.Instance.LanguageChanged += (s, e) => RaiseAllText();
        }

        public UpdateStage Stage
        {
            get { return _stage; }
            // An equal value returns early, so nothing is raised when the stage does not change.
            private set
            {
                if (_stage == value) return;
                _stage = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(IsUpdateAvailable));
                OnPropertyChanged(nameof(CanInstall));
                OnPropertyChanged(nameof(ShowProgress));
                OnPropertyChanged(nameof(ShowCheckButton));
                RaiseAllText();
                // The command predicates read Stage. Without this requery, buttons could keep a
                // stale enabled state until WPF requeried on its own.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool IsUpdateAvailable => Stage == UpdateStage.Available || Stage == UpdateStage.Ready;

        public bool IsBusy => Stage == UpdateStage.Checking || Stage == UpdateStage.Downloading;

        /// <summary>
        /// Also true after a failed launch of a downloaded installer, which can be launched again.
        /// </summary>
        public bool CanInstall => Stage == UpdateStage.Available || Stage == UpdateStage.Ready
                                  || (Stage == UpdateStage.Failed && _installerPath != null);

        public bool ShowProgress => Stage == UpdateStage.Downloading;

        /// <summary>
        /// True when there is nothing to install and nothing running: in Idle, UpToDate, and
        /// Failed unless a downloaded installer can be launched again.
        /// </summary>
        public bool ShowCheckButton => !CanInstall && !IsBusy;

        public double Progress
        {
            get { return _progress; }
            private set
            {
                // Changes under 0.001 are dropped to limit notifications. Setting 0 while already
                // 0 raises nothing.
                if (Math.Abs(_progress - value) < 0.001) return;
                _progress = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ProgressText));
            }
        }

        /// <summary>
        /// The value is truncated, not rounded: 0.4567 gives (int)45.67 = 45, shown as "45 %", and
        /// 0.999 shows "99 %".
        /// </summary>
        public string ProgressText => ((int)(Progress * 100)) + " %";

        public string AvailableVersion => _manifest == null ? string.Empty : _manifest.Version;

        public string ReleaseDate => _manifest == null ? string.Empty : _manifest.ReleaseDate;

        public bool IsMandatory => _manifest != null && _manifest.Mandatory;

        public string CurrentVersionText => Loc.T("Update_Installed") + " " + UpdateService.CurrentVersion;

        public string Notes
        {
            get
            {
                if (_manifest == null) return string.Empty;

                string notes = _manifest.LocalizedNotes;
                // Blank or whitespace-only notes show a localized placeholder instead of an empty
                // area.
                return string.IsNullOrWhiteSpace(notes) ? Loc.T("Update_NoNotes") : notes;
            }
        }

        // === Controls that should only appear when there is something to show ===
        public bool HasNotes => _manifest != null;

        public bool ShowUnsignedWarning => !UpdateService.IsTrustAnchored;

        public string HeaderText
        {
            get
            {
                switch (Stage)
                {
                    case UpdateStage.Checking:
                        return Loc.T("Update_Checking");
                    case UpdateStage.Available:
                        // The localized template takes the manifest version as its {0} argument.
                        return string.Format(Loc.T("Update_Available"), AvailableVersion);
                    case UpdateStage.Downloading:
                        return Loc.T("Update_Downloading");
                    case UpdateStage.Ready:
                        return Loc.T("Update_Ready");
                    case UpdateStage.Failed:
                        return FailureText;
                    case UpdateStage.UpToDate:
                        return Loc.T("Update_UpToDate");
                    default:
                        return Loc.T("Update_Title");
                }
            }
        }

        private string FailureText
        {
            get
            {
                // Both signature failures share one message; None and any unlisted value fall to
                // the generic text.
                switch (_service.LastFailure)
                {
                    case UpdateFailure.Network:         return Loc.T("Update_FailNetwork");
                    case UpdateFailure.BadManifest:     return Loc.T("Update_FailManifest");
                    case UpdateFailure.HashMismatch:    return Loc.T("Update_FailHash");
                    case UpdateFailure.UntrustedSignature:
                    case UpdateFailure.WrongSigner:     return Loc.T("Update_FailSignature");
                    case UpdateFailure.LaunchCancelled: return Loc.T("Update_FailCancelled");
                    default:                            return Loc.T("Update_FailGeneric");
                }
            }
        }

        public ICommand CheckCommand { get; }

        public ICommand InstallCommand { get; }

        public ICommand SkipCommand { get; }

        // === Startup check, silent by design ===
        public async Task CheckOnStartupAsync()
        {
            // Resuming on the captured context keeps the Stage write below, and its notifications,
            // on the UI thread.
            await CheckAsync(userInitiated: false).ConfigureAwait(true);

            // UpToDate and Failed both just say "no update for you right now", so
            // the panel goes back to idle rather than showing nothing actionable.
            if (Stage == UpdateStage.Failed || Stage == UpdateStage.UpToDate)
                Stage = UpdateStage.Idle;
        }

        public async Task CheckAsync(bool userInitiated)
        {
            // Re-entry guard: a check requested while checking or downloading is ignored.
            if (IsBusy) return;

            // A new check starts over; an installer downloaded before is not launched from it.
            _installerPath = null;
            Stage = UpdateStage.Checking;

            _manifest = await _service.CheckAsync(userInitiated);

            // The Stage setter does not raise these properties, so they are raised here after the
            // manifest is replaced.
            OnPropertyChanged(nameof(AvailableVersion));
            OnPropertyChanged(nameof(ReleaseDate));
            OnPropertyChanged(nameof(IsMandatory));
            OnPropertyChanged(nameof(Notes));
            OnPropertyChanged(nameof(HasNotes));

            // A manifest wins over any failure. With no manifest, a recorded failure gives Failed
            // and no failure gives UpToDate.
            if (_manifest != null)
                Stage = UpdateStage.Available;
            else if (_service.LastFailure != UpdateFailure.None)
                Stage = UpdateStage.Failed;
            else
                Stage = UpdateStage.UpToDate;
        }

        private async Task DownloadAndInstallAsync()
        {
            // After a failed check or a skip there is no manifest, so nothing happens.
            if (_manifest == null) return;

            // Retry path: the installer already on disk is launched again instead of being
            // downloaded again.
            if ((Stage == UpdateStage.Ready || Stage == UpdateStage.Failed) && _installerPath != null)
            {
                Install();
                return;
            }

            Progress = 0;
            Stage = UpdateStage.Downloading;

            _cts = new CancellationTokenSource();
            try
            {
                // Progress<T> posts callbacks to the context current at construction, so Progress
                // is set through the UI-bound property.
                var progress = new Progress<double>(p => Progress = p);
                _installerPath = await _service.DownloadAsync(_manifest, progress, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                // A cancelled download goes back to Available. The manifest is kept, so Install
                // can start again.
                Stage = UpdateStage.Available;
                return;
            }
            finally
            {
                // Runs on every exit, including exceptions other than cancellation, which still
                // propagate.
                _cts.Dispose();
                _cts = null;
            }

            // A null path counts as a failure; FailureText then takes its message from the
            // service's LastFailure.
            if (_installerPath == null)
            {
                Stage = UpdateStage.Failed;
                return;
            }

            // Ready is set before launching so that a failed launch moves to Failed with
            // _installerPath still set, which keeps CanInstall true.
            Stage = UpdateStage.Ready;
            Install();
        }

        private void Install()
        {
            // A false result marks the stage Failed; the installer path stays set for another
            // attempt.
            if (!_service.LaunchAndExit(_installerPath))
                Stage = UpdateStage.Failed;
        }

        private void SkipThisVersion()
        {
            if (_manifest == null) return;

            // Recorded through a static service member. The manifest is then dropped, so
            // AvailableVersion, ReleaseDate and HasNotes go blank.
            UpdateService.SkipVersion(_manifest.Version);
            _manifest = null;
            OnPropertyChanged(nameof(AvailableVersion));
            OnPropertyChanged(nameof(ReleaseDate));
            OnPropertyChanged(nameof(IsMandatory));
            OnPropertyChanged(nameof(HasNotes));
            // Notes is re-raised by RaiseAllText in the Stage setter. Idle with no installer makes
            // ShowCheckButton true.
            Stage = UpdateStage.Idle;
        }

        /// <summary>
        /// These are the texts built from Loc.T or the manifest that the Stage setter does not
        /// raise one by one.
        /// </summary>
        private void RaiseAllText()
        {
            OnPropertyChanged(nameof(HeaderText));
            OnPropertyChanged(nameof(Notes));
            OnPropertyChanged(nameof(CurrentVersionText));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When called with no argument from a property setter, CallerMemberName supplies that
        /// property's name.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
