/*
 * Runs a borderless splash form on its own thread, with its own message loop, and lets other
 * threads drive it through static calls. Open starts that thread, and the form's Load event sets
 * an AutoResetEvent. ChangeText, ChangeProgressBar and Quit each wait on that event, then marshal
 * their work onto the form's thread with Invoke. The two update calls set the event again inside
 * the invoked delegate, or when the Invoke fails because the form is gone, so callers pass one at
 * a time. Quit closes the form, which ends the message loop and so the thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.ComponentModel;

namespace FenreLix
{
    using System.Drawing;
    using System.Security.Principal;
    using System.Windows.Forms;
    
    //Splash form shown while the launcher is loading
    public class LoadingForm : Form
    {
        #region MultiThread
        //Static object, can be access from all threads
        private static LoadingForm _splashscreen = null; //LoadingForm
        /// <summary>
        /// Starts unsignalled and is first set by the form's Load event. Each public call takes the
        /// signal with WaitOne, so a call made before the form is loaded blocks until it is.
        /// </summary>
        private static AutoResetEvent _locker_splashscreen = new AutoResetEvent(false); //AutoResetEvent class each thread method should not return until release it

        //Object used to read internal file of the program
        private Assembly _assembly;
        /// <summary>
        /// Holds the manifest resource stream the taskbar icon is read from in the constructor.
        /// </summary>
        private Stream _imageStream;

        /// <summary>
        /// SetCompatibleTextRenderingDefault throws once any window exists in the process, so this
        /// flag lets a later Open skip that call.
        /// </summary>
        private static bool _alreadyCompatibleTextRenderingDefault = false;
        #endregion MultiThread

        #region Controls
        /// <summary>
        /// Stays null, so Dispose does not reach it.
        /// </summary>
        private IContainer components = null;
        private Label label1;
        private Label label2;
        private PictureBox pictureBox1;
        private ProgressBar myProgressBar;
        private Label label3;
        #endregion

        #region Public Methods

        public static void Open()
        {
            // The form gets its own thread and message loop so Open returns at once. From then on
            // it may only be touched through Invoke.
            Thread _splashscreen_thread = new Thread(() =>
                {
                    Application.EnableVisualStyles();
                    if (!_alreadyCompatibleTextRenderingDefault)
                    {
                        Application.SetCompatibleTextRenderingDefault(false);
                    }
                    // Set after the first run, so every later Open skips the rendering call.
                    _alreadyCompatibleTextRenderingDefault = true;
                    _splashscreen = new LoadingForm();

                    // Attached after the constructor, so it runs after LoadingForm_Load, which
                    // InitializeComponent attached earlier. The signal therefore comes only once
                    // culture, text and colour are set.
                    _splashscreen.Load += _splashscreen_Load;
                    // Blocks this thread until the form is closed.
                    Application.Run(_splashscreen);
                }
            );

            _splashscreen_thread.Start();
        }

        private static void _splashscreen_Load(object sender, EventArgs e)
        {
            _locker_splashscreen.Set();
        }

        public static void Quit()
        {
            try
            {
                // Unlike the update calls, this one does not set the event again after closing.
                _locker_splashscreen.WaitOne(); //Wait form load
                _splashscreen.Invoke(new MethodInvoker(() =>
                {
                    // Closing the form ends Application.Run, and with it the splash thread.
                    _splashscreen.Close();
                }));
            }
            catch (Exception)
            {
                //eat the exception
                //when the user closes the app before it is started
            }
        }
        #endregion

        #region Text
        /// <summary>
        /// Change the form text
        /// </summary>
        /// <param name="chooseLabel">Specify which label must be changed</param>
        /// <param name="text">String value expressing the new text</param>
        private void changeText(LABEL chooseLabel, String text)
        {
            // LABEL.Label1, and any value that is neither Label2 nor Label3, selects label1.
            Label label = label1;
            if (chooseLabel == LABEL.Label2)
                label = label2;
            else if (chooseLabel == LABEL.Label3)
                label = label3;

            // Passing null or an empty string is how a caller hides a label.
            if (String.IsNullOrEmpty(text))
                label.Visible = false;
            else
                label.Visible = true;

            label.Text = text;
        }

        /// <summary>
        /// Change the form text, using the multithread approach
        /// </summary>
        /// <param name="text">Text to show</param>
        public static void ChangeText(LOC_TEXT text)
        {
            try
            {
                // Invoke is synchronous, and the delegate sets the event before it returns. So
                // with several calling threads, each waits until the previous update has run on
                // the form's thread.
                _locker_splashscreen.WaitOne(); //Wait form load
                _splashscreen.Invoke(new MethodInvoker(() =>
            {
                _splashscreen.changeText(text);

                _locker_splashscreen.Set();
            }));
            }
            catch (Exception)
            {
                //eat the exception
                //when the user closes the app before it is started
                _locker_splashscreen.Set();
            }
        }

        /// <summary>
        /// Change progress bar value
        /// </summary>
        /// <param name="value">0<=value<=100 shows the value, a negative value hides the bar, above 100 the progress is undefined</param>
        public static void ChangeProgressBar(int value)
        {
            try
            {
                _locker_splashscreen.WaitOne(); //Wait form load
                _splashscreen.Invoke(new MethodInvoker(() =>
                {
                    _splashscreen.changeProgressBar(value);
                    _locker_splashscreen.Set();
                }));
            }
            catch (Exception)
            {
                //eat the exception
                //when the user closes the app before it is started
                _locker_splashscreen.Set();
            }
        }

        /// <summary>
        /// Change the form text
        /// </summary>
        /// <param name="text">Set the enum corrisponding to the message to show</param>
        private void changeText(LOC_TEXT text)
        {
            // Every known message blanks and hides label1, then shows the localised text in
            // label3. Any other value changes nothing.
            switch (text)
            {
                case LOC_TEXT.DOWNLOADING_SILVERLIGHT:
                    this.changeText(LABEL.Label1, String.Empty);
                    this.changeText(LABEL.Label3, Localise.DownloadingSL);
                    break;
                case LOC_TEXT.INSTALLING_SILVERLIGHT:
                    this.changeText(LABEL.Label1, String.Empty);
                    this.changeText(LABEL.Label3, Localise.InstallingSL);
                    break;
                case LOC_TEXT.DOWNLOADING_CALLER:
                    this.changeText(LABEL.Label1, String.Empty);
                    this.changeText(LABEL.Label3, Localise.DownloadingCaller);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Accepted label choosen
        /// </summary>
        public enum LABEL
        {
            /// <summary>
            /// Label1
            /// </summary>
            Label1,
            /// <summary>
            /// Label2
            /// </summary>
            Label2,
            /// <summary>
            /// Label3
            /// </summary>
            Label3
        };

        /// <summary>
        /// Accepted text message
        /// </summary>
        public enum LOC_TEXT
        {
            /// <summary>
            /// "Installing Silverlight"
            /// </summary>
            INSTALLING_SILVERLIGHT,
            /// <summary>
            /// "Downloading Silverlight"
            /// </summary>
            DOWNLOADING_SILVERLIGHT,
            /// <summary>
            /// "Downloading Application"
            /// </summary>
            DOWNLOADING_CALLER,
        };

        #endregion

        #region Progress bar management
        /// <summary>
        /// Change the progress bar position
        /// </summary>
        /// <param name="value">0>=value<=100 else the progress bar is expected as an undefined progress</param>
        private void changeProgressBar(int value)
        {
            // With 50, the bar is shown at half. With -1, it is hidden and reset to 0. With 101,
            // it is shown as a marquee, whose Value has no effect.
            if (value >= 0 && value <= 100)
            {
                myProgressBar.Visible = true;
                myProgressBar.Style = ProgressBarStyle.Blocks;
                myProgressBar.Value = value;
            }
            else if (value < 0)
            {
                myProgressBar.Visible = false;
                myProgressBar.Value = 0;
            }
            else if (value > 100)
            {
                myProgressBar.Visible = true;
                myProgressBar.Value = 0;
                myProgressBar.Style = ProgressBarStyle.Marquee;
            }
        }
        #endregion

        #region Form methods
        //C'tor
        public LoadingForm()
        {
            //It's called to create the components of our Form
            InitializeComponent();

            //The texts "Loadingform" and "Downloading Silverlight" must appear only when the necessary
            this.label3.Visible = false;
            // The bar stays hidden until ChangeProgressBar gets a value of 0 or more.
            this.myProgressBar.Visible = false;

            //Needed to obtain the icon for the taskbar
            this._assembly = Assembly.GetExecutingAssembly();

            //Opens the stream
            this._imageStream = this._assembly.GetManifestResourceStream(Program.ApplicationIcon);

            // The icon comes from the resource whose name Program.ApplicationIcon supplies.
            System.Drawing.Icon icon = new System.Drawing.Icon(this._imageStream);
            this.Icon = icon;
        }

        //Method underway at the start-up of the window
        private void LoadingForm_Load(object sender, EventArgs e)
        {
            // Load runs on the splash thread, so this takes that thread's culture.
            Localise.ChangeCulture(System.Threading.Thread.CurrentThread.CurrentCulture.Name);
            label1.Text = Localise.Loading;

            ColorConverter cc = new ColorConverter();
            // The string is parsed with ColorConverter, and its result replaces the designer's
            // fixed background colour.
            this.BackColor = (Color)cc.ConvertFromString(Program.BgColor);
        }

        //Minimizes the window
        private void pictureBox1_MouseUp(object sender, MouseEventArgs e)
        {
            // The form has no border or title bar, so this image is the only minimise control it
            // shows.
            this.WindowState = FormWindowState.Minimized;
        }
        #endregion

        #region Windows Form Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing && (_imageStream != null))
            {
                _imageStream.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a 320 by 120 borderless form, centred on screen. The minimise image sits at the
        /// top right, and label1 shows "Loading..." aligned to its bottom right. The progress bar
        /// lies across the middle, with label3 below it for download and install messages.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.pictureBox1 = new PictureBox();
            this.myProgressBar = new ProgressBar();
            this.label3 = new Label();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.BackColor = Color.Transparent;
            this.label1.Font = new Font("Calibri", 18F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = Color.Gray;
            this.label1.Location = new Point(17, 40);
            this.label1.Name = "label1";
            this.label1.Size = new Size(300, 80);
            this.label1.TabIndex = 0;
            this.label1.Text = "Loading...";
            this.label1.TextAlign = ContentAlignment.BottomRight;
            this.label1.UseCompatibleTextRendering = true;
            // 
            // label2
            // 
            this.label2.BackColor = Color.Transparent;
            this.label2.Font = new Font("Calibri", 18F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = SystemColors.ButtonFace;
            this.label2.Location = new Point(3, 4);
            this.label2.Name = "label2";
            this.label2.Size = new Size(250, 40);
            this.label2.TabIndex = 1;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Cursor = Cursors.Hand;
            this.pictureBox1.Image = FenreLix.Properties.Resources.Minimize_WF;
            this.pictureBox1.Location = new Point(292, 9);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(16, 16);
            this.pictureBox1.TabIndex = 3;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.MouseUp += new MouseEventHandler(this.pictureBox1_MouseUp);
            // 
            // myProgressBar
            // 
            this.myProgressBar.Location = new Point(60, 50);
            this.myProgressBar.Name = "myProgressBar";
            this.myProgressBar.Size = new Size(200, 10);
            this.myProgressBar.TabIndex = 4;
            this.myProgressBar.Value = 33;
            this.myProgressBar.Visible = false;
            // 
            // label3
            // 
            this.label3.BackColor = Color.Transparent;
            this.label3.Font = new Font("Calibri", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = Color.WhiteSmoke;
            this.label3.Location = new Point(42, 63);
            this.label3.Name = "label3";
            this.label3.Size = new Size(240, 48);
            this.label3.TabIndex = 5;
            this.label3.Text = "Download Silverlight...";
            this.label3.TextAlign = ContentAlignment.TopCenter;
            this.label3.UseCompatibleTextRendering = true;
            // 
            // LoadingForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(56, 57, 59);
            this.BackgroundImage = FenreLix.Properties.Resources.launcher_telvirex;
            this.ClientSize = new Size(320, 120);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.myProgressBar);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.Name = "LoadingForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Launcher";
            this.Load += new EventHandler(this.LoadingForm_Load);
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
