/*
 * Drives the connection page: the port list and the port the form opens, the protocol chosen in
 * ProtocolBox or detected from the device's cfg2 byte, and the form's reaction when the adapter
 * disappears. The visible tab pages show the state. Without a protocol there is only
 * communicationPage; with one, the configuration, test and update pages are added.
 */
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Configurator_2.Tests
{
    /// <summary>The connection page: the port, the protocol chosen by hand or detected, the adapter's removal.</summary>
    public class ConnectionTests
    {
        [Fact]
        public void StartLeavesTheConnectionPageAndOpensTheFirstPort()
        {
            // Constructing the rig already shows the form, so the start-up state is checked with
            // no further action.
            using (var rig = new Rig(0))
            {
                var ports = rig.Get<ComboBox>("CommunicationBox");
                Assert.Equal(new[] { "communicationPage" }, rig.Pages);
                Assert.Contains(Rig.Port, ports.Items.Cast<string>());
                Assert.Equal(0, ports.SelectedIndex);
                Assert.Equal(ports.Items[0], rig.SerialPort.PortName);
                Assert.True(rig.SerialPort.IsOpen);
                Assert.True(rig.Get<Panel>("Protocolpanel").Enabled);
            }
        }

        [Fact]
        public void PickingAPortReopensItAndDropsThePages()
        {
            using (var rig = new Rig(0))
            {
                rig.Connect("РИПАС");
                // Picking the same port again still reopens it and removes the protocol pages.
                rig.Pick("CommunicationBox", Rig.Port);
                Assert.Equal(new[] { "communicationPage" }, rig.Pages);
                Assert.Equal(Rig.Port, rig.SerialPort.PortName);
                Assert.True(rig.SerialPort.IsOpen);
                Assert.True(rig.Get<Panel>("Protocolpanel").Enabled);

                rig.Get<ComboBox>("CommunicationBox").Items.Add("/dev/ttyUSB9");     // listed, but its adapter is gone
                rig.Pick("CommunicationBox", "/dev/ttyUSB9");
                Assert.Equal("Не удалось открыть выбранный порт!\nВозможно адаптер был отключен от ПК.", rig.LastMessage);
                // An unopenable port leaves no port selected and the protocol panel disabled.
                Assert.Equal(-1, rig.Get<ComboBox>("CommunicationBox").SelectedIndex);
                Assert.False(rig.Get<Panel>("Protocolpanel").Enabled);
            }
        }

        [Theory]
        [InlineData("РИПАС", "RipasTestPage", 115200, Parity.None)]
        [InlineData("ЭЛСИСТАР", "ElsistarTestPage", 9600, Parity.Odd)]
        [InlineData("КБМ", "KbmTestPage", 19200, Parity.None)]
        [InlineData("НЕТ", null, 9600, Parity.Odd)]
        public void ChoosingAProtocolShowsItsPages(string protocol, string testPage, int speed, Parity parity)
        {
            using (var rig = new Rig(0))
            {
                rig.Connect(protocol);
                // НЕТ has no test page; its null is filtered out, leaving three expected pages in
                // this order.
                var pages = new[] { "communicationPage", "ConfigPage", testPage, "UpdatePage" }.Where(p => p != null);
                Assert.Equal(pages, rig.Pages);
                // Each protocol sets its own line settings, for example ЭЛСИСТАР at 9600 baud with
                // odd parity.
                Assert.Equal(speed, rig.SerialPort.BaudRate);
                Assert.Equal(parity, rig.SerialPort.Parity);
            }
        }

        [Theory]
        [InlineData(0x00, "РИПАС", "Протокол связи определен как РИПАС")]
        [InlineData(0x0D, "РИПАС", "Протокол связи определен как РИПАС")]    // a data byte of 13, as the CR that ends a reply
        [InlineData(0x20, "ЭЛСИСТАР", "Протокол связи определен как ЭЛСИСТАР")]
        [InlineData(0xE0, "НЕТ", "Конфигурация без протокола связи!")]
        [InlineData(0x40, "КБМ", "Протокол связи определен как КБМ")]
        [InlineData(0x60, null, "Протокол не определен!")]
        public void DetectingTheProtocolSelectsIt(int cfg2, string protocol, string message)
        {
            using (var rig = new Rig(cfg2))
            {
                // A port is picked but no protocol is chosen, so ProtocolBox is filled only by
                // detection.
                rig.Pick("CommunicationBox", Rig.Port);
                rig.Click("communicationPage", "GetProtocolbutton");
                Assert.Equal(message, rig.LastMessage);
                Assert.Equal(protocol, rig.Get<ComboBox>("ProtocolBox").SelectedItem);
                // Page counts: an undetected protocol leaves one page. НЕТ adds configuration and
                // update for three. A named protocol also adds its test page, making four.
                Assert.Equal(protocol == null ? 1 : protocol == "НЕТ" ? 3 : 4, rig.Pages.Length);
            }
        }

        [Fact]
        public void RemovingTheAdapterDropsThePages()
        {
            using (var rig = new Rig(0))
            {
                rig.Connect("РИПАС");
                rig.SerialPort.Close();     // what Windows does to the port of an unplugged adapter
                // The message is passed to Form's protected WndProc by reflection. Invoke
                // dispatches virtually, so Form1's own override handles it as if the system had
                // sent it.
                var removal = Message.Create(rig.Form.Handle, 0x0219, (System.IntPtr)0x8004, System.IntPtr.Zero);
                typeof(Form).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(rig.Form, new object[] { removal });
                Assert.Equal("Порт неожиданно закрылся!\n Возможно адаптер был отключен от ПК.", rig.LastMessage);
                Assert.Equal(new[] { "communicationPage" }, rig.Pages);
                Assert.False(rig.Get<Panel>("Protocolpanel").Enabled);
                Assert.Equal(-1, rig.Get<ComboBox>("CommunicationBox").SelectedIndex);
            }
        }
    }
}
