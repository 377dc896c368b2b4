/*
 * Runs MyForm end to end: it builds the form with a plate holding a quote, a backslash and a
 * double quote, and a VIN holding a slash, then runs it with Application.Run. The Shown handler
 * waits for full opacity, reads every dd element's text through a script, and clicks the pdf
 * element. It then polls the "Historia Pojazdu" folder under Personal for the saved file and
 * always closes the form. Only after Run returns are the report text and the PDF checked, and the
 * PDF and any folder the test made are then removed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace HistPojazdN.Tests
{
    /// <summary>
    /// End to end through MyForm, the WebView2 stand-in and the service replacement, which test.sh starts.
    /// </summary>
    public class ReportTests
    {
        [Fact]
        public void FormIsFilledReportShownAndItsPdfSaved()
        {
            // The slash in the VIN appears as '_' in the saved file's name, so the search below
            // and the name pattern use WVW_ZZZ.
            const string plate = "WA 'O\\1\"", vin = "WVW/ZZZ1JZXW00001", date = "03.02.2001";
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Historia Pojazdu");
            bool folderExisted = Directory.Exists(folder);
            string report = null;
            string[] saved = new string[0];

            var form = new MyForm(plate, vin, date) { Opacity = 0.5 };
            Assert.EndsWith(" (" + vin + ")", form.Text);
            form.Shown += async (s, e) =>
            {
                try
                {
                    var webView = form.Controls.OfType<WebView2>().Single();
                    // Polls at most 120 times 250 ms, about 30 s, and then goes on anyway; the
                    // form starts at 0.5, and the opacity assertion after Run catches a page that
                    // never finished.
                    for (int i = 0; i < 120 && form.Opacity != 1.0; i++) await Task.Delay(250);
                    report = await webView.CoreWebView2.ExecuteScriptAsync(
                        "Array.from(document.querySelectorAll('dd'), d => d.textContent).join('|')");
                    await webView.CoreWebView2.ExecuteScriptAsync("document.getElementById('pdf').click()");
                    for (int i = 0; i < 120 && saved.Length == 0; i++)
                    {
                        await Task.Delay(250);
                        if (Directory.Exists(folder)) saved = Directory.GetFiles(folder, "WVW_ZZZ1JZXW00001_*.pdf");
                    }
                }
                finally
                {
                    // Closing in finally ends Application.Run even when a script call throws, so
                    // the test cannot hang on an open window.
                    form.Close();
                }
            };
            Application.Run(form);

            try
            {
                Assert.Equal(1.0, form.Opacity);
                // The page's text as JSON: the plate's backslash and quote come escaped.
                Assert.Equal("\"" + plate.Replace("\\", "\\\\").Replace("\"", "\\\"") + "|" + vin + "|" + date + "\"", report);
                string pdf = Assert.Single(saved);
                Assert.Matches(@"^WVW_ZZZ1JZXW00001_\d{8}_\d{6}\.pdf$", Path.GetFileName(pdf));
                // ISO-8859-1 maps each byte to one char, so the PDF's literal strings can be
                // searched byte for byte.
                string text = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(pdf));
                // PDF literal strings escape a backslash as two backslashes but leave the double
                // quote as it is.
                Assert.Contains("(Numer rejestracyjny: " + plate.Replace("\\", "\\\\") + ")", text);
                Assert.Contains("(VIN: " + vin + ")", text);
                Assert.Contains("(Data pierwszej rejestracji: " + date + ")", text);
            }
            finally
            {
                foreach (string pdf in saved) File.Delete(pdf);
                // A non-recursive Delete, so a folder the test created and that still holds other
                // files makes the test fail rather than lose them.
                if (!folderExisted && Directory.Exists(folder)) Directory.Delete(folder);
            }
        }
    }
}
