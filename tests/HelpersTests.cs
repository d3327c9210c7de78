/*
 * Tests single-instance startup and the cached bitmap loader. The first test runs one instance on
 * an STA thread and waits until its form is shown. It then runs a second instance from the test
 * thread and expects the first to receive the command line and close. The second test loads an
 * embedded image twice and expects the same cached Bitmap, with the transparent color applied to
 * it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using drarinex.shared.Helpers;
using Xunit;

namespace drarinex.shared.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void SecondStartHandsItsCommandLineToTheFirst()
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            string[] handed = null;
            Thread first = new Thread(() =>
            {
                Form form = new Form();
                form.Shown += (s, e) => shown.Set();
                SingleInstanceApplication.Run(form, (s, e) => { handed = e.CommandLine.ToArray(); form.Close(); });
            });
            // A Windows Forms message loop needs a single-threaded apartment thread.
            first.SetApartmentState(ApartmentState.STA);
            first.Start();
            // Waiting for Shown ensures the first instance is running before the second one
            // starts.
            Assert.True(shown.WaitOne(20000));

            using (Form second = new Form())
                SingleInstanceApplication.Run(second, (s, e) => { });

            Assert.True(first.Join(20000));
            Assert.Equal(Environment.GetCommandLineArgs(), handed);
        }

        [Fact]
        public void BitmapComesFromTheEmbeddedResourceOnce()
        {
            Bitmap bitmap = ImageHelper.GetBitmapFromResource(typeof(HelpersTests), "drarinex.shared.Tests.redblue.png");
            Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());

            Bitmap transparent = ImageHelper.GetBitmapFromResource(typeof(HelpersTests), "drarinex.shared.Tests.redblue.png", Color.Red);
            // The overload with a color returns the cached object, so making red transparent also
            // changes the bitmap already held by the test.
            Assert.Same(bitmap, transparent);
            Assert.Equal(0, transparent.GetPixel(0, 0).A);
            Assert.Equal(Color.Blue.ToArgb(), transparent.GetPixel(1, 0).ToArgb());
        }
    }
}
