/*
 * Writes timestamped, semicolon-separated log lines to a UTF-16 file through one shared Logger.
 * Logger forwards each call to a RealLogger, which filters by severity, builds the line and
 * appends it to the file. Writing an exception can also open a modal ErrorMessageBox that shows
 * the exception's type, message, source and stack trace, and offers to copy them to the clipboard,
 * ignore them or exit the application. The first Logger.New call fixes the application name, file
 * and level, because later calls return the same instance. StringFormatter separately encrypts and
 * decrypts strings with DES, using a key read from an embedded resource, and produces Base64 text.
 * Form1's Main starts a small window whose buttons run the formatter round trip and the error
 * dialog.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Diagnostics;
using System.Security.Policy;
using System.Windows.Forms;
using System.Reflection;

namespace Quest.Windows.Utils
{
    /// <summary>
    /// Logger Service
    /// </summary>
	public class Logger
    {
		/// <summary>
		/// Every Write overload delegates to this instance. It is created once per Logger by
		/// whichever constructor the matching New overload called.
		/// </summary>
		private RealLogger m_logger;
        /// <summary>
        /// Static instance
        /// </summary>
        private static Logger s_logger;
        /// <summary>
        /// Error message box
        /// </summary>
		private ErrorMessageBox m_dlg = new ErrorMessageBox();
		#region Constructors
        /// <summary>
        /// Default Constructor
        /// </summary>
		protected Logger()
		{
            // Without arguments, the log is named after the entry assembly (or the product name)
            // and kept beside the executable, at level Information.
            m_logger = new RealLogger(Application.ProductName);
		}

        /// <summary>
        /// Constructor that takes parameters
        /// </summary>
        /// <param name="AppName">Application Name for logfile</param>
		protected Logger(string AppName)
		{
            m_logger = new RealLogger(AppName);
		}

        /// <summary>
        /// Constructor that takes parameters
        /// </summary>
        /// <param name="AppName">Application Name for logfile</param>
        /// <param name="LogFileName">LogFileName to use</param>
		protected Logger(string AppName, string LogFileName)
		{
            m_logger = new RealLogger(AppName, LogFileName);
		}
        /// <summary>
        /// Constructor that takes parameters
        /// </summary>
        /// <param name="AppName">Application Name for logfile</param>
        /// <param name="LogFileName">LogFileName to use</param>
        /// <param name="Level">The loglevel to use</param>
		protected Logger(string AppName, string LogFileName, SeverityLevels Level)
		{
            m_logger = new RealLogger(AppName, LogFileName, Level);
		}
		#endregion
		#region Public Method
        /// <summary>
        /// Standard Logger Instantiation
        /// </summary>
        /// <returns>The Logger object</returns>
        public static Logger New()
        {
            // Only the first New call, of any overload, constructs the Logger, and its arguments
            // fix the settings. Later calls with a different AppName, LogFileName or Level get the
            // first instance unchanged. For example, Form1's field calls New() at construction, so
            // a later New("X", "y.log") still logs to the default file.
            if(s_logger == null)
            {
                s_logger = new Logger();
            }
            return s_logger;
        }

        /// <summary>
        /// Logger instatiation
        /// </summary>
        /// <param name="AppName">Application Name for logfile</param>
        /// <returns>The Logger object</returns>
		public static Logger New(string AppName)
		{
            // These arguments are ignored once an earlier call has set s_logger.
            if(s_logger == null)
            {
                s_logger = new Logger(AppName);
            }
            return s_logger;
        }
        /// <summary>
        /// Logger instatiation
        /// </summary>
        /// <param name="AppName">Application Name for logfile</param>
        /// <param name="LogFileName">LogFileName to use</param>
        /// <returns>The Logger object</returns>
        public static Logger New(string AppName, string LogFileName)
        {
            if(s_logger == null)
            {
                s_logger = new Logger(AppName, LogFileName);
            }
            return s_logger;
        }

        /// <summary>
        /// Logger instatiation
        /// </summary>
        /// <param name="AppName">Application Name for logfile</param>
        /// <param name="LogFileName">LogFileName to use</param>
        /// <param name="Level">The loglevel to use</param>
        /// <returns>The Logger object</returns>
        public static Logger New(string AppName, string LogFileName, SeverityLevels Level)
        {
            if(s_logger == null)
            {
                s_logger = new Logger(AppName, LogFileName, Level);
            }
            return s_logger;
        }
		#endregion
		#region Public Properties
        /// <summary>
        /// Show detail info on messagebox
        /// </summary>
		public bool ShowDetailedInfo
		{
			// Toggles the visibility of the dialog's detail text box. The setting carries over
			// between dialogs because this Logger reuses one ErrorMessageBox.
			set{
				m_dlg.ShowDetailInfo = value;
			}
			get{
				return m_dlg.ShowDetailInfo;
			}
		}
		#endregion
		#region  Write Exception
        /// <summary>
        /// Write exception into logfile and shows messagebox
        /// </summary>
        /// <param name="Ex">The exceptio to write</param>
        /// <param name="ShowErrorMessage">Show messagebox</param>
		public void Write(System.Exception Ex, bool ShowErrorMessage)
		{
            // The exception is logged at Error before the modal dialog blocks, so the entry is
            // already in the file. Ex.ToString() contains line breaks, which WriteToFile turns
            // into spaces. Error is the highest level, so this entry passes any level filter.
            m_logger.Write(Ex.ToString(), SeverityLevels.Error);
            if(ShowErrorMessage)
            {
                // Blocks until Ignore or Escape closes the dialog; Abort asks the whole
                // application to exit instead.
                m_dlg.ShowDialog(Ex, m_logger);
            }
		}
        /// <summary>
        /// Write exception into logfile
        /// </summary>
        /// <param name="Ex">The exception to write</param>
        public void Write(System.Exception Ex)
        {
            // Logs the exception without showing the dialog.
            this.Write(Ex, false);
        }
        #endregion
        #region Write Message
        /// <summary>
        /// Write a message into  the logfile
        /// </summary>
        /// <param name="Message">The message to write</param>
        /// <param name="Level">The loglevel</param>
		public void Write(string Message, SeverityLevels Level)
		{
            m_logger.Write(Message, Level);
		}
        /// <summary>
        /// Writes a message into the logfile
        /// </summary>
        /// <param name="Message">The message to write</param>
        /// <param name="Level">The loglevel</param>
        /// <param name="UnitName">Name of the calling Unit</param>
        public void Write(string Message, SeverityLevels Level, string UnitName)
        {
            // A null UnitName is allowed; WriteToFile replaces it with a single space.
            m_logger.Write(Message, Level, UnitName);
        }
        #endregion
        #region Convenience methods
        /// <summary>
        /// Writes a Error message into the logfile
        /// </summary>
        /// <param name="Message"></param>
		public void WriteError(string Message)
		{
            // The convenience methods differ only in their fixed level. Without a unit name, the
            // unit field is written empty.
            m_logger.Write(Message, SeverityLevels.Error);
		}
        /// <summary>
        /// Writes an Error message
        /// </summary>
        /// <param name="Message">The Error message</param>
        /// <param name="UnitName">The unit name</param>
		public void WriteError(string Message, string UnitName)
		{
            m_logger.Write(Message, SeverityLevels.Error, UnitName);
		}
                /// <summary>
        /// Writes a Information message into the logfile
        /// </summary>
        /// <param name="Message"></param>
		public void WriteInformation(string Message)
		{
            m_logger.Write(Message, SeverityLevels.Information);
		}
        /// <summary>
        /// Writes a Information message into the logfile
        /// </summary>
        /// <param name="Message">The message</param>
        /// <param name="UnitName">The unit name</param>
		public void WriteInformation(string Message, string UnitName)
		{
             m_logger.Write(Message, SeverityLevels.Information, UnitName);
		}
        /// <summary>
        /// Writes a Warning message into the logfile
        /// </summary>
        /// <param name="Message">The message</param>
		public void WriteWarning(string Message)
		{
            m_logger.Write(Message, SeverityLevels.Warning);
		}
        /// <summary>
        /// Writes a Warning message
        /// </summary>
        /// <param name="Message">The message</param>
        /// <param name="UnitName">The unit</param>
		public void WriteWarning(string Message, string UnitName)
		{
            m_logger.Write(Message, SeverityLevels.Warning, UnitName);
		}
        #endregion
    }

    /// <summary>
    /// Summary description for ErrorMessageBox.
    /// </summary>
	internal class ErrorMessageBox : System.Windows.Forms.Form
	{
		#region Private Members
		private System.Windows.Forms.Button btnIgnore;
		private System.Windows.Forms.Button btnAbort;
		private System.Windows.Forms.Button btnClipboard;
		/// <summary>
		/// Holds the detail text, and its Visible flag backs ShowDetailInfo.
		/// </summary>
		private System.Windows.Forms.RichTextBox m_txtDesription;
		private System.Windows.Forms.Label m_lblVersion;
		private System.Windows.Forms.Label m_lbl;
		private System.Windows.Forms.Label m_lblExeptionType;
		private System.Windows.Forms.Label m_productName;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
        /// <summary>
        /// m_ex and m_text hold the last exception shown; m_text is also what the Clipboard button
        /// copies.
        /// </summary>
        private System.Exception m_ex = null;
        private string m_text;
		#endregion
		#region Constructor
		internal ErrorMessageBox()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Replaces the fixed title set in InitializeComponent with one built from the product
			// name.
			this.Text = Application.ProductName + " Error Message" ;
                }

		internal void ShowDialog(Exception Ex, RealLogger logger)
		{
			m_ex = Ex;

			// The same text fills the detail box and the clipboard, so what is copied matches what
			// the user sees. StackTrace is null for an exception that was never thrown, such as
			// the one button2 creates, and concatenation turns a null into empty text.
			m_text = m_ex.GetType().FullName + "\nMessage: " + m_ex.Message + "\nSource: " + m_ex.Source + "\nStackTrace: " + m_ex.StackTrace;
			m_lblExeptionType.Text = m_ex.GetType().FullName;
			m_txtDesription.Text = m_text;
            // The version and product labels come from the RealLogger, so they show the name
            // passed to Logger.New rather than Application.ProductName.
            m_lblVersion.Text = logger.BuildNumber;
            m_productName.Text = logger.AppName;
            // The parameterless Form.ShowDialog runs the modal loop; this overload only fills the
            // controls beforehand.
            ShowDialog();
		}

		internal bool ShowDetailInfo
		{
			get{
				return m_txtDesription.Visible ;
			}
			set{
				m_txtDesription.Visible = value;
			}
		}
		#endregion
		#region Dispose
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ErrorMessageBox));
			this.btnIgnore = new System.Windows.Forms.Button();
			this.btnAbort = new System.Windows.Forms.Button();
			this.btnClipboard = new System.Windows.Forms.Button();
			this.m_txtDesription = new System.Windows.Forms.RichTextBox();
			this.m_lblVersion = new System.Windows.Forms.Label();
			this.m_lbl = new System.Windows.Forms.Label();
			this.m_lblExeptionType = new System.Windows.Forms.Label();
			this.m_productName = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// btnIgnore
			// 
			this.btnIgnore.BackColor = System.Drawing.SystemColors.Control;
			this.btnIgnore.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnIgnore.Location = new System.Drawing.Point(284, 312);
			this.btnIgnore.Name = "btnIgnore";
			this.btnIgnore.Size = new System.Drawing.Size(78, 22);
			this.btnIgnore.TabIndex = 0;
			this.btnIgnore.Text = "Ignore";
			this.btnIgnore.Click += new System.EventHandler(this.btnIgnore_Click);
			// 
			// btnAbort
			// 
			this.btnAbort.BackColor = System.Drawing.SystemColors.Control;
			this.btnAbort.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnAbort.Location = new System.Drawing.Point(204, 312);
			this.btnAbort.Name = "btnAbort";
			this.btnAbort.Size = new System.Drawing.Size(78, 22);
			this.btnAbort.TabIndex = 2;
			this.btnAbort.Text = "Abort";
			this.btnAbort.Click += new System.EventHandler(this.btnAbort_Click);
			// 
			// btnClipboard
			// 
			this.btnClipboard.BackColor = System.Drawing.SystemColors.Control;
			this.btnClipboard.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnClipboard.Location = new System.Drawing.Point(124, 312);
			this.btnClipboard.Name = "btnClipboard";
			this.btnClipboard.Size = new System.Drawing.Size(78, 22);
			this.btnClipboard.TabIndex = 1;
			this.btnClipboard.Text = "Clipboard";
			this.btnClipboard.Click += new System.EventHandler(this.btnClipboard_Click);
			// 
			// m_txtDesription
			// 
			this.m_txtDesription.Location = new System.Drawing.Point(8, 220);
			this.m_txtDesription.Name = "m_txtDesription";
			this.m_txtDesription.ReadOnly = true;
			this.m_txtDesription.Size = new System.Drawing.Size(356, 84);
			this.m_txtDesription.TabIndex = 5;
			this.m_txtDesription.TabStop = false;
			this.m_txtDesription.Text = "";
			// 
			// m_lblVersion
			// 
			this.m_lblVersion.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.m_lblVersion.Location = new System.Drawing.Point(148, 28);
			this.m_lblVersion.Name = "m_lblVersion";
			this.m_lblVersion.Size = new System.Drawing.Size(204, 16);
			this.m_lblVersion.TabIndex = 6;
			this.m_lblVersion.Text = "Version ";
			this.m_lblVersion.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// m_lbl
			// 
			this.m_lbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.m_lbl.Location = new System.Drawing.Point(8, 200);
			this.m_lbl.Name = "m_lbl";
			this.m_lbl.Size = new System.Drawing.Size(92, 16);
			this.m_lbl.TabIndex = 7;
			this.m_lbl.Text = "Exeption Type:";
			// 
			// m_lblExeptionType
			// 
			this.m_lblExeptionType.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.m_lblExeptionType.Location = new System.Drawing.Point(100, 200);
			this.m_lblExeptionType.Name = "m_lblExeptionType";
			this.m_lblExeptionType.Size = new System.Drawing.Size(264, 16);
			this.m_lblExeptionType.TabIndex = 8;
			// 
			// m_productName
			// 
			this.m_productName.BackColor = System.Drawing.Color.Transparent;
			this.m_productName.Font = new System.Drawing.Font("Tahoma", 24F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.m_productName.ForeColor = System.Drawing.Color.White;
			this.m_productName.Image = ((System.Drawing.Image)(resources.GetObject("m_productName.Image")));
			this.m_productName.Location = new System.Drawing.Point(0, 0);
			this.m_productName.Name = "m_productName";
			this.m_productName.Size = new System.Drawing.Size(376, 192);
			this.m_productName.TabIndex = 9;
			this.m_productName.Text = "Quest";
			this.m_productName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// ErrorMessageBox
			// 
			this.AcceptButton = this.btnIgnore;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(372, 343);
			this.Controls.Add(this.m_lblExeptionType);
			this.Controls.Add(this.m_lbl);
			this.Controls.Add(this.m_lblVersion);
			this.Controls.Add(this.m_txtDesription);
			this.Controls.Add(this.btnClipboard);
			this.Controls.Add(this.btnAbort);
			this.Controls.Add(this.btnIgnore);
			this.Controls.Add(this.m_productName);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ErrorMessageBox";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Quest Log Reader Error Message";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ErrorMessageBox_KeyDown);
			this.ResumeLayout(false);

		}
		#endregion
		#region Buttons
		private void btnClipboard_Click(object sender, System.EventArgs e)
		{
            // Takes the product and build from Application, not from the logger, and appends the
            // exception text shown in the dialog. The dialog stays open afterwards.
            System.Windows.Forms.Clipboard.SetDataObject("Product:" + Application.ProductName + "\nBuild:" + Application.ProductVersion + "\n" +  m_text);
		}

		private void btnIgnore_Click(object sender, System.EventArgs e)
		{
			 // Setting DialogResult on a modal form closes it, and ShowDialog returns OK.
			 DialogResult = DialogResult.OK;
		}

		private void ErrorMessageBox_KeyDown(object sender, KeyEventArgs e)
		{
			// KeyPreview is enabled in InitializeComponent, so the form receives Escape even when
			// a button has focus.
			if (e.KeyCode == System.Windows.Forms.Keys.Escape)
			{
				DialogResult = DialogResult.OK;
			}
		}

		private void btnAbort_Click(object sender, System.EventArgs e)
		{
			// Rather than just closing this dialog, asks the application to close all its forms
			// and end its message loops.
			Application.Exit();
		}
		#endregion
	}

    #region internal Form1
    /// <summary>
    /// A minimal window whose buttons drive StringFormatter and the error dialog; Main makes it the
    /// start form.
    /// </summary>
    internal class Form1 : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Calling New() here creates the singleton with default settings as soon as Form1 is
        /// built, before any other overload can choose a name, file or level.
        /// </summary>
        private Logger l = Logger.New();
        
        internal Form1()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        internal static void Main() 
        {
            // Runs the message loop until Form1 closes. The STAThread attribute above is needed by
            // Windows Forms and by the clipboard call in ErrorMessageBox.
            Application.Run(new Form1());
        }


        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
        #endregion
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(112, 32);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 0;
            this.button1.Text = "button1";
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(72, 104);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 1;
            this.button2.Text = "button2";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // Form1
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Name = "Form1";
            this.Text = "Form1";
            this.ResumeLayout(false);
        }
        #endregion

        private void button1_Click(object sender, System.EventArgs e)
        {
            // Round trip: "hello" becomes 10 UTF-16 bytes, and DES pads them to 16. Base64 then
            // gives 24 characters in f, and s decodes them back to "hello".
            string f =  StringFormatter.FormatString("hello");
            string s = StringFormatter.UnFormatString(f);
        }

        private void button2_Click(object sender, System.EventArgs e)
        {
            Logger l = Logger.New();
            // Logs a new exception at Error and opens the modal error dialog.
            l.Write(new ApplicationException("hello"), true);
        }

    }

    #endregion
    #region StringFormatter
    /// <summary>
    /// Encrypts strings with DES into Base64 and reverses the process. The one-argument overloads
    /// take the key from an embedded text resource that is cached in s_formatter.
    /// </summary>
    public class StringFormatter
    {
        /// <summary>
        /// Cached key text; it stays null until Formatter first reads the resource.
        /// </summary>
        private static string s_formatter;
        public StringFormatter()
        {
        }
        /// <summary>
        /// Runs at the start of every FormatString and UnFormatString call. It scans the entry
        /// assembly's attributes and reads the second resource once for each
        /// AssemblyCompanyAttribute found.
        /// </summary>
        private static void CanFormat()
        {
            //get the entry assembly and look for the 'Company' attribute
            Assembly myAsm = Assembly.GetEntryAssembly();
            object[] attribs = myAsm.GetCustomAttributes(true);

            foreach (object attrib in attribs)
            {
                if (attrib is AssemblyCompanyAttribute)
                {
                    DefineFormatter2();
                }
            }
        }

        private static string DefineFormatter2()
        {
            // GetManifestResourceStream returns null when no resource has this name, and
            // str.Length then throws NullReferenceException.
            Stream str = Assembly.GetExecutingAssembly().GetManifestResourceStream("Quest.Windows.Utils.Logger.PL.format2.txt");
            byte[] ibuffer = new byte[str.Length];
            str.Read(ibuffer, 0, (int)str.Length);
            str.Close();
            // The resource bytes are decoded as ASCII.
            return Encoding.ASCII.GetString(ibuffer);
        }

        private static void DefineFormatter()
        {
            Stream str = Assembly.GetExecutingAssembly().GetManifestResourceStream("Quest.Windows.Utils.Logger.PL.format.txt");
            byte[] ibuffer = new byte[str.Length];
            str.Read(ibuffer, 0, (int)str.Length);
            str.Close();
            // Reads the resource the same way as DefineFormatter2, but keeps the result in
            // s_formatter for reuse.
            s_formatter = Encoding.ASCII.GetString(ibuffer);
        }

        internal static string Formatter
        {
            get
            {
                // The resource is read on first use and served from the static field after that.
                if(s_formatter == null)
                {
                    DefineFormatter();
                }
                return s_formatter;
            }
        }

        public static string FormatString(string strString)
        {
            // Only String.Empty short-circuits. A null is passed on and makes Encoding.GetBytes
            // throw ArgumentNullException.
            if (strString == String.Empty)
                return String.Empty;
            else 
                return FormatString(Formatter, strString);
        }
        public static string FormatString(string strFormatter, string strString)
        {
            CanFormat();

            string encrypted;

            //encrypt our string with our key
            System.Security.Cryptography.DESCryptoServiceProvider d = new System.Security.Cryptography.DESCryptoServiceProvider();
            // DES needs an 8-byte key, so strFormatter must be exactly 8 ASCII characters; any
            // other length makes the Key setter throw CryptographicException. The same bytes also
            // serve as the IV, so the same string and key always give the same Base64 text.
            d.Key = Encoding.ASCII.GetBytes(strFormatter);
            d.IV = Encoding.ASCII.GetBytes(strFormatter);

            System.Security.Cryptography.ICryptoTransform encryptor = d.CreateEncryptor();
            System.IO.MemoryStream msEncrypt = new System.IO.MemoryStream();

            System.Security.Cryptography.CryptoStream csEncrypt = new System.Security.Cryptography.CryptoStream(msEncrypt, encryptor, System.Security.Cryptography.CryptoStreamMode.Write);

            // UnicodeEncoding is UTF-16 little-endian with two bytes per character, and
            // UnFormatString decodes with the same encoding.
            byte[] buffer = System.Text.Encoding.Unicode.GetBytes(strString);

            try
            {
                // Any failure is rethrown as a plain Exception that keeps only the message, so
                // callers cannot catch it by its original type.
                csEncrypt.Write(buffer, 0, buffer.Length);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            // Pads and encrypts the last partial block; msEncrypt lacks the tail until this runs.
            // With PKCS7 padding, the output grows to the next multiple of 8 above the input
            // length: 10 bytes become 16, and 16 become 24.
            csEncrypt.FlushFinalBlock();

            if (msEncrypt.Length == 0)
            {
                encrypted = "";
            }
            else
            {
                byte[] b = msEncrypt.ToArray();
                // Base64 turns every 3 bytes into 4 characters, so 16 bytes become 24 characters.
                encrypted = Convert.ToBase64String(b, 0, b.Length);
            }

            try
            {
                // Closing the CryptoStream after the result is built also closes msEncrypt.
                csEncrypt.Close();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return encrypted;
        }

        public static string UnFormatString(string strString)
        {
            // Mirrors FormatString: an empty string stays empty, and a null goes on and fails at
            // ToCharArray.
            if (strString == String.Empty)
                return String.Empty;
            else 
                return UnFormatString(Formatter, strString);
        }


        public static string UnFormatString(string strFormatter, string strString)
        {
            CanFormat();

            string decrypted;

            //decrypt our string with our key
            System.Security.Cryptography.DESCryptoServiceProvider d = new System.Security.Cryptography.DESCryptoServiceProvider();
            // Key and IV must match those FormatString used. Otherwise FlushFinalBlock usually
            // throws on bad padding, or the output is wrong text.
            d.Key = Encoding.ASCII.GetBytes(strFormatter);
            d.IV = Encoding.ASCII.GetBytes(strFormatter);

            System.Security.Cryptography.ICryptoTransform decryptor = d.CreateDecryptor();
            System.IO.MemoryStream msDecrypt = new System.IO.MemoryStream();

            System.Security.Cryptography.CryptoStream csDecrypt = new System.Security.Cryptography.CryptoStream(msDecrypt, decryptor, System.Security.Cryptography.CryptoStreamMode.Write);

            char[] c = strString.ToCharArray();

            // The input must be valid Base64, as FormatString produces; anything else throws
            // FormatException.
            byte[] buffer = Convert.FromBase64CharArray(c, 0, c.Length);

            try
            {
                csDecrypt.Write(buffer, 0, buffer.Length);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            // Checks and removes the padding. A wrong key or altered data usually fails here with
            // CryptographicException, which is not wrapped.
            csDecrypt.FlushFinalBlock();

            System.Text.UnicodeEncoding unicodeEncoding = new System.Text.UnicodeEncoding();
            // Decodes UTF-16 to match FormatString's encoding, so 10 bytes give back 5 characters.
            decrypted = unicodeEncoding.GetString(msDecrypt.ToArray());

            try
            {
                csDecrypt.Close();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return decrypted;
        }
    }
    #endregion

	#region RealLogger
	/// <summary>
	/// Holds the log settings and performs the file writes; Logger wraps one instance.
	/// </summary>
	internal class RealLogger
	{
		#region Private Members
        private string m_LogPath;
        private string m_LogFileName;
        /// <summary>
        /// Chooses the file name in WriteToFile. InitializeSettings sets it to false, so
        /// m_LogFileName is used.
        /// </summary>
        private bool m_isSeparated;
        /// <summary>
        /// The field initializers run before the constructor bodies, and the constructor then
        /// replaces m_appName with its argument.
        /// </summary>
        private string m_appName = Application.ProductName;
        /// <summary>
        /// Minimum severity that gets written. With the default Information, every level is kept.
        /// </summary>
        private SeverityLevels m_level = SeverityLevels.Information;
        /// <summary>
        /// Size limit in KB for the finalizer's truncation. Any value of 0 or below, including this
        /// -1, turns truncation off until SetMaxLogfileSize sets a positive value.
        /// </summary>
        private int m_nMaxSizeKb = -1;
		private string m_BuildNumber = Application.ProductVersion;
		#endregion

		#region Constructors
		internal RealLogger(string ApplicationName)
		{
            m_appName = ApplicationName;
            // Sets the path and the default file name. This runs before the bodies of the chained
            // constructors, which may overwrite the name.
            InitializeSettings();
		}

		internal RealLogger(string ApplicationName, string LogFileName) : this(ApplicationName)
		{
            // Runs after this(ApplicationName) and its InitializeSettings call, so the given name
            // replaces the default. A relative name resolves against the current directory, not
            // LogPath.
            m_LogFileName = LogFileName;
		}

		internal RealLogger(string ApplicationName, string LogFileName, SeverityLevels Level) : this(ApplicationName,LogFileName)
		{
            m_level = Level;
		}
		#endregion

        /// <summary>
        /// Destructor
        /// </summary>
        ~RealLogger()
        {
            // Truncation happens only when the garbage collector finalizes this object, not on
            // each write.
            if(m_nMaxSizeKb > 0)
            {
                TruncateLogFile(m_nMaxSizeKb);
            }
        }
		#region Write
        /// <summary>
        /// Writes a log
        /// </summary>
        /// <param name="Message">The Message to write</param>
        /// <param name="Level">The log level</param>
        /// <param name="UnitName">Name of the calling unit</param>
        public void Write(string Message, SeverityLevels Level, string UnitName)
        {
            WriteToFile(Message, Level, UnitName);
        }

        /// <summary>
        /// Writes a log
        /// </summary>
        /// <param name="Message">The Message to write</param>
        /// <param name="Level">The log level</param>
        public void Write(string Message, SeverityLevels Level)
        {
            // An empty unit gives an empty third field, e.g. "...; App; ; Error; text".
            WriteToFile(Message, Level, string.Empty);
        }
		#endregion 

		#region WriteToFile
		private void WriteToFile(string Message, SeverityLevels Level, string UnitName)
		{
            // Drops messages below the configured level, using the enum's numeric order. With
            // m_level at Warning (2), Information (1) is skipped, while Warning and Error are
            // written.
            if(m_level > Level)
            {
                return;
            }
            if (UnitName == null)
            {
                // A null unit becomes a single space, so the Replace calls below have a string to
                // work on.
                UnitName = " ";
            }
            String l_LogFileName = String.Empty;
            if(!IsSeparated)
            {
                l_LogFileName = m_LogFileName;
            }
            else
            {
                l_LogFileName = LogPath + m_appName + ".log";
            }
			try
			{
                // Each write opens, appends and closes the file, so no handle stays open between
                // calls. FileShare.ReadWrite lets other processes keep the file open meanwhile.
                using (FileStream fs = File.Open(l_LogFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.Unicode))
                {
					// An empty message writes a bare blank line with no timestamp or fields. A
					// null message throws here, and that exception, like any failure in this
					// block, is swallowed by the empty catch.
					if (Message.Length == 0) 
					{
						sw.WriteLine(String.Empty);
					}
					
					else 
					{
						// Builds five fields: timestamp; app; unit; level; message. Semicolons in
						// the unit and message become commas, and newline characters become
						// spaces. For example, Write("a;b\nc", Warning, "Unit") gives "<now>; App;
						// Unit; Warning; a,b c", with the time in the current culture's format.
						String Line = DateTime.Now.ToString() + "; " + 
							m_appName + "; " +
							UnitName.Replace(';', ',').Replace("\n", " ") + "; " + 
							Level.ToString() + "; " + 
							Message.Replace(';', ',').Replace("\n", " ").Replace("\r", " ");
						sw.WriteLine(Line);
					}
					sw.Close();
                }
			}
			catch(Exception)
			{
			}
		}
		#endregion
		#region Public Methods
		public void InitializeSettings()
		{
            // The log directory is the executable's folder with a trailing backslash, so the file
            // names below can be appended directly.
            m_LogPath = Application.StartupPath + '\\';
			Assembly entryAssembly = Assembly.GetEntryAssembly();
            // GetEntryAssembly can return null, e.g. when called from unmanaged code; the product
            // name with spaces removed is then used. An entry assembly named Viewer in C:\App
            // gives C:\App\Viewer.log.
            if(entryAssembly != null)
            {
                m_LogFileName = m_LogPath + entryAssembly.GetName().Name + ".log";
            }
            else
            {
                m_LogFileName = m_LogPath + Application.ProductName.Replace(" ","") + ".log";
            }
            m_isSeparated = false;
		}
		#endregion
		#region Public Properties
		#region BuildNumber
		public string BuildNumber
		{
			get{
                return m_BuildNumber;
			}
		}
		#endregion
		#region LogPath
		public string LogPath
		{
			get{
				return m_LogPath;
			}
		}
		#endregion
        #region AppName
        public string AppName
        {
            get
            {
                return m_appName;
            }
        }
        #endregion

        #region IsSeparated
        public bool IsSeparated
        {
            get
            {
                return m_isSeparated;
            }
        }
		#endregion 
		#endregion

        public void SetMaxLogfileSize(int nMaxSizeKb)
        {
            m_nMaxSizeKb = nMaxSizeKb;
        }
        public  void TruncateLogFile(int nMaxSizeKb)
        {
            // Converts KB to bytes: a limit of 100 becomes 102400.
            int nMaxbytes = nMaxSizeKb * 1024;
            string infile = m_LogFileName;
            // The kept tail is written to this side file first and then copied over the original.
            string outfile = m_LogFileName + ".cut";
            if(!File.Exists(infile))
                return;

           FileStream fsIn = null;
           StreamReader srIn = null;
           FileStream fsOut = null;
           StreamWriter swOut = null;
            try
            {
               fsIn = new FileStream(infile, FileMode.Open, FileAccess.Read, FileShare.Read);

               // Files already within the limit are left alone. The finally block still runs, and
               // File.Delete does nothing when the side file doesn't exist.
               if(fsIn.Length <= nMaxbytes)
               {
                   fsIn.Close();
                   return;
               }

               // Keeps only the last nMaxbytes bytes: a 150000-byte file with a 102400 limit is
               // read from offset 47600.
               fsIn.Seek(fsIn.Length - nMaxbytes, SeekOrigin.Begin);
               srIn = new StreamReader(fsIn, System.Text.Encoding.Unicode);
               fsOut = new FileStream(outfile, FileMode.Create, FileAccess.Write, FileShare.None);
               swOut = new StreamWriter(fsOut, System.Text.Encoding.Unicode);
               swOut.Write(srIn.ReadToEnd());
               srIn.Close();
               swOut.Close();
               fsIn.Close();
               fsOut.Close();
               // Overwrites the original with the shortened copy; the finally block then removes
               // the side file.
               File.Copy(outfile, infile, true);
            }
            catch
            {
                // Failures are swallowed; this only closes whatever had been opened before the
                // error.
                if(srIn != null)
                    srIn.Close();
                if(swOut != null)
                    swOut.Close();
                if(fsIn != null)
                    fsIn.Close();
                if(fsOut != null)
                    fsOut.Close();
            }
            finally
            {
                // Runs after a success, an early return or a failure, so the side file is removed
                // in each case.
                File.Delete(outfile);
            }

        }

	}
	#endregion

    /// <summary>
    /// WriteToFile compares levels with &gt;, so a new level must get a value that keeps the order
    /// from least to most severe.
    /// </summary>
    public enum SeverityLevels
    {
        Information = 1,
        Warning = 2,
        Error = 3,
    }
}
