/*
 * Unit tests for parts that work without the running service: IconHelper's per-type icon indexes
 * and image data, CircularBufferStream's blocking reads and writes, and two Utility helpers.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using PocketCloudAgent;
using Xunit;

namespace PocketCloudAgent.Tests
{
    public class IconTests
    {
        /// <summary>
        /// xunit makes a new instance for each test, so each test gets its own temp folder.
        /// </summary>
        private String dir = Path.Combine(Path.GetTempPath(), "pcloud-icons-" + Guid.NewGuid().ToString("N"));

        private String MakeFile(String name)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name), name);
            return Path.Combine(dir, name);
        }

        [Fact]
        public void OneIconPerFileTypeAsPngJpegThumbnailsAndADefault()
        {
            IconHelper icons = new IconHelper(32, 32);
            int txt = icons.GetFileIconIndex(MakeFile("a.txt"));
            // Files with the same extension share an index, and a different extension gets a
            // different one.
            Assert.Equal(txt, icons.GetFileIconIndex(MakeFile("b.txt")));
            Assert.NotEqual(txt, icons.GetFileIconIndex(MakeFile("c.pdf")));

            using (Bitmap png = new Bitmap(new MemoryStream(icons.GetIconData(txt, 32, 32))))
            {
                Assert.Equal(ImageFormat.Png.Guid, png.RawFormat.Guid);
                Assert.Equal(new Size(32, 32), png.Size);
            }
            byte[] jpeg = icons.GetIconData(icons.GetFileIconIndex(MakeFile("photo.jpg")), 32, 32);
            // A .jpg file yields JPEG data, which starts with the FF D8 marker.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));

            // A file that doesn't exist gets the default index whatever its extension, and that
            // index differs from the .txt one.
            int missing = icons.GetFileIconIndex(Path.Combine(dir, "missing.txt"));
            Assert.NotEqual(txt, missing);
            Assert.Equal(missing, icons.GetFileIconIndex(Path.Combine(dir, "missing.pdf")));
            Assert.NotNull(icons.GetIconData(missing, 32, 32));
        }

        [Fact]
        public void IconDataIsResizedAndAnUnknownIndexGivesTheDefault()
        {
            IconHelper icons = new IconHelper(32, 32);
            using (Bitmap small = new Bitmap(new MemoryStream(icons.GetIconData(icons.GetFileIconIndex(MakeFile("a.txt")), 16, 16))))
            {
                Assert.Equal(new Size(16, 16), small.Size);
            }
            int missing = icons.GetFileIconIndex(Path.Combine(dir, "missing.txt"));
            // An unknown index returns the same bytes as the default icon at the same size.
            Assert.Equal(icons.GetIconData(missing, 16, 16), icons.GetIconData(12345, 16, 16));
        }
    }

    public class CircularBufferStreamTests
    {
        [Fact]
        public void WriteWaitsWhileFullAndReadDrainsAfterClose()
        {
            CircularBufferStream stream = new CircularBufferStream(4);
            stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            // Capacity is 4 and 3 bytes are already held, so this write adds 4 and then blocks
            // with 5 and 6 still pending.
            Task writer = Task.Run(() => stream.Write(new byte[] { 4, 5, 6 }, 0, 3));
            Assert.False(writer.Wait(300));
            byte[] data = new byte[8];
            // The read returns the 4 buffered bytes 1 to 4, which frees room so the writer can
            // finish with 5 and 6.
            Assert.Equal(4, stream.Read(data, 0, 8));
            Assert.True(writer.Wait(5000));
            stream.Close();
            // After Close, the bytes still buffered can be read; then a Read returns 0.
            Assert.Equal(2, stream.Read(data, 4, 4));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, data.Take(6));
            Assert.Equal(0, stream.Read(data, 0, 8));
        }

        [Fact]
        public void ReadWaitsForDataUntilClosed()
        {
            CircularBufferStream stream = new CircularBufferStream(8);
            // A read on an empty stream blocks, and Close wakes it with 0.
            Task<int> reader = Task.Run(() => stream.Read(new byte[8], 0, 8));
            Assert.False(reader.Wait(300));
            stream.Close();
            Assert.Equal(0, reader.Result);
        }
    }

    public class UtilityTests
    {
        [Fact]
        public void FreePortSkipsAPortThatIsListenedOn()
        {
            TcpListener held = new TcpListener(IPAddress.Loopback, ServiceFixture.FreePort());
            held.Start();
            int port = ((IPEndPoint)held.LocalEndpoint).Port;
            // With the given port in use, GetFreePortNumber must return a higher port.
            Assert.True(Utility.GetFreePortNumber(port) > port);
            held.Stop();
        }

        [Fact]
        public void DecryptOfBadInputIsEmpty()
        {
            // Input that was never encrypted decrypts to an empty string rather than throwing.
            Assert.Equal("", Utility.Decrypt("not a secret"));
        }
    }
}
