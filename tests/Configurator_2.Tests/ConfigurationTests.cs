/*
 * Checks the configuration page against the device script. Each test connects with a protocol
 * chosen by hand, clicks page buttons, and asserts on three things: the eight check boxes, the
 * display and protocol combos, and the last message box, or the lines the device logs.
 */
using System.Windows.Forms;
using Xunit;

namespace Configurator_2.Tests
{
    /// <summary>The configuration page: reading, writing and the test mode.</summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// Listed in bit order, so Boxes[i] shows bit i of cfg1; for example 0xA5 (bits 0, 2, 5, 7)
        /// checks RedOtschetOn, AnimationOn, NolOn and Too3RazrOn.
        /// </summary>
        static readonly string[] Boxes =
            { "RedOtschetOn", "GreenOtschetOn", "AnimationOn", "ProcherkiOn", "ZvukOn", "NolOn", "ObuchenieOn", "Too3RazrOn" };

        [Theory]
        [InlineData(0xA5, 0x42, "КБМ", 2)]
        [InlineData(0x5A, 0xE6, "НЕТ", 4)]     // display codes past the list show as its last entry
        [InlineData(0x0D, 0x21, "ЭЛСИСТАР", 1)]  // a data byte of 13, the value of the CR that ends a reply
        public void ReadingShowsTheDeviceConfiguration(int cfg1, int cfg2, string protocol, int display)
        {
            // Rig takes cfg2 first. Across these cases, cfg2's high bits match the protocol (0x40
            // КБМ, 0x20 ЭЛСИСТАР, 0x00 РИПАС) and its low bits match the display index.
            using (var rig = new Rig(cfg2, cfg1))
            {
                rig.Connect(protocol);
                rig.Click("ConfigPage", "ReadConfig");
                Assert.Equal("Конфигурация прочитана.", rig.LastMessage);
                for (int bit = 0; bit < 8; bit++)
                    Assert.Equal((cfg1 >> bit & 1) != 0, rig.Get<CheckBox>(Boxes[bit]).Checked);
                Assert.Equal(display, rig.Get<ComboBox>("PovedenieTablo").SelectedIndex);
                Assert.Equal(protocol, rig.Get<ComboBox>("ProtocolSetect").SelectedItem);
                Assert.True(rig.Get<Button>("WriteConfig").Enabled);
            }
        }

        [Fact]
        public void ReadingFromASilentDeviceFails()
        {
            // Detection also reports cfg2 0x60 as no protocol. Here the read ends in the error box
            // and WriteConfig stays disabled.
            using (var rig = new Rig(0x60))
            {
                rig.Connect("РИПАС");
                rig.Click("ConfigPage", "ReadConfig");
                Assert.Equal("Ошибка при чтении конфигурации!", rig.LastMessage);
                Assert.False(rig.Get<Button>("WriteConfig").Enabled);
            }
        }

        [Fact]
        public void WritingStoresTheBytesAndANewProtocolIsDetected()
        {
            using (var rig = new Rig(0x00, 0x03))
            {
                rig.Connect("РИПАС");
                rig.Click("ConfigPage", "ReadConfig");
                rig.Get<CheckBox>("NolOn").Checked = true;
                rig.Get<ComboBox>("PovedenieTablo").SelectedIndex = 2;
                rig.Get<ComboBox>("ProtocolSetect").SelectedItem = "ЭЛСИСТАР";
                rig.Click("ConfigPage", "WriteConfig");
                // Worked numbers: cfg1 read as 0x03, plus NolOn (bit 5), gives 0x23 = 35. ЭЛСИСТАР
                // (0x20) with display 2 gives cfg2 0x22 = 34.
                rig.Expect("cfg1 = 35,", "cfg2 = 34,");
                Assert.True(rig.Said("Конфигурация записана."));
                // After the write the protocol is detected again, so its message comes last and
                // ElsistarTestPage appears.
                Assert.Equal("Протокол связи определен как ЭЛСИСТАР", rig.LastMessage);
                Assert.Equal("ЭЛСИСТАР", rig.Get<ComboBox>("ProtocolBox").SelectedItem);
                Assert.Contains("ElsistarTestPage", rig.Pages);
            }
        }

        [Fact]
        public void TestModeSendsItsCommand()
        {
            using (var rig = new Rig(0x40))
            {
                rig.Connect("КБМ");
                rig.Click("ConfigPage", "TestMode");
                // Passes once the device logs the test command with its checksum accepted.
                rig.Expect("svc test1 crc ok");
            }
        }
    }
}
