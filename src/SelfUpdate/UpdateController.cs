using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace SelfUpdate
{
    // The update section's state machine between the UI and Updater: check,
    // download, restart. The network work runs off the UI thread; every
    // change of state is made and announced on the UI thread, so whoever
    // handles Changed may touch controls and reads a consistent state.
    internal sealed class UpdateController
    {
        public enum State { Idle, Checking, Current, Available, Downloading, Ready, Error }

        public readonly UpdateTexts Texts;
        public State Status { get; private set; }
        public string StatusText { get; private set; }
        public UpdateInfo Info { get; private set; }
        public long Done { get; private set; }
        public long Total { get; private set; }

        // Always raised on the thread that made the controller (when it had a
        // SynchronizationContext), never on a worker thread.
        public event EventHandler Changed;

        private readonly Updater updater;
        private readonly SynchronizationContext ui;

        // Made on the UI thread: the context captured here is where results go back to.
        public UpdateController(Updater updater, UpdateTexts texts)
        {
            if (updater == null) throw new ArgumentNullException("updater");
            this.updater = updater;
            Texts = texts ?? new UpdateTexts();
            StatusText = "";
            ui = SynchronizationContext.Current;
        }

        // automatic is the quiet check at start: a result is kept for the About
        // dialog, but a failure nobody asked about is dropped and the previous
        // state returns, so the dialog's own check later runs afresh.
        public void Check(bool automatic)
        {
            // Nothing to check while busy; a downloaded update waits for its restart.
            if (Status == State.Checking || Status == State.Downloading || Status == State.Ready) return;
            State before = Status;
            string beforeText = StatusText;
            Set(State.Checking, Texts.Checking);
            Task.Run(delegate
            {
                try
                {
                    UpdateInfo info = updater.Check();
                    OnUi(delegate { Found(info); });
                }
                catch (Exception ex)
                {
                    // Updater's messages name the problem but never the URL.
                    string message = ex.Message;
                    OnUi(delegate
                    {
                        if (automatic) Set(before, beforeText);
                        else Set(State.Error, Texts.Error + message);
                    });
                }
            });
        }

        private void Found(UpdateInfo info)
        {
            Info = info;
            if (!info.UpdateAvailable)
            {
                Set(State.Current, Format(Texts.UpToDate, info.CurrentVersion));
                return;
            }
            string text = Format(Texts.Available, info.LatestVersion);
            // The reason tells why the primary button opens the release page instead of downloading.
            string reason = info.CanDownload ? "" : ReasonText(info.Reason);
            Set(State.Available, reason.Length == 0 ? text : text + " " + reason);
        }

        private string ReasonText(string reason)
        {
            switch (reason)
            {
                case "scoop": return Format(Texts.ReasonScoop, updater.ScoopName);
                case "managed": return Texts.ReasonManaged ?? "";
                case "unsigned": return Texts.ReasonUnsigned ?? "";
                case "readonly": return Texts.ReasonReadonly ?? "";
                default: return "";
            }
        }

        public void Download()
        {
            if (Status != State.Available || Info == null || !Info.CanDownload) return;
            UpdateInfo info = Info;
            Done = 0;
            Total = info.AssetSize;
            Set(State.Downloading, Format(Texts.Downloading, info.LatestVersion));
            Task.Run(delegate
            {
                try
                {
                    // Progress comes every 80 ms at most, so posting each one is cheap.
                    updater.Prepare(info, delegate(long done, long total)
                    {
                        OnUi(delegate { Done = done; Total = total; Raise(); });
                    });
                    OnUi(delegate { Set(State.Ready, Format(Texts.Ready, info.LatestVersion)); });
                }
                catch (Exception ex)
                {
                    // E.g. a refused signature: the message says so, nothing was written.
                    string message = ex.Message;
                    OnUi(delegate { Set(State.Error, Texts.Error + message); });
                }
            });
        }

        // Never throws: it is called straight from a button's Click, and Mono
        // ends the program when an exception leaves a handler.
        public void OpenReleasePage()
        {
            string url = Info != null && !string.IsNullOrEmpty(Info.ReleaseUrl) ? Info.ReleaseUrl : updater.ReleasesPage;
            try { Process.Start(url); }
            catch (Exception)
            {
                // The state stays as it was, so the dialog's buttons keep their meaning; the
                // status line gives the address to type in by hand.
                StatusText = Format(Texts.OpenFailed, url);
                Raise();
            }
        }

        // Swaps the downloaded version in and starts it a moment later; the
        // caller then closes this process. Exceptions reach the caller, who
        // shows them.
        public void Restart()
        {
            updater.Install();
        }

        private void Set(State status, string text)
        {
            Status = status;
            StatusText = text ?? "";
            Raise();
        }

        private void Raise()
        {
            EventHandler handler = Changed;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        // Results from the worker go back to the UI thread; without a context
        // (tests, a console) they run right on the worker.
        private void OnUi(Action action)
        {
            if (ui == null) action();
            else ui.Post(delegate { action(); }, null);
        }

        private static string Format(string text, object arg)
        {
            // A translation that lost or broke its {0} still shows something rather than throwing.
            try { return string.Format(text ?? "", arg); }
            catch (FormatException) { return text ?? ""; }
        }
    }
}
