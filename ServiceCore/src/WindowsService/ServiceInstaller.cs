/*
 * Installer found by the install tool through RunInstaller(true); it registers the service to
 * start automatically under the LocalSystem account. The service name comes from the "ServiceName"
 * key in config.xml, defaulting to "WebServiceSelfHosted", and is set after InitializeComponent
 * has created the installer objects.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using BRIVONEX.Settings;

namespace WindowsService
{
    [RunInstaller(true)]
    public class ServiceInstaller : Installer
    {
        private System.ServiceProcess.ServiceInstaller serviceSrvInstaller = null;
        private ServiceProcessInstaller serviceProcessInstaller;
        private System.ComponentModel.IContainer components = null;
        public ServiceInstaller()
        {
            InitializeComponent();
            // The settings are used only to read the service name; log output goes to the console.
            SettingsHolder sett = new SettingsHolder(Console.WriteLine, new FileSettings("config.xml"));
            // помещаем информацию об устанавливаемом сервисе
            serviceSrvInstaller.ServiceName = sett.Get<string>("ServiceName","WebServiceSelfHosted");
        }

        /// <summary>
        /// Empty handler, so nothing extra runs after the service is registered.
        /// </summary>
        private void serviceSrvInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }
        private void serviceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }

        /// <summary>
        /// The components field is never assigned here, so only base disposal does any work.
        /// </summary>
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
            this.serviceSrvInstaller = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            // 
            // serviceSrvInstaller
            // 
            this.serviceSrvInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceSrvInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceSrvInstaller_AfterInstall);
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            this.serviceProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceProcessInstaller_AfterInstall);
            // 
            // ServiceInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceSrvInstaller,
            this.serviceProcessInstaller});
        }

        #endregion
    }
}
