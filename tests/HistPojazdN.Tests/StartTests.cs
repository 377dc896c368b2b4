using System;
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
    }
}
