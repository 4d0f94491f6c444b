/*
 * Runs one configured TCP listening port: the constructor loads the port's settings from its INI
 * section, starts the listener and hands it to a TcpSocketServerThread kept in ServerSockets.
 * CyclicCleanup, called repeatedly with elapsed milliseconds, drives all timers: the test-request
 * watchdog of Multicom XML ports, per-connection idle timeouts and the test telegram on
 * AlarmViewer ports. SendEventToAlarmViewer frames a text into checksummed blocks and sends them
 * to every connected client of every AlarmViewer server in AVGateway.SourceServerConnections.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Collections;
using System.Text;
using System.Xml;
using ALRILIX.AESCryptoManager;

namespace nsAVGateway
{
    public class TcpSocketServer
    {
        public int PortType;
        // PortSettings loaded from AVGateway.ini
        public string Section;
        public int ListenPort;
        public int TimeOut;
        public string AcceptedIp;
        public string AESPassword;
        public int TestTelegramInterval;
        // LarmUpptg varibles
        public int TestRequestTimeout;
        public string TestRequestFailCode;
        public string TestRequestOkCode;
        public int TestRequestTimeoutTimer;
        public bool TestRequestFailed;

        public AESCrypto AESCryptoManager = null;
        public string DefaultEncoding;

        public System.Net.Sockets.TcpListener listener;

        // Array med TcpSocketServerThread
        public ArrayList ServerSockets = new ArrayList();
        public bool ThreadsShouldRun = true;
        public string sIniFile = nsAVGateway.PrivateProfile.IniFileFullname();
        public TcpSocketServer(int iPortType, string sSection)
        {
            PortType=iPortType;
            Section = sSection;
            // Load settings from AVGateway.ini
            ListenPort = PrivateProfile.GetIniFileInt(sIniFile, sSection, "ListenPort", 0);
            TimeOut = PrivateProfile.GetIniFileInt(sIniFile, sSection, "TimeOut", 0);
            AcceptedIp = PrivateProfile.GetIniFileString(sIniFile, sSection, "AcceptedIp", "");
            AESPassword = PrivateProfile.GetIniFileString(sIniFile, sSection, "AESPassword", "");
            TestTelegramInterval = PrivateProfile.GetIniFileInt(sIniFile, sSection, "TestTelegramInterval", 0);
            TestRequestTimeout = PrivateProfile.GetIniFileInt(sIniFile, sSection, "TestRequestTimeout", 0);
            TestRequestFailCode = PrivateProfile.GetIniFileString(sIniFile, sSection, "TestRequestFailCode","");            
            TestRequestOkCode = PrivateProfile.GetIniFileString(sIniFile, sSection, "TestRequestOkCode","");             
            // Är porten disablad med attributet ListenPort=-1 så startas ingen socket
            if (ListenPort <= 0 || ListenPort >= 65536)
            { // Porten är erkänd som disablad - starta ingen socket
                // A port outside 1 to 65535, including the 0 returned for a missing key, only logs
                // and returns, leaving listener null and ServerSockets empty; Shutdown then skips
                // the listener and its wait loop ends at once.
                AVGateway.SysLog.SysLog(Section + " - är disablad, felaktigt portnummer " + ListenPort.ToString());
                return;
            }
			// Starta en TCP/IP-lyssnar-socket (lyssnar på angiven, av klienterna kontaktad port)
            try
            {
                // Listens on all local addresses; a SocketException here or on Start, such as a
                // port already in use, is logged and no thread is started.
                listener = new TcpListener(System.Net.IPAddress.Any, ListenPort);
                listener.Start();
				// Starta lyssnartråden in-/utgående koppling till systemet i fråga
				lock (this) // Skydd för samtidig åtkomst i flertrådad applikration
				{
                    // The thread object receives this server and is added to ServerSockets under
                    // the lock, so CyclicCleanup, Shutdown and SendEventToAlarmViewer, which
                    // iterate the list under the same lock, see it.
                    TcpSocketServerThread tcpSocketServerThreadVar = new TcpSocketServerThread(this);
					Thread thrListen = new Thread(new ThreadStart(tcpSocketServerThreadVar.RunThread));
					thrListen.Start();
					// Lägg till lyssnartråden i listan så den kan avslutas respektivt anslutas till framöver
					ServerSockets.Add(tcpSocketServerThreadVar);
				}
				AVGateway.SysLog.SysLog(Section + " - väntar på anslutning på port " + ListenPort.ToString());
            }
            catch (SocketException ex)
            {
                AVGateway.SysLog.SysLog(Section + " - kunde inte skapa socket server thread: " + ex.Message);
                return;
            }

        }
        public void Shutdown()
        {
            bool bRemainingThreads = true;
            ThreadsShouldRun = false;
            // Först, stäng ner om den lyssnande tcp-servern  - hindrar inkommande anslutningar 
            lock (this) // Skydd för samtidig åtkomst i flertrådad applikration
            {
                // Stopping the listener first keeps new connections from being accepted while the
                // existing ones are closed.
                if (listener != null)
                    listener.Stop();
                // Sedan TcpSocketServerThreads' anslutningar och trådar
                foreach (TcpSocketServerThread tcpSocketServerThread in ServerSockets)
                {
                    TCPHelper.CloseAndDeleteStreamAndSocket(ref tcpSocketServerThread.networkStream, ref tcpSocketServerThread.tcpClient);
                    if (tcpSocketServerThread.tcpClient != null)
                        tcpSocketServerThread.tcpClient.Close();
                }
            }
            // Polls every 10 ms until ServerSockets is empty; nothing in this method removes
            // entries, so it returns only once other code has emptied the list, and the lock is
            // released between checks so that code can take it.
            while (bRemainingThreads)
            {
                lock (this) // Skydd för samtidig åtkomst i flertrådad applikration
                {
                    bRemainingThreads = ServerSockets.Count > 0;
                }
                Thread.Sleep(10);
            }
        }
        public void CyclicCleanup(int iElapsedMillisecs)
        {
            // Lock för att förhindra samtidig åtkomst, varje nyanländ klient tilldelas en egen tråd
			lock (this)
			{
				if (PortType == AVGateway.PortType_Multicom_XML || PortType == AVGateway.PortType_Multicom_XML_Encrypted)
				{ // Kontrollerar larmuppringningens länk
					// Har TestRequest kommit kontrollintervallet?
					if (TestRequestTimeout > 0)
					{
						// With TestRequestTimeout 60000 and calls every 1000 ms, the fail code
						// goes out on the 60th call after the timer was last cleared, then the
						// timer restarts at 0; TestRequestFailed keeps later expiries from sending
						// it again.
						TestRequestTimeoutTimer += iElapsedMillisecs;
						if (TestRequestTimeoutTimer >= TestRequestTimeout)
						{
							if (!TestRequestFailed)
							{ // TestRequestFailed, rapportera till larmcentralen
								AVGateway.SysLog.SysLog(Section + " har inte sänt TestRequest inom inställt intervall");
								SendEventToAlarmViewer(TestRequestFailCode, null, null, '0');
								TestRequestFailed = true;
							}
							TestRequestTimeoutTimer = 0;
						}
					}
				}
                foreach (TcpSocketServerThread tcpSocketServerThread in ServerSockets)
                {
                    if (tcpSocketServerThread.tcpClient != null && tcpSocketServerThread.networkStream != null)
                    {
                        if (TimeOut > 0)
                        {
                            // In this loop the per-connection timers advance only while the
                            // connection has both a client and a stream.
                            tcpSocketServerThread.TimeoutTimer += iElapsedMillisecs;
                            if (tcpSocketServerThread.TimeoutTimer >= TimeOut)
                            {
                                AVGateway.SysLog.SysLog(Section + " - klient " + tcpSocketServerThread.sClientIP + " stänger anslutning (timeout)");
                                // Closes the stream and socket of a connection once its
                                // TimeoutTimer reaches TimeOut; a TimeOut of 0 or less disables
                                // this check.
                                TCPHelper.CloseAndDeleteStreamAndSocket(ref tcpSocketServerThread.networkStream, ref tcpSocketServerThread.tcpClient);
                            }
                        }
                        if (PortType == AVGateway.PortType_AlarmViewer && TestTelegramInterval > 0)
                        {
                            tcpSocketServerThread.TestTelegramTimer += iElapsedMillisecs;
                            if (tcpSocketServerThread.TestTelegramTimer >= TestTelegramInterval)
                            {
                                // Sends a one-character test telegram each TestTelegramInterval;
                                // SendEventToAlarmViewer clears this timer after each event, so
                                // the telegram goes out on a link that has been idle that long.
                                tcpSocketServerThread.SendString("\x07", null, 0);
                                tcpSocketServerThread.TestTelegramTimer = 0;
                            }
                        }
                    }
                }
            }
        }
        public void SendEventToAlarmViewer(string sPlainText, System.Xml.XmlNode AlarmRequest, TcpSocketServerThread SendingTcpSocketServerThread, char cProtocolType)
        {
            // Sends to every AlarmViewer server in the gateway's list, not just this one, locking
            // each while its connections are used; connections without a client or stream are
            // skipped.
            foreach (TcpSocketServer tcpSocketServer in AVGateway.SourceServerConnections)
                if (tcpSocketServer.PortType == AVGateway.PortType_AlarmViewer)
                {
                    lock (tcpSocketServer)
                    {
                        foreach (TcpSocketServerThread tcpSocketServerThread in tcpSocketServer.ServerSockets)
                        {
                            if (tcpSocketServerThread.tcpClient != null && tcpSocketServerThread.networkStream != null)
                            {
                                // Det första paketet får flaggan "Behandlas av väktare"=1
                                bool bFirstBlock = true;
                                string sBlockText = sPlainText;
                                // The sender's acknowledgement count and pending response are
                                // reset for each receiving connection and then raised once per
                                // block, so after the call they reflect the blocks sent to the
                                // last connection.
                                if (SendingTcpSocketServerThread != null) SendingTcpSocketServerThread.iExcpectedNumberOfAcks = 0;
                                if (SendingTcpSocketServerThread != null) SendingTcpSocketServerThread.xmlResponseWhenAcksAreOk = null;
                                while (sBlockText.Length > 0)
                                {
                                    // The AlarmResponse document is built from the request once
                                    // per connection, on the first block, and stored on the
                                    // sending thread.
                                    if (SendingTcpSocketServerThread != null && SendingTcpSocketServerThread.xmlResponseWhenAcksAreOk == null && AlarmRequest != null)
                                        // Det svar som sänds när alla Ack kommit från Larmcentralen
                                        SendingTcpSocketServerThread.xmlResponseWhenAcksAreOk = TCPHelper.CreateResponseDoc(AlarmRequest, "AlarmResponse");
                                    // Splits the text into blocks of at most 213 characters; 500
                                    // characters give 213, 213 and 74. An empty text sends no
                                    // block but is still logged as sent.
                                    string sDataBlock = sBlockText.Substring(0, sBlockText.Length < 213 ? sBlockText.Length : 213);
                                    sBlockText = sBlockText.Substring(sDataBlock.Length);

                                    // 14 header bytes, the data, two checksum bytes and ETX, so a
                                    // full block of 213 characters gives a 230-byte frame.
                                    byte[] bBuffer = new byte[14 + sDataBlock.Length + 2 + 1];
                                    bBuffer[0] = TCPHelper.ASCII_STX;
                                    bBuffer[1] = TCPHelper.ASCII_SP;
                                    bBuffer[2] = TCPHelper.ASCII_SP;
                                    // Holds the data length plus 15, two less than the frame
                                    // length; 74 characters give 89, and a full block gives 228,
                                    // so Convert.ToByte does not overflow.
                                    bBuffer[3] = System.Convert.ToByte(sDataBlock.Length + 14 + 1);
                                    bBuffer[4] = System.Convert.ToByte('P');
                                    // Bytes 5 to 9 hold year minus 2000, month, day, hour and
                                    // minute as binary values, not ASCII digits; a value that does
                                    // not parse leaves the byte 0.
                                    byte.TryParse((System.DateTime.Now.Year - 2000).ToString(), out bBuffer[5]);
                                    byte.TryParse(System.DateTime.Now.Month.ToString(), out bBuffer[6]);
                                    byte.TryParse(System.DateTime.Now.Day.ToString(), out bBuffer[7]);
                                    byte.TryParse(System.DateTime.Now.Hour.ToString(), out bBuffer[8]);
                                    byte.TryParse(System.DateTime.Now.Minute.ToString(), out bBuffer[9]);
                                    bBuffer[10] = System.Convert.ToByte('1');
                                    bBuffer[11] = System.Convert.ToByte(cProtocolType);
    

                                    // "110000" in base 2 is 48 and "010000" is 16: the first block
                                    // of a multi-block text gets 48, later blocks with more to
                                    // follow get 16, and the last or only block gets 0.
                                    if (bFirstBlock)
                                    { // Flagga att databeskrivningsworddata överförs och OCH felbyte överföragken.
                                        if (sBlockText.Length > 0)
                                            bBuffer[12] = System.Convert.ToByte("110000", 2);
                                        else
                                            bBuffer[12] = System.Convert.ToByte("0", 2);
                                        bFirstBlock = false;
                                    }
                                    else
                                    {
                                        // Alla andra paket, skicka endast flagan "Databeskrivningsworddata överförs" så länge det finns mer data i text/xml-strängen
                                        if (sBlockText.Length > 0)
                                            bBuffer[12] = System.Convert.ToByte("010000", 2);
                                        else
                                            bBuffer[12] = System.Convert.ToByte("0", 2);
                                    }
                                    bBuffer[13] = System.Convert.ToByte("0", 2); // Konstant bit = 0 => 0000 i första positionen paket 1 och n
                                    // ASCII encoding gives one byte per character, replacing
                                    // non-ASCII ones, so the copied length matches the length
                                    // written in the header.
                                    byte[] bBufferFromString = System.Text.Encoding.ASCII.GetBytes(sDataBlock);
                                    System.Buffer.BlockCopy(bBufferFromString, 0, bBuffer, 14, bBufferFromString.GetLength(0));

                                    // Kontrollsumma
                                    // Från och med vakt-funktion längden "SS" och slutar sista tecknet i datafältet (klusivt).
                                    int iChecksum = 0;
                                    // Sums bytes 1 through length minus 4, leaving out STX, the
                                    // two checksum bytes and ETX; 226 bytes of at most 255 total
                                    // 57630, below 65536, so the high and low bytes hold the whole
                                    // sum.
                                    for (int i = 1; i < bBuffer.GetLength(0) - 2 - 1; i++)
                                        iChecksum = iChecksum + bBuffer[i];
                                    // Lägg till kontrollsumman i meddelandet
                                    bBuffer[bBuffer.GetLength(0) - 3] = System.Convert.ToByte((iChecksum & 0xFF00) >> 8);
                                    bBuffer[bBuffer.GetLength(0) - 2] = System.Convert.ToByte((iChecksum & 0x00FF));
                                    bBuffer[bBuffer.GetLength(0) - 1] = TCPHelper.ASCII_ETX; // ETX

                                    if (SendingTcpSocketServerThread != null) SendingTcpSocketServerThread.iExcpectedNumberOfAcks++;
                                    tcpSocketServerThread.SendString("", bBuffer, bBuffer.GetLength(0));
                                }
                                AVGateway.SysLog.SysLog(Section + " - AlarmRequest skickades till " + tcpSocketServerThread.sClientIP);
                                tcpSocketServerThread.TestTelegramTimer = 0;
                            }
                        }
                    }
                }
        }

    }
}
