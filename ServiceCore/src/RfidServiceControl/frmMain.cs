/*
 * A Windows Forms window that starts and stops the core service inside this process and, once a
 * second, copies the whole main log into the list box.
 */
using System;
using System.Windows.Forms;
using ServiceCore;

namespace RfidServiceControl
{
    /// <summary>
    /// The control window: Start and Stop run the core in this process, and the list shows the main
    /// log, refreshed by the timer.
    /// </summary>
    public class frmMain : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Button btnStart;
        private Button btnStop;
        private ListBox lstLog;
        /// <summary>
        /// Runs from construction on, every 1000 ms, whether or not Start has been pressed.
        /// </summary>
        private Timer tmrLog;

        public frmMain()
        {
            InitializeComponent();
        }

        private void btnStart_Click(object sender, EventArgs e)
        {
            CoreService.Run();
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            CoreService.Stop();
        }

        private void tmrLog_Tick(object sender, EventArgs e)
        {
            // Until CoreService.mainlog is set the tick returns early, so the list keeps whatever
            // it last showed.
            if (CoreService.mainlog == null)
                return;
            var lines = CoreService.mainlog.All();
            // Repainting is held while the list is cleared and refilled, so each tick redraws once
            // instead of once per line.
            lstLog.BeginUpdate();
            lstLog.Items.Clear();
            lstLog.Items.AddRange(lines.ToArray());
            lstLog.EndUpdate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором форм

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnStart = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.lstLog = new System.Windows.Forms.ListBox();
            this.tmrLog = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // btnStart
            // 
            this.btnStart.Location = new System.Drawing.Point(12, 12);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(75, 23);
            this.btnStart.Text = "Start";
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // btnStop
            // 
            this.btnStop.Location = new System.Drawing.Point(93, 12);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(75, 23);
            this.btnStop.Text = "Stop";
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // lstLog
            // 
            this.lstLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstLog.Location = new System.Drawing.Point(12, 41);
            this.lstLog.Name = "lstLog";
            this.lstLog.Size = new System.Drawing.Size(600, 380);
            // 
            // tmrLog
            // 
            this.tmrLog.Enabled = true;
            this.tmrLog.Interval = 1000;
            this.tmrLog.Tick += new System.EventHandler(this.tmrLog_Tick);
            // 
            // frmMain
            // 
            this.ClientSize = new System.Drawing.Size(624, 433);
            this.Controls.Add(this.lstLog);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.btnStart);
            this.Name = "frmMain";
            this.Text = "RFID service control";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
