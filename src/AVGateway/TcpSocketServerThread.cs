/*
 * Serves one TCP client for a TcpSocketServer per instance: RunThread blocks in AcceptTcpClient,
 * then starts a fresh instance on a new thread to wait for the next connection and adds that
 * instance to the server's ServerSockets list. Received bytes accumulate in a fixed buffer and are
 * handled by port type. On an AlarmViewer port, ACK and NAK bytes complete the pending XML
 * responses held by Multicom client threads; on Multicom XML ports, the buffer is parsed as a
 * TestRequest or an AlarmRequest, after AES decryption if needed. Threads on different servers
 * reach each other through AVGateway.SourceServerConnections: they lock the server while walking
 * its ServerSockets and write through SendString, which locks the target instance. When the client
 * closes, an error occurs or the server stops, the connection is closed and the instance removes
 * itself from the list.
 */
using System;
using System.Net.Sockets;
using System.Text;
using ALRILIX.AESCryptoManager;
using System.Threading;
using System.Xml;
using System.Net;

namespace nsAVGateway
{
    public class TcpSocketServerThread
    {
        /// <summary>
        /// When a chunk makes the buffer exactly full, everything in it is discarded (see the read
        /// loop).
        /// </summary>
        private const int BUFLENGTH = 20480;
        /// <summary>
        /// Holds bytes received since the last consumed message; later reads append after them, so
        /// a fragmented XML message builds up here until it can be parsed.
        /// </summary>
        private byte[] inBuffer = new Byte[BUFLENGTH];

        public TcpSocketServer SocketServer;

        /// <summary>
        /// Null while the instance is still waiting in AcceptTcpClient. Waiting instances are
        /// already in ServerSockets, which is why other threads check both tcpClient and
        /// networkStream before using an entry.
        /// </summary>
        public TcpClient tcpClient;
        public NetworkStream networkStream;
        public string sClientIP = "";

        /// <summary>
        /// Reset to 0 on accept and on every received chunk.
        /// </summary>
        public Int32 TimeoutTimer;
        public Int32 TestTelegramTimer;

        /// <summary>
        /// Count of valid bytes in inBuffer; it is the offset for the next Read, and 0 means the
        /// buffer is empty.
        /// </summary>
        private Int32 inBufferLength;
        /// <summary>
        /// Set to ISO-8859-1 once a client is connected; SendString uses it for string payloads, so
        /// string sends need it set first.
        /// </summary>
        public Encoding encoding;
        /// <summary>
        /// ACK bytes still expected from the AlarmViewer side before xmlResponseWhenAcksAreOk is
        /// sent with Status 0; it is decremented by the AlarmViewer port's thread, not by this one.
        /// </summary>
        public Int32 iExcpectedNumberOfAcks;
        /// <summary>
        /// Pending reply document for an AlarmRequest from this client. It must contain an
        /// AlarmResponse element, because the ACK/NAK branch appends a Status element to it, and it
        /// is set to null once sent.
        /// </summary>
        public XmlDocument xmlResponseWhenAcksAreOk;
        /// <summary>
        /// Recomputed for each packet from this client: it is true only when that packet had to be
        /// decrypted. The AlarmViewer thread reads it later, so it reflects this client's most
        /// recent packet at that moment.
        /// </summary>
        public bool PleaseEncryptAnswer;

        public TcpSocketServerThread(TcpSocketServer tssSocketServer)
        {
            SocketServer = tssSocketServer;
        }

        /// <summary>
        /// Sends bSendBytes when iSendBytesLength is positive, where the array must be no longer
        /// than that length (callers pass its Length); otherwise it sends SendString encoded with
        /// encoding. Locking the instance serialises writes made by this thread with writes made by
        /// AlarmViewer-port threads on its behalf. It returns false when there is no stream or the
        /// write throws; a throw also closes the connection through TCPHelper.
        /// </summary>
        public bool SendString(string SendString, byte[] bSendBytes, int iSendBytesLength)
        {

            bool bOK = false;
            byte[] bSendData;
            lock (this)
            {
                if (networkStream != null)
                {
                    try
                    {
                        if (iSendBytesLength > 0)
                        {
                            bSendData = new byte[iSendBytesLength];
                            bSendBytes.CopyTo(bSendData, 0);
                        }
                        else
                        {
                            bSendData = encoding.GetBytes(SendString);
                        }
                        // The payload is logged before the write, so data from a failed write
                        // still appears in the debug log.
                        AVGateway.SysLog.Debug(SysLogAndDebug.Direction_AVGateway2TcpClient, SocketServer.Section, sClientIP, bSendData, 0, bSendData.GetLength(0));
                        networkStream.Write(bSendData, 0, bSendData.GetLength(0));
                        bOK = true;
                    }
                    catch (Exception e)
                    {
                        TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
                        AVGateway.SysLog.SysLog(SocketServer.Section + " - kunde inte sända data: " + e.Message);
                    }
                }
            }
            return bOK;
        }

