/*
 * Hosts a WebView2 browser in a topmost window that opens a vehicle-history search page, fills in
 * the registration number, VIN and first-registration date through injected script, and presses
 * the check button. Downloads are saved as PDFs named after the VIN. The constructor restores the
 * window bounds from the current user's registry. Load starts the WebView2 set-up, which can run a
 * bundled runtime installer and then try once more. Two static flags drive the flow: the first
 * completed load of the search route fills the form, and the first load of any other route shows
 * the window.
 */
using NHistPoj.Properties;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace HistPojazdN
{
    public class MyForm : Form
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER holding the Left, Top, Width and Height DWORD values that
        /// ReadWindowPosition writes to the form and SaveWindowPosition stores.
        /// </summary>
        private const string REG_PATH = @"SOFTWARE\ITS\HistoriaPojazdu";
        private const int WM_CLOSE = 0x0010;
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MINIMIZE = 0xF020;
        private const int WM_DISPLAYCHANGE = 0x007E;

        private string regNo;
        private string vin;
        private string firstRegDate;

        private WebView2 _webView;
        /// <summary>
        /// These fields are static, so every MyForm in the process shares them; _formFilled limits
        /// the form fill to one and _reportPageReached limits the window show to one.
        /// </summary>
        private static bool _formFilled = false;
        private static bool _reportPageReached = false;
        /// <summary>
        /// Read by the static download handler, which cannot reach the instance field vin, so the
        /// constructor copies the VIN here.
        /// </summary>
        private static string _currentVin = "";

        public MyForm(string regNo, string vin, string firstRegDate)
        {
            this.regNo = regNo;
            this.vin = vin;
            this.firstRegDate = firstRegDate;

            _currentVin = vin;

            Text = "Beldavia - Historia Pojazdu (" + vin + ")";
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = true;
            TopMost = true;


            this.Icon = Resources.carhist;

            // StartPosition is Manual above so WinForms keeps the Location set here instead of
            // choosing its own.
            ReadWindowPosition(this);

            _webView = new WebView2
            {
                Dock = DockStyle.Fill
            };
            Controls.Add(_webView);

            // Set-up starts on Load, once the window exists, not in the constructor.
            Load += async (s, e) =>
            {
                await InitWebViewAsync();
            };

            FormClosing += (s, e) =>
            {
                SaveWindowPosition(this);
            };

            // Any change to Minimized saves the bounds and closes the form; SaveWindowPosition
            // takes RestoreBounds in this state.
            Resize += (s, e) =>
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    SaveWindowPosition(this);
                    Close();
                }
            };
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_SYSCOMMAND)
            {
                // The low four bits of wParam are masked off before comparing, so a minimize
                // command from the title bar or system menu becomes Close and is not passed to
                // base.
                if ((m.WParam.ToInt32() & 0xFFF0) == SC_MINIMIZE)
                {
                    Close();
                    return;
                }
            }
            if (m.Msg == WM_DISPLAYCHANGE)
            {
                // After a display change, bounds that no longer fit inside one screen's working
                // area, or that touch more than one, are reset to the centered default; the
                // message still goes to base.
                if (!IsRectFullyOnSingleScreen(this.Bounds) || IsRectSpanningMultipleScreens(this.Bounds))
                {
                    SetDefaultWindowBounds(this);
                }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// On failure, runs the installer file from the application folder with no window and waits
        /// for it to exit, then tries once more and exits the application if that also fails.
        /// Installer errors are swallowed so the second attempt still runs.
        /// </summary>
        private async Task InitWebViewAsync()
        {
            if (await TryInitializeWebViewAsync()) return;

            string setupPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Program.EVERGREEN_SETUP);
            if (File.Exists(setupPath))
            {
                try
                {
                    Process p = new Process
                    {
                        StartInfo = {
                            FileName        = setupPath,
                            UseShellExecute = false,
                            CreateNoWindow  = true
                        }
                    };
                    p.Start();
                    p.WaitForExit();
                }
                catch { /* ignore errors */ }
            }

            if (!await TryInitializeWebViewAsync())
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Creates a default environment (no browser folder, user data folder or options) and binds
        /// it to the control. Any exception during this, including a missing runtime, becomes
        /// false. On success it hooks downloads, starts navigation and attaches the
        /// NavigationCompleted handler that drives the rest of the flow.
        /// </summary>
        private async Task<bool> TryInitializeWebViewAsync()
        {
            try
            {
                var webViewEnv = await CoreWebView2Environment.CreateAsync(null, null, null);
                await _webView.EnsureCoreWebView2Async(webViewEnv);

                _webView.CoreWebView2.DownloadStarting += CoreWebView2OnDownloadStarting;
                _webView.CoreWebView2.Navigate(
                    "https://moj.gov.pl/nforms/engine/ng/index?xFormsAppName=HistoriaPojazdu#/search"
                );

                _webView.NavigationCompleted += async (sender, e) =>
                {
                    // Jeśli nawigacja się nie powiodła, nie robimy nic.
                    if (!e.IsSuccess) return;

                    // Fixed one-second wait before the fields are looked up by id, giving the page
                    // time to render them.
                    await Task.Delay(1000);

                    string currentUrl = _webView.CoreWebView2.Source;

                    // The route is judged by the URL fragment. The flag is set before the script
                    // is awaited, so a navigation that completes in the meantime sees it already
                    // set and does not fill the form again.
                    if (!_formFilled && currentUrl.Contains("#/search"))
                    {
                        _formFilled = true;
                        await FillFormAndClickCheck(regNo, vin, firstRegDate);
                    }
                    else if (!_reportPageReached && !currentUrl.Contains("#/search"))
                    {
                        _reportPageReached = true;
                        // Makes the form fully opaque, returns it to normal state and shows it
                        // once a non-search page has loaded.
                        Opacity = 1.0;
                        ShowInTaskbar = true;
                        WindowState = FormWindowState.Normal;
                        Show();
                    }
                };

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the three inputs and clicks the first button with class nforms-button. Each value
        /// is written, then bubbling input and change events are dispatched so the page's bindings
        /// pick it up. Missing fields or a missing button are skipped silently, and nothing is
        /// reported back.
        /// </summary>
        private async Task FillFormAndClickCheck(string regNo, string vin, string date)
        {
            string jsSetFormValues = @"
            (function(){
                var regField  = document.getElementById('registrationNumber');
                var vinField  = document.getElementById('VINNumber');
                var dateField = document.getElementById('firstRegistrationDate');

                function setAngularValue(input, val){
                    if(!input) return;
                    input.value = val;
                    var evInput  = new Event('input', { bubbles:true });
                    var evChange = new Event('change', { bubbles:true });
                    input.dispatchEvent(evInput);
                    input.dispatchEvent(evChange);
                }

                setAngularValue(regField,  '__REG__');
                setAngularValue(vinField,  '__VIN__');
                setAngularValue(dateField, '__DATE__');

                var checkButton = document.querySelector('button.nforms-button');
                if(checkButton) checkButton.click();
            })();
            ";

            // Values land inside single-quoted JavaScript literals, so they are escaped first;
            // e.g. O'1 becomes O\'1 and the literal still ends where intended.
            jsSetFormValues = jsSetFormValues
                .Replace("__REG__", EscapeJsString(regNo))
                .Replace("__VIN__", EscapeJsString(vin))
                .Replace("__DATE__", EscapeJsString(date));

            await _webView.CoreWebView2.ExecuteScriptAsync(jsSetFormValues);
        }

        /// <summary>
        /// Backslash is replaced first so the backslashes added by later replacements are not
        /// doubled. Both quote kinds, CR, LF, U+2028 and U+2029 are escaped because each can break
        /// a string literal. Null gives an empty string.
        /// </summary>
        private static string EscapeJsString(string value)
        {
            if (value == null) return "";
            return value
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\u2028", "\\u2028")
                .Replace("\u2029", "\\u2029");
        }

        /// <summary>
        /// Sends every download to a Historia Pojazdu folder under Documents, created if absent,
        /// with a name built from the VIN and local time. Handled stays false, so the default
        /// download UI is still shown.
        /// </summary>
        private static void CoreWebView2OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) +
                                    @"\Historia Pojazdu";

            if (!Directory.Exists(documentsPath))
            {
                Directory.CreateDirectory(documentsPath);
            }

            // Characters invalid in file names become underscores by splitting on them and
            // rejoining; e.g. VIN AB/12 gives AB_12_yyyyMMdd_HHmmss.pdf, always with a .pdf
            // extension.
            string safeVin = string.Join("_", _currentVin.Split(Path.GetInvalidFileNameChars()));

            string filename = string.Format("{0}_{1:yyyyMMdd_HHmmss}.pdf", safeVin, DateTime.Now);

            string fullPath = Path.Combine(documentsPath, filename);

            e.ResultFilePath = fullPath;
            e.Handled = false;
        }

        /// <summary>
        /// Falls back to the centered default when the key is missing, when any of the four values
        /// is absent or not an int (DWORD), or when the saved rectangle is not wholly inside one
        /// screen's working area or overlaps several.
        /// </summary>
        private static void ReadWindowPosition(Form form)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_PATH))
            {
                if (key == null)
                {
                    SetDefaultWindowBounds(form);
                    return;
                }

                object objLeft = key.GetValue("Left");
                object objTop = key.GetValue("Top");
                object objWidth = key.GetValue("Width");
                object objHeight = key.GetValue("Height");
                if (!(objLeft is int && objTop is int && objWidth is int && objHeight is int))
                {
                    SetDefaultWindowBounds(form);
                    return;
                }

                int left = (int)objLeft;
                int top = (int)objTop;
                int width = (int)objWidth;
                int height = (int)objHeight;

                Rectangle savedBounds = new Rectangle(left, top, width, height);

                if (!IsRectFullyOnSingleScreen(savedBounds) ||
                    IsRectSpanningMultipleScreens(savedBounds))
                {
                    SetDefaultWindowBounds(form);
                    return;
                }

                form.Location = new Point(left, top);
                form.Size = new Size(width, height);
            }
        }

        private static void SaveWindowPosition(Form form)
        {
            Rectangle bounds;
            // In Normal state Bounds is current; otherwise RestoreBounds gives the normal-size
            // rectangle, so maximized or minimized sizes are not stored. CreateSubKey opens the
            // key or creates it.
            if (form.WindowState == FormWindowState.Normal)
                bounds = form.Bounds;
            else
                bounds = form.RestoreBounds;

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_PATH))
            {
                key.SetValue("Left", bounds.Left, RegistryValueKind.DWord);
                key.SetValue("Top", bounds.Top, RegistryValueKind.DWord);
                key.SetValue("Width", bounds.Width, RegistryValueKind.DWord);
                key.SetValue("Height", bounds.Height, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Uses the primary screen's working area less 128 pixels each way, centered; e.g. a
        /// 1920x1040 area gives 1792x912 at offset 64,64 from the area's origin.
        /// </summary>
        private static void SetDefaultWindowBounds(Form form)
        {
            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
            int defaultWidth = workingArea.Width - 128;
            int defaultHeight = workingArea.Height - 128;

            // If the width would be under 200 or the height under 150, 800 or 600 is used instead,
            // and the result is still centered on the area.
            if (defaultWidth < 200) defaultWidth = 800;
            if (defaultHeight < 150) defaultHeight = 600;

            int centeredX = workingArea.X + ((workingArea.Width - defaultWidth) / 2);
            int centeredY = workingArea.Y + ((workingArea.Height - defaultHeight) / 2);

            form.Location = new Point(centeredX, centeredY);
            form.Size = new Size(defaultWidth, defaultHeight);
        }

        private static bool IsRectFullyOnSingleScreen(Rectangle rect)
        {
            // True when some screen's working area, which leaves out taskbars, contains the whole
            // rectangle.
            foreach (Screen screen in Screen.AllScreens)
            {
                if (screen.WorkingArea.Contains(rect))
                    return true;
            }
            return false;
        }

        private static bool IsRectSpanningMultipleScreens(Rectangle rect)
        {
            // Counts screens whose working area intersects the rectangle and returns as soon as a
            // second one is found.
            int count = 0;
            foreach (Screen screen in Screen.AllScreens)
            {
                Rectangle intersection = Rectangle.Intersect(rect, screen.WorkingArea);
                if (!intersection.IsEmpty)
                {
                    count++;
                    if (count > 1)
                        return true;
                }
            }
            return false;
        }
    }
}
