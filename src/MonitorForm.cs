/*
 * Displays the entries that Log.FlushLogsMonitor sends. A background task serves the
 * ChromePickerMonitorPipe pipe one connection at a time, reads each connection's whole text and
 * passes it to LogMessage. LogMessage switches to the UI thread and appends the text to a rich
 * text box, coloured by entry type.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ChromePickerBroker
{
    public class MonitorForm : Form
    {
        private NamedPipeServerStream _server;
        private bool _closing;

        /// <summary>
        /// _closing is set before the current server instance is closed, so a connection that
        /// completes during shutdown makes the loop break instead of reading.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            _closing = true;
            _server.Close();
            base.OnClosing(e);
        }

        private Button closeButton;
        private RichTextBox logRichTextBox;

        private System.ComponentModel.IContainer components = null;

        public MonitorForm()
        {
            InitializeComponent();
            StartServer();

            this.Text = "Chrome Picker Monitor (" + GarvetroBridge.Version.ToString() + ")";
        }

        /// <summary>
        /// Runs on the pipe task's thread; when Invoke is required it re-enters itself on the UI
        /// thread, which does the work. The first character must be one digit naming a
        /// MonitorLogType, so "3abc" selects type 3 and shows "abc". A non-digit first character
        /// makes Convert.ToInt32 throw, which is shown in a message box, and a value without a case
        /// keeps the previous background colour.
        /// </summary>
        private void LogMessage(string text)
        {
            MonitorLogType type;
            MethodInvoker doLogMessage = delegate
            {
                LogMessage(text);
            };
            if (this.InvokeRequired)
            {
                this.Invoke(doLogMessage);
            }
            else
            {
                if (string.IsNullOrEmpty(text))
                    return;
                
                try
                {
                    type = (MonitorLogType) Convert.ToInt32(text[0].ToString());
                    text = text.Substring(1);

                    switch (type)
                    {
                        case MonitorLogType.Error:
                            // The colour is set before AppendText so that the text appended next
                            // takes it on.
                            logRichTextBox.SelectionBackColor = System.Drawing.Color.Red;
                            text = string.Format("[{0}] {1}", GarvetroBridge.Version, text);
                            break;

                        case MonitorLogType.Info:
                            logRichTextBox.SelectionBackColor = System.Drawing.Color.White;
                            break;

                        case MonitorLogType.Picker:
                            logRichTextBox.SelectionBackColor = System.Drawing.Color.LightGreen;
                            break;

                        case MonitorLogType.Broker:
                            logRichTextBox.SelectionBackColor = System.Drawing.Color.LightBlue;
                            text = string.Format("[{0}] {1}", GarvetroBridge.Version, text);
                            break;

                        case MonitorLogType.Garvetro:
                            logRichTextBox.SelectionBackColor = System.Drawing.Color.LightPink;
                            break;
                    }

                    logRichTextBox.AppendText(string.Format("[{0}]: {1}", DateTime.Now.ToLongTimeString(), text.Trim()));
                    logRichTextBox.AppendText("\r\n");
                    logRichTextBox.ScrollToCaret();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Loops for the life of the task. Each iteration creates a new server instance, blocks in
        /// WaitForConnection and reads until the client closes. Log opens one connection per entry,
        /// so each connection normally delivers one line, and the using block disposes each
        /// instance before the next is created.
        /// </summary>
        private void StartServer()
        {
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    using (_server = new NamedPipeServerStream("ChromePickerMonitorPipe"))
                    {
                        _server.WaitForConnection();

                        if (_closing)
                            break;

                        var reader = new StreamReader(_server);
                        while (!reader.EndOfStream)
                        {
                            var line = reader.ReadToEnd();
                            LogMessage(line);
                        }
                    }
                }
            });
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing && (components != null) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// The text box stretches with the form while the button stays at the bottom right;
        /// closeButton is the CancelButton, so Esc closes the form.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MonitorForm));
            this.closeButton = new System.Windows.Forms.Button();
            this.logRichTextBox = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // closeButton
            // 
            this.closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.closeButton.Location = new System.Drawing.Point(397, 276);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(75, 23);
            this.closeButton.TabIndex = 0;
            this.closeButton.Text = "Schliessen";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // logRichTextBox
            // 
            this.logRichTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.logRichTextBox.Location = new System.Drawing.Point(13, 13);
            this.logRichTextBox.Name = "logRichTextBox";
            this.logRichTextBox.Size = new System.Drawing.Size(459, 257);
            this.logRichTextBox.TabIndex = 1;
            this.logRichTextBox.Text = "";
            // 
            // MonitorForm
            // 
            this.AcceptButton = this.closeButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.closeButton;
            this.ClientSize = new System.Drawing.Size(484, 311);
            this.Controls.Add(this.logRichTextBox);
            this.Controls.Add(this.closeButton);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimizeBox = false;
            this.Name = "MonitorForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Chrome Picker Monitor";
            this.ResumeLayout(false);

        }
    }
}
