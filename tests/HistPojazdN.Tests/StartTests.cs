using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace HistPojazdN.Tests
{
    public class StartTests
    {
        private static readonly Type ProgramType = typeof(MyForm).Assembly.GetType("HistPojazdN.Program");

        private static string Encrypt(string text)
        {
            string key = (string)ProgramType.GetField("DEF_BELDAVIA_CRYPTSTRINGKEY",
                BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            return new TToolsCrypto(key).fncEncryptString(text);
        }

        [Fact]
        public void PayloadOfOtherThanThreeFieldsEndsWithNoWindow()
        {
            bool windowSeen = false;
            EventHandler onIdle = (s, e) =>
            {
                windowSeen = true;
                foreach (Form form in Application.OpenForms) form.Close();
            };
            Application.Idle += onIdle;
            try
            {
                MethodInfo start = ProgramType.GetMethod("StartMainApp", BindingFlags.NonPublic | BindingFlags.Static);
                start.Invoke(null, new object[] { new[] { Encrypt("WA 1234|WVWZZZ1JZXW000001") } });
                // With no argument, the built-in sample is decoded: it is not three fields either.
                start.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Application.Idle -= onIdle;
            }

            Assert.False(windowSeen);
        }

        [Fact]
        public void ProgramEndsWhenNoBrowserCanBeStarted()
        {
            var info = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HistPojazdN.exe") + "\" " + Encrypt("WA 1234|WVWZZZ1JZXW000001|03.02.2001"))
            {
                UseShellExecute = false
            };
            // The test's own folder holds neither a browser nor WebView2Setup.exe. The window's bounds
            // go to a registry under a home of the test's own.
            string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            info.EnvironmentVariables["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = AppDomain.CurrentDomain.BaseDirectory;
            info.EnvironmentVariables["HOME"] = home;
            try
            {
                using (Process program = Process.Start(info))
                {
                    bool ended = program.WaitForExit(60000);
                    if (!ended) program.Kill();
                    Assert.True(ended);
                    Assert.Equal(0, program.ExitCode);
                }
            }
            finally
            {
                if (Directory.Exists(home)) Directory.Delete(home, true);
            }
        }
    }
}
