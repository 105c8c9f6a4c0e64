/*
 * Calls Form1's checksum and framing helpers directly, on a form never shown, with fixed inputs
 * and expected results.
 */
using System.Linq;
using Xunit;

namespace Configurator_2.Tests
{
    /// <summary>The checksums and the КБМ packing that every job's frames rest on.</summary>
    public class RuleTests
    {
        readonly Form1 form = new Form1();

        [Fact]
        public void CrcOfAWholeHexRecordIsZeroAndNotForADamagedOne()
        {
            // 0x02+0xAA+0xBB+0x99 = 0x200, whose low byte is 0; with 0x98 the sum is 0x1FF.
            Assert.Equal(0, form.Crc(new byte[] { 0x02, 0x00, 0x00, 0x00, 0xAA, 0xBB, 0x99 }));
            Assert.NotEqual(0, form.Crc(new byte[] { 0x02, 0x00, 0x00, 0x00, 0xAA, 0xBB, 0x98 }));
        }

        [Fact]
        public void CommandChecksumsMakeTheDataSumZero()
        {
            var text = "svc cfg2 66".ToCharArray();
            Assert.Equal(0, (text.Sum(c => c) + form.Create_CRC(text)) & 0xFF);
            var frame = new byte[] { 0x6E, 0x05, 0x82, 0x2F, 0x00 };
            // The frame's bytes sum to 0x124, so KBM_CRC must give 0xDC to reach 0x200.
            Assert.Equal(0, (frame.Sum(b => b) + form.KBM_CRC(frame)) & 0xFF);
        }

        [Fact]
        public void KbmFramePacksCommandAndParameter()
        {
            // Command 2 with parameter 190, as the КБМ red button sends it.
            Assert.Equal(new byte[] { 0x82, 0x2F }, form.KBM_frame(2, 190));
        }

        [Fact]
        public void RipasCrcFollowsItsWorkedExample()
        {
            Assert.Equal(0x7B, form.RIPAScrc(new[] { '#', 'w' }));
        }

        [Fact]
        public void ElsistarCrcSumsOnlyTheFirstBytes()
        {
            var frame = new byte[] { 0xF0, 0x20, 0x01, 0x55 };
            // 0xF0+0x20+0x01 = 0x111, low byte 0x11. The length 3 leaves 0x55 out.
            Assert.Equal(0x11, form.ELSI_crc(frame, 3));
        }
    }
}
