using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;

namespace I_Base32
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller svcIEDNetInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void ProjectInstaller_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            Microsoft.Win32.RegistryKey svKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\svcIEDNet",
                true);
            if (svKey != null)
            {
                if (svKey.GetValue("Type") != null)
                {
                    svKey.SetValue("Type", (int)svKey.GetValue("Type") | 0x100);
                }
                svKey.Close();
            }
        }

        private void svcIEDNetInstaller_BeforeInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            Process stopService = new Process();
            stopService.StartInfo.FileName = "sc";
            stopService.StartInfo.Arguments = "stop " + svcIEDNetInstaller.ServiceName;
            stopService.Start();
            stopService.WaitForExit();
            stopService.Dispose();
        }

        private void svcIEDNetInstaller_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            // http://msdn.microsoft.com/en-us/library/aa393266.aspx
            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope managementScope = new ManagementScope(@"root\CIMV2", options);
            managementScope.Connect();

            ManagementObject service = new ManagementObject(
                $@"Win32_Service.Name='{svcIEDNetInstaller.ServiceName}'");
            ManagementBaseObject inParams = service.GetMethodParameters("Change");
            inParams["DesktopInteract"] = true;
            service.InvokeMethod("Change", inParams, null);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.svcIEDNetInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // svcIEDNetInstaller
            // 
            this.svcIEDNetInstaller.Description = "Main communications service for IEDNet";
            this.svcIEDNetInstaller.DisplayName = "IEDNet Communications Service";
            this.svcIEDNetInstaller.ServiceName = "svcIEDNet";
            this.svcIEDNetInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.svcIEDNetInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.svcIEDNetInstaller_AfterInstall);
            this.svcIEDNetInstaller.BeforeInstall += new System.Configuration.Install.InstallEventHandler(this.svcIEDNetInstaller_BeforeInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.svcIEDNetInstaller});
            this.AfterInstall += (this.ProjectInstaller_AfterInstall);

        }

        #endregion Component Designer generated code
    }
}
