/*
 * Tests how MyForm keeps its bounds under HKCU\SOFTWARE\ITS\HistoriaPojazdu. xUnit makes a new
 * instance for each test, so the constructor saves the four values and Dispose writes them back,
 * and a missing value is deleted again. Parallel runs are off for the assembly because all tests
 * share this key and the screen. TestForm builds a real window and hands messages straight to
 * WndProc, as Windows would.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HistPojazdN.Tests
{
    /// <summary>
    /// MyForm's bounds in HKCU\SOFTWARE\ITS\HistoriaPojazdu. Each test leaves the values as it found them.
    /// </summary>
    public class WindowTests : IDisposable
    {
        private const string REG_PATH = @"SOFTWARE\ITS\HistoriaPojazdu";
        private static readonly string[] Names = { "Left", "Top", "Width", "Height" };
        private readonly object[] _saved;

        private class TestForm : MyForm
        {
            public TestForm() : base("WA 1234", "WVWZZZ1JZXW000001", "03.02.2001")
            {
                // Reading Handle creates the window at once, so Send can pass a real handle before
                // the form is shown.
                IntPtr handle = Handle;
            }

            public void Send(int msg, int wParam)
            {
                Message m = Message.Create(Handle, msg, (IntPtr)wParam, IntPtr.Zero);
                WndProc(ref m);
            }
        }

        public WindowTests()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_PATH))
            {
                // A missing name gives null here, and WriteBounds turns that null back into a
                // deletion.
                _saved = Array.ConvertAll(Names, n => key.GetValue(n));
            }
        }

        public void Dispose()
        {
            WriteBounds(_saved);
        }

        private static void WriteBounds(params object[] values)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_PATH))
            {
                for (int i = 0; i < Names.Length; i++)
                {
                    // With false, DeleteValue does not throw when the value is already absent.
                    if (values[i] == null) key.DeleteValue(Names[i], false);
                    else key.SetValue(Names[i], values[i]);
                }
            }
        }

        private static Rectangle DefaultBounds()
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The bounds the tests expect: a working area of 0,0,1920,1040 gives 64,64,1792,912.
            return new Rectangle(wa.X + 64, wa.Y + 64, wa.Width - 128, wa.Height - 128);
        }

        [Fact]
        public void BoundsSavedAtCloseComeBackAtNextStart()
        {
            var bounds = new Rectangle(10, 20, 300, 200);
            using (var form = new TestForm())
            {
                form.Bounds = bounds;
                form.Close();
            }
            Assert.Equal(bounds, new TestForm().Bounds);
        }

        [Fact]
        public void MissingOtherTypedOrOffScreenBoundsGiveTheDefault()
        {
            // Three cases, each expecting the default: Left missing, Width stored as a string
            // instead of a DWORD, and Left at -5000, off any screen.
            WriteBounds(null, 20, 300, 200);
            Assert.Equal(DefaultBounds(), new TestForm().Bounds);
            WriteBounds(10, 20, "300", 200);
            Assert.Equal(DefaultBounds(), new TestForm().Bounds);
            WriteBounds(-5000, 20, 300, 200);
            Assert.Equal(DefaultBounds(), new TestForm().Bounds);
        }

        [Fact]
        public void MinimizingSavesTheBoundsAndClosesTheForm()
        {
            var bounds = new Rectangle(30, 40, 320, 240);
            var form = new TestForm { Bounds = bounds };
            // WM_SYSCOMMAND, SC_MINIMIZE with Windows' own low bits set.
            form.Send(0x0112, 0xF020 | 0x2);

            // The minimize closed and disposed the form, and the bounds stored then are what the
            // next form reads.
            Assert.True(form.IsDisposed);
            Assert.Equal(bounds, new TestForm().Bounds);
        }

        [Fact]
        public void DisplayChangeResetsOffScreenBounds()
        {
            var form = new TestForm { Bounds = new Rectangle(-5000, -5000, 300, 200) };
            // 0x007E is WM_DISPLAYCHANGE; the form is expected to move its off-screen bounds back
            // to the default.
            form.Send(0x007E, 0);

            Assert.Equal(DefaultBounds(), form.Bounds);
        }
    }
}
