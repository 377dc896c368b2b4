using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace HistPojazdN.Tests
{
    /// <summary>
    /// The built program, run under Mono as the calling program runs it.
    /// </summary>
    public class StartTests
    {
        private static string Encrypt(string text)
        {
            string key = (string)typeof(MyForm).Assembly.GetType("HistPojazdN.Program")
                .GetField("DEF_BELDAVIA_CRYPTSTRINGKEY", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            return new TToolsCrypto(key).fncEncryptString(text);
        }

        /// <summary>
        /// The program's exit code, or null when it has not ended by itself within half a minute. The
        /// window's bounds go to a registry under a home of the run's own.
        /// </summary>
        private static int? Run(string payload, string browserFolder = null)
        {
            var info = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HistPojazdN.exe") + "\" " + payload)
            {
                UseShellExecute = false
            };
            string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            info.EnvironmentVariables["HOME"] = home;
            if (browserFolder != null) info.EnvironmentVariables["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = browserFolder;
            try
            {
                using (Process program = Process.Start(info))
                {
                    if (program.WaitForExit(30000)) return program.ExitCode;
                    program.Kill();
                    return null;
                }
            }
            finally
            {
                if (Directory.Exists(home)) Directory.Delete(home, true);
            }
        }

        [Fact]
        public void PayloadOfOtherThanThreeFieldsEndsWithNoWindow()
        {
            // A window would start the browser and stay open.
            Assert.Equal(0, Run(Encrypt("WA 1234|WVWZZZ1JZXW000001")));
            Assert.Equal(0, Run(Encrypt("WA 1234|WVWZZZ1JZXW000001|03.02.2001|x")));
            // With no argument, the built-in sample is decoded: it is not three fields either.
            Assert.Equal(0, Run(""));
        }

        [Fact]
        public void ProgramEndsWhenNoBrowserCanBeStarted()
        {
            // The test's own folder holds neither a browser nor WebView2Setup.exe.
            Assert.Equal(0, Run(Encrypt("WA 1234|WVWZZZ1JZXW000001|03.02.2001"), AppDomain.CurrentDomain.BaseDirectory));
        }
    }
}
