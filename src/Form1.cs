/*
 * The sync window. On load it starts one SyncWorker on a background thread and polls its static
 * Status and PercentDone with a timer. Cancel, or closing the window while the sync runs, asks the
 * worker to stop. Once the worker is done its RetValue goes to Program.RetVal and the window
 * closes, which ends Application.Run in Main. An automated run keeps the window hidden throughout.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace RMGSync
{
    public partial class Form1 : Form
    {
        private bool m_automated = false;
        private SyncWorker m_worker = null;

        public Form1(bool automated)
        {
            m_automated = automated;
            InitializeComponent();
        }

        protected override void SetVisibleCore(bool value)
        {
            if (m_automated && value)
            {
                // Never shown: the handle is created so that Close works, and the load work runs
                // here instead.
                if (!IsHandleCreated)
                {
                    CreateHandle();
                    Form1_Load(this, EventArgs.Empty);
                }
                value = false;
            }
            base.SetVisibleCore(value);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            if (m_worker != null)
            {
                return;
            }
            m_worker = new SyncWorker();
            Thread syncThread = new Thread(() =>
            {
                m_worker.StartSync();
                // Mono's timer does not tick for a window that was never shown, so a hidden run
                // posts the timer's last look itself.
                if (m_automated)
                {
                    BeginInvoke(new EventHandler(timerUpdate_Tick), this, EventArgs.Empty);
                }
            });
            syncThread.IsBackground = true;
            syncThread.Start();
            timerUpdate.Start();
        }

        private void timerUpdate_Tick(object sender, EventArgs e)
        {
            lblStatus.Text = SyncWorker.Status;
            progressBar.Value = SyncWorker.PercentDone;
            if (m_worker.IsSyncDone())
            {
                timerUpdate.Stop();
                Program.RetVal = m_worker.RetValue;
                Close();
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            m_worker.AbortSync();
            lblStatus.Text = "Cancelling...";
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (m_worker != null && !m_worker.IsSyncDone())
            {
                // The window stays until the worker has stopped, so its code still becomes the
                // exit code.
                m_worker.AbortSync();
                e.Cancel = true;
            }
        }
    }
}
