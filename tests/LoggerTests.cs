/*
 * Exercises the logging library and its string formatter through xUnit tests. Every logger test
 * writes through the one TestLog logger, set to Warning level and pointed at a temp file. Each
 * test checks the file's last line after its writes. Tests that raise the error dialog go through
 * WithDialog, which inspects and closes the dialog from inside the blocking call. The
 * StringFormatter tests check round trips with the built-in key and with a caller-supplied key,
 * plus the failure cases.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Quest.Windows.Utils.Tests
{
    /// <summary>
    /// The process-wide logger: the first Logger.New wins, so every test, Form1 included, shares this one.
    /// </summary>
    internal static class TestLog
    {
        internal static readonly string FileName = Path.Combine(Path.GetTempPath(), "LoggerTests.log");
        internal static readonly Logger Logger = Create();

        private static Logger Create()
        {
            // The old file is removed so LastLine only ever sees entries from this run.
            File.Delete(FileName);
            return Logger.New("LoggerTests", FileName, SeverityLevels.Warning);
        }

        internal static string LastLine()
        {
            // The log is read as UTF-16; Last throws if nothing has been written yet.
            return File.ReadAllLines(FileName, Encoding.Unicode).Last();
        }

        /// <summary>
        /// Runs a call that shows the error dialog, and hands the dialog to onShown once it is up.
        /// </summary>
        internal static void WithDialog(Action call, Action<Form> onShown)
        {
            // The timer is started before call because a Windows Forms timer only ticks from a
            // running message loop, such as the one the dialog pumps while call is still inside
            // it; Single then requires exactly one ErrorMessageBox to be open.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += delegate
            {
                timer.Stop();
                onShown(Application.OpenForms.OfType<ErrorMessageBox>().Single());
            };
            timer.Start();
            call();
        }
    }

    public class LoggerTests
    {
        /// <summary>
        /// This is the shared instance, so settings changed here are seen by every other test.
        /// </summary>
        private readonly Logger l = TestLog.Logger;

        [Fact]
        public void Start_Form1Buttons_FormatAStringAndLogTheException()
        {
            using (Form1 form = new Form1())
            {
                form.Show();
                ((Button)form.Controls["button1"]).PerformClick();

                string type = null;
                bool detailsShown = false;
                TestLog.WithDialog(((Button)form.Controls["button2"]).PerformClick, dlg =>
                {
                    type = dlg.Controls["m_lblExeptionType"].Text;
                    detailsShown = dlg.Controls["m_txtDesription"].Visible;
                    ((Button)dlg.Controls["btnIgnore"]).PerformClick();
                });

                Assert.Equal("System.ApplicationException", type);
                Assert.True(detailsShown);
                // An empty third field means no unit was given, and button2's exception is logged
                // at Error with its type and message.
                Assert.EndsWith("; LoggerTests; ; Error; System.ApplicationException: hello", TestLog.LastLine());
            }
        }

        [Fact]
        public void Write_LeavesOutLowerLevelsAndWritesOneFieldPerColumn()
        {
            l.WriteWarning("warned; twice\nover", "Unit;One");
            string warning = TestLog.LastLine();
            l.WriteInformation("below the level");
            l.Write("below the level", SeverityLevels.Information, "Unit");

            // Unchanged last line proves both Information writes were dropped by the Warning
            // threshold.
            Assert.Equal(warning, TestLog.LastLine());
            // Semicolons inside fields become commas and the newline becomes a space: "warned;
            // twice\nover" logs as "warned, twice over". This keeps the "; " split at exactly five
            // columns, with the timestamp first.
            string[] fields = warning.Split(new[] { "; " }, StringSplitOptions.None);
            DateTime.Parse(fields[0]);
            Assert.Equal(new[] { "LoggerTests", "Unit,One", "Warning", "warned, twice over" }, fields.Skip(1));

            l.WriteError("failed");
            Assert.EndsWith("; LoggerTests; ; Error; failed", TestLog.LastLine());
            l.Write(new InvalidOperationException("quiet"));
            Assert.EndsWith("; Error; System.InvalidOperationException: quiet", TestLog.LastLine());

            // A write that fails midway leaves the log file closed.
            l.WriteError(null);
            // Opening with FileShare.None succeeds only if no handle is still open on the file.
            File.Open(TestLog.FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
        }

        [Fact]
        public void ExceptionDialog_ShowsTheException_CopiesIt_AndClosesOnEscape()
        {
            string type = null, details = null, version = null, product = null, clipboard = null;
            bool detailsShown = true;
            // Details are hidden for this dialog and restored afterwards, because the logger is
            // shared.
            l.ShowDetailedInfo = false;
            TestLog.WithDialog(() => l.Write(new ArgumentException("bad value"), true), dlg =>
            {
                type = dlg.Controls["m_lblExeptionType"].Text;
                details = dlg.Controls["m_txtDesription"].Text;
                detailsShown = dlg.Controls["m_txtDesription"].Visible;
                version = dlg.Controls["m_lblVersion"].Text;
                product = dlg.Controls["m_productName"].Text;
                ((Button)dlg.Controls["btnClipboard"]).PerformClick();
                clipboard = Clipboard.GetText();
                // OnKeyDown is protected, so Escape is delivered through reflection to exercise
                // the dialog's own key handling.
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(dlg, new object[] { new KeyEventArgs(Keys.Escape) });
            });
            l.ShowDetailedInfo = true;

            Assert.Equal("System.ArgumentException", type);
            Assert.StartsWith("System.ArgumentException\nMessage: bad value\nSource: ", details);
            Assert.False(detailsShown);
            Assert.Equal(Application.ProductVersion, version);
            Assert.Equal("LoggerTests", product);
            // The copied text prefixes the product name and build to the same details shown in the
            // dialog, each on its own line.
            Assert.Equal("Product:" + Application.ProductName + "\nBuild:" + Application.ProductVersion + "\n" + details, clipboard);
            Assert.EndsWith("; Error; System.ArgumentException: bad value", TestLog.LastLine());
        }
    }

    public class StringFormatterTests
    {
        [Fact]
        public void FormatString_RoundTripsWithTheShippedKeyAndWithTheCallersOwn()
        {
            string formatted = StringFormatter.FormatString("hello");
            // The formatted output must differ from the input, and unformatting it must give back
            // the original.
            Assert.NotEqual("hello", formatted);
            Assert.Equal("hello", StringFormatter.UnFormatString(formatted));

            string own = StringFormatter.FormatString("ownkey42", "hello");
            // Different keys give different output for the same input.
            Assert.NotEqual(formatted, own);
            Assert.Equal("hello", StringFormatter.UnFormatString("ownkey42", own));
        }

        [Fact]
        public void UnFormatString_EmptyPassesThrough_WrongKeyAndNonBase64Fail()
        {
            Assert.Equal(string.Empty, StringFormatter.FormatString(string.Empty));
            Assert.Equal(string.Empty, StringFormatter.UnFormatString(string.Empty));

            string own = StringFormatter.FormatString("ownkey42", "hello");
            // A mismatched key surfaces as CryptographicException, while input that is not Base64
            // fails earlier with FormatException.
            Assert.Throws<CryptographicException>(() => StringFormatter.UnFormatString("otherkey", own));
            Assert.Throws<FormatException>(() => StringFormatter.UnFormatString("not base64!"));
        }
    }
}
