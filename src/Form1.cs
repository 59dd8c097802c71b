/*
 * Receives raw bytes over TCP on the port in the Monitor Port box, appends them to temp.txt in the
 * current directory and shows them as ASCII in the log box. A Start click while valFlg is 0
 * launches the listener thread; later clicks only flip the static AllowRead flag, which the
 * receive loop checks after each poll. The thread passes text to the UI through the static
 * PortStr, LogStr and ErrStr fields and an Invoke of UpdateText, which shows and then clears them.
 * Save copies temp.txt to a chosen file and deletes it, Clear deletes it, and closing the form
 * aborts the thread and stops the listener and socket.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// Header Files for I/O Operations
using System.IO;
using System.Security.Principal;
using System.ComponentModel;

namespace DataLoggerGUI
{
    /// <summary>
    /// Summary description for the Form1 class
    /// </summary>
    public partial class Form1 : System.Windows.Forms.Form
    {
        //setup class variables

        public static int valFlg = 0;  //this flag is used to signal the Read Thread
        public TcpListener server;

        /// <summary>
        /// Appended to the suggested save name and raised only after a save succeeds, so the first
        /// suggestion is hpgl0.HGL.
        /// </summary>
        static int saveCnt=0;

        /// <summary>
        /// Set true by the first Start click, toggled by later clicks and cleared by Save; while
        /// false the listener sleeps in 100 ms steps and leaves incoming data in the socket.
        /// </summary>
        static bool AllowRead=false;  // allows the read thread to read or not
        /// <summary>
        /// Set when the first data arrives so UpdateText enables Clear and Save; nothing here sets
        /// it back to false.
        /// </summary>
        static bool ReadStart = false;

        /// <summary>
        /// These three strings carry text from the listener thread to UpdateText, which shows each
        /// non-null one and then sets all three to null.
        /// </summary>
        static string PortStr=null; //used for setting the monitor port
        static string LogStr=null;  //text string to be sent to the log window
        static string ErrStr=null;  //text String to be sent to the Error window


        public Form1()
        {
           
            InitializeComponent();
        }

        private System.Windows.Forms.Label label1;
        private  Thread SocketThread;
        private Socket sock; 

        private void DisposeComponents()
        {
            if (components != null)
            {
                components.Dispose();
            }
        }

        /// <summary>
        /// Components are released only when disposing is true, and base.Dispose still runs if that
        /// release throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeComponents();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }


        #region Windows Form Designer generated code
        private System.Windows.Forms.MaskedTextBox Porttxt;
        private System.Windows.Forms.Button ClearBtn;
        private System.Windows.Forms.Button btnStartStop;
        private System.Windows.Forms.TextBox Logtxt;
        private System.Windows.Forms.Button btnCreateFile;
        private System.Windows.Forms.TextBox Errortxt;
        private System.ComponentModel.Container components;
        
        /// <summary>
        /// Method for creating GUI, includes Start/Stop and a window for 
        /// diplay of log messages and error messages
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.btnStartStop = new System.Windows.Forms.Button();
            this.Logtxt = new System.Windows.Forms.TextBox();
            this.btnCreateFile = new System.Windows.Forms.Button();
            this.Errortxt = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.Porttxt = new System.Windows.Forms.MaskedTextBox();
            this.ClearBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnStartStop
            // 
            this.btnStartStop.Location = new System.Drawing.Point(12, 24);
            this.btnStartStop.Name = "btnStartStop";
            this.btnStartStop.Size = new System.Drawing.Size(83, 23);
            this.btnStartStop.TabIndex = 0;
            this.btnStartStop.Text = "Start Read";
            this.btnStartStop.UseVisualStyleBackColor = true;
            this.btnStartStop.Click += new System.EventHandler(this.btnStartStop_Click);
            // 
            // Logtxt
            // 
            this.Logtxt.Location = new System.Drawing.Point(12, 53);
            this.Logtxt.Multiline = true;
            this.Logtxt.Name = "Logtxt";
            this.Logtxt.Size = new System.Drawing.Size(402, 337);
            this.Logtxt.TabIndex = 1;
            // 
            // btnCreateFile
            // 
            this.btnCreateFile.Enabled = false;
            this.btnCreateFile.Location = new System.Drawing.Point(183, 24);
            this.btnCreateFile.Name = "btnCreateFile";
            this.btnCreateFile.Size = new System.Drawing.Size(83, 23);
            this.btnCreateFile.TabIndex = 2;
            this.btnCreateFile.Text = "Save File";
            this.btnCreateFile.UseVisualStyleBackColor = true;
            this.btnCreateFile.Click += new System.EventHandler(this.btnCreateFile_Click);
            // 
            // Errortxt
            // 
            this.Errortxt.Location = new System.Drawing.Point(0, -2);
            this.Errortxt.Name = "Errortxt";
            this.Errortxt.Size = new System.Drawing.Size(414, 20);
            this.Errortxt.TabIndex = 3;
            this.Errortxt.Visible = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(272, 29);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(64, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Monitor Port";
            // 
            // Porttxt
            // 
            this.Porttxt.AsciiOnly = true;
            this.Porttxt.HidePromptOnLeave = true;
            this.Porttxt.Location = new System.Drawing.Point(343, 24);
            this.Porttxt.Mask = "00000";
            this.Porttxt.Name = "Porttxt";
            this.Porttxt.PromptChar = ' ';
            this.Porttxt.Size = new System.Drawing.Size(71, 20);
            this.Porttxt.TabIndex = 6;
            this.Porttxt.Text = "9100";
            // 
            // ClearBtn
            // 
            this.ClearBtn.Enabled = false;
            this.ClearBtn.Location = new System.Drawing.Point(102, 24);
            this.ClearBtn.Name = "ClearBtn";
            this.ClearBtn.Size = new System.Drawing.Size(75, 23);
            this.ClearBtn.TabIndex = 7;
            this.ClearBtn.Text = "Clear Data";
            this.ClearBtn.UseVisualStyleBackColor = true;
            this.ClearBtn.Click += new System.EventHandler(this.ClearBtn_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(426, 406);
            this.Controls.Add(this.ClearBtn);
            this.Controls.Add(this.Porttxt);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.Errortxt);
            this.Controls.Add(this.btnCreateFile);
            this.Controls.Add(this.Logtxt);
            this.Controls.Add(this.btnStartStop);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.Text = "4872 Data Logger";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Function for handling the Start/Stop Button
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event aguments</param>
        public void btnStartStop_Click(Object sender, EventArgs e)
        {
            // valFlg is 0 before the first start and after the listener fails, so only then is a
            // new listener thread created; otherwise the click just pauses or resumes reading.
            if (valFlg == 0)
            {
                AllowRead = true; //for the first startup
                btnStartStop.Text = "Stop Read";

                SocketThread = new Thread(new ThreadStart(Listen));
                SocketThread.SetApartmentState(ApartmentState.STA);
                valFlg = 1;
                SocketThread.Start();
                SocketThread.Name = "Thread1";
            }
            else
            { 
                if(AllowRead) 
                {
                    // stop the thread
                    btnStartStop.Text = "Continue Read";
                    AllowRead = false;
                }
                else
                {
                    //start/resume the thread
                    btnStartStop.Text = "Stop Read";
                    AllowRead = true;
                }
            }


        }



        /// <summary>
        /// Read Thread: listens on the monitor port, takes each connection until the sender
        /// closes it and sends what arrives to temp.txt and the Log window
        /// </summary>
        public void Listen()
        {
            // An empty box makes Convert.ToInt32 throw, and the mask allows up to 99999, so a
            // value such as 70000 makes TcpListener throw; both go to the general catch, which
            // reports the port.
            string port = Porttxt.Text;
            try
            {
                server = new TcpListener(IPAddress.Any, Convert.ToInt32(port));
                server.Start();
                // The bound port is written back to the box; if 0 was entered, the system picks a
                // free port and the box shows it.
                PortStr = ((IPEndPoint)server.LocalEndpoint).Port.ToString();
                Invoke(new UpdateTextCallback(UpdateText));

                byte[] buffer = new byte[4096];
                while (true)
                {
                    // Blocks until a sender connects; one connection is served at a time and the
                    // next is accepted only after this one closes.
                    sock = server.AcceptSocket();
                    // count starts at 1 so the inner loop runs; Receive returns 0 when the sender
                    // closes, which ends the loop.
                    int count = 1;
                    while (count > 0)
                    {
                        // Poll only waits for data; while AllowRead is false it stays in the socket
                        if (sock.Poll(100000, SelectMode.SelectRead) && AllowRead)
                        {
                            count = sock.Receive(buffer);
                            if (count > 0)
                            {
                                // The file is opened per chunk, and FileMode.Append creates
                                // temp.txt again if Save or Clear deleted it between chunks.
                                FileStream temp = new FileStream("temp.txt", FileMode.Append);
                                temp.Write(buffer, 0, count);
                                temp.Close();

                                // Bytes outside ASCII show as '?' in the log, while temp.txt keeps
                                // the raw bytes.
                                LogStr = Encoding.ASCII.GetString(buffer, 0, count);
                                ReadStart = true;
                                // Invoke waits until UpdateText has run on the UI thread, so
                                // LogStr is shown before the next chunk overwrites it.
                                Invoke(new UpdateTextCallback(UpdateText));
                            }
                        }
                        else if (!AllowRead)
                            Thread.Sleep(100);
                    }
                    sock.Close();
                }
            }
            catch (ThreadAbortException)
            {
                // the window is closing: Form1_FormClosing stops the listener
            }
            catch (Exception ex)
            {
                if (sock != null)
                    sock.Close();
                if (server != null)
                    server.Stop();
                ErrStr = "Port " + port + ": " + ex.Message + "  ";
                valFlg = 0;  // the next Start click starts a new listener
                Invoke(new UpdateTextCallback(UpdateText));
            }
        }


        // This delegate enables asynchronous calls for setting
        // the text property on a TextBox control.

        public delegate void UpdateTextCallback();

        /// <summary>
        ///  This function updates the Log window, Error window and Port Number
        /// </summary>
        public void UpdateText()
        {
       
            //do some flag managing here
            if(ReadStart == true)
            {
                //Data has been recieved so delete buttons should be enabled
                ClearBtn.Enabled = true;
                btnCreateFile.Enabled = true;
            }


            if (LogStr != null)
            { 
                try{
                    Logtxt.AppendText(LogStr);
                }
            
                catch(Exception ex)
                {}
             }
            if (ErrStr != null)
                try{
                    Errortxt.AppendText(ErrStr);
                    Errortxt.Visible = true;
                }
                catch(Exception ex)
                {}
            if (PortStr != null)
                try
                {
                    Porttxt.Text = PortStr;
                }
                catch(Exception ex)
                {}

            // Each value is shown once; a later call shows only the fields set again since.
            PortStr = null;
            LogStr = null;
            ErrStr = null;


        }






        private void btnCreateFile_Click(object sender, EventArgs e)
        {
            Errortxt.Visible = false;
            // Reading is paused before the dialog so no new data goes into temp.txt while it is
            // copied.
            Logtxt.Text="";
            try
            {
                AllowRead = false;
                btnStartStop.Text = "Restart Read";
            }
            catch (Exception ex)
            { }
            string Mypath=null;
            string WorkingDirectory=null;

            try
            {
                WorkingDirectory = Directory.GetCurrentDirectory();
                // The full path is built before the dialog, which may change the current
                // directory.
                Mypath = WorkingDirectory + "\\temp.txt";

            }
            catch(Exception ex)
            { }

            SaveFileDialog saveFileDialog1 = new SaveFileDialog();

            saveFileDialog1.Filter = "HPGL files(*.HGL)|*HGL|txt files (*.txt)|*.txt|All files (*.*)|*.*";
            saveFileDialog1.Title = "Save HPGL Log File";
            saveFileDialog1.FileName = "hpgl"+saveCnt+".HGL";

            DialogResult result = saveFileDialog1.ShowDialog();
            if (result == DialogResult.OK && saveFileDialog1.FileName != "")
            { 
                try
                {
                    // A missing temp.txt makes ReadAllBytes throw, and the catch shows "No data to
                    // save"; an existing file of the chosen name is replaced.
                    File.WriteAllBytes(saveFileDialog1.FileName, File.ReadAllBytes(Mypath));
                    File.Delete(Mypath);  //temporary method to delted the file

                    Logtxt.AppendText("Data saved to "+saveFileDialog1.FileName + "\r\n");
                    saveCnt++;
                }
                catch(Exception ex)
                {

                    Errortxt.Text = "No data to save";
                    Errortxt.Visible = true;

                }
            // Restored after a confirmed save so the listener's relative temp.txt path again
            // points to the folder Mypath was built from.
            Directory.SetCurrentDirectory(WorkingDirectory);
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Abort raises ThreadAbortException in Listen, whose own catch ends it quietly; if
                // Start was never clicked SocketThread is null and the empty catch absorbs the
                // error.
                SocketThread.Abort();
            }
            catch(Exception ex)
            {}

            Thread.Sleep(10);
            try
            {
                // server and sock stay null if listening never began, and the empty catches cover
                // that case.
                server.Stop();
            }
            catch(Exception ex)
            {}

            try
            {
                sock.Close();
            }
            catch(Exception ex)
            {}

            Application.ExitThread();
            Application.Exit();

        }

        private void ClearBtn_Click(object sender, EventArgs e)
        {
            try
            {
                // File.Delete does not throw when temp.txt is absent, so the catch runs only for
                // other failures such as a locked file; the button is re-enabled when new data
                // reaches UpdateText.
                File.Delete("temp.txt");
                Logtxt.Text = "Data Cleared";
                
            }
            catch (Exception ex)
            {

                Errortxt.Text = "No data to save";
                Errortxt.Visible = true;

            }
            ClearBtn.Enabled = false;
        }

    }
}