        public void RunThread()
        {
            try
            {
                // Blocks until a client connects. If this throws, networkStream is still null, so
                // the catch below ends the thread without logging the error.
                tcpClient = SocketServer.listener.AcceptTcpClient();
                // Other threads hold this same server lock while enumerating ServerSockets, so the
                // new acceptor is added without disturbing their loops.
                lock (SocketServer)
                {
                    TimeoutTimer = 0;
                    networkStream = tcpClient.GetStream();
                    TcpSocketServerThread tssNewThread = new TcpSocketServerThread(SocketServer);
                    Thread thrProcessRequestThread = new Thread(new ThreadStart(tssNewThread.RunThread));
                    thrProcessRequestThread.Start();
                    // The new waiting instance is added to the list, not this one; this one was
                    // added earlier by the instance that created it.
                    SocketServer.ServerSockets.Add(tssNewThread);
                }


                if (networkStream != null)
                {
                    encoding = Encoding.GetEncoding("iso-8859-1");
                    // Address and port of the remote end joined by a colon; it identifies the
                    // client in log lines.
                    sClientIP = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address.ToString() + ":" + ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Port.ToString();
                    Int32 n;

                    AVGateway.SysLog.SysLog(SocketServer.Section + " - klient " + sClientIP + " anslöt");

                    // AlarmViewer clients are greeted with STX, the text and ETX, sent as three
                    // separate writes.
                    if (SocketServer.PortType == AVGateway.PortType_AlarmViewer)
                    {
                        // Skicka STX Text ETX
                        SendString("" + (Char)TCPHelper.ASCII_STX, null, 0);
                        SendString("AVGATEWAY", null, 0);
                        SendString("" + (Char)TCPHelper.ASCII_ETX, null, 0);
                    }

                    while (SocketServer.ThreadsShouldRun)
                    {
                        // Read fills only the free space after inBufferLength, so a message
                        // arriving as 350 bytes and then 150 bytes leaves inBufferLength at 500
                        // and is parsed as a whole. A return of 0 means the peer closed, which
                        // ends the loop.
                        if ((n = networkStream.Read(inBuffer, inBufferLength, BUFLENGTH - inBufferLength)) > 0)
                        {
                            AVGateway.SysLog.Debug(SysLogAndDebug.Direction_TcpClient2AVGateway, SocketServer.Section, sClientIP, inBuffer, inBufferLength, n);
                            TimeoutTimer = 0;
                            inBufferLength = inBufferLength + n;
                            // Equality is the only possible overflow case because Read never
                            // returns more than the free space; any partly received message is
                            // then lost.
                            if (inBufferLength == BUFLENGTH)
                            {
                                AVGateway.SysLog.SysLog(SocketServer.Section + " - för många tecken per paket");
                                inBufferLength = 0;
                            }
                            switch (SocketServer.PortType)
                            {
                                case AVGateway.PortType_AlarmViewer: // AlarmViewer Port
                                    // Kolla i alla Multicom XML-servrar om något svar väntar på ACK/NACK
                                    foreach (TcpSocketServer tssServer in AVGateway.SourceServerConnections)
                                    {
                                        if (tssServer.PortType == AVGateway.PortType_Multicom_XML || tssServer.PortType == AVGateway.PortType_Multicom_XML_Encrypted)
                                        {
                                            lock (tssServer)
                                            {
                                                foreach (TcpSocketServerThread tssThread in tssServer.ServerSockets)
                                                {
                                                    if (tssThread.tcpClient != null && tssThread.networkStream != null)
                                                    {
                                                        // Every byte is checked against every Multicom
                                                        // client with a pending response, so a single ACK
                                                        // byte counts toward all of them at once.
                                                        for (Int32 i = 0; i < inBufferLength; i++)
                                                        {
                                                            // Checked inside the byte loop, so once this
                                                            // thread's response has been sent, later bytes in
                                                            // the same chunk are ignored for it.
                                                            if (tssThread.xmlResponseWhenAcksAreOk != null)
                                                            {
                                                                byte[] bSendXML = null;
                                                                // NAK sends Status 5 at once, whatever the ACK count
                                                                // still is.
                                                                if (inBuffer[i] == 0x15)
                                                                {
                                                                    // NACK, gör svar med Status = 5 och gör ett failed remark
                                                                    tssThread.xmlResponseWhenAcksAreOk.SelectSingleNode("AlarmResponse").AppendChild(TCPHelper.CreateResponseElement(tssThread.xmlResponseWhenAcksAreOk, "Status", "5"));
                                                                    bSendXML = TCPHelper.GetXMLPacketBytes(tssThread.xmlResponseWhenAcksAreOk);
                                                                    tssThread.xmlResponseWhenAcksAreOk = null;
                                                                }
                                                                if (inBuffer[i] == 0x06)
                                                                {
                                                                    // ACK, kolla hur många som ska acks, om rätt antal gör svar med Status=0 och gör ett success remark
                                                                    tssThread.iExcpectedNumberOfAcks--;
                                                                    // Example: with a count of 2, the chunk ACK ACK
                                                                    // takes it to 1 and then 0, and the Status 0
                                                                    // response goes out on the second byte. A count
                                                                    // already at 0 sends on the first ACK.
                                                                    if (tssThread.iExcpectedNumberOfAcks <= 0)
                                                                    {
                                                                        tssThread.xmlResponseWhenAcksAreOk.SelectSingleNode("AlarmResponse").AppendChild(TCPHelper.CreateResponseElement(tssThread.xmlResponseWhenAcksAreOk, "Status", "0"));
                                                                        bSendXML = TCPHelper.GetXMLPacketBytes(tssThread.xmlResponseWhenAcksAreOk);
                                                                        tssThread.xmlResponseWhenAcksAreOk = null;
                                                                    }
                                                                }
                                                                if (bSendXML != null)
                                                                {
                                                                    AVGateway.SysLog.SysLog(SocketServer.Section + " - AlarmRequest svar skickades till " + tssThread.sClientIP + "(" + Encoding.UTF8.GetString(bSendXML) + ")");
                                                                    // Uses the target client's flag and its server's AES
                                                                    // manager; if encryption throws, the unencrypted
                                                                    // bytes are sent.
                                                                    if (tssThread.PleaseEncryptAnswer == true)
                                                                    {
                                                                        // Försök kryptera med bSendXML och skicka istället i SendString
                                                                        try
                                                                        {
                                                                            bSendXML = tssThread.SocketServer.AESCryptoManager.AESEncrypt(bSendXML, bSendXML.Length);
                                                                        }
                                                                        catch (Exception eEncrypt)
                                                                        {
                                                                            AVGateway.SysLog.SysLog("Could not encrypt message to " + sClientIP);
                                                                            // Gör ingenting
                                                                        }
                                                                    }
                                                                    tssThread.SendString("", bSendXML, bSendXML.Length);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // AlarmViewer input is fully consumed after one pass,
                                    // including bytes that matched nothing.
                                    inBufferLength = 0;
                                    break;
                                case AVGateway.PortType_Multicom_XML:       // Multicom XML
                                case AVGateway.PortType_Multicom_XML_Encrypted:       // Multicom XML
                                    // Varje paket är XML i ren Latin1/UTF8, typisk storlek kanske 350-500 tecken
                                    // Vi måste hantera om det är fragment (vi laddar inte XMLT och vi får en exception, sluta dekoda och invänta mer data)
                                    // Och vi måste hantera om XML-filen innehåller fel som felaktigt "--" eller att det kommer in "\n" i XML-headern
                                    String sReceived;

                                    // Ta bort ett ev BOM (Byte Order Mark)?
                                    if (inBufferLength > 2 && inBuffer[0] == 0xef && inBuffer[1] == 0xbb && inBuffer[2] == 0xbf)
                                    {
                                        // Skips the 3-byte UTF-8 byte order mark so that it does
                                        // not end up in front of the XML declaration.
                                        sReceived = Encoding.UTF8.GetString(inBuffer, 3, inBufferLength - 3);
                                    }
                                    else
                                    {
                                        sReceived = Encoding.UTF8.GetString(inBuffer, 0, inBufferLength);
                                    }

                                    // Reset for every packet, so only a packet that was decrypted
                                    // gets an encrypted reply.
                                    PleaseEncryptAnswer = false;

                                    // Decryption is tried only on an encrypted port and only when
                                    // no closing request tag appears in the plain text, so
                                    // unencrypted requests are still accepted there.
                                    if (sReceived.IndexOf("</AlarmRequest>", StringComparison.OrdinalIgnoreCase) == -1 && sReceived.IndexOf("</TestRequest>", StringComparison.OrdinalIgnoreCase) == -1 && SocketServer.PortType == AVGateway.PortType_Multicom_XML_Encrypted)
                                    {
                                        // Hittar inte XML-taggen för AlarmRequest, prova med dekryptering om mottagaren är krypteringsaktivt
                                        try
                                        {
                                            // Created on the first encrypted packet from the
                                            // server's password and kept on the server; the
                                            // AlarmViewer branch later uses the same object to
                                            // encrypt replies.
                                            if (SocketServer.AESCryptoManager == null)
                                            {
                                                SocketServer.AESCryptoManager = new AESCrypto(SocketServer.AESPassword);
                                            }
                                            // Decrypts the whole buffer as received; the byte
                                            // order mark check above does not apply to this path.
                                            sReceived = SocketServer.AESCryptoManager.AESDecrypt(inBuffer, inBufferLength);
                                            PleaseEncryptAnswer = true;
                                        }
                                        catch (Exception eDecrypt)
                                        {
                                            // The empty result skips parsing, and inBufferLength
                                            // is left alone, so the next chunk is appended and
                                            // decryption is tried again.
                                            AVGateway.SysLog.SysLog("Could not decrypt message from " + sClientIP + " (fragmented?), will try again next package");
                                            // Gör ingenting
                                            sReceived = "";
                                        }
                                    }

                                    if (sReceived.Length > 0)
                                    {
                                        // Removes line breaks, tabs and form feeds everywhere,
                                        // including inside element text, before parsing.
                                        sReceived = sReceived.Replace("\n", "");
                                        sReceived = sReceived.Replace("\r", "");
                                        sReceived = sReceived.Replace("\t", "");
                                        sReceived = sReceived.Replace("\x0c", "");

                                        XmlDocument xmlRequestDoc = new XmlDocument();
                                        byte[] bSendXML = null;

                                        try
                                        {
                                            // Throws on incomplete or malformed XML, which is
                                            // handled by the catch below.
                                            xmlRequestDoc.LoadXml(sReceived);

                                            // Check for TestRequest
                                            XmlNode xmlTestRequest = xmlRequestDoc.SelectSingleNode("TestRequest");
                                            if (xmlTestRequest != null)
                                            {
                                                AVGateway.SysLog.SysLog(SocketServer.Section + " - TestRequest från " + sClientIP);

                                                // Skicka ett standardsvar tillbaka om vi är anslutna mot AlarmViewer
                                                Boolean bAVServerIsConnected = false;
                                                XmlDocument xmlTestResponse = TCPHelper.CreateResponseDoc(xmlTestRequest, "TestResponse");

                                                // Kolla om anslutningen mot AlarmViewer finns och är tänd, isf sätt Statuscode till 0 annars 5
                                                foreach (TcpSocketServer tssServer in AVGateway.SourceServerConnections)
                                                {
                                                    if (tssServer.PortType == AVGateway.PortType_AlarmViewer)
                                                    {
                                                        lock (tssServer)
                                                        {
                                                            foreach (TcpSocketServerThread tssThread in tssServer.ServerSockets)
                                                            {
                                                                if (tssThread.tcpClient != null && tssThread.networkStream != null)
                                                                {
                                                                    // Ok, mottagaren finns ansluten till denna mottagaren, kör på den...
                                                                    bAVServerIsConnected = true;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                xmlTestResponse.SelectSingleNode("TestResponse").AppendChild(TCPHelper.CreateResponseElement(xmlTestResponse, "Status", (bAVServerIsConnected == true ? "0" : "5")));
                                                // Gör om xmlTestResponse till Byteges och skicka tillbaka med SendString
                                                bSendXML = TCPHelper.GetXMLPacketBytes(xmlTestResponse);

                                                // TestRequest lyckades med svar till klienten
                                                if (SocketServer.TestRequestFailed == true)
                                                {
                                                    AVGateway.SysLog.SysLog(SocketServer.Section + " - klient " + sClientIP + " sände återigen TestRequest inom inställt intervall");
                                                    SocketServer.SendEventToAlarmViewer(SocketServer.TestRequestOkCode, null, null, '0');
                                                    SocketServer.TestRequestFailed = false;
                                                }
                                                SocketServer.TestRequestTimeoutTimer = 0;
                                            }

                                            // Check for AlarmRequest
                                            XmlNode xmlAlarmRequest = xmlRequestDoc.SelectSingleNode("AlarmRequest");
                                            // A document has only one root, so at most one of the
                                            // TestRequest and AlarmRequest branches runs.
                                            if (xmlAlarmRequest != null)
                                            {
                                                // No reply is sent here; passing this instance lets
                                                // the ACK/NAK branch later send this thread's
                                                // xmlResponseWhenAcksAreOk back to the client.
                                                AVGateway.SysLog.SysLog(SocketServer.Section + " - AlarmRequest från " + sClientIP + "(" + sReceived + ")");
                                                // Returnera svaret via SendString senare...
                                                SocketServer.SendEventToAlarmViewer(sReceived, xmlAlarmRequest, this, 'n');
                                            }

                                            // Only the TestRequest branch sets bSendXML, so alarm
                                            // requests send nothing at this point.
                                            if (bSendXML != null)
                                            {
                                                // The reply is encrypted when the request was; if
                                                // encryption throws, the unencrypted bytes are sent.
                                                if (PleaseEncryptAnswer == true)
                                                {
                                                    // Försök kryptera med bSendXML och skicka istället i SendString
                                                    try
                                                    {
                                                        bSendXML = SocketServer.AESCryptoManager.AESEncrypt(bSendXML, bSendXML.Length);
                                                    }
                                                    catch (Exception eEncrypt)
                                                    {
                                                        AVGateway.SysLog.SysLog("Could not encrypt message to " + sClientIP);
                                                        // Gör ingenting
                                                    }
                                                }
                                                SendString("", bSendXML, bSendXML.Length);
                                            }
                                            // The buffer is cleared after any successful parse,
                                            // even if the root was neither request type.
                                            inBufferLength = 0;
                                        }
                                        catch (Exception e)
                                        {
                                            AVGateway.SysLog.SysLog("Could not decode XML message from " + sClientIP + " (fragmented?), will try again when we get more data");
                                            // Ignorera fel, försök nästa runda när vi fått mer data
                                            // Ett komplett meddelande som ändå inte går att avkoda kastas, annars fastnar alla följande i bufferten
                                            if (sReceived.IndexOf("</AlarmRequest>", StringComparison.OrdinalIgnoreCase) != -1 || sReceived.IndexOf("</TestRequest>", StringComparison.OrdinalIgnoreCase) != -1)
                                            {
                                                inBufferLength = 0;
                                            }
                                        }
                                    }
                                    break;
                                case AVGateway.PortType_None:     // None
                                    break;
                            }
                        }
                        else
                        {
                            break;
                        }
                        // Read blocks until data or close, so a stop request is noticed only after
                        // the next chunk or a disconnect.
                        if (SocketServer.ThreadsShouldRun == false)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged only once a stream exists, so failures during accept end the
                // thread silently.
                if (networkStream != null)
                {
                    AVGateway.SysLog.SysLog(SocketServer.Section + " - klient " + sClientIP + " fel uppstod: " + e.Message);
                }
            }
            AVGateway.SysLog.SysLog(SocketServer.Section + " - klient " + sClientIP + " stängdes");
            // Cleanup runs on every exit path, including a normal disconnect and a stop request.
            TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);

            if (tcpClient != null) { tcpClient.Close(); }
            // Removal takes the same server lock that was held when the instance was added and
            // that is held during enumeration.
            lock (SocketServer)
            {
                SocketServer.ServerSockets.Remove(this);
            }
        }
    }
}
