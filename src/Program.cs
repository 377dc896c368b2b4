/*
 * Decodes the first command-line argument, a hex string, into a registration number, VIN and
 * first-registration date, and runs MyForm with them.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace HistPojazdN
{
    static class Program
    {
        internal const string EVERGREEN_SETUP = "WebView2Setup.exe";
        private const string DEF_BELDAVIA_CRYPTSTRINGKEY
            = "CRYPT_STRING_KEY_PLACEHOLDER";
        private const string EXAMPLE_ENCRYPTED
            = "000000000000000000000000000000000000000000000000000000000000000000000000";

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            StartMainApp(args);
        }

        private static void StartMainApp(string[] args)
        {
            var tools = new TToolsCrypto(DEF_BELDAVIA_CRYPTSTRINGKEY);
            // With no arguments, the built-in sample string is decoded instead.
            string strEncrypted = (args.Length == 0) ? EXAMPLE_ENCRYPTED : args[0];
            string[] arrDecrypted = tools.fncDecryptString(strEncrypted).Split('|');
            // The decoded text must split on '|' into exactly three parts, in the order
            // registration number, VIN and date. Any other count ends start-up before the form is
            // created.
            if (arrDecrypted.Length != 3)
            {
                Application.Exit();
                return;
            }
            string strRegNo = arrDecrypted[0];
            string strVIN = arrDecrypted[1];
            string strFirstRegDate = arrDecrypted[2];
            Application.Run(new MyForm(strRegNo, strVIN, strFirstRegDate));
        }
    }
}
