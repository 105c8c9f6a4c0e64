using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;

namespace Configurator_2
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Firmware image indexed by the 16-bit Intel HEX address.
        /// </summary>
        private byte[] bin_file1 = new byte[65536];
        /// <summary>
        /// End of the last loaded data record; used as the image length.
        /// </summary>
        private long addr;
        /// <summary>
        /// True only while the port opened by this form is expected to be open. WndProc uses it to
        /// tell an unplugged adapter from a deliberate close.
        /// </summary>
        private bool Device_Ready;
        SerialPort port = new SerialPort();

        protected override void WndProc(ref Message m)                  //обработка Windows-сообщения WM_DEVICECHANGE при отключении устройства
        {
            // 0x0219 is WM_DEVICECHANGE and 0x8004 is DBT_DEVICEREMOVECOMPLETE. Acting only when
            // Device_Ready is set and the port is no longer open ignores removal of other devices.
            // It also ignores closes made by this form, which clear Device_Ready themselves.
            if (m.Msg == 0x0219 && (int)m.WParam == 0x8004 && Device_Ready && !port.IsOpen)
            {
                MessageBox.Show("Порт неожиданно закрылся!\n Возможно адаптер был отключен от ПК.");
                Device_Ready = false;
                tabControl1.TabPages.Remove(ConfigPage);
                tabControl1.TabPages.Remove(RipasTestPage);
                tabControl1.TabPages.Remove(ElsistarTestPage);
                tabControl1.TabPages.Remove(KbmTestPage);
                tabControl1.TabPages.Remove(UpdatePage);
                Protocolpanel.Enabled = false;
                ProtocolBox.SelectedIndex = -1;
                CommunicationBox.SelectedIndex = -1;
            }
            // Every message, this one included, still goes to the base handler.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Sum of all bytes modulo 256. It is zero for a whole Intel HEX record including its
        /// checksum. Its negation, masked to a byte, is the checksum the device appends to its
        /// replies.
        /// </summary>
        public int Crc(byte[] b)                            //проверка контрольной суммы
        {
            int i;
            int s = 0;
            for (i = 0; i < b.Length; i++)                  //сложение всех байтов фрейма
            {
                s = (s + b[i]) & 0xFF;
            }
            return s;
        }

        /// <summary>
        /// Checksum the device expects after a "svc ..." text command: the two's complement of the
        /// byte sum, so data plus checksum add to 0 modulo 256. Only the low byte of each char
        /// counts. Example: bytes 0x10 and 0x20 sum to 0x30, giving 0xD0.
        /// </summary>
        public byte Create_CRC(char[] b)                    //расчет контрольной суммы массива данных
        {
            int i;
            byte s = 0;
            for (i = 0; i < b.Length; i++)                  //сложение всех байтов фрейма
            {
                s += (byte)(b[i] & 0xFF);
            }
            return (byte)(-s);
        }
        /// <summary>
        /// Same two's-complement sum as Create_CRC, but over bytes. Callers pass the whole 5-byte
        /// frame with byte 4 still zero, so only bytes 0–3 count.
        /// </summary>
        public byte KBM_CRC(byte[] b)                       //расчет контрольной суммы массива данных для контроллера КБМ
        {
            byte s = 0;
            for (int i=0; i < b.Length; i++)                //сложение всех байтов фрейма
            {
                s += (byte)(b[i] & 0xFF);
            }
            return (byte)(-s);
        }

        /// <summary>
        /// Packs a 6-bit command and a 10-bit parameter into two bytes. Parameter bits 1..0 go to
        /// bits 7..6 of byte 0, beside the command; parameter bits 9..2 go to byte 1. cmd must stay
        /// below 64 and time below 1024, or bits collide or are lost. Example: cmd 2, time 190
        /// (0b10111110) gives byte 0 = 0x80 | 2 = 0x82 and byte 1 = 47 = 0x2F.
        /// </summary>
        public byte[] KBM_frame(int cmd, int time)                  //формирование 2-х байтов фрейма для контроллера КБМ
                                                                    //cmd - код команды верхнего уровня КБМ, time - параметр команды
        {
            byte[] frame = new byte[2];
            frame[0] = (byte)((time << 6 & 0xC0) | cmd);
            frame[1] = (byte)(time >> 2 & 0xFF);
            return frame;
        }
        /// <summary>
        /// Each char is added, the sum is shifted left one bit, and the bits pushed above bit 7 are
        /// added back into the low byte. Example from 0: '#' (0x23) gives 0x46. Then 'w' (0x77):
        /// 0x46 + 0x77 = 0xBD, shifted to 0x17A, plus carry 1 = 0x17B, kept as 0x7B.
        /// </summary>
        public byte RIPAScrc(char[] data)                   //функция рассчета контрольной суммы РИПАС
        {
            int crc = 0;
            int length = data.Length;

            int dix = 0;

            while (length > 0)
            {
                crc += data[dix++];
                crc <<= 1;
                crc += (((crc >> 8) & 0xFF) | (crc >> 8));
                crc &= 0xFF;
                length--;
            }
            return (byte)crc;
        }

        /// <summary>
        /// Plain byte sum modulo 256 of the first length bytes; unlike the other checksums it is
        /// not negated.
        /// </summary>
        public byte ELSI_crc(byte[] data, int length)       //функция расчета контрольной суммы Элсистар
        {
            int crc = 0;
            int dix = 0;

            while (length > 0)
            {
                crc += data[dix++];
                crc &= 0xFF;
                length--;
            }
            return (byte)crc;
        }
   
        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            tabControl1.TabPages.Remove(ConfigPage);                //убираем вкладки "Конфигурация", "Тестирование" которые покажутся позже, после определения протокола связи
            tabControl1.TabPages.Remove(RipasTestPage);
            tabControl1.TabPages.Remove(ElsistarTestPage);
            tabControl1.TabPages.Remove(KbmTestPage);
            tabControl1.TabPages.Remove(UpdatePage);

            Protocolpanel.Enabled = false;

            ProtocolBox.SelectedIndex = -1;

            // Each ReadByte or ReadChar waits up to this long. A silent device therefore costs
            // about a second per detection attempt before the TimeoutException paths run.
            port.ReadTimeout = 1000;                                //таймаут порта для операций чтения
            port.WriteTimeout = 1000;                               //таймаут порта для операций записи
            port.DataBits = 8;                                      //всегда 8 бит
            port.StopBits = StopBits.One;                           //только 1 стоп бит

            // Only the first listed port is opened automatically; others are opened when picked in
            // CommunicationBox.
            CommunicationBox.Items.AddRange(SerialPort.GetPortNames());            //получаем список доступных портов

            if (CommunicationBox.Items.Count > 0)                                  //если в списке что-то есть
            {
                CommunicationBox.SelectedIndex = 0;                                //устанавливаем первый порт
                port.PortName = CommunicationBox.Items[0].ToString();              //и выбираем его
                try
                {
                    port.Open();                                                    //пытаемся открыть порт
                    if (port.IsOpen)                                                //и если удалось
                    {
                        Device_Ready = true;                                        //разрешаем выбор протокола связи
                        Protocolpanel.Enabled = true;
                    }
                }
                catch (UnauthorizedAccessException)    //если порт занят                          
                {
                    CommunicationBox.SelectedIndex = -1;        //сбрасываем список доступных портов                  
                }
                catch (IOException)                     //если порт недоступен
                {
                    CommunicationBox.SelectedIndex = -1;
                }

            }
            else              //если список портов пуст
            {
                MessageBox.Show("Нет доступных портов для связи с устройством!\nВозможно адаптер для связи с устройством отключен от ПК или для него не установлены драйверы.");
            }
        }

        private void SelectFilePO_Click(object sender, EventArgs e)         //кнопка выбора файла ПО
        {
            openFileDialog1.ShowDialog();
        }

        private void StartUpdate_Click(object sender, EventArgs e)          //кнопка "обновить ПО" запускает поток обновления ПО
        {
            // Runs the update off the UI thread so the form stays responsive. The pages stay
            // locked until it ends, so that nothing else drives the port meanwhile.
            tabControl1.Enabled = false;
            Thread update = new Thread(new ThreadStart(Update_firmware));
            update.Start();
        }

        /// <summary>
        /// Inserting at indexes 1–3 relies on every optional page being removed first, with the
        /// connection page staying at index 0. Each protocol's speed and parity match those tried
        /// for it in GetProtocolbutton_Click.
        /// </summary>
        private void ProtocolBox_SelectionChangeCommitted(object sender, EventArgs e)   //в соответствии с протоколом связи, необходимо отображать вкладки для разных протоколов
        {
            tabControl1.TabPages.Remove(ConfigPage);        //убираем вкладки "Конфигурация", "Тестирование", если они вдруг отображаются
            tabControl1.TabPages.Remove(RipasTestPage);
            tabControl1.TabPages.Remove(ElsistarTestPage);
            tabControl1.TabPages.Remove(KbmTestPage);
            tabControl1.TabPages.Remove(UpdatePage);

            if (ProtocolBox.SelectedItem.Equals("РИПАС"))
            {
                tabControl1.TabPages.Insert(1, ConfigPage);     //вставляем необходимые вкладки для выбранного протокола связи
                tabControl1.TabPages.Insert(2, RipasTestPage);
                tabControl1.TabPages.Insert(3, UpdatePage);
                port.BaudRate = 115200;                         //возвращаем для работы с устройством нужную скорость и четность
                port.Parity = Parity.None;
            }
            if (ProtocolBox.SelectedItem.Equals("ЭЛСИСТАР"))
            {
                tabControl1.TabPages.Insert(1, ConfigPage);     //вставляем необходимые вкладки для выбранного протокола связи
                tabControl1.TabPages.Insert(2, ElsistarTestPage);
                tabControl1.TabPages.Insert(3, UpdatePage);
                port.BaudRate = 9600;                           //возвращаем для работы с устройством нужную скорость и четность
                port.Parity = Parity.Odd;
            }
            if (ProtocolBox.SelectedItem.Equals("КБМ"))
            {
                tabControl1.TabPages.Insert(1, ConfigPage);     //вставляем необходимые вкладки для выбранного протокола связи
                tabControl1.TabPages.Insert(2, KbmTestPage);
                tabControl1.TabPages.Insert(3, UpdatePage);
                port.BaudRate = 19200;                          //возвращаем для работы с устройством нужную скорость и четность
                port.Parity = Parity.None;
            }
            if (ProtocolBox.SelectedItem.Equals("НЕТ"))
            {
                tabControl1.TabPages.Insert(1, ConfigPage);     //выдаем только вкладки конфигурации и обновления, так как интерфейс обмена данными отсутствует
                tabControl1.TabPages.Insert(2, UpdatePage);
                port.BaudRate = 9600;                           //назначаем скорость и четность по умолчанию для работы с устройством
                port.Parity = Parity.Odd;
            }
        }

        /// <summary>
        /// Tries the link settings in a fixed order: 115200 baud no parity, then 9600 odd parity
        /// (twice), then 19200 no parity. Each attempt sends "svc cfg2" with checksum and CR. A
        /// reply is accepted only if bits 7..5 of its byte 5 hold the code expected for that
        /// attempt: 0 РИПАС, 1 ЭЛСИСТАР, 7 НЕТ, 2 КБМ. The ЭЛСИСТАР attempt runs only after the
        /// first one times out. A bad checksum stops detection.
        /// </summary>
        private void GetProtocolbutton_Click(object sender, EventArgs e)        //кнопка запроса конфигурации, которая опрделяет протокол связи
        {
            byte cs = 0;
            bool timeout = false;
            int i = 0;

            byte[] frame = new byte[10];
            byte[] buff = new byte[10];

            try
            {
                // Bytes left over from the previous speed would otherwise be read as the start of
                // this reply.
                port.DiscardInBuffer();                             //очищаем входящий буфер
                port.BaudRate = 115200;                             //возвращаем для работы с устройством нужную скорость и четность
                port.Parity = Parity.None;
                char[] cmd = { 's', 'v', 'c', ' ', 'c', 'f', 'g', '2' };    //команда запроса конфигурации по протоколу РИПАС
                i = 0;
                port.Write(cmd, 0, cmd.Length);                     //отправляем текстовую строку команды

                frame[0] = Create_CRC(cmd);                         //расчитываем контрольную сумму
                frame[1] = 13;                                      //оканчиваем фрейм сиволом возврата каретки

                port.Write(frame, 0, 2);                            //отправляем контрольную сумму и символ возврата каретки
                Thread.Sleep(10);                                   //ждем 10 мс

                i = 0;
                // A reply is data bytes, then its checksum byte, then CR (13). It must end within
                // ten bytes and carry at least six data bytes, so that buff[5] exists after
                // trimming. A 13 before index 7 is a data or checksum byte, not the CR.
                while (i < 10)
                {
                    buff[i] = (byte)port.ReadByte();                //читаем ответ устройства

                    if (buff[i] == 13 && i > 6)                     //если получен символ возврата каретки, то вычисляем КС
                    {
                        cs = buff[i - 1];                           //берем из буфера байт КС
                        // Length i-1 keeps indexes 0..i-2, dropping the checksum at i-1 and the CR
                        // at i. Example: CR at index 8 leaves 7 data bytes.
                        Array.Resize(ref buff, i - 1);              //отрезаем от данных КС и символ возврата каретки
                        break;
                    }
                    i++;
                }
                // The reply checksum is the two's complement of the data sum, so the data sum plus
                // cs is 0 modulo 256.
                if (cs != ((-Crc(buff)) & 0xFF))                    //если КС неверна то выводим ошибку
                {
                    MessageBox.Show("Ошибка при определении протокола!");
                    return;
                }
                // The top three bits of configuration byte 5 hold the protocol code, as written by
                // WriteConfig_Click: 0x20 gives 1, 0x40 gives 2, 0xE0 gives 7.
                if ((byte)(buff[5] >> 5) == (byte)0)                //сравниваем с возможным значением байта конфигурации
                {
                    ProtocolBox.SelectedItem = "РИПАС";
                    MessageBox.Show("Протокол связи определен как РИПАС");
                    ProtocolBox_SelectionChangeCommitted(sender, e);    //отображаем нужные вкладки конфигуратора
                    return;
                }

            }
            catch (TimeoutException)                                //если таймаут порта, то связь с устройством по протоколу РИПАС не идет, переходим к определению следующего протокола
            {
                timeout = true;
            }
            catch (InvalidOperationException)                       //если не открыт порт, то выводим ошибку
            {
                MessageBox.Show("Ошибка порта!");
                return;
            }

            if (timeout)
            {
                timeout = false;
                try                                                 //делаем то же самое для следующих протоколов
                {
                    port.DiscardInBuffer();                         //очищаем входящий буфер
                    port.BaudRate = 9600;                           //возвращаем для работы с устройством нужную скорость и четность
                    port.Parity = Parity.Odd;
                    char[] cmd = { 's', 'v', 'c', ' ', 'c', 'f', 'g', '2' };    //команда запроса конфигурации по протоколу Элсистар
                    i = 0;
                    port.Write(cmd, 0, cmd.Length);                 //отправляем текстовую строку команды

                    frame[0] = Create_CRC(cmd);                     //расчитываем контрольную сумму
                    frame[1] = 13;                                  //оканчиваем фрейм сиволом возврата каретки

                    port.Write(frame, 0, 2);                        //отправляем контрольную сумму и символ возврата каретки
                    Thread.Sleep(10);                               //ждем 10 мс

                    // The previous attempt shrank buff; restoring ten bytes keeps the read loop
                    // inside the array.
                    Array.Resize(ref buff, 10);
                    i = 0;
                    while (i < 10)
                    {
                        buff[i] = (byte)port.ReadByte();            //читаем ответ устройства

                        if (buff[i] == 13 && i > 6)                 //если получен символ возврата каретки, то вычисляем КС
                        {
                            cs = buff[i - 1];                       //берем из буфера байт КС
                            Array.Resize(ref buff, i - 1);          //отрезаем от данных КС и символ возврата каретки
                            break;
                        }
                        i++;
                    }
                    if (cs != ((-Crc(buff)) & 0xFF))                //если КС неверна то выводим ошибку
                    {
                        MessageBox.Show("Ошибка при определении протокола!");
                        return;
                    }
                    if ((byte)(buff[5] >> 5) == (byte)1)            //сравниваем с возможным значением байта конфигурации
                    {
                        ProtocolBox.SelectedItem = "ЭЛСИСТАР";
                        MessageBox.Show("Протокол связи определен как ЭЛСИСТАР");
                        ProtocolBox_SelectionChangeCommitted(sender, e);    //отображаем нужные вкладки конфигуратора
                        return;
                    }
                }
                catch (TimeoutException)                            //если таймаут порта, то связь с устройством по протоколу Элсистар не идет, переходим к определению следующего протокола
                {
                   timeout = true;
                }
                catch (InvalidOperationException)                   //если не открыт порт, то выводим ошибку
                {
                    MessageBox.Show("Ошибка порта!");
                    return;
                }
            }
            try
            {
                port.DiscardInBuffer();                             //очищаем входящий буфер
                port.BaudRate = 9600;                               //возвращаем для работы с устройством нужную скорость и четность
                port.Parity = Parity.Odd;
                char[] cmd = { 's', 'v', 'c', ' ', 'c', 'f', 'g', '2' };    //команда запроса конфигурации для протоколов кроме РИПАС, Элсистар, КБМ
                i = 0;

                port.Write(cmd, 0, cmd.Length);                     //отправляем текстовую строку команды

                frame[0] = Create_CRC(cmd);                         //расчитываем контрольную сумму
                frame[1] = 13;                                      //оканчиваем фрейм сиволом возврата каретки

                port.Write(frame, 0, 2);                            //отправляем контрольную сумму и символ возврата каретки
                Thread.Sleep(10);                                   //ждем 10 мс

                Array.Resize(ref buff, 10);
                i = 0; 
                while (i < 10)
                {
                    buff[i] = (byte)port.ReadByte();                //читаем ответ устройства

                    if (buff[i] == 13 && i > 6)                     //если получен символ возврата каретки, то вычисляем КС
                    {
                        cs = buff[i - 1];                           //берем из буфера байт КС
                        Array.Resize(ref buff, i - 1);              //отрезаем от данных КС и символ возврата каретки
                        break;
                    }
                    i++;
                }
                if (cs != ((-Crc(buff)) & 0xFF))                    //если КС неверна то выводим ошибку
                {
                    MessageBox.Show("Ошибка при определении протокола!");
                    return;
                }
                if ((byte)(buff[5] >> 5) == (byte)7)                //если совпадает протокол "Нет определения", то выводим вкладки конфигуратор и обновление ПО
                {
                    ProtocolBox.SelectedItem = "НЕТ";
                    MessageBox.Show("Конфигурация без протокола связи!");
                    ProtocolBox_SelectionChangeCommitted(sender, e);    //отображаем нужные вкладки конфигуратора
                    return;
                }

            }
            catch (TimeoutException)                                //если таймаут порта, переходим к определению следующего протокола
            {
                timeout = true;
            }
            catch (InvalidOperationException)                       //если не открыт порт, то выводим ошибку
            {
                MessageBox.Show("Ошибка порта!");
                return;
            }

            try
            {
                port.DiscardInBuffer();                             //очищаем входящий буфер
                port.BaudRate = 19200;                              //возвращаем для работы с устройством нужную скорость и четность
                port.Parity = Parity.None;
                char[] cmd = { 's', 'v', 'c', ' ', 'c', 'f', 'g', '2' };    //команда запроса конфигурации по протоколу КБМ
                i = 0;

                port.Write(cmd, 0, cmd.Length);                     //отправляем текстовую строку команды

                frame[0] = Create_CRC(cmd);                         //расчитываем контрольную сумму
                frame[1] = 13;                                      //оканчиваем фрейм сиволом возврата каретки

                port.Write(frame, 0, 2);                            //отправляем контрольную сумму и символ возврата каретки
                Thread.Sleep(10);                                   //ждем 10 мс

                Array.Resize(ref buff, 10);
                i = 0; 
                while (i < 10)
                {
                    buff[i] = (byte)port.ReadByte();                //читаем ответ устройства

                    if (buff[i] == 13 && i > 6)                     //если получен символ возврата каретки, то вычисляем КС
                    {
                        cs = buff[i - 1];                           //берем из буфера байт КС
                        Array.Resize(ref buff, i - 1);              //отрезаем от данных КС и символ возврата каретки
                        break;
                    }
                    i++;
                }
                if (cs != ((-Crc(buff)) & 0xFF))                    //если КС неверна то выводим ошибку
                {
                    MessageBox.Show("Ошибка при определении протокола!");
                    return;
                }
                if ((byte)(buff[5] >> 5) == (byte)2)                //сравниваем с возможным значением байта конфигурации
                {
                    ProtocolBox.SelectedItem = "КБМ";
                    MessageBox.Show("Протокол связи определен как КБМ");
                    ProtocolBox_SelectionChangeCommitted(sender, e);    //отображаем нужные вкладки конфигуратора
                    return;
                }
            }
            catch (TimeoutException) //если таймаут порта, то связь с устройством по протоколу КБМ не идет, возможно выбирают нужный порт и ищут устройство             
            {
                MessageBox.Show("Протокол не определен!");
            }
            catch (InvalidOperationException)                       //если не открыт порт, то выводим ошибку
            {
                MessageBox.Show("Ошибка порта!");
            }
        }

        private void RipasStartRed_Click(object sender, EventArgs e)
        {
            char[] frame = Array.Empty<char>();
            byte[] cs = new byte[3];

            // The text, trailing space included, is covered by the checksum. Group 65535 and
            // number 0 address all devices. The numeric fields stop at 65534 and start at 1, so
            // they never produce these values.
            frame = ("#w " + (RipasWideGroup.Checked ? "65535" : RipasCurrentGroup.Value.ToString()) + " " + (RipasWideNomer.Checked ? "0" : RipasCurrentNomer.Value.ToString()) + " " + RipasRedSec.Value.ToString() + " ").ToCharArray();

            cs[0] = RIPAScrc(frame);
            cs[1] = 0x24;
            cs[2] = 0x0D;

            port.Write(frame, 0, frame.Length);
            // Every РИПАС frame ends the same way: '$', then the checksum as two uppercase hex
            // digits, then CR. A checksum of 0x7B goes out as "7B".
            port.Write(cs, 1, 1);
            port.Write(Convert.ToHexString(cs, 0, 1));
            port.Write(cs, 2, 1);
        }

        private void RipasStartGreen_Click(object sender, EventArgs e)
        {
            char[] frame = Array.Empty<char>();
            byte[] cs = new byte[3];

            frame = ("#g " + (RipasWideGroup.Checked ? "65535" : RipasCurrentGroup.Value.ToString()) + " " + (RipasWideNomer.Checked ? "0" : RipasCurrentNomer.Value.ToString()) + " " + RipasGreenSec.Value.ToString() + " " + RipasGreenMig.Value.ToString() + " ").ToCharArray();

            cs[0] = RIPAScrc(frame);
            cs[1] = 0x24;
            cs[2] = 0x0D;

            port.Write(frame, 0, frame.Length);
            port.Write(cs, 1, 1);
            port.Write(Convert.ToHexString(cs, 0, 1));
            port.Write(cs, 2, 1);
        }

        private void RipasOffTablo_Click(object sender, EventArgs e)
        {
            char[] frame = Array.Empty<char>();
            byte[] cs = new byte[3];

            frame = ("#x " + (RipasWideGroup.Checked ? "65535" : RipasCurrentGroup.Value.ToString()) + " " + (RipasWideNomer.Checked ? "0" : RipasCurrentNomer.Value.ToString()) + " ").ToCharArray();

            cs[0] = RIPAScrc(frame);
            cs[1] = 0x24;
            cs[2] = 0x0D;

            port.Write(frame, 0, frame.Length);
            port.Write(cs, 1, 1);
            port.Write(Convert.ToHexString(cs, 0, 1));
            port.Write(cs, 2, 1);
        }

        /// <summary>
        /// Shared by the test buttons on the configuration page and all three test pages. It sends
        /// "svc test1" with checksum and CR at the current link settings.
        /// </summary>
        private void Test_mode(object sender, EventArgs e)
        {
            byte[] cs = new byte[2];

            char[] frame = { 's', 'v', 'c', ' ', 't', 'e', 's', 't', '1' };

            port.Write(frame, 0, frame.Length);

            cs[0] = Create_CRC(frame);
            cs[1] = 13;

            port.Write(cs, 0, 2);
        }

        private void RipasWideGroup_CheckedChanged(object sender, EventArgs e)
        {
            if (RipasWideGroup.Checked)
                RipasCurrentGroup.Enabled = false;
            else
                RipasCurrentGroup.Enabled = true;
        }

        private void RipasWideNomer_CheckedChanged(object sender, EventArgs e)
        {
            if (RipasWideNomer.Checked)
                RipasCurrentNomer.Enabled = false;
            else
                RipasCurrentNomer.Enabled = true;
        }

        private void RipasRU_Click(object sender, EventArgs e)
        {
            char[] frame = Array.Empty<char>();
            byte[] cs = new byte[3];

            frame = ("#h " + (RipasWideGroup.Checked ? "65535" : RipasCurrentGroup.Value.ToString()) + " " + (RipasWideNomer.Checked ? "0" : RipasCurrentNomer.Value.ToString()) + " ").ToCharArray();

            cs[0] = RIPAScrc(frame);
            cs[1] = 0x24;
            cs[2] = 0x0D;

            port.Write(frame, 0, frame.Length);
            port.Write(cs, 1, 1);
            port.Write(Convert.ToHexString(cs, 0, 1));
            port.Write(cs, 2, 1);
        }

        private void RipasAU_Click(object sender, EventArgs e)
        {
            char[] frame = Array.Empty<char>();
            byte[] cs = new byte[3];

            frame = ("#v " + (RipasWideGroup.Checked ? "65535" : RipasCurrentGroup.Value.ToString()) + " " + (RipasWideNomer.Checked ? "0" : RipasCurrentNomer.Value.ToString()) + " ").ToCharArray();

            cs[0] = RIPAScrc(frame);
            cs[1] = 0x24;
            cs[2] = 0x0D;

            port.Write(frame, 0, frame.Length);
            port.Write(cs, 1, 1);
            port.Write(Convert.ToHexString(cs, 0, 1));
            port.Write(cs, 2, 1);
        }

        private void RipasOU_Click(object sender, EventArgs e)
        {
            char[] frame = Array.Empty<char>();
            byte[] cs = new byte[3];

            frame = ("#d " + (RipasWideGroup.Checked ? "65535" : RipasCurrentGroup.Value.ToString()) + " " + (RipasWideNomer.Checked ? "0" : RipasCurrentNomer.Value.ToString()) + " ").ToCharArray();

            cs[0] = RIPAScrc(frame);
            cs[1] = 0x24;
            cs[2] = 0x0D;

            port.Write(frame, 0, frame.Length);
            port.Write(cs, 1, 1);
            port.Write(Convert.ToHexString(cs, 0, 1));
            port.Write(cs, 2, 1);
        }

        private void ShowRipasCurrentGroup_Click(object sender, EventArgs e)
        {
            char[] frame = Array.Empty<char>();
            byte[] cs = new byte[3];

            frame = ("#a " + (RipasWideGroup.Checked ? "65535" : RipasCurrentGroup.Value.ToString()) + " " + (RipasWideNomer.Checked ? "0" : RipasCurrentNomer.Value.ToString()) + " ").ToCharArray();

            cs[0] = RIPAScrc(frame);
            cs[1] = 0x24;
            cs[2] = 0x0D;

            port.Write(frame, 0, frame.Length);
            port.Write(cs, 1, 1);
            port.Write(Convert.ToHexString(cs, 0, 1));
            port.Write(cs, 2, 1);
        }

        private void ShowRipasCurrentNomer_Click(object sender, EventArgs e)
        {
            char[] frame = Array.Empty<char>();
            byte[] cs = new byte[3];

            frame = ("#A " + (RipasWideGroup.Checked ? "65535" : RipasCurrentGroup.Value.ToString()) + " " + (RipasWideNomer.Checked ? "0" : RipasCurrentNomer.Value.ToString()) + " ").ToCharArray();

            cs[0] = RIPAScrc(frame);
            cs[1] = 0x24;
            cs[2] = 0x0D;

            port.Write(frame, 0, frame.Length);
            port.Write(cs, 1, 1);
            port.Write(Convert.ToHexString(cs, 0, 1));
            port.Write(cs, 2, 1);
        }

        private void RipasSetNewGroup_Click(object sender, EventArgs e)
        {
            char[] frame = Array.Empty<char>();
            byte[] cs = new byte[3];

            // Reuses the "#a" command of ShowRipasCurrentGroup. Here the new group follows the
            // current address twice, while the show command carries no value.
            frame = ("#a " + (RipasWideGroup.Checked ? "65535" : RipasCurrentGroup.Value.ToString()) + " " + (RipasWideNomer.Checked ? "0" : RipasCurrentNomer.Value.ToString()) + " " + RipasNewGroup.Value.ToString() + " " + RipasNewGroup.Value.ToString() + " ").ToCharArray();

            cs[0] = RIPAScrc(frame);
            cs[1] = 0x24;
            cs[2] = 0x0D;

            port.Write(frame, 0, frame.Length);
            port.Write(cs, 1, 1);
            port.Write(Convert.ToHexString(cs, 0, 1));
            port.Write(cs, 2, 1);
        }

        private void RipasSetNewNomer_Click(object sender, EventArgs e)
        {
            char[] frame = Array.Empty<char>();
            byte[] cs = new byte[3];

            frame = ("#A " + (RipasWideGroup.Checked ? "65535" : RipasCurrentGroup.Value.ToString()) + " " + (RipasWideNomer.Checked ? "0" : RipasCurrentNomer.Value.ToString()) + " " + RipasNewNomer.Value.ToString() + " " + RipasNewNomer.Value.ToString() + " ").ToCharArray();

            cs[0] = RIPAScrc(frame);
            cs[1] = 0x24;
            cs[2] = 0x0D;

            port.Write(frame, 0, frame.Length);
            port.Write(cs, 1, 1);
            port.Write(Convert.ToHexString(cs, 0, 1));
            port.Write(cs, 2, 1);
        }

        private void ElsistarStartRed_Click(object sender, EventArgs e)
        {
            byte[] frame = new byte[100];

            frame[0] = 0x00;
            frame[1] = 14;
            frame[3] = 29;
            frame[2] = 10;
            // Byte 4 selects the half of the 16 directions: 0xA0 for directions 1–8, 0xA8 for
            // 9–16.
            frame[4] = (byte)((int)ElsistarNomerNapr.Value <= 8 ? 0xA0 : 0xA8);
            frame[5] = 6;
            frame[6] = 3;

            // Bytes 7–23 default to 255 and bytes 24–27 to 0 before the chosen direction's slot is
            // set.
            frame[7] = 255;
            frame[8] = 255;
            frame[9] = 255;
            frame[10] = 255;
            frame[11] = 255;
            frame[12] = 255;
            frame[13] = 255;
            frame[14] = 255;
            frame[15] = 255;
            frame[16] = 255;
            frame[17] = 255;
            frame[18] = 255;
            frame[19] = 255;
            frame[20] = 255;
            frame[21] = 255;
            frame[22] = 255;
            frame[23] = 255;
            frame[24] = 0;
            frame[25] = 0;
            frame[26] = 0;
            frame[27] = 0;

            // Both halves map onto the same red slots, bytes 8–15: direction 1 gives 8 and 8 gives
            // 15, and likewise 9 gives 8 and 16 gives 15. Every other slot keeps 255.
            frame[ElsistarNomerNapr.Value > 8 ? (int)ElsistarNomerNapr.Value - 1 : (int)ElsistarNomerNapr.Value + 7] = (byte)ElsistarRedSec.Value;

            // The sum covers bytes 0–26; byte 27 lies outside it. Only 29 of the 100 bytes are
            // sent.
            frame[28] = ELSI_crc(frame, 27);

            port.Write(frame, 0, 29);
        }

        private void ElsistarStartGreen_Click(object sender, EventArgs e)
        {
            byte[] frame = new byte[100];

            frame[0] = 0x00;
            frame[1] = 14;
            frame[3] = 29;
            frame[2] = 10;
            frame[4] = (byte)((int)ElsistarNomerNapr.Value <= 8 ? 0xA0 : 0xA8);
            frame[5] = 6;
            frame[6] = 3;

            frame[7] = 255;
            frame[8] = 255;
            frame[9] = 255;
            frame[10] = 255;
            frame[11] = 255;
            frame[12] = 255;
            frame[13] = 255;
            frame[14] = 255;
            frame[15] = 255;
            frame[16] = 255;
            frame[17] = 255;
            frame[18] = 255;
            frame[19] = 255;
            frame[20] = 255;
            frame[21] = 255;
            frame[22] = 255;
            frame[23] = 255;
            frame[24] = 0;
            frame[25] = 0;
            frame[26] = 0;
            frame[27] = 0;

            // Green slots are bytes 16–23: direction 1 gives 16 and 8 gives 23, and likewise 9
            // gives 16 and 16 gives 23.
            frame[ElsistarNomerNapr.Value > 8 ? (int)ElsistarNomerNapr.Value + 7 : (int)ElsistarNomerNapr.Value + 15] = (byte)ElsistarGreenSec.Value;

            frame[28] = ELSI_crc(frame, 27);

            port.Write(frame, 0, 29);
        }

        private void ElsistarSetNomerNapr_Click(object sender, EventArgs e)
        {
            byte[] buff = new byte[3];

            char[] cmd = new char[0x32];
            cmd = ("svc eladr " + ElsistarNomerNapr.Value.ToString()).ToCharArray();

            port.Write(cmd, 0, cmd.Length);

            buff[0] = Create_CRC(cmd);
            buff[1] = 0x0D;

            port.Write(buff, 0, 2);
        }

        private void KBMSetAdress_Click(object sender, EventArgs e)
        {
            byte[] frame = new byte[5];
            frame[0] = 0x6E;
            frame[1] = 0xFF;                    //в любом случае как получатель стоит "все устройства", чтобы каждое устройство, на которое пришла команда, сразу прекратило слушать шину и присвоило себе адрес
            // Command 12 carries the new address as its parameter. For addresses up to 254, byte 1
            // holds address >> 2 and bits 7..6 of byte 0 hold its low two bits.
            byte[] fr = KBM_frame(12, (int)KBMAdress.Value);
            frame[2] = fr[0];
            frame[3] = fr[1];
            frame[4] = KBM_CRC(frame);
            port.Write(frame, 0, 5);
        }

        private void KBMStartRed_Click(object sender, EventArgs e)
        {
            byte[] frame = new byte[5];
            frame[0] = 0x6E;                                        //в этом случае получателем указано устройство с указанным адресом, его можно изменить в чекбоксе
            // The address control runs 1–254, so 0xFF is sent only as the broadcast receiver.
            if (KBMWideAdress.Checked) frame[1] = 0xFF; else frame[1] = (byte)KBMAdress.Value;
            byte[] fr = KBM_frame(0x02, (int)KBMRedSec.Value);
            frame[2] = fr[0];
            frame[3] = fr[1];
            frame[4] = KBM_CRC(frame);
            port.Write(frame, 0, 5);
        }
        private void KBMStartGreen_Click(object sender, EventArgs e)
        {
            byte[] frame = new byte[5];
            frame[0] = 0x6E;                                        //в этом случае получателем указано устройство с указанным адресом, его можно изменить в чекбоксе
            if (KBMWideAdress.Checked) frame[1] = 0xFF; else frame[1] = (byte)KBMAdress.Value;
            byte[] fr = KBM_frame(0x01, (int)KBMGreenSec.Value);
            frame[2] = fr[0];
            frame[3] = fr[1];
            frame[4] = KBM_CRC(frame);
            port.Write(frame, 0, 5);
        }
        private void KBMOffTablo_Click(object sender, EventArgs e)
        {
            byte[] frame = new byte[5];
            frame[0] = 0x6E;                                        //в этом случае получателем указано устройство с указанным адресом, его можно изменить в чекбоксе
            if (KBMWideAdress.Checked) frame[1] = 0xFF; else frame[1] = (byte)KBMAdress.Value;
            // Command 0 with parameter 0 makes bytes 2 and 3 both zero.
            byte[] fr = KBM_frame(0x00, 0x00);
            frame[2] = fr[0];
            frame[3] = fr[1];
            frame[4] = KBM_CRC(frame);
            port.Write(frame, 0, 5);
        }

        /// <summary>
        /// Same command as ElsistarSetNomerNapr but without a number; its checksum covers the
        /// trailing space.
        /// </summary>
        private void ElsistarShowNomerNapr_Click(object sender, EventArgs e)
        {
            byte[] buff = new byte[3];

            char[] cmd = new char[0x32];
            cmd = ("svc eladr ").ToCharArray();

            port.Write(cmd, 0, cmd.Length);

            buff[0] = Create_CRC(cmd);
            buff[1] = 0x0D;

            port.Write(buff, 0, 2);
        }

        private void ReadConfig_Click(object sender, EventArgs e)                //запрос конфигурации из устройства
        {
            byte cs = 0;
            uint s1 = 0;
            uint s2 = 0;
            int i;
            try
            {
                port.DiscardInBuffer();                         //очищаем входящий буфер
                byte[] cs_byte = new byte[10];
                byte[] buff = new byte[10];
                char[] cmd = { 's', 'v', 'c', ' ', 'c', 'f', 'g', '1' };    //команда запроса первой части конфигурации
                port.Write(cmd, 0, cmd.Length);                 //отправляем текстовую строку команды

                cs_byte[0] = Create_CRC(cmd);                      //расчитываем контрольную сумму
                cs_byte[1] = 13;                                //оканчиваем фрейм сиволом возврата каретки

                port.Write(cs_byte, 0, 2);                         //отправляем контрольную сумму и символ возврата каретки
                Thread.Sleep(10);                               //ждем 10 мс
                i=0;
                for (i = 0; i < 10; i++)
                {
                    buff[i] = (byte)port.ReadByte();                //читаем ответ устройства

                    if (buff[i] == 13 && i > 6)                 //если получен символ возврата каретки, то вычисляем КС
                    {
                        cs = buff[i - 1];                       //берем из буфера байт КС
                        Array.Resize(ref buff, i - 1);          //отрезаем от данных КС и символ возврата каретки
                        break;
                    }
                }

                if (cs != ((-Crc(buff)) & 0xFF))                //если КС неверна то выводим ошибку
                {
                    MessageBox.Show("Ошибка при чтении конфигурации!");
                    return;
                }
                // Byte 5 of the cfg1 reply holds the first configuration byte, at the same
                // position as the protocol byte in the cfg2 reply.
                s1 = buff[5];                                   //КС совпала, сохраняем байт конфигурации
                Thread.Sleep(10);

                char[] cmd2 = { 's', 'v', 'c', ' ', 'c', 'f', 'g', '2' };   //команда запроса второй части конфигурации
                i = 0;
                port.Write(cmd2, 0, cmd2.Length);                 //отправляем текстовую строку команды

                cs_byte[0] = Create_CRC(cmd2);                      //расчитываем контрольную сумму
                cs_byte[1] = 13;                                //оканчиваем фрейм сиволом возврата каретки

                port.Write(cs_byte, 0, 2);                         //отправляем контрольную сумму и символ возврата каретки
                Thread.Sleep(10);                               //ждем 10 мс

                Array.Resize(ref buff, 10);
                for (i = 0; i < 10; i++)
                {
                    buff[i] = (byte)port.ReadByte();                //читаем ответ устройства

                    if (buff[i] == 13 && i > 6)                 //если получен символ возврата каретки, то вычисляем КС
                    {
                        cs = buff[i - 1];                       //берем из буфера байт КС
                        Array.Resize(ref buff, i - 1);          //отрезаем от данных КС и символ возврата каретки
                        break;
                    }
                }

                if (cs != ((-Crc(buff)) & 0xFF))                //если КС неверна то выводим ошибку
                {
                    MessageBox.Show("Ошибка при чтении конфигурации!");
                    return;
                }
                s2 = buff[5];                                   //КС совпала, сохраняем байт конфигурации

            }
            catch (TimeoutException)                             //если таймаут порта, то ошибка чтения конфигурации
            {
                 MessageBox.Show("Ошибка при чтении конфигурации!");
                 return;
            }
            catch (InvalidOperationException)                       //если не открыт порт, то выводим ошибку
            {
                    MessageBox.Show("Ошибка порта!");
                    return;
             }
            MessageBox.Show("Конфигурация прочитана.");
            // Writing is allowed only after a successful read, so the form holds the device's
            // current values rather than designer defaults.
            WriteConfig.Enabled = true;                         //разрешаем запись конфигурации

            // Bits 0–7 of the first configuration byte map one-to-one to the checkboxes, in the
            // order WriteConfig_Click packs them.
            if ((s1 & (byte)1) != 0) RedOtschetOn.Checked = true; else RedOtschetOn.Checked = false;             //устанавливаем галочки согласно байту конфигурации
            if ((s1 & (byte)2) != 0) GreenOtschetOn.Checked = true; else GreenOtschetOn.Checked = false;
            if ((s1 & (byte)4) != 0) AnimationOn.Checked = true; else AnimationOn.Checked = false;
            if ((s1 & (byte)8) != 0) ProcherkiOn.Checked = true; else ProcherkiOn.Checked = false;
            if ((s1 & (byte)16) != 0) ZvukOn.Checked = true; else ZvukOn.Checked = false;
            if ((s1 & (byte)32) != 0) NolOn.Checked = true; else NolOn.Checked = false;
            if ((s1 & (byte)64) != 0) ObuchenieOn.Checked = true; else ObuchenieOn.Checked = false;
            if ((s1 & (byte)128) != 0) Too3RazrOn.Checked = true; else Too3RazrOn.Checked = false;

            // The low three bits of the second byte select the display mode. PovedenieTablo has
            // five entries, so codes 5–7 are shown as the last one.
            if ((s2 & (byte)7) < 5) PovedenieTablo.SelectedIndex = (int)s2 & 0x7; else PovedenieTablo.SelectedIndex = 4; //устанавливаем вариант отображения при обратном отсчете больше реального значения

            // Codes 0–2 equal the ProtocolSetect indexes; any higher code, 7 included, is shown as
            // "НЕТ" (index 3).
            if ((s2 >> 5) < 3) ProtocolSetect.SelectedIndex = (int)s2 >> 5; else ProtocolSetect.SelectedIndex = 3;       //устанавливаем протокол связи
        }

        private void WriteConfig_Click(object sender, EventArgs e)              //запись конфигурации в устройство
        {
            uint s1 = 0;
            uint s2 = 0;
            if (RedOtschetOn.Checked) s1 |= 0x01;                               //устанавливаем байт конфигурации
            if (GreenOtschetOn.Checked) s1 |= 0x02;

            if (AnimationOn.Checked) s1 |= 0x04;

            if (ProcherkiOn.Checked) s1 |= 0x08;

            if (ZvukOn.Checked) s1 |= 0x10;

            if (NolOn.Checked) s1 |= 0x20;

            if (ObuchenieOn.Checked) s1 |= 0x40;

            if (Too3RazrOn.Checked) s1 |= 0x80;

            // The PovedenieTablo index fills bits 2..0 and the protocol code fills bits 7..5,
            // matching what ReadConfig_Click unpacks. Example: index 2 with КБМ gives 0x42, sent
            // as "svc cfg2 66".
            s2 |= (byte)PovedenieTablo.SelectedIndex;

            if (ProtocolSetect.SelectedItem.Equals("РИПАС"))
                s2 |= 0x00;
            if (ProtocolSetect.SelectedItem.Equals("ЭЛСИСТАР"))
                s2 |= 0x20;
            if (ProtocolSetect.SelectedItem.Equals("КБМ"))
                s2 |= 0x40;
            if (ProtocolSetect.SelectedItem.Equals("НЕТ"))
                s2 |= 0xE0;

            byte[] cs = new byte[3];
            char[] frame = new char[50];
            try
            {
                // Values go out as decimal text. With only red and green countdown on, s1 = 3 and
                // the command is "svc cfg1 3".
                frame = ("svc cfg1 " + s1).ToCharArray();
                port.Write(frame, 0, frame.Length);                 //отправляем текстовую строку команды

                cs[0] = Create_CRC(frame);                              //расчитываем контрольную сумму
                cs[1] = 13;                                             //оканчиваем фрейм сиволом возврата каретки

                port.Write(cs, 0, 2);                               //отправляем контрольную сумму и символ возврата каретки
                // Three reply characters are consumed after each command. If they do not arrive
                // within ReadTimeout, the write is reported as failed.
                port.ReadChar();                                    //для очистки входного буфера 
                port.ReadChar(); 
                port.ReadChar(); 

                frame = ("svc cfg2 " + s2).ToCharArray();
                port.Write(frame, 0, frame.Length);                 //отправляем текстовую строку команды

                cs[0] = Create_CRC(frame);                              //расчитываем контрольную сумму
                cs[1] = 13;                                             //оканчиваем фрейм сиволом возврата каретки

                port.Write(cs, 0, 2);                               //отправляем контрольную сумму и символ возврата каретки
                port.ReadChar();                                    //для очистки входного буфера 
                port.ReadChar(); 
                port.ReadChar(); 
                
            }
            catch (TimeoutException)                                //если таймаут порта, то ошибка записи конфигурации
            {
                MessageBox.Show("Ошибка при записи конфигурации!");
                return;
            }
            catch (InvalidOperationException)                       //если не открыт порт, то выводим ошибку
            {
                MessageBox.Show("Ошибка порта!");
                return;
            }
            MessageBox.Show("Конфигурация записана.");

            // A new protocol code can change the device's speed and parity, so detection runs
            // again to reconnect with the settings it now uses.
            if (!ProtocolSetect.SelectedItem.Equals(ProtocolBox.SelectedItem))
                GetProtocolbutton_Click(sender, e);                         //если изменилось значение протокола, то следует проверить что устройство поддерживает новый протокол
        }

        private void openFileDialog1_FileOk(object sender, System.ComponentModel.CancelEventArgs e) //событие после выбора файла
        {
            bool SignTest = false;
            string line;
            byte[] line_hex_arr;
            byte[] Sign = { 0x50, 0x72, 0x6F, 0x74, 0x6F, 0x6E, 0x4F, 0x72, 0x65, 0x6C };

            int lenght;

            StreamReader file = new StreamReader(openFileDialog1.FileName);

            while (file.Peek() != -1)
            {
                line = file.ReadLine();

                // Only this exact end-of-file text starts the signature check and can enable the
                // upload.
                if (line.Equals(":00000001FF"))
                {
                    // The image below addr must contain the 10-byte Sign sequence somewhere.
                    // Otherwise the file is rejected and updating stays disabled.
                    for (int i = 0; i < addr; i++)
                    {
                        if (bin_file1[i] == Sign[0])
                        {
                            for (int j = 0; j < Sign.Length; j++)
                            {
                                if (Sign[j] == bin_file1[j + i])
                                {
                                    SignTest = true;
                                }
                                else
                                {
                                    SignTest = false;
                                    break;
                                }
                            }
                        }
                        if (SignTest) break;
                    }

                        if (!SignTest)
                        {
                        MessageBox.Show("Данный файл не предназначен для данного оборудования!");
                        label18.Text = "Не выбран.";        //обнуляем выбранный файл
                        StartUpdate.Enabled = false;        //и запрещаем обновление ПО
                        file.Close();
                        return;
                        }
                    //иначе файл загружен успешно, выводим его путь и разрешаем кнопку "обновить ПО"
                    MessageBox.Show("Файл успешно прочитан.");
                    label18.Text = openFileDialog1.FileName.ToString();
                    StartUpdate.Enabled = true;

                    file.Dispose();
                    file.Close();
                    return;
                }

                // After the colon, each record decodes as: byte 0 data length, bytes 1–2 address
                // (high byte first), byte 3 record type, data from byte 4, checksum last. The type
                // byte is not read, so every record other than the exact end-of-file line has its
                // data copied to its address. A line that is not hex counts as an empty record.
                try
                {
                    line_hex_arr = Convert.FromHexString(line.Trim(':'));
                }
                catch (FormatException)
                {
                    line_hex_arr = Array.Empty<byte>();
                }

                // A valid record holds its four header bytes, its data and its checksum, and sums
                // to zero modulo 256, checksum included. Example: 02 00 00 00 AA BB sums to 0x167,
                // so its checksum is 0x99, and 0x167 + 0x99 = 0x200, whose low byte is 0.
                if (line_hex_arr.Length == 0 || line_hex_arr.Length < line_hex_arr[0] + 5 || Crc(line_hex_arr) != 0)   //проверка длины и контрольной суммы
                {
                    MessageBox.Show("Файл поврежден или имеет не верный формат!");
                    label18.Text = "Не выбран.";            //обнуляем выбранный файл
                    StartUpdate.Enabled = false;            //и запрещаем обновление ПО
                    file.Close();
                    return;
                }

                lenght = line_hex_arr[0];
                // addr ends up at the end of the last data record read, not at the highest address
                // seen. It is then used as the image length for both the signature search and the
                // upload. So records must come in ascending order, with the last one ending
                // highest. Only the 16-bit address field is used, so the image must fit in the 64
                // KiB of bin_file1.
                addr = (line_hex_arr[1] << 8) | line_hex_arr[2];

                for (int i = 0; i < lenght; i++)
                {
                    bin_file1[addr] = line_hex_arr[i + 4];
                    addr++;
                }
            }
            file.Close();
            return;
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)       //чтобы при закрытии окна порт освобождался с работой других приложений и устройство перешло
        {                                                                           //в режим нормальной работы
            port.Close();
            // Cleared so a later device-change message is not taken for an unplugged adapter.
            Device_Ready = false;
        }

        /// <summary>
        /// Runs on its own thread. It sends the reset command at the current link settings, then
        /// drives the bootloader: service mode, device queries, page size, and finally bin_file1
        /// from 0 up to addr, page by page, reading one reply byte after each page.
        /// </summary>
        private void Update_firmware()                      //процесс обновления ПО устройства выделен в отдельный поток, чтобы не "подвисал" основной интерфейс
        {
            bool timeout = false;

            try
            {
                int PageSize = 0;
                byte[] buff = new byte[256];
                char[] reset = { 's', 'v', 'c', ' ', 'r', 'e', 's', 'e', 't' };     //переход программы в режим бутлоадера
                port.Write(reset, 0, reset.Length);

                buff[0] = Create_CRC(reset);
                buff[1] = 13;

                port.Write(buff, 0, 2);
                // The 80 ms pause gives the device time to restart into its bootloader before the
                // speed change and the 'S' byte.
                Thread.Sleep(80);                       //ждем перезагрузки устройства

                // The bootloader link is 19200 baud 8N1 whatever protocol was chosen, and the port
                // stays at this speed after the update.
                port.BaudRate = 19200;                  //изменяем скорость и четность порта для работы с бутлоадером
                port.Parity = Parity.None;
                
                buff[0] = (byte)'S';                    //посылаем байт "S" для перехода в режим работы со служебными командами бутлоадера
                port.Write(buff, 0, 1);
                // Each ReadChar consumes one reply byte. The counts here (seven after 'S', one
                // after each later command) must match what the bootloader sends, or later reads
                // pick up leftover bytes. A byte that does not arrive within ReadTimeout raises
                // TimeoutException and leads to the single retry.
                port.ReadChar();
                port.ReadChar();
                port.ReadChar();                        //очищаем входной буфер от ответа бутлоадера
                port.ReadChar();
                port.ReadChar();
                port.ReadChar();
                port.ReadChar();                        //и бутлоадер еще посылает байт 0x50 служебного режима

                buff[0] = (byte)'T';                    //посылаем команду "считать тип описания устройства"
                buff[1] = (byte)'E';                    //параметры команды: байт типа видимой памяти (E) и байт конца
                port.Write(buff, 0, 2);
                port.ReadChar();                        //очищаем из входного буфера повторы переданных байтов и байт подтверждения 0x50
                buff[0] = (byte)'e';
                port.Write(buff, 0, 1);
                port.ReadChar();
                buff[0] = (byte)'A';                    //посылаем команду "чтения кода устройства"
                buff[1] = 0;                            //параметры команды: не имеют значения, но для ORION'а обязательно 2 байта
                buff[2] = 0;
                port.Write(buff, 0, 3);
                port.ReadChar();
                buff[0] = (byte)'b';                    //посылаем команду "считать размера страницы памяти"
                port.Write(buff, 0, 1);
                port.ReadChar();
                // The page size arrives high byte first; 0x00 then 0x80 gives 128.
                PageSize = (port.ReadByte() << 8);      //получаем два байта размера страницы памяти
                PageSize |= port.ReadByte();

                // This code runs off the UI thread, so every control change goes through
                // BeginInvoke.
                BeginInvoke((MethodInvoker)delegate                     //активируем интерфейс выполнения операции записи
                {
                    UpdateProgress.Value = 0;
                    UpdateProgress.Maximum = (int)addr;
                    UpdateProgress.Visible = true;
                    UpdateLabel.Visible = true;

                });

                int adress = 0;
                while (adress < addr)                   //пока прочитанный файл не закончится
                {
                    buff[0] = (byte)'B';                //посылаем команду "запись страницы памяти устройства"
                    // The last page is cut to what remains. Example: addr 4660 with 128-byte pages
                    // gives 36 full pages covering 4608 bytes, and the 37th page carries 52.
                    if ((adress + PageSize) >= addr)
                        PageSize = (int)addr - adress;
                    buff[1] = (byte)(PageSize >> 8);    //посылаем два байта длины страницы памяти для записи
                    buff[2] = (byte)(PageSize & 0xFF);
                    buff[3] = (byte)'F';                //посылаем тип страницы памяти устройства
                    port.Write(buff, 0, 4);             //отправляем всю эту чепуху
                    port.Write(bin_file1, adress, PageSize);        //отправляем страницу памяти прошивки
                    port.ReadChar();                    //очищаем из входного буфера повторы переданных байтов и байт подтверждения 0x50
                    
                    BeginInvoke((MethodInvoker)delegate             //выводим инфу о процессе обновления ПО на экран
                    {
                        UpdateProgress.Value = adress;
                    });

                    adress += PageSize;
                }

                BeginInvoke((MethodInvoker)delegate
                {
                    UpdateProgress.Visible = false;         //скрываем элементы интерфейса ответственные за выполнение процесса обновления ПО
                    UpdateLabel.Visible = false;
                    tabControl1.Enabled = true;
                    // The port is still at the bootloader speed, so tabs and protocol selection
                    // are reset. The user must detect or pick the protocol again, which sets speed
                    // and parity anew.
                    tabControl1.TabPages.Remove(ConfigPage);    //удаляем вкладки, чтобы заставить пользователя заново пройти алгоритм подключения
                    tabControl1.TabPages.Remove(RipasTestPage);
                    tabControl1.TabPages.Remove(ElsistarTestPage);
                    tabControl1.TabPages.Remove(KbmTestPage);
                    tabControl1.TabPages.Remove(UpdatePage);
                    ProtocolBox.SelectedIndex = -1;
                    
                });
                MessageBox.Show("ПО обновлено.");       //сообщение об успешном выполнении операции обновления ПО

            }
            catch (TimeoutException)                    //если случился таймаут связи с устройством - повторяем попытку
            {
                timeout = true;
            }
            catch (InvalidOperationException)           //если порт закрылся или не открыт
            {
                MessageBox.Show("Сбой обновления!\nОшибка порта!");
                BeginInvoke((MethodInvoker)delegate
                {
                    UpdateProgress.Visible = false;
                    UpdateLabel.Visible = false;
                    tabControl1.Enabled = true;
                });
                return;
            }

            // The retry repeats everything from the reset command at the port's current settings.
            // If the first attempt had already switched, those are the bootloader's 19200 baud. A
            // second timeout ends the update with an error.
            if (timeout)                                //если случился таймаут связи с устройством                                
            {
                try                                     //повторяем попытку обновления
                {
                    int PageSize = 0;
                    byte[] buff = new byte[256];
                    char[] reset = { 's', 'v', 'c', ' ', 'r', 'e', 's', 'e', 't' };     //переход программы в режим бутлоадера
                    port.Write(reset, 0, reset.Length);

                    buff[0] = Create_CRC(reset);
                    buff[1] = 13;

                    port.Write(buff, 0, 2);
                    Thread.Sleep(80);                       //ждем перезагрузки устройства

                    port.BaudRate = 19200;                  //изменяем скорость и четность порта для работы с бутлоадером
                    port.Parity = Parity.None;

                    buff[0] = (byte)'S';                    //посылаем байт "S" для перехода в режим работы со служебными командами бутлоадера
                    port.Write(buff, 0, 1);
                    port.ReadChar();
                    port.ReadChar();
                    port.ReadChar();                        //очищаем входной буфер от ответа бутлоадера
                    port.ReadChar();
                    port.ReadChar();
                    port.ReadChar();
                    port.ReadChar();                        //и бутлоадер еще посылает байт 0x50 служебного режима

                    buff[0] = (byte)'T';                    //посылаем команду "считать тип описания устройства"
                    buff[1] = (byte)'E';                    //параметры команды: байт типа видимой памяти (E) и байт конца
                    port.Write(buff, 0, 2);
                    port.ReadChar();                        //очищаем из входного буфера повторы переданных байтов и байт подтверждения 0x50
                    buff[0] = (byte)'e';
                    port.Write(buff, 0, 1);
                    port.ReadChar();
                    buff[0] = (byte)'A';                    //посылаем команду "чтения кода устройства"
                    buff[1] = 0;                            //параметры команды: не имеют значения, но для ORION'а обязательно 2 байта
                    buff[2] = 0;
                    port.Write(buff, 0, 3);
                    port.ReadChar();
                    buff[0] = (byte)'b';                    //посылаем команду "считать размера страницы памяти"
                    port.Write(buff, 0, 1);
                    port.ReadChar();
                    PageSize = (port.ReadByte() << 8);      //получаем два байта размера страницы памяти
                    PageSize |= port.ReadByte();

                    BeginInvoke((MethodInvoker)delegate             //активируем интерфейс выполнения операции записи
                    {
                        UpdateProgress.Value = 0;
                        UpdateProgress.Maximum = (int)addr;
                        UpdateProgress.Visible = true;
                        UpdateLabel.Visible = true;
                    });

                    int adress = 0;
                    while (adress < addr)                   //пока прочитанный файл не закончится
                    {
                        buff[0] = (byte)'B';                //посылаем команду "запись страницы памяти устройства"
                        if ((adress + PageSize) >= addr)
                            PageSize = (int)addr - adress;
                        buff[1] = (byte)(PageSize >> 8);    //посылаем два байта длины страницы памяти для записи
                        buff[2] = (byte)(PageSize & 0xFF);
                        buff[3] = (byte)'F';                //посылаем тип страницы памяти устройства
                        port.Write(buff, 0, 4);             //отправляем всю эту чепуху
                        port.Write(bin_file1, adress, PageSize);        //отправляем страницу памяти прошивки
                        port.ReadChar();                    //очищаем из входного буфера повторы переданных байтов и байт подтверждения 0x50

                        BeginInvoke((MethodInvoker)delegate             //выводим инфу о процессе обновления ПО на экран
                        {
                            UpdateProgress.Value = adress;
                        });

                        adress += PageSize;
                    }

                    BeginInvoke((MethodInvoker)delegate
                    {
                        UpdateProgress.Visible = false;         //скрываем элементы интерфейса ответственные за выполнение процесса обновления ПО
                        UpdateLabel.Visible = false;
                        tabControl1.Enabled = true;
                        tabControl1.TabPages.Remove(ConfigPage);    //удаляем вкладки, чтобы заставить пользователя заново пройти алгоритм подключения
                        tabControl1.TabPages.Remove(RipasTestPage);
                        tabControl1.TabPages.Remove(ElsistarTestPage);
                        tabControl1.TabPages.Remove(KbmTestPage);
                        tabControl1.TabPages.Remove(UpdatePage);
                        ProtocolBox.SelectedIndex = -1;
                    });
                    MessageBox.Show("ПО обновлено.");       //сообщение об успешном выполнении операции обновления ПО

                }
                catch (TimeoutException)                    //если устройство снова не отвечает - ошибка обновления ПО
                {
                    MessageBox.Show("Сбой обновления!\nУстройство не отвечает!");
                    BeginInvoke((MethodInvoker)delegate
                    {
                        UpdateProgress.Visible = false;     //скрываем прогресс обновления
                        UpdateLabel.Visible = false;
                        tabControl1.Enabled = true;
                    });
                }
                catch (InvalidOperationException)           //если порт закрылся или не открыт
                {
                    MessageBox.Show("Сбой обновления!\nОшибка порта!");
                    BeginInvoke((MethodInvoker)delegate
                    {
                        UpdateProgress.Visible = false;     //скрываем прогресс обновления
                        UpdateLabel.Visible = false;
                        tabControl1.Enabled = true;
                    });
                }

            }

        }

        private void CommunicationBox_MouseClick(object sender, MouseEventArgs e)       //переопределяем список доступных портов при клике по нему
        {
            CommunicationBox.Items.Clear();
            CommunicationBox.Items.AddRange(SerialPort.GetPortNames());
        }

        private void CommunicationBox_SelectionChangeCommitted(object sender, EventArgs e) //если выбран другой порт, то проверяем доступность
        {
            if (port.IsOpen)                                                                //закрываем старый порт
            {
                port.Close();
                // Cleared here so WndProc does not report this close as an unplugged adapter.
                Device_Ready = false;
                tabControl1.TabPages.Remove(ConfigPage);                                    //и убираем вкладки, чтобы пользователь заново шел по алгоритму подключения
                tabControl1.TabPages.Remove(RipasTestPage);
                tabControl1.TabPages.Remove(ElsistarTestPage);
                tabControl1.TabPages.Remove(KbmTestPage);
                tabControl1.TabPages.Remove(UpdatePage);
                Protocolpanel.Enabled = false;
            }

            if (CommunicationBox.Items.Count > 0)                                           //если в списке есть что-то
            {
                port.PortName = CommunicationBox.SelectedItem.ToString();                   //и выбираем его
                try
                {
                    port.Open();                                                            //пытаемся открыть порт
                    if (port.IsOpen)                                                        //и если удалось
                    {
                        Device_Ready = true;                                                //разрешаем выбор протокола связи
                        Protocolpanel.Enabled = true;
                    }
                }
                catch (UnauthorizedAccessException)     //если порт занят
                {
                    MessageBox.Show("Выбранный порт занят!\nЗакройте все приложения, использующие данный порт и выберите его заново.");
                    CommunicationBox.SelectedIndex = -1;        //сбрасываем список доступных портов                  
                }
                catch (IOException)                     //если порт недоступен, например адаптер отключен
                {
                    MessageBox.Show("Не удалось открыть выбранный порт!\nВозможно адаптер был отключен от ПК.");
                    CommunicationBox.SelectedIndex = -1;
                }
            }
        }
    }
}
