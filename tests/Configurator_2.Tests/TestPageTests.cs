/*
 * Clicks the buttons on the РИПАС, ЭЛСИСТАР and КБМ test pages after setting their values. Through
 * Expect it checks the line the device logs for each frame: command, address, values and an
 * accepted checksum. The РИПАС and КБМ tests then change the addressing boxes and check the
 * address the frames carry.
 */
using System.Windows.Forms;
using Xunit;

namespace Configurator_2.Tests
{
    /// <summary>The test pages of the three protocols: each button's frame as the device decodes it.</summary>
    public class TestPageTests
    {
        [Fact]
        public void RipasPageSendsItsCommandsToTheChosenAddress()
        {
            using (var rig = new Rig(0x00))
            {
                rig.Connect("РИПАС");
                // While the wide-group and wide-number boxes stay as the form starts them, frames
                // go to group 65535 and number 0.
                rig.Get<NumericUpDown>("RipasRedSec").Value = 45;
                rig.Get<NumericUpDown>("RipasGreenMig").Value = 3;
                foreach (var button in new[] { "RipasStartRed", "RipasStartGreen", "RipasOffTablo", "RipasRU", "RipasAU",
                                               "RipasOU", "ShowRipasCurrentGroup", "ShowRipasCurrentNomer" })
                    rig.Click("RipasTestPage", button);
                // Red carries its 45 seconds. Green carries 190 before the 3 set in RipasGreenMig.
                rig.Expect("#w red group=65535 number=0 values=45 crc ok",
                           "#g green group=65535 number=0 values=190,3 crc ok",
                           "#x off group=65535 number=0 values=- crc ok",
                           "#h manual group=65535 number=0 values=- crc ok",
                           "#v adaptive group=65535 number=0 values=- crc ok",
                           "#d dispatcher group=65535 number=0 values=- crc ok",
                           "#a group group=65535 number=0 values=- crc ok",
                           "#A number group=65535 number=0 values=- crc ok");

                // With the wide boxes unchecked, the current group 7 and number 3 address the
                // frames, and the new group or number is sent twice as values.
                rig.Get<CheckBox>("RipasWideGroup").Checked = false;
                rig.Get<CheckBox>("RipasWideNomer").Checked = false;
                rig.Get<NumericUpDown>("RipasCurrentGroup").Value = 7;
                rig.Get<NumericUpDown>("RipasCurrentNomer").Value = 3;
                rig.Get<NumericUpDown>("RipasNewGroup").Value = 12;
                rig.Get<NumericUpDown>("RipasNewNomer").Value = 5;
                rig.Click("RipasTestPage", "RipasSetNewGroup");
                rig.Click("RipasTestPage", "RipasSetNewNomer");
                rig.Expect("#a group group=7 number=3 values=12,12 crc ok", "#A number group=7 number=3 values=5,5 crc ok");
            }
        }

        [Fact]
        public void ElsistarPageAddressesADirectionInEitherHalf()
        {
            using (var rig = new Rig(0x20))
            {
                rig.Connect("ЭЛСИСТАР");
                rig.Get<NumericUpDown>("ElsistarRedSec").Value = 45;
                rig.Get<NumericUpDown>("ElsistarGreenSec").Value = 30;
                // Direction 3 falls in half 1-8 and direction 12 in half 9-16, so frames for both
                // halves are covered.
                foreach (var direction in new[] { 3, 12 })
                {
                    rig.Get<NumericUpDown>("ElsistarNomerNapr").Value = direction;
                    rig.Click("ElsistarTestPage", "ElsistarStartRed");
                    rig.Click("ElsistarTestPage", "ElsistarStartGreen");
                }
                // Set sends the last direction, 12, as "svc eladr 12"; show sends "svc eladr" with
                // no number.
                rig.Click("ElsistarTestPage", "ElsistarSetNomerNapr");
                rig.Click("ElsistarTestPage", "ElsistarShowNomerNapr");
                rig.Expect("half=1-8 red direction=3 seconds=45 crc ok", "half=1-8 green direction=3 seconds=30 crc ok",
                           "half=9-16 red direction=12 seconds=45 crc ok", "half=9-16 green direction=12 seconds=30 crc ok",
                           "svc eladr 12 crc ok", "svc eladr crc ok");
            }
        }

        [Fact]
        public void KbmPageSendsToTheAddressOrToAll()
        {
            using (var rig = new Rig(0x40))
            {
                rig.Connect("КБМ");
                // Address 5 is the frames' target. Setting the address goes out to address 255
                // with 5 as the parameter.
                rig.Get<NumericUpDown>("KBMAdress").Value = 5;
                rig.Get<NumericUpDown>("KBMGreenSec").Value = 30;
                foreach (var button in new[] { "KBMSetAdress", "KBMStartRed", "KBMStartGreen", "KBMOffTablo" })
                    rig.Click("KbmTestPage", button);
                // With the wide box checked, the same red frame goes to address 255 instead of 5.
                rig.Get<CheckBox>("KBMWideAdress").Checked = true;
                rig.Click("KbmTestPage", "KBMStartRed");
                // Red carries 190 and off carries 0; green carries the 30 set in KBMGreenSec.
                rig.Expect("address=255 cmd=12 address param=5 crc ok", "address=5 cmd=2 red param=190 crc ok",
                           "address=5 cmd=1 green param=30 crc ok", "address=5 cmd=0 off param=0 crc ok",
                           "address=255 cmd=2 red param=190 crc ok");
            }
        }
    }
}
