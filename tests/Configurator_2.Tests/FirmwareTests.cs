/*
 * Exercises the update page with Intel HEX files written to temporary files. A 300-byte image,
 * signed or not, is cut into records, optionally spoilt, and handed to the form through its file
 * dialog's FileOk event. A good, signed file must enable StartUpdate. Bad checksums, stray lines
 * and a missing signature must be rejected. The update must deliver exactly the image to the
 * device, which saves it when started with --image.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Configurator_2.Tests
{
    /// <summary>The update page: choosing an Intel HEX file and writing it through the bootloader.</summary>
    public class FirmwareTests
    {
        static readonly byte[] Signature = { 0x50, 0x72, 0x6F, 0x74, 0x6F, 0x6E, 0x4F, 0x72, 0x65, 0x6C };

        /// <summary>
        /// 100 patterned bytes, then the signature or ten zeros at offset 100, then bytes 0 to 189:
        /// 300 bytes in all.
        /// </summary>
        static byte[] Image(bool signed) =>
            Enumerable.Range(0, 100).Select(i => (byte)(i * 7 + 3))
                .Concat(signed ? Signature : new byte[10]).Concat(Enumerable.Range(0, 190).Select(i => (byte)i)).ToArray();

        /// <summary>The image as 16-byte data records and the end record; one record's checksum spoilt, or a line put after the first, if asked.</summary>
        static string HexFile(byte[] image, bool damaged = false, string inserted = null)
        {
            var lines = new List<string>();
            for (int a = 0; a < image.Length; a += 16)
            {
                // Record header: byte count (16, or 12 for the last record at offset 288), the
                // 16-bit address high byte then low byte, and record type 0 for data.
                var record = new List<byte> { (byte)System.Math.Min(16, image.Length - a), (byte)(a >> 8), (byte)a, 0 };
                record.AddRange(image.Skip(a).Take(16));
                // The checksum is the two's complement of the byte sum, so a whole record sums to
                // zero mod 256. Damaging adds 1 to it in the third record, the one at address 32.
                record.Add((byte)(-record.Sum(b => b) + (damaged && a == 32 ? 1 : 0)));
                lines.Add(":" + string.Concat(record.Select(b => b.ToString("X2"))));
            }
            if (inserted != null)
                lines.Insert(1, inserted);
            // The end-of-file record: zero bytes, address 0, type 1, checksum 0xFF.
            lines.Add(":00000001FF");
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>What the file dialog does once the user has picked the file.</summary>
        static void Choose(Rig rig, string path)
        {
            var dialog = rig.Get<OpenFileDialog>("openFileDialog1");
            dialog.FileName = path;
            // Raising FileOk this way runs the form's handler without ever showing the dialog.
            typeof(FileDialog).GetMethod("OnFileOk", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(dialog, new object[] { new CancelEventArgs() });
        }

        [Theory]
        [InlineData(true, false, "Файл успешно прочитан.")]
        [InlineData(true, true, "Файл поврежден или имеет не верный формат!")]
        [InlineData(true, false, "Файл поврежден или имеет не верный формат!", "")]
        [InlineData(true, false, "Файл поврежден или имеет не верный формат!", "not a record")]
        [InlineData(false, false, "Данный файл не предназначен для данного оборудования!")]
        public void ChoosingAFileChecksItsRecordsAndSignature(bool signed, bool damaged, string message, string inserted = null)
        {
            using (var rig = new Rig(0x00))
            {
                var path = HexFile(Image(signed), damaged, inserted);
                Choose(rig, path);
                Assert.Equal(message, rig.LastMessage);
                bool read = message == "Файл успешно прочитан.";
                Assert.Equal(read, rig.Get<Button>("StartUpdate").Enabled);
                Assert.Equal(read ? path : "Не выбран.", rig.Get<Label>("label18").Text);
            }
        }

        [Fact]
        public void UpdatingWritesTheFileIntoTheDevice()
        {
            var saved = Path.GetTempFileName();
            using (var rig = new Rig(0x00, options: "--image " + saved))
            {
                rig.Connect("РИПАС");
                Choose(rig, HexFile(Image(true)));
                rig.Click("UpdatePage", "StartUpdate");
                // Afterwards the device log must hold neither "ignored" nor "unknown byte", and
                // the saved file must equal the image exactly.
                rig.Click("UpdatePage", "StartUpdate");     // a second click while the first update runs
                // WaitFor pumps messages so the update's boxes and page changes take effect. After
                // success only the connection page remains.
                rig.WaitFor(() => rig.Said("ПО обновлено.") && rig.Pages.Length == 1);
                Assert.Equal(Image(true), File.ReadAllBytes(saved));
                Assert.False(rig.Logged("ignored") || rig.Logged("unknown byte"));
                Assert.Equal(-1, rig.Get<ComboBox>("ProtocolBox").SelectedIndex);
                Assert.True(rig.Get<TabControl>("tabControl1").Enabled);
            }
        }

        [Fact]
        public void UpdatingASilentDeviceFailsAfterOneRetry()
        {
            using (var rig = new Rig(0x00))
            {
                // Detection reports cfg2 0x00 as РИПАС, while ЭЛСИСТАР is chosen here by hand.
                rig.Connect("ЭЛСИСТАР");
                Choose(rig, HexFile(Image(true)));
                rig.Click("UpdatePage", "StartUpdate");
                rig.WaitFor(() => rig.Said("Сбой обновления!\nУстройство не отвечает!"));
                Assert.False(rig.Get<ProgressBar>("UpdateProgress").Visible);
            }
        }
    }
}
