using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DraleLio.Admin.Updaters.TelneTec;
using DraleLio.Utils.Configuration;
using DraleLio.Utils.Logging;

namespace DraleLio.Tests
{
    /// <summary>
    /// The updater's default mode in an AppDomain of its own (Config, the logger and
    /// ConfigAppUpdater are process-wide statics): Config on an installed layout, the logger, and
    /// the form running its message loop, as Program starts them.
    /// </summary>
    public sealed class UpdaterDomain : MarshalByRefObject
    {
        private static readonly List<UpdaterDomain> Created = new List<UpdaterDomain>();

        private TelneTecUpdaterForm _form;
        private readonly List<string> _addInLabels = new List<string>();

        public static UpdaterDomain Create(string configDir, params string[] args)
        {
            var domain = AppDomain.CreateDomain("updater" + Guid.NewGuid(), null, AppDomain.CurrentDomain.SetupInformation);
            var updater = (UpdaterDomain)domain.CreateInstanceAndUnwrap(typeof(UpdaterDomain).Assembly.FullName, typeof(UpdaterDomain).FullName);
            Created.Add(updater);
            updater.Start(configDir, args);
            return updater;
        }

        /// <summary>Closes the windows still open (the domains stay: Mono can't unload them while their watchers wait).</summary>
        public static void CloseAll()
        {
            foreach (var updater in Created)
            {
                try { updater.Click("Close"); } catch { }
            }
            Created.Clear();
        }

        private void Start(string configDir, string[] args)
        {
            Config.InitConfig("DraleLio_Updater", "1.0.0.0", "tester", configDir, args, null, true);
            var logger = Logger.GetLogger("updater");
            logger.LogInfo("Starting updater");
            logger.Flush();
            var shown = new ManualResetEventSlim();
            var uiThread = new Thread(() =>
            {
                _form = new TelneTecUpdaterForm();
                _form.SetLogger(logger);
                _form.AddInLbl.TextChanged += (s, e) => { lock (_addInLabels) _addInLabels.Add(_form.AddInLbl.Text); };
                _form.Shown += (s, e) => shown.Set();
                Application.Run(_form);
            }) { IsBackground = true };
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            shown.Wait(30000);
            ConfigAppUpdater.Init(_form, logger);
        }

        /// <summary>Runs the config step of SetUpdater; returns the exception it threw, if any.</summary>
        public string UpdateConfigs(bool afterAppUpdate)
        {
            try { ConfigAppUpdater.UpdateConfigs(afterAppUpdate, out _); }
            catch (Exception e) { return e.Message; }
            return null;
        }

        /// <summary>Runs the add-in step of SetUpdater.</summary>
        public bool CheckForAppUpdate()
        {
            var available = ConfigAppUpdater.CheckForAppUpdate().UpdateAvailable;
            _form.SetButtons(available);
            return available;
        }

        /// <summary>Lets the next add-in check past its 2-minute throttle, as if that time had gone by.</summary>
        public void PassAddInCheckThrottle() =>
            typeof(ConfigAppUpdater).GetField("_lastAppCheckUtc", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);

        public void Click(string button) => OnUi(() =>
        {
            if (button == "Close") _form.Close();
            else (button == "Update" ? _form.InstallBtn : _form.ExitBtn).PerformClick();
        });

        public string ConfigLabel => OnUi(() => _form.ConfigLbl.Text);
        public string AddInLabel => OnUi(() => _form.AddInLbl.Text);
        public string[] AddInLabels { get { lock (_addInLabels) return _addInLabels.ToArray(); } }
        public string ExitText => OnUi(() => _form.ExitBtn.Text);
        public bool UpdateEnabledLime => OnUi(() => _form.InstallBtn.Enabled && _form.InstallBtn.BackColor == System.Drawing.Color.Lime);
        public bool Closed => SpinWait.SpinUntil(() => _form.IsDisposed, 10000);

        /// <summary>Waits until the add-in label reads text, or returns false after 30 s.</summary>
        public bool WaitForAddInLabel(string text)
        {
            for (var i = 0; i < 300 && AddInLabel != text; i++) Thread.Sleep(100);
            return AddInLabel == text;
        }

        private T OnUi<T>(Func<T> func) => (T)_form.Invoke(func);
        private void OnUi(Action action) => _form.Invoke(action);

        public override object InitializeLifetimeService() => null;
    }
}
