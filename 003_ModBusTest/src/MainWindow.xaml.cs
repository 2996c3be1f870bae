/*
 * Drives a Modbus master from a WPF window. Each button runs one read or write against a slave
 * whose address, start reference and count come from text boxes, then shows the values or the
 * library's error text in lblResult. Every request follows the same order: OpenConnection builds a
 * fresh protocol object in myProtocol and opens it over serial or TCP, the request runs,
 * GetCounters copies the counters into the window, and the instance is closed and set to null.
 * myProtocol is shared and replaced on each open, so GetCounters and the close step must run
 * before the field is cleared. Exceptions from parsing or from a null instance end in a message
 * box.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZenveTro.Modbus.Master;

namespace ModBusTest
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the one protocol instance in use. It is null between operations and is replaced,
        /// not reused, each time OpenConnection runs. The serial and TCP subclasses are cast to
        /// their base types where the open call differs.
        /// </summary>
        MbusMasterFunctions myProtocol;

        /// <summary>
        /// Status code of the most recent request. 0 means success, and any other value is passed
        /// to BusProtocolErrors to get its text.
        /// </summary>
        int Poll_Result;
        /// <summary>
        /// Copies of the instance's total and successful request counters. GetCounters refreshes
        /// them after each request and shows them in tbMTT and tbMTS.
        /// </summary>
        public int getTotalCounter = 0;
        public int getSuccessCounter = 0;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens with the current settings and closes again at once. It only reports in lblResult
        /// whether the port or host could be opened.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OpenConnection();

            // Close open protocol and destroy protocol instance
            //---------------------------------------
            if (myProtocol.isOpen())
                myProtocol.closeProtocol();
            // destroy protocol library instance
            myProtocol = null;
            //---------------------------------------
        }

        /// <summary>
        /// Every operation calls this first. tbComPort holds either a serial port name or a TCP
        /// host name, and the text alone decides the transport.
        /// </summary>
        private void OpenConnection()
        {
            // The transport is chosen only by whether the text ends in "com" and a number,
            // ignoring case. "COM3" or "\\.\COM10" opens a serial port, and any other text, such
            // as the host name "plc.example.com", is treated as a TCP host.
            if (System.Text.RegularExpressions.Regex.IsMatch(tbComPort.Text, @"com\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                cmdOpenSerial_Click();
            else
                cmdOpenTCP_Click();
        }

        /// <summary>
        /// Event handler for cmdOpen serial connection
        /// Closes open ports, then tries to create 
        /// a new instance of selected protocol class. 
        /// On failure message is displayed!
        /// </summary>
        private void cmdOpenSerial_Click()
        {
            int config_retries, config_pollDelay, config_timeout;

            // Failures not handled inside, such as an exception raised by openProtocol, reach the
            // outer catch and appear in a message box instead of lblResult.
            try
            {
                // Create protocol instance, if there is an open connection, close first
                if (myProtocol == null)
                    try
                    {
                        // cbProtocol index 0 selects RTU framing. Any other index selects ASCII,
                        // including -1 when nothing is selected.
                        if (cbProtocol.SelectedIndex == 0)
                        {
                            myProtocol = new MbusRtuMasterProtocol();
                        }
                        else
                        {
                            myProtocol = new MbusAsciiMasterProtocol();
                        }
                    }
                    catch (OutOfMemoryException ex)
                    {
                        // Returning here leaves myProtocol null. The read or write that follows
                        // then throws when it uses the field, and its own catch shows that
                        // message.
                        lblResult.Text = "Could not instantiate serial protocol class! Error was " + ex.Message;
                        return;
                    }
                else
                {
                    // The earlier instance is closed before it is dropped, so its port is released
                    // before the new instance tries to open one, which may be the same port.
                    if (myProtocol.isOpen())
                        myProtocol.closeProtocol();
                    myProtocol = null;

                    try
                    {
                        if (cbProtocol.SelectedIndex == 0)
                        {
                            myProtocol = new MbusRtuMasterProtocol();
                        }
                        else
                        {
                            myProtocol = new MbusAsciiMasterProtocol();
                        }
                    }
                    catch (OutOfMemoryException ex)
                    {
                        lblResult.Text = "Could not instantiate serial protocol class! Error was " + ex.Message;
                        return;
                    }
                }

                // parse config values
                try { config_retries = Int32.Parse(tbRetries.Text); } catch (Exception) { config_retries = 0; }
                try { config_pollDelay = Int32.Parse(tbPollDelay.Text); } catch (Exception) { config_pollDelay = 0; }
                // Int32.Parse throws on empty or non-numeric text, so each setting falls back to a
                // default: retries and poll delay to 0, timeout to 1000.
                try { config_timeout = Int32.Parse(tbTimeout.Text); } catch (Exception) { config_timeout = 1000; }

                // A baud rate that fails to parse falls back to 9600.
                int baudrate;
                int parity;
                int databits;
                int stopbits;
                // parse serial settings
                try { baudrate = Int32.Parse(cbBaudrate.Text); } catch (Exception) { baudrate = 9600; }
                // Parity, data bits and stop bits come from combo box positions, not from text. An
                // index outside the listed cases, such as -1 with no selection, falls back to no
                // parity, 8 data bits and 1 stop bit.
                switch (cbParity.SelectedIndex)
                {
                    case 0:
                        parity = MbusSerialClientBase.SER_PARITY_NONE;
                        break;
                    case 1:
                        parity = MbusSerialClientBase.SER_PARITY_EVEN;
                        break;
                    case 2:
                        parity = MbusSerialClientBase.SER_PARITY_ODD;
                        break;
                    default:
                        parity = MbusSerialClientBase.SER_PARITY_NONE;
                        break;
                }
                switch (cbDatabits.SelectedIndex)
                {
                    case 0:
                        databits = MbusSerialClientBase.SER_DATABITS_8;
                        break;
                    case 1:
                        databits = MbusSerialClientBase.SER_DATABITS_7;
                        break;
                    default:
                        databits = MbusSerialClientBase.SER_DATABITS_8;
                        break;
                }
                switch (cbStopbits.SelectedIndex)
                {
                    case 0:
                        stopbits = MbusSerialClientBase.SER_STOPBITS_1;
                        break;
                    case 1:
                        stopbits = MbusSerialClientBase.SER_STOPBITS_2;
                        break;
                    default:
                        stopbits = MbusSerialClientBase.SER_STOPBITS_1;
                        break;
                }

                // set protocol object parameters
                myProtocol.timeout = config_timeout;
                myProtocol.retryCnt = config_retries;
                myProtocol.pollDelay = config_pollDelay;

                // Try to open protocol        
                int error = ((MbusSerialClientBase)myProtocol).openProtocol(tbComPort.Text, baudrate, databits, stopbits, parity);
                // A return of 0 means the port opened. The message shows parity as the library's
                // numeric constant, not its name. Read and write operations still go ahead after a
                // failed open and set lblResult themselves, which replaces this message.
                if (error == 0)
                    lblResult.Text = "Serial port opened successfully with parameters: " + tbComPort.Text + ", " + baudrate + " baud, " + databits + " data bits, " + stopbits + " stop bits, parity " + parity;
                else
                    lblResult.Text = "Could not open protocol, error was: " + BusProtocolErrors.getBusProtocolErrorText(error);
            }
            catch (Exception ex)
            {
                // An exception here leaves myProtocol as last assigned, possibly an instance that
                // was created but never opened, and the calling operation goes on to use it.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Event handler for cmdOpen TCP connection button
        /// </summary>
        private void cmdOpenTCP_Click()
        {
            int config_retries, config_pollDelay, config_timeout;
            int config_port;

            try
            {
                // create protocol instance, if there is open connection, close it first
                if (myProtocol == null)
                    try
                    {
                        // cbTCPProtocol index 0 selects plain Modbus/TCP. Any other index selects
                        // RTU framing carried over TCP.
                        if (cbTCPProtocol.SelectedIndex == 0)
                        {
                            myProtocol = new MbusTcpMasterProtocol();
                        }
                        else
                        {
                            myProtocol = new MbusRtuOverTcpMasterProtocol();
                        }
                    }
                    catch (OutOfMemoryException ex)
                    {
                        lblResult.Text = "Could not instantiate ethernet protocol class! Error was " + ex.Message;
                        return;
                    }
                else
                {
                    // As in the serial path, any earlier instance is closed and dropped before a
                    // new one is made.
                    if (myProtocol.isOpen())
                        myProtocol.closeProtocol();
                    myProtocol = null;

                    try
                    {
                        if (cbTCPProtocol.SelectedIndex == 0)
                        {
                            myProtocol = new MbusTcpMasterProtocol();
                        }
                        else
                        {
                            myProtocol = new MbusRtuOverTcpMasterProtocol();
                        }
                    }
                    catch (OutOfMemoryException ex)
                    {
                        lblResult.Text = "Could not instantiate ethernet protocol class! Error was " + ex.Message;
                        return;
                    }
                }

                // parse master connection settings
                try { config_retries = Int32.Parse(tbRetries.Text); } catch (Exception) { config_retries = 0; }
                try { config_pollDelay = Int32.Parse(tbPollDelay.Text); } catch (Exception) { config_pollDelay = 0; }
                try { config_timeout = Int32.Parse(tbTimeout.Text); } catch (Exception) { config_timeout = 1000; }
                // In addition to the shared fallbacks, a TCP port that fails to parse defaults to
                // 502.
                try { config_port = Int32.Parse(tbPort.Text); } catch (Exception) { config_port = 502; }

                // set protocol object parameters (connection settings)
                myProtocol.timeout = config_timeout;
                myProtocol.retryCnt = config_retries;
                myProtocol.pollDelay = config_pollDelay;
                ((MbusIpClientBase)myProtocol).port = (Int16)config_port;

                // try to open Protocol
                int error = ((MbusIpClientBase)myProtocol).openProtocol(tbComPort.Text);
                // The port was narrowed to Int16 above, so only values up to 32767 pass through
                // unchanged. The host name or address is taken from tbComPort, the same box that
                // holds serial port names.
                if (error == 0)
                    lblResult.Text = "Modbus/TCP port opened successfully with parameters: " + tbComPort.Text + ", TCP port " + config_port;
                else
                    lblResult.Text = "Could not open protocol, error was: " + BusProtocolErrors.getBusProtocolErrorText(error);
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Each button handler only forwards to its operation method, so each request type keeps
        /// its open, request, counter and close sequence in one place.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            ReadInputs();
        }

        /// <summary>
        /// Reads holding registers as floats. tbNumOfRegisters sizes the buffer and is also passed
        /// as the count, and tbRefNumber gives the first reference. Convert.ToInt16 throws
        /// FormatException on non-numeric text and OverflowException above 32767, and both end in
        /// the message box.
        /// </summary>
        private void ReadInputs()
        {
            OpenConnection();

            try
            {
                // Cleared first so the loop below can append one line per value. This also
                // replaces any message left by OpenConnection.
                lblResult.Text = "";
                float[] modBuff = new float[Convert.ToInt16(tbNumOfRegisters.Text)];

                Poll_Result = myProtocol.readMultipleRegisters(Convert.ToInt16(tbSlaveAddr.Text),
                    Convert.ToInt16(tbRefNumber.Text), modBuff,Convert.ToInt16(tbNumOfRegisters.Text));

                if (Poll_Result == 0)
                {
                    for (int i = 0; i < modBuff.Length; i++)
                    {
                        // Each reference number is the start plus the index, computed as int so it
                        // doesn't wrap. The format "###.00" always shows two decimals but drops a
                        // leading zero: 3.5 prints as 3.50, 0.25 as .25, and 1234.5 as 1234.50.
                        lblResult.Text += "Ref: " + (Convert.ToInt16(tbRefNumber.Text) + i) + "  Value:  " + modBuff[i].ToString("###.00") + System.Environment.NewLine;
                    }
                }
                else
                    lblResult.Text = "Error was: " + BusProtocolErrors.getBusProtocolErrorText(Poll_Result);

                modBuff = null;
                // Counters are read before the close and null below, because GetCounters
                // dereferences myProtocol.
                GetCounters();


                // Close open protocol and destroy protocol instance
                //---------------------------------------
                if (myProtocol.isOpen())
                    myProtocol.closeProtocol();
                // destroy protocol library instance
                myProtocol = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            WriteInputs();
        }

        /// <summary>
        /// Writes a single float at the reference in tbRefNumber. The count passed is the buffer
        /// length, which is 1.
        /// </summary>
        private void WriteInputs()
        {
            OpenConnection();
            try
            {
                float[] modBuff = new float[1];

                // The value is parsed with the current culture, so the decimal separator follows
                // system settings. Only this single value is placed in the buffer, so one value
                // is written whatever the count field holds.
                modBuff[0] = Convert.ToSingle(tbWriteInputValue.Text);

                Poll_Result = myProtocol.writeMultipleRegisters(Convert.ToInt16(tbSlaveAddr.Text),
                    Convert.ToInt16(tbRefNumber.Text), modBuff, modBuff.Length);

                if (Poll_Result == 0)
                    lblResult.Text = "Completed OK";
                else
                    lblResult.Text = "Error was: " + BusProtocolErrors.getBusProtocolErrorText(Poll_Result);


                modBuff = null;
                GetCounters();


                // Close open protocol and destroy protocol instance
                //---------------------------------------
                if (myProtocol.isOpen())
                    myProtocol.closeProtocol();
                // destroy protocol library instance
                myProtocol = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnReadCoils_Click(object sender, RoutedEventArgs e)
        {
            ReadCoil();
        }

        /// <summary>
        /// Follows the same order as ReadInputs but reads coil states into a bool array.
        /// Convert.ToString prints each one as True or False.
        /// </summary>
        private void ReadCoil()
        {
            OpenConnection();



            try
            {
                lblResult.Text = "";
                Boolean[] modBuff = new Boolean[Convert.ToInt16(tbNumOfRegisters.Text)];

                Poll_Result = myProtocol.readCoils(Convert.ToInt16(tbSlaveAddr.Text),
                    Convert.ToInt16(tbRefNumber.Text), modBuff, Convert.ToInt16(tbNumOfRegisters.Text));

                if (Poll_Result == 0)
                {
                    for (int i = 0; i < modBuff.Length; i++)
                    {
                        lblResult.Text += "Ref: " + (Convert.ToInt16(tbRefNumber.Text) + i) + "  Value:  " + Convert.ToString(modBuff[i]) + System.Environment.NewLine;
                    }
                }
                else
                    lblResult.Text = "Error was: " + BusProtocolErrors.getBusProtocolErrorText(Poll_Result);

                modBuff = null;
                GetCounters();


                // Close open protocol and destroy protocol instance
                //---------------------------------------
                if (myProtocol.isOpen())
                    myProtocol.closeProtocol();
                // destroy protocol library instance
                myProtocol = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            WriteCoil();
        }

        private void WriteCoil()
        {
            OpenConnection();
            try
            {
                bool modBuff;

                // Convert.ToBoolean on an int gives false only for 0. Index 0 writes false, index
                // 1 writes true, and -1 with nothing selected also writes true.
                modBuff = Convert.ToBoolean(cbCoils.SelectedIndex);

                // writeCoil takes the single bool directly, so no buffer or count is involved
                // here.
                Poll_Result = myProtocol.writeCoil(Convert.ToInt16(tbSlaveAddr.Text),
                    Convert.ToInt16(tbRefNumber.Text), modBuff);

                if (Poll_Result == 0)
                    lblResult.Text = "Completed OK";
                else
                    lblResult.Text = "Error was: " + BusProtocolErrors.getBusProtocolErrorText(Poll_Result);

                GetCounters();


                // Close open protocol and destroy protocol instance
                //---------------------------------------
                if (myProtocol.isOpen())
                    myProtocol.closeProtocol();
                // destroy protocol library instance
                myProtocol = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            ReadInputDiscretes();
        }

        /// <summary>
        /// Reads discrete inputs into a bool array, with the same buffer size, count and True/False
        /// display as ReadCoil.
        /// </summary>
        private void ReadInputDiscretes()
        {
            OpenConnection();



            try
            {
                lblResult.Text = "";
                Boolean[] modBuff = new Boolean[Convert.ToInt16(tbNumOfRegisters.Text)];

                Poll_Result = myProtocol.readInputDiscretes(Convert.ToInt16(tbSlaveAddr.Text),
                    Convert.ToInt16(tbRefNumber.Text), modBuff, Convert.ToInt16(tbNumOfRegisters.Text));

                if (Poll_Result == 0)
                {
                    for (int i = 0; i < modBuff.Length; i++)
                    {
                        lblResult.Text += "Ref: " + (Convert.ToInt16(tbRefNumber.Text) + i) + "  Value:  " + Convert.ToString(modBuff[i]) + System.Environment.NewLine;
                    }
                }
                else
                    lblResult.Text = "Error was: " + BusProtocolErrors.getBusProtocolErrorText(Poll_Result);

                modBuff = null;
                GetCounters();


                // Close open protocol and destroy protocol instance
                //---------------------------------------
                if (myProtocol.isOpen())
                    myProtocol.closeProtocol();
                // destroy protocol library instance
                myProtocol = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void tbReadInputMod10000_Click(object sender, RoutedEventArgs e)
        {
            readMultipleMod10000();
        }

        /// <summary>
        /// Reads values through the library's Mod10000 call into an int array with one entry per
        /// requested count and lists them as plain integers under their references.
        /// </summary>
        private void readMultipleMod10000()
        {
            OpenConnection();



            try
            {
                lblResult.Text = "";
                int[] modBuff = new int[Convert.ToInt16(tbNumOfRegisters.Text)];

                Poll_Result = myProtocol.readMultipleMod10000(Convert.ToInt16(tbSlaveAddr.Text),
                    Convert.ToInt16(tbRefNumber.Text), modBuff, Convert.ToInt16(tbNumOfRegisters.Text));

                if (Poll_Result == 0)
                {
                    for (int i = 0; i < modBuff.Length; i++)
                    {
                        lblResult.Text += "Ref: " + (Convert.ToInt16(tbRefNumber.Text) + i) + "  Value:  " + Convert.ToString(modBuff[i]) + System.Environment.NewLine;
                    }
                }
                else
                    lblResult.Text = "Error was: " + BusProtocolErrors.getBusProtocolErrorText(Poll_Result);

                modBuff = null;
                GetCounters();


                // Close open protocol and destroy protocol instance
                //---------------------------------------
                if (myProtocol.isOpen())
                    myProtocol.closeProtocol();
                // destroy protocol library instance
                myProtocol = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void tbwriteInputMod10000_Click(object sender, RoutedEventArgs e)
        {
            WriteMultipleMod10000();
        }

        private void WriteMultipleMod10000()
        {
            OpenConnection();
            try
            {
                int[] modBuff = new int[1];

                // Convert.ToInt32 accepts whole numbers only, so text such as 12.5 throws
                // FormatException and ends in the message box before anything is sent.
                modBuff[0] = Convert.ToInt32(tbWriteInputValue.Text);

                Poll_Result = myProtocol.writeMultipleMod10000(Convert.ToInt16(tbSlaveAddr.Text),
                    Convert.ToInt16(tbRefNumber.Text), modBuff, Convert.ToInt16(tbNumOfRegisters.Text));

                if (Poll_Result == 0)
                    lblResult.Text = "Completed OK";
                else
                    lblResult.Text = "Error was: " + BusProtocolErrors.getBusProtocolErrorText(Poll_Result);


                modBuff = null;
                GetCounters();


                // Close open protocol and destroy protocol instance
                //---------------------------------------
                if (myProtocol.isOpen())
                    myProtocol.closeProtocol();
                // destroy protocol library instance
                myProtocol = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnReadInputRegisters_Click(object sender, RoutedEventArgs e)
        {
            ReadInputRegisters();
        }

        /// <summary>
        /// Reads input registers into an int array and lists each value as an integer, using the
        /// same buffer size, count and reference numbering as ReadInputs.
        /// </summary>
        private void ReadInputRegisters()
        {
            OpenConnection();

            try
            {
                lblResult.Text = "";
                int[] modBuff = new int[Convert.ToInt16(tbNumOfRegisters.Text)];

                Poll_Result = myProtocol.readInputRegisters(Convert.ToInt16(tbSlaveAddr.Text),
                    Convert.ToInt16(tbRefNumber.Text), modBuff, Convert.ToInt16(tbNumOfRegisters.Text));

                if (Poll_Result == 0)
                {
                    for (int i = 0; i < modBuff.Length; i++)
                    {
                        lblResult.Text += "Ref: " + (Convert.ToInt16(tbRefNumber.Text) + i) + "  Value:  " + Convert.ToString(modBuff[i]) + System.Environment.NewLine;
                    }
                }
                else
                    lblResult.Text = "Error was: " + BusProtocolErrors.getBusProtocolErrorText(Poll_Result);

                modBuff = null;
                GetCounters();


                // Close open protocol and destroy protocol instance
                //---------------------------------------
                if (myProtocol.isOpen())
                    myProtocol.closeProtocol();
                // destroy protocol library instance
                myProtocol = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            WriteSingleRegister();
        }

        private void WriteSingleRegister()
        {
            OpenConnection();

            try
            {
                lblResult.Text = "";
                Int16[] modBuff = new Int16[1];

                // Convert.ToInt16 limits the value to -32768 through 32767. Text such as 40000
                // throws OverflowException before any request is sent, and the message box shows
                // it.
                modBuff[0] = Convert.ToInt16(tbWriteInputValue.Text);

                // Only modBuff[0] is passed, as one Int16 value, so the array serves only to hold
                // it.
                Poll_Result = myProtocol.writeSingleRegister(Convert.ToInt16(tbSlaveAddr.Text),
                    Convert.ToInt16(tbRefNumber.Text), modBuff[0]);

                if (Poll_Result == 0)
                    lblResult.Text = "Completed OK";
                else
                    lblResult.Text = "Error was: " + BusProtocolErrors.getBusProtocolErrorText(Poll_Result);

                modBuff = null;
                GetCounters();


                // Close open protocol and destroy protocol instance
                //---------------------------------------
                if (myProtocol.isOpen())
                    myProtocol.closeProtocol();
                // destroy protocol library instance
                myProtocol = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Toggles the settings panel and its button caption. Only Hidden is tested, so a click
        /// hides the panel from any other state, including Collapsed.
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            if(gSettings.Visibility == System.Windows.Visibility.Hidden)
            {
                gSettings.Visibility= System.Windows.Visibility.Visible;
                btnSettings.Content = "Hide Settings";
            }
            else
            {
                gSettings.Visibility = System.Windows.Visibility.Hidden;
                btnSettings.Content = "Show Settings";
            }
        }

        /// <summary>
        /// Copies the two counters from the current instance into the public fields and the two
        /// text boxes. It must run while myProtocol is still set. On null it throws, and the
        /// message box shows that instead of counters.
        /// </summary>
        private void GetCounters()
        {
            try
            {
                getTotalCounter = myProtocol.getTotalCounter();
                getSuccessCounter = myProtocol.getSuccessCounter();

                tbMTT.Text = getTotalCounter.ToString();
                tbMTS.Text = getSuccessCounter.ToString();
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
