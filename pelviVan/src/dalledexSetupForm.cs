/*
 * Provides a settings and status window for the Windows service named by serviceName. The port
 * range and logging flag are read from and saved to that service's application settings, and the
 * service can be started, stopped or restarted. A background thread scans the local port range for
 * a device manager and talks to it in XML fragments: it sends Connect, answers Arrival and Removal
 * requests, and pings on a timer until too many pings go unanswered. The UI thread and the worker
 * share client, stream, pendingCommands and the port strings. CloseClient is how either side
 * forces the worker to reconnect, and every control update from the worker goes through Invoke.
 */
namespace pelviVan
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Configuration;
	using System.ServiceProcess;
	using System.Windows.Forms;
	using System.IO;
	using System.Net.Sockets;
	using System.Threading;
	using System.Xml;
	using System.Xml.Serialization;
	using System.Linq;

	public class dalledexSetupForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer timerDM;
		private System.Windows.Forms.ErrorProvider errorProvider;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Button btStartStopVDM;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label lblConnectedDevices;
		private System.Windows.Forms.ListBox lbDevices;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button btRevertToDefaults;
		private System.Windows.Forms.TextBox tbLastPort;
		private System.Windows.Forms.TextBox tbFirstPort;
		private System.Windows.Forms.Label lbFirstPort;
		private System.Windows.Forms.Button btSave;
		private System.Windows.Forms.Button btReinitialize;
		private System.Windows.Forms.Label lblVDMStatus;
		private System.Windows.Forms.Button btClose;
		private System.Windows.Forms.CheckBox chkEnableLog;
		private System.Windows.Forms.ToolTip toolTip;
		private System.Windows.Forms.Timer timerPing;
		private System.Windows.Forms.Label lblDMStatus;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;

        /// <summary>
        /// Port range as text, read by the Ports enumerator on the worker thread and replaced by
        /// tbPortValidated on the UI thread.
        /// </summary>
        private string firstPort;
        private string lastPort;

        /// <summary>
        /// Nonzero while the worker should keep running. It is an int so it can be set with
        /// Interlocked.Exchange.
        /// </summary>
        private int IsRunning;
        /// <summary>
        /// Current connection. It is shared between threads and swapped to null by CloseClient, so
        /// readers must expect null.
        /// </summary>
        private TcpClient client;
        private Thread threadConnect;
        /// <summary>
        /// Network stream of the current connection. It is set by the worker and also written by
        /// SendPing from the ping timer on the UI thread.
        /// </summary>
        private Stream stream;

		#region Ctor
		public dalledexSetupForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}
		#endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// components owns the timers, the error provider and the tool tip, so disposing it
			// stops both timers.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Builds the controls. AcceptButton is Save and CancelButton is Close, so Enter saves and
		/// Escape goes through the closing check. The port boxes hold at most 5 characters and run
		/// tbDMPortValidating and then tbPortValidated on focus loss.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(dalledexSetupForm));
			this.timerDM = new System.Windows.Forms.Timer(this.components);
			this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.chkEnableLog = new System.Windows.Forms.CheckBox();
			this.btRevertToDefaults = new System.Windows.Forms.Button();
			this.tbLastPort = new System.Windows.Forms.TextBox();
			this.tbFirstPort = new System.Windows.Forms.TextBox();
			this.lbFirstPort = new System.Windows.Forms.Label();
			this.btSave = new System.Windows.Forms.Button();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.lblDMStatus = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.lblVDMStatus = new System.Windows.Forms.Label();
			this.btReinitialize = new System.Windows.Forms.Button();
			this.btStartStopVDM = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.lblConnectedDevices = new System.Windows.Forms.Label();
			this.lbDevices = new System.Windows.Forms.ListBox();
			this.btClose = new System.Windows.Forms.Button();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.timerPing = new System.Windows.Forms.Timer(this.components);
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// timerDM
			// 
			this.timerDM.Tick += new System.EventHandler(this.timerDM_Tick);
			// 
			// errorProvider
			// 
			this.errorProvider.ContainerControl = this;
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.chkEnableLog);
			this.groupBox1.Controls.Add(this.btRevertToDefaults);
			this.groupBox1.Controls.Add(this.tbLastPort);
			this.groupBox1.Controls.Add(this.tbFirstPort);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.lbFirstPort);
			this.groupBox1.Controls.Add(this.btSave);
			this.groupBox1.Location = new System.Drawing.Point(218, 12);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(193, 150);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = " Configuration";
			// 
			// chkEnableLog
			// 
			this.chkEnableLog.AutoSize = true;
			this.chkEnableLog.Location = new System.Drawing.Point(9, 90);
			this.chkEnableLog.Name = "chkEnableLog";
			this.chkEnableLog.Size = new System.Drawing.Size(142, 17);
			this.chkEnableLog.TabIndex = 8;
			this.chkEnableLog.Text = "Enable Detailed Logging";
			this.chkEnableLog.UseVisualStyleBackColor = true;
			// 
			// btRevertToDefaults
			// 
			this.btRevertToDefaults.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btRevertToDefaults.Location = new System.Drawing.Point(9, 113);
			this.btRevertToDefaults.Name = "btRevertToDefaults";
			this.btRevertToDefaults.Size = new System.Drawing.Size(94, 23);
			this.btRevertToDefaults.TabIndex = 9;
			this.btRevertToDefaults.Text = "Reset to Default";
			this.toolTip.SetToolTip(this.btRevertToDefaults, "Revert the settings to factory defaults. Click save if you want to save them.");
			this.btRevertToDefaults.UseVisualStyleBackColor = true;
			this.btRevertToDefaults.Click += new System.EventHandler(this.btResetPorts_Click);
			// 
			// tbLastPort
			// 
			this.tbLastPort.Location = new System.Drawing.Point(63, 64);
			this.tbLastPort.MaxLength = 5;
			this.tbLastPort.Name = "tbLastPort";
			this.tbLastPort.Size = new System.Drawing.Size(56, 20);
			this.tbLastPort.TabIndex = 4;
			this.toolTip.SetToolTip(this.tbLastPort, "Last TCP/IP Port to look for Device Manager");
			this.tbLastPort.Validating += new System.ComponentModel.CancelEventHandler(this.tbDMPortValidating);
			this.tbLastPort.Validated += new System.EventHandler(this.tbPortValidated);
			// 
			// tbFirstPort
			// 
			this.tbFirstPort.Location = new System.Drawing.Point(63, 38);
			this.tbFirstPort.MaxLength = 5;
			this.tbFirstPort.Name = "tbFirstPort";
			this.tbFirstPort.Size = new System.Drawing.Size(56, 20);
			this.tbFirstPort.TabIndex = 3;
			this.toolTip.SetToolTip(this.tbFirstPort, "First TCP/IP Port to look for Device Manager");
			this.tbFirstPort.Validating += new System.ComponentModel.CancelEventHandler(this.tbDMPortValidating);
			this.tbFirstPort.Validated += new System.EventHandler(this.tbPortValidated);
			// 
			// lbFirstPort
			// 
			this.lbFirstPort.AutoSize = true;
			this.lbFirstPort.Location = new System.Drawing.Point(6, 19);
			this.lbFirstPort.Name = "lbFirstPort";
			this.lbFirstPort.Size = new System.Drawing.Size(113, 13);
			this.lbFirstPort.TabIndex = 8;
			this.lbFirstPort.Text = "Device Manager Ports";
			// 
			// btSave
			// 
			this.btSave.Location = new System.Drawing.Point(109, 113);
			this.btSave.Name = "btSave";
			this.btSave.Size = new System.Drawing.Size(78, 23);
			this.btSave.TabIndex = 10;
			this.btSave.Text = "Save";
			this.toolTip.SetToolTip(this.btSave, "Save the VDM settings and restart the VDM");
			this.btSave.UseVisualStyleBackColor = true;
			this.btSave.Click += new System.EventHandler(this.btnSave_Click);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.lblDMStatus);
			this.groupBox2.Controls.Add(this.label1);
			this.groupBox2.Controls.Add(this.lblVDMStatus);
			this.groupBox2.Controls.Add(this.btReinitialize);
			this.groupBox2.Controls.Add(this.btStartStopVDM);
			this.groupBox2.Controls.Add(this.label2);
			this.groupBox2.Controls.Add(this.lblConnectedDevices);
			this.groupBox2.Controls.Add(this.lbDevices);
			this.groupBox2.Location = new System.Drawing.Point(12, 12);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(200, 150);
			this.groupBox2.TabIndex = 2;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Status";
			// 
			// lblDMStatus
			// 
			this.lblDMStatus.AutoSize = true;
			this.lblDMStatus.Location = new System.Drawing.Point(92, 19);
			this.lblDMStatus.Name = "lblDMStatus";
			this.lblDMStatus.Size = new System.Drawing.Size(53, 13);
			this.lblDMStatus.TabIndex = 19;
			this.lblDMStatus.Text = "Unknown";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(6, 19);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(86, 13);
			this.label1.TabIndex = 18;
			this.label1.Text = "Device Manager";
			// 
			// lblVDMStatus
			// 
			this.lblVDMStatus.AutoSize = true;
			this.lblVDMStatus.Location = new System.Drawing.Point(92, 41);
			this.lblVDMStatus.Name = "lblVDMStatus";
			this.lblVDMStatus.Size = new System.Drawing.Size(53, 13);
			this.lblVDMStatus.TabIndex = 17;
			this.lblVDMStatus.Text = "Unknown";
			// 
			// btReinitialize
			// 
			this.btReinitialize.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btReinitialize.Location = new System.Drawing.Point(90, 57);
			this.btReinitialize.Name = "btReinitialize";
			this.btReinitialize.Size = new System.Drawing.Size(75, 23);
			this.btReinitialize.TabIndex = 2;
			this.btReinitialize.Text = "Reinitialize";
			this.toolTip.SetToolTip(this.btReinitialize, "Re-initialize tha device by restarting the VDM");
			this.btReinitialize.UseVisualStyleBackColor = true;
			this.btReinitialize.Click += new System.EventHandler(this.btReinitialize_Click);
			// 
			// btStartStopVDM
			// 
			this.btStartStopVDM.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btStartStopVDM.Location = new System.Drawing.Point(9, 57);
			this.btStartStopVDM.Name = "btStartStopVDM";
			this.btStartStopVDM.Size = new System.Drawing.Size(75, 23);
			this.btStartStopVDM.TabIndex = 1;
			this.btStartStopVDM.Text = "Start";
			this.btStartStopVDM.UseVisualStyleBackColor = true;
			this.btStartStopVDM.Click += new System.EventHandler(this.btStartStopVDM_Click);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(6, 41);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(70, 13);
			this.label2.TabIndex = 13;
			this.label2.Text = "VDM Service";
			// 
			// lblConnectedDevices
			// 
			this.lblConnectedDevices.AutoSize = true;
			this.lblConnectedDevices.Location = new System.Drawing.Point(6, 85);
			this.lblConnectedDevices.Name = "lblConnectedDevices";
			this.lblConnectedDevices.Size = new System.Drawing.Size(101, 13);
			this.lblConnectedDevices.TabIndex = 12;
			this.lblConnectedDevices.Text = "Connected Devices";
			// 
			// lbDevices
			// 
			this.lbDevices.FormattingEnabled = true;
			this.lbDevices.Location = new System.Drawing.Point(6, 101);
			this.lbDevices.Name = "lbDevices";
			this.lbDevices.Size = new System.Drawing.Size(188, 43);
			this.lbDevices.TabIndex = 8;
			this.lbDevices.TabStop = false;
			// 
			// btClose
			// 
			this.btClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btClose.Location = new System.Drawing.Point(173, 168);
			this.btClose.Name = "btClose";
			this.btClose.Size = new System.Drawing.Size(75, 23);
			this.btClose.TabIndex = 9;
			this.btClose.Text = "Close";
			this.toolTip.SetToolTip(this.btClose, "Close this application without saving the changes");
			this.btClose.UseVisualStyleBackColor = true;
			this.btClose.Click += new System.EventHandler(this.btClose_Click);
			// 
			// timerPing
			// 
			this.timerPing.Tick += new System.EventHandler(this.timerPing_Tick);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(30, 41);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(26, 13);
			this.label3.TabIndex = 8;
			this.label3.Text = "First";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(30, 67);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(27, 13);
			this.label4.TabIndex = 8;
			this.label4.Text = "Last";
			// 
			// dalledexSetupForm
			// 
			this.AcceptButton = this.btSave;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btClose;
			this.ClientSize = new System.Drawing.Size(423, 199);
			this.Controls.Add(this.btClose);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "dalledexSetupForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "TelsaRo AlraTo VDM Management Tool";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.dalledexSetupForm_FormClosing);
			this.Load += new System.EventHandler(this.dalledexSetupForm_Load);
			((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.ResumeLayout(false);
		}
		#endregion

        #region Construct Configuration
        private const string serviceName = "dalledex";
        private const string defaultFirstPort = "4401";
        private const string defaultLastPort = "4410";
        private const string defaultDevicePort = "4411";
        private const string defaultVideoPort = "4412";
        private const string defaultCapturePort = "4413";
        private Configuration config;
        private ClientSettingsSection sectionCS;
        /// <summary>
        /// Folder named log beside the running executable. It is only shown in the logging check
        /// box tool tip.
        /// </summary>
        private static readonly string logDir = Directory.GetParent(Application.ExecutablePath) + @"\log";
        /// <summary>
        /// ForceSave together with Full mode writes the section out even when nothing in it is
        /// marked modified.
        /// </summary>
        private static void SaveConfig(Configuration conf, ClientSettingsSection css)
        {
            css.SectionInformation.ForceSave = true;
            conf.Save(ConfigurationSaveMode.Full);
        }
        /// <summary>
        /// Returns the raw InnerText of the setting's XML value, or DefVal when the section is null
        /// or the key is absent. For example, a missing LastPort gives "4410".
        /// </summary>
        private static string GetVal(ClientSettingsSection c, string Key, string DefVal)
        {
            if (null != c)
            {
                SettingElement se = c.Settings.Get(Key);
                if (null != se)
                    return se.Value.ValueXml.InnerText;
            }
            return DefVal;
        }
        /// <summary>
        /// Any ConfigurationErrorsException while opening the file is turned into a null section,
        /// the same result as a missing section.
        /// </summary>
        private static ClientSettingsSection ParseSectionGroupInfo(string exePath, string sectionGroupName)
        {
            try
            {
                return ParseSectionGroupInfo(ConfigurationManager.OpenExeConfiguration(exePath), sectionGroupName);
            }
            catch (ConfigurationErrorsException)
            {
                return null;
            }
        }
        private static ClientSettingsSection ParseSectionGroupInfo(ConfigurationUserLevel userLevel, string sectionGroupName)
        {
            return ParseSectionGroupInfo(ConfigurationManager.OpenExeConfiguration(userLevel), sectionGroupName);
        }
        /// <summary>
        /// Returns the first ClientSettingsSection found in the named group. It returns null when
        /// the configuration, the group or such a section is missing.
        /// </summary>
        private static ClientSettingsSection ParseSectionGroupInfo(Configuration conf, string sectionGroupName)
        {
            if (null == conf)
                return null;
            ConfigurationSectionGroup sectionGroup = conf.GetSectionGroup(sectionGroupName);
            if (null == sectionGroup)
                return null;
            foreach (ConfigurationSection configurationSection in sectionGroup.Sections)
                if (configurationSection is ClientSettingsSection)
                    return configurationSection as ClientSettingsSection;
            return null;
        }

        #endregion

        #region Button handlers
        /// <summary>
        /// Writes the last validated port strings rather than the box text, and logging level "2"
        /// or "1", then restarts the service. Both steps must succeed before the success box
        /// appears.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                sectionCS.Settings.Get("FirstPort").Value.ValueXml.InnerText = firstPort;
                sectionCS.Settings.Get("LastPort").Value.ValueXml.InnerText = lastPort;
                sectionCS.Settings.Get("LogLevel").Value.ValueXml.InnerText =
                    chkEnableLog.Checked ? "2" : "1";
                SaveConfig(config, sectionCS);
                RestartService(true);
            }
            catch (Exception ex) when (ex is FormatException || ex is NullReferenceException)
            {
                // NullReferenceException: the file lacks the settings section or one of the keys.
                MessageBox.Show(this, "Save failed", this.Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return;
            }
            MessageBox.Show(this, "Settings are saved and VDM restarted", this.Text);

        }
        /// <summary>
        /// Stops the service if it is running. With forceStart it then always attempts a start, and
        /// StartService does nothing if the service is already running or start pending.
        /// </summary>
        private void RestartService(bool forceStart)
        {
            if (ServiceExist(serviceName))
                if (StopService(serviceName) || forceStart)
                    StartService(serviceName);
        }
        private void btnCancel_Click(object sender, EventArgs e)
        {
            ResetToSavedConfig();
        }

        /// <summary>
        /// Start the service
        /// </summary>
        /// <param name="ServiceName">service name</param>
        /// <returns>true if started, false if not</returns>
        static private bool StartService(string ServiceName)
        {
            // The check runs first so that ServiceController is never built for a name that is not
            // installed.
            if (!ServiceExist(ServiceName))
                return false;

            using (ServiceController controller = new ServiceController(ServiceName))
            {
                Console.WriteLine(DateTime.Now.ToString() + ": The {0} service status is currently set to {1}",
                    controller.ServiceName, controller.Status.ToString());

                // Running and StartPending count as not started, so a start already under way
                // returns false rather than true.
                if (controller.Status == ServiceControllerStatus.Running ||
                    controller.Status == ServiceControllerStatus.StartPending)
                    return false;
                Console.WriteLine(DateTime.Now.ToString() + ": Starting the {0} service...", controller.ServiceName);
                try
                {
                    controller.Start();
                    // Blocks the calling thread, which is the UI thread for every caller here, for
                    // up to 30 seconds. A timeout ends in the catch below.
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    Console.WriteLine(DateTime.Now.ToString() + ": The {0} service status is now set to {1}.",
                        controller.ServiceName, controller.Status.ToString());
                    return true;
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is System.ServiceProcess.TimeoutException)
                {
                    Console.WriteLine(DateTime.Now.ToString() + ": Could not start the {0} service.",
                        controller.ServiceName);
                    return false;
                }
            }
        }

        /// <summary>Stop the service</summary>
        /// <param name="ServiceName">service name</param>
        /// <returns>true if stopped, false if not</returns>
        static private bool StopService(string ServiceName)
        {
            if (!ServiceExist(ServiceName))
                return false;

            using (ServiceController controller = new ServiceController(ServiceName))
            {
                Console.WriteLine(DateTime.Now.ToString() + ": The {0} service status is currently set to {1}",
                    controller.ServiceName, controller.Status.ToString());

                // Stopped and StopPending return false. RestartService(false) therefore starts
                // nothing unless this call actually stopped a running service.
                if (controller.Status == ServiceControllerStatus.Stopped ||
                    controller.Status == ServiceControllerStatus.StopPending)
                    return false;
                Console.WriteLine(DateTime.Now.ToString() + ": Stopping the {0} service...", controller.ServiceName);
                try
                {
                    controller.Stop();
                    // This wait has no timeout, so the UI thread waits as long as the service
                    // takes to stop.
                    controller.WaitForStatus(ServiceControllerStatus.Stopped);
                    controller.Refresh();
                    Console.WriteLine(DateTime.Now.ToString() + ": The {0} service status is now set to {1}.",
                        controller.ServiceName, controller.Status.ToString());
                    return true;
                }
                catch (InvalidOperationException)
                {
                    Console.WriteLine(DateTime.Now.ToString() + ": Could not stop the {0} service.",
                        controller.ServiceName);
                    return false;
                }
            }
        }

        /// <summary>
        /// Check if service exists
        /// </summary>
        /// <param name="ServiceName">service name</param>
        /// <returns>true if exists, false if not</returns>
        static private bool ServiceExist(string ServiceName)
        {
            // Enumerates all installed services and matches the name exactly, including case.
            ServiceController[] scServices = ServiceController.GetServices();
            return Array.Exists(scServices, s => s.ServiceName == ServiceName);
        }
        #endregion

        #region Form Handlers
        /// <summary>
        /// The saved settings are loaded before Connect so the worker scans the saved port range.
        /// The device error starts set because no device is listed yet.
        /// </summary>
        private void dalledexSetupForm_Load(object sender, EventArgs e)
        {
            ResetToSavedConfig();
            UpdateServiceStatus();
            toolTip.SetToolTip(chkEnableLog,
                "Enable VDM logging: for debug purpose only\n" + 
                "Log files will be saved into:\n" + logDir);
            // Polls the service status with timerDM, which has no interval set and so runs at the
            // Timer default.
            timerDM.Enabled = true;
            errorProvider.SetError(lblConnectedDevices,"Exactly one device should be connected");
            Connect();
        }
        /// <summary>
        /// Reopens the service's configuration file so that config and sectionCS match the disk. It
        /// fills both the text boxes and the firstPort and lastPort fields, falling back to the
        /// defaults when keys are missing. Only a LogLevel of "2", after trimming, checks the box.
        /// </summary>
        private void ResetToSavedConfig()
        {
            config = ConfigurationManager.OpenExeConfiguration("dalledex.exe");
            sectionCS = ParseSectionGroupInfo(config, "applicationSettings");
            tbFirstPort.Text = firstPort =
                GetVal(sectionCS, "FirstPort", defaultFirstPort);
            tbLastPort.Text = lastPort = 
                GetVal(sectionCS, "LastPort", defaultLastPort);
            chkEnableLog.Checked =  
                GetVal(sectionCS, "LogLevel", "1").Trim() == "2";
        }
        private void timerDM_Tick(object sender, EventArgs ea)
        {
            UpdateServiceStatus();
        }
        private void UpdateServiceStatus()
        {
            if (ServiceExist(serviceName))
            {
                using (ServiceController controller = new ServiceController(serviceName))
                {
                    ServiceControllerStatus status = controller.Status;
                    string statusString = status.ToString();
                    lblVDMStatus.Text = statusString;
                    errorProvider.SetError(lblVDMStatus,
                        status == ServiceControllerStatus.Running ? "" : "VDM service is " + statusString);
                    // Only the two settled states allow a toggle. Pending or paused states disable
                    // the button and return before the Enabled = true below.
                    switch (status)
                    {
                        case ServiceControllerStatus.Stopped:
                            btStartStopVDM.Text = "Start";
                            break;
                        case ServiceControllerStatus.Running:
                            btStartStopVDM.Text = "Stop";
                            break;
                        default:
                            btStartStopVDM.Enabled = false;
                            return;
                    }
                    btStartStopVDM.Enabled = true;
                }
            }
            else
            {
                lblVDMStatus.Text = "Not Installed";
                errorProvider.SetError(lblVDMStatus, "VDM service is not installed");
                btStartStopVDM.Enabled = false;
            }
        }
        #endregion

        #region Controls handlers
        private void btStartStopVDM_Click(object sender, EventArgs e)
        {
            if (ServiceExist(serviceName))
            {
                // The action follows the button text set by UpdateServiceStatus. The status label
                // catches up on the next timerDM tick.
                if (btStartStopVDM.Text == "Start")
                    StartService(serviceName);
                else
                    StopService(serviceName);
            }
        }

        private void btReinitialize_Click(object sender, EventArgs e)
        {
            // Status is read right after the blocking restart, so success means the service
            // reported Running within StartService's 30-second wait.
            RestartService(true);
            UpdateServiceStatus();
            if (lblVDMStatus.Text == "Running")
                MessageBox.Show(this, "Reinitialization successful", this.Text);
            else
                MessageBox.Show(this, "Reinitialization failed", this.Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }

        /// <summary>
        /// Calls tbPortValidated directly, bypassing Validating, so the default range takes effect
        /// and the worker reconnects at once. Nothing is written to the file until Save.
        /// </summary>
        private void btResetPorts_Click(object sender, EventArgs e)
        {
            tbFirstPort.Text = defaultFirstPort;
            tbLastPort.Text = defaultLastPort;
            tbPortValidated(sender, e);
        }
        /// <summary>
        /// Runs the 0 to 65535 check first, then requires the first port to be no greater than the
        /// last. For example, first 4410 and last 4401 cancels with the ordering message and keeps
        /// focus in the box. A non-numeric value in the other box makes that parse throw, and this
        /// box then shows the integer message.
        /// </summary>
        private void tbDMPortValidating(object sender, CancelEventArgs e)
        {
            tbPortValidating(sender, e);
            if (e.Cancel)
                return;
            var t = sender as TextBox;
            try
            {
                int n = int.Parse(t.Text);
                if (n < 0)
                    throw new InvalidDataException("Port number should be larger than 0");
                if (int.Parse(tbFirstPort.Text) > int.Parse(tbLastPort.Text))
                    throw new InvalidDataException("The last port number should not be smaller than the first");
                errorProvider.SetError(t, "");
            }
            catch (FormatException)
            {
                errorProvider.SetError(t, "Port number should be integer");
                e.Cancel = true;
            }
            catch (InvalidDataException ex)
            {
                errorProvider.SetError(t, ex.Message);
                e.Cancel = true;
            }
        }
        /// <summary>
        /// Accepts integers from 0 to 65535. Anything else, including text or an empty box, sets
        /// the error and cancels, which keeps focus in the box.
        /// </summary>
        private void tbPortValidating(object sender, CancelEventArgs e)
        {
            var t = sender as TextBox;
            try
            {
                int n = int.Parse(t.Text);
                if (n < 0)
                    throw new ArgumentOutOfRangeException("Port number", n, "Port number should be positive integer");
                if (n >= 65536)
                    throw new ArgumentOutOfRangeException("Port number", n, "Port number should be smaller than 65536");
                errorProvider.SetError(t, "");
            }
            catch (FormatException)
            {
                errorProvider.SetError(t, "Port number should be integer");
                e.Cancel = true;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                errorProvider.SetError(t, ex.Message);
                e.Cancel = true;
            }
        }
        private void btClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Compares the controls with a fresh read of the file rather than the in-memory values.
        /// Any difference asks before discarding, and Cancel keeps the form open with the worker
        /// still running.
        /// </summary>
        private void dalledexSetupForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            config = ConfigurationManager.OpenExeConfiguration("dalledex.exe");
            sectionCS = ParseSectionGroupInfo(config, "applicationSettings");

            if (tbFirstPort.Text != GetVal(sectionCS, "FirstPort", defaultFirstPort) ||
                tbLastPort.Text != GetVal(sectionCS, "LastPort", defaultLastPort)  ||
                chkEnableLog.Checked != (GetVal(sectionCS, "LogLevel", "1").Trim() == "2"))
            {
                if (MessageBox.Show(this, "Exit and discard changes?",
                    this.Text, MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Stops the worker while the form still exists, because the worker calls Invoke on
            // this form.
            Disconnect();
        }
		#endregion

        public delegate void DeviceChange();
		private delegate String TextGetter();
        /// <summary>
        /// Reads a text box on the UI thread through Invoke, so a worker thread can get its value.
        /// </summary>
        private string GetText(TextBox tb)
        {
            return Invoke(new TextGetter(() => tb.Text)) as string;
        }        
        /// <summary>
        /// Endless sequence that cycles through the range, for example 4401 through 4410 and then
        /// 4401 again. Both ends are parsed again at each step, so a range changed by
        /// tbPortValidated applies mid-scan.
        /// </summary>
        private IEnumerable<int> Ports
        {
            get
            {
                while (true)
                    for (int port = int.Parse(firstPort); port <= int.Parse(lastPort); port++)
                        yield return port;
            }
        }
        /// <summary>
        /// Worker thread loop. Each pass shows the disconnected state, creates a fresh TcpClient,
        /// connects, forgets the requests sent on the last connection, sends Connect and reads until
        /// the stream ends. The finally clause closes the
        /// client on every exit, including the continue on a null stream.
        /// </summary>
        public void RunConnectRead()
        {
            while (IsRunning != 0)
            {
                Invoke(new DeviceChange(DmDisconnected));
                // A new TcpClient for each pass, because a closed client cannot connect again.
                Interlocked.Exchange(ref client,new TcpClient());
                try
                {
                     using (stream = RunConnect())
                    {
                        if (stream == null) continue;
                        // Responses to requests sent on the old connection can no longer arrive,
                        // so they are dropped before the new Connect is tracked.
                        pendingCommands.Clear();
                        SendConnect();
                        RunRead();
                    }
                }
                finally
                {
                    CloseClient();
                }
            }
        }
		public void Connect()
		{
			// IsRunning is set before Start, so the worker's first loop check sees 1.
			threadConnect = new Thread(RunConnectRead);
            Interlocked.Exchange(ref IsRunning, 1);
			threadConnect.Start();
		}

		/// <summary>
		/// CloseClient breaks a blocking Connect or read on the worker. The loop pumps messages
		/// instead of calling a plain Join, because the worker may be blocked in Invoke waiting for
		/// this UI thread, and a plain Join would never return.
		/// </summary>
		public void Disconnect()
		{
			Interlocked.Exchange(ref IsRunning, 0);
            CloseClient();
			while (!threadConnect.Join(0))
			{
				Application.DoEvents();
			}
		}
        private void CloseClient()
        {
            // The exchange to null means only one caller closes a given client. The other thread
            // then sees null and treats it as a dropped connection.
            TcpClient c = Interlocked.Exchange(ref client, null);
            if (c != null)
                c.Close();
        }
        /// <summary>
        /// Runs on the UI thread at the start of every worker pass. It clears the device list and
        /// marks both the device manager and the devices as errors.
        /// </summary>
        private void DmDisconnected()
        {
            lbDevices.Items.Clear();
            lblDMStatus.Text = "Disconnected";
            errorProvider.SetError(lblDMStatus,"Unable to connect, check configuration");
            errorProvider.SetError(lblConnectedDevices,"Exactly one device should be connected");
        }
        private void DmConnected(int port)
        {
            lblDMStatus.Text = "Connected (" + port.ToString() + ")";
            errorProvider.SetError(lblDMStatus,"");
        }
        private void UnsupportedDmConnected()
        {
            errorProvider.SetError(lblConnectedDevices,
                "Unsupported version of device manager.\n"+
                "Device status is unavailable.");
            lbDevices.Items.Clear();
            lbDevices.Items.Add ("Unsupported version of DM");
            lbDevices.Items.Add ("Cannot retrieve the device list");
        }

        /// <summary>
        /// Tries each port in turn and returns only on a connection or a failure. Refused ports are
        /// skipped, so with no listener this keeps cycling until Disconnect clears IsRunning, which
        /// may come before this client was made. NotSocket, Interrupted, a disposed client and a
        /// null client, which CloseClient on another thread can cause, all return null so the
        /// outer loop re-checks IsRunning.
        /// </summary>
        public Stream RunConnect()
        {
            foreach (int port in Ports)
            {
                if (IsRunning == 0)
                    return null;
                try
                {
                    // Connect blocks until the port answers or refuses. Another thread closing the
                    // client during this call ends up in one of the catches below.
                    client.Connect("localhost", port);
                    Invoke(new DeviceChange(() => DmConnected(port)));
                    return client.GetStream();
                }
                catch (SocketException ex)
                { 
                    // A refused connection means nothing listens on this port, so the loop moves
                    // on to the next port in the cycle.
                    if (ex.SocketErrorCode != SocketError.ConnectionRefused)
                    {
                        if (ex.SocketErrorCode == SocketError.NotSocket ||
                            ex.SocketErrorCode == SocketError.Interrupted)
                            return null;
                        throw;
                    }
                }
                catch (NullReferenceException)
                {
                    return null;
                }
                catch (ObjectDisposedException)
                {
                    return null;
                }
            }
            return null;
        }
        /// <summary>
        /// The empty default namespace makes the serializers read and write the message elements
        /// without a namespace.
        /// </summary>
        private static readonly XmlSerializer DeviceManagerEventRequestSerializer = 
            new XmlSerializer(typeof(DM_Commands.DeviceManagerEventRequest), "");
        private static readonly XmlSerializer DeviceManagerEventResponseSerializer = 
            new XmlSerializer(typeof(DM_Commands.DeviceManagerEventResponse), "");
        /// <summary>
        /// An empty prefix-to-namespace mapping keeps the serializer from adding xmlns declarations
        /// to the written fragments.
        /// </summary>
        private static readonly XmlSerializerNamespaces ns = 
            new XmlSerializerNamespaces(new[] { new XmlQualifiedName("", "") });
        private ConcurrentDictionary<Guid, DM_Commands.DeviceManagerEventRequest> pendingCommands = 
            new ConcurrentDictionary<Guid,DM_Commands.DeviceManagerEventRequest>();
        /// <summary>
        /// Serializes writes from the worker thread, which sends Connect and responses, with writes
        /// from the ping timer on the UI thread.
        /// </summary>
        private object streamWriteLock = new object();
		/// <summary>
		/// The request is registered before it is written, so a fast response can still be matched.
		/// An IOException leaves the entry in place, and the reconnect's Clear removes it. Any
		/// other failure removes the entry.
		/// </summary>
		private void SendEventRequest(DM_Commands.DeviceManagerEventRequest cmd)
		{
			pendingCommands.TryAdd(cmd.requestId, cmd);
			lock (streamWriteLock)
			{
				try
				{
					DeviceManagerEventRequestSerializer.Serialize(new XmlFragmentTextWriter(stream), cmd,ns);
				}
				catch (IOException)
				{
					CloseClient();
				}
				catch (Exception)
				{
					pendingCommands.TryRemove(cmd.requestId, out _);
				}
			}
		}
        /// <summary>
        /// The first message on every new connection. Its response carries the heartbeat that
        /// starts pinging.
        /// </summary>
        private void SendConnect()
        {
            var reqMsg = new DM_Commands.DeviceManagerEventRequest
            {
                Connect = new DM_Commands.Connect{},
                version = "1.0.0.0"
            };
            SendEventRequest(reqMsg);
        }
        private void SendPing()
        {
            var reqMsg = new DM_Commands.DeviceManagerEventRequest
            {
                Ping = new DM_Commands.Ping()
            };
            SendEventRequest(reqMsg);
        }

        /// <summary>
        /// The stream is read as an XML fragment, so it can carry a series of top-level messages
        /// with no single root. Each element is handed to a subtree reader and dispatched by name.
        /// The loop ends when the stream ends, when the connection is closed or when IsRunning
        /// clears. Every exception is swallowed here, and the ping timer is then stopped on the UI
        /// thread.
        /// </summary>
        private void RunRead()
        {
	        try 
	        {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ConformanceLevel = ConformanceLevel.Fragment;
                settings.IgnoreWhitespace = true;
   	            using (XmlReader reader = XmlReader.Create(stream, settings))
	            {
		            while (IsRunning != 0 && reader.Read())
		            {
			            using (var subreader = reader.ReadSubtree())
			            {
				            // A top-level element with any other name marks the device manager as
				            // unsupported and is not deserialized.
				            if (reader.Name != "DeviceManagerEventResponse" && reader.Name != "DeviceManagerEventRequest")
				            {
					            Invoke(new DeviceChange(UnsupportedDmConnected));
				            }
				            else if (reader.Name == "DeviceManagerEventRequest")
				            {
					            ProcessRequest(DeviceManagerEventRequestSerializer.Deserialize(subreader) as DM_Commands.DeviceManagerEventRequest);
				            }
				            else if (reader.Name == "DeviceManagerEventResponse")
				            {
					            ProcessResponse(DeviceManagerEventResponseSerializer.Deserialize(subreader) as DM_Commands.DeviceManagerEventResponse);
				            }
				            else
				            {
					            throw new ArgumentException("Invalid type of command: " + reader.Name);
				            }
			            }
		            }
	            }
	        }
	        catch (Exception)
	        {
	        }
	        finally
	        {
	            // Pings are stopped when a connection ends. They restart only after the next
	            // Connect response.
	            Invoke(new DeviceChange(() => timerPing.Enabled = false));
	        }
        }
		/// <summary>
		/// Responses whose requestId is not pending are ignored. Any Return value other than
		/// "Success" closes the connection, but the command is still removed and handled.
		/// </summary>
		private void ProcessResponse(DM_Commands.DeviceManagerEventResponse response)
		{
			DM_Commands.DeviceManagerEventRequest sentCommand;
			if (!pendingCommands.ContainsKey(response.requestId))
				return;
			sentCommand = pendingCommands[response.requestId];
            if (response.Return.value != "Success")
                CloseClient();

			pendingCommands.TryRemove(response.requestId, out _);

			// Command Connect
			if (sentCommand.Connect != null)
			{
                // The Connect response is handled on the UI thread, because it sets the ping timer
                // and may change the device list.
                Invoke(new DeviceChange(() => ProcessConnectCompleted(response.ConnectResponse)));
				return;
			}

            // Command Ping
            if (sentCommand.Ping != null)
                return;
        }
		private void ProcessConnectCompleted(DM_Commands.ConnectResponse response)
		{
		    // Pings 700 ms before each heartbeat period ends. For example, a heartbeat of 5 gives
		    // 5 × 1000 − 700 = 4300 ms.
		    EnablePing(response.heartBeat * 1000 - 700);
			if (response.dmVersion == "1.0.0.0")
			    UnsupportedDmConnected();
        }
        private void EnablePing(int msec)
        {
            timerPing.Interval = msec;
            timerPing.Enabled = true;
        }
        /// <summary>
        /// List box entry for an arrived device. It displays as the model followed by " s/n: " and
        /// the serial number.
        /// </summary>
        private class Device
        {
            string URI, modelName, serialNumber;
            public Device(DM_Commands.Arrival a)
            {
                URI = a.deviceURI;
                modelName = a.deviceModel;
                serialNumber = a.serialNumber;
            }
            public override string ToString()
            {
                return modelName + " s/n: " + serialNumber;
            }
            /// <summary>
            /// Equal only to a string that matches the URI. Removal passes the URI string to the
            /// list box, not a Device.
            /// </summary>
            public override bool Equals(object obj)
            {
                var s = obj as string;
                if (s != null && s == URI) return true;
                return false;
            }
            public override int GetHashCode()
            {
                return URI.GetHashCode();
            }
        }

        /// <summary>
        /// Adds arriving devices only when vdmName is that exact string, and removes devices by
        /// URI. The error indicator is then cleared only when exactly one entry is listed. A
        /// Success response with the same requestId is sent for every request, including ones that
        /// change nothing.
        /// </summary>
        private void ProcessRequest(DM_Commands.DeviceManagerEventRequest request)
		{
			if (request.Arrival != null)
			{
                if (request.Arrival.vdmName == "TelsaRo CALTANORTech Iris")
                {
                    Invoke(new DeviceChange(() => lbDevices.Items.Add(new Device(request.Arrival))));
                }
			}
			else if (request.Removal != null)
			{
			    Invoke(new DeviceChange(() => lbDevices.Items.Remove(request.Removal.deviceURI)));
			}   
			Invoke(new DeviceChange(()=>
            {
                errorProvider.SetError(lblConnectedDevices, 
                    lbDevices.Items.Count == 1?"":"Exactly one device should be connected");
            }));

			SendEventResponse(new DM_Commands.DeviceManagerEventResponse
			{
				requestId = request.requestId,
				Return = new DM_Commands.Return("Success","Success")
			});
		}
		/// <summary>
		/// Any write failure closes the connection so the worker reconnects.
		/// </summary>
		private void SendEventResponse(DM_Commands.DeviceManagerEventResponse response)
		{
			lock (streamWriteLock)
			{
				try
				{
					DeviceManagerEventResponseSerializer.Serialize(new XmlFragmentTextWriter(stream), response, ns);
				}
				catch (Exception)
				{
					CloseClient();
				}
			}
		}
		/// <summary>
		/// Ping entries stay in pendingCommands until their response arrives or the worker connects
		/// again, which drops the old connection's requests. More than 5 outstanding means the sixth
		/// unanswered ping, so the connection is closed and the worker reconnects. A new ping is
		/// still sent.
		/// </summary>
		private void timerPing_Tick(object sender, EventArgs e)
		{
		    var pingCmds = pendingCommands.Where(cmd => cmd.Value.Ping != null); 
		    if (pingCmds.Count() > 5)
		    {   // no response on 6 pings: will attempt to reconnect
            	CloseClient();
		    }
            SendPing();
		}

	    /// <summary>
	    /// Reference assignments are made with Interlocked because the worker reads these fields
	    /// while scanning. Closing the client makes the worker start over with the new range.
	    /// </summary>
	    private void tbPortValidated(object sender, EventArgs e)
	    {
	        Interlocked.Exchange(ref firstPort, tbFirstPort.Text);
	        Interlocked.Exchange(ref lastPort, tbLastPort.Text);
            CloseClient();
	    }
    }
}
