/*
 * Windows service host that runs CoreService on its own thread, so OnStart returns at once. That
 * thread calls CoreService.Run, blocks on stopEvent, then calls CoreService.Stop and clears
 * bgWork. OnStop only signals the event.
 */
using System.Threading;
using System.ServiceProcess;
using ServiceCore;
using RfidNavigator;
using BRIVONEX.Settings;

namespace WindowsService
{
    public class WebService : ServiceBase
    {
        private Thread bgWork;
        private ManualResetEvent stopEvent = new ManualResetEvent(false);
        private System.ComponentModel.IContainer components = null;
        private LicenseChecker _licenseChecker;
        public WebService()
        {
            InitializeComponent();
        }

        // фоновая работа в отдельном потоке
        private void DoInBg()
        {
            CoreService.Run();
            stopEvent.WaitOne();
            CoreService.Stop();
            // Clearing the field lets a later OnStart create a new worker thread.
            bgWork = null;
        }

        // запуск сервиса
        protected override void OnStart(string[] args)
        {
            // A second start is ignored while the worker thread is still present.
            if (bgWork != null)
                return;
            // Resetting first keeps an earlier Set from stopping the new thread immediately.
            stopEvent.Reset();
            bgWork = new Thread(DoInBg);
            bgWork.Start();
        }
        protected override void OnStop()
        {
            // Returns without waiting for CoreService.Stop to finish.
            stopEvent.Set();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором компонентов

        /// <summary> 
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "RFIDCoreService";
        }

        #endregion
    }
}
