/*
 * Exercises the gateway's ports end to end over loopback TCP. The test connects to a port of type
 * 1 as the AlarmViewer, and to ports of type 100 and 101 as the Multicom sender, the latter using
 * AES. Helpers build the XML requests, read responses as plain text or by trial decryption, and
 * parse the framed blocks sent to the AlarmViewer, checking header bytes and checksum. The tests
 * cover the greeting and periodic BEL bytes, TestResponse status with and without an AlarmViewer,
 * and alarms split into acknowledged blocks. They also cover encrypted traffic, link supervision
 * codes, the idle timeout and misconfigured port sections.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using ALRILIX.AESCryptoManager;
using Xunit;

namespace nsAVGateway.Tests
{
    public class PortTests
    {
        /// <summary>
        /// Every TestResponse these tests check must echo Ref 17.
        /// </summary>
        private const string TestRequest = "<TestRequest><Ref>17</Ref><Sender>MC</Sender><Receiver>AVG</Receiver><TransmCode>TC</TransmCode><TransmType>TT</TransmType></TestRequest>";

        private static string AlarmRequest(string sText)
        {
            // Alarm responses must echo Ref 42. The length of sText decides how many frames reach
            // the AlarmViewer: 320 characters give three, a short word gives one.
            return "<AlarmRequest><Ref>42</Ref><Sender>MC</Sender><Receiver>AVG</Receiver><TransmCode>TC</TransmCode><TransmType>TT</TransmType><Text>" + sText + "</Text></AlarmRequest>";
        }

        private static XmlDocument ReceiveXml(TcpClient tcpClient, string sRoot)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Reads only up to the closing root tag, which leaves the stream at the start of the
            // next message.
            xmlDoc.LoadXml(Gateway.ReceiveUntil(tcpClient, "</" + sRoot + ">"));
            return xmlDoc;
        }

        // Tar emot tills det mottagna går att dekryptera till XML
        private static XmlDocument ReceiveEncryptedXml(TcpClient tcpClient, AESCrypto aesCrypto)
        {
            List<byte> lReceived = new List<byte>();
            while (true)
            {
                // An exception from decrypting or parsing an incomplete prefix is swallowed, and
                // one more byte is read. The loop ends only on a successful parse, or when Receive
                // fails on the 5 s timeout or a closed connection.
                lReceived.AddRange(Gateway.Receive(tcpClient, 1));
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(aesCrypto.AESDecrypt(lReceived.ToArray(), lReceived.Count));
                    return xmlDoc;
                }
                catch { }
            }
        }

        private static void SendEncrypted(TcpClient tcpClient, AESCrypto aesCrypto, string sText)
        {
            byte[] bText = Encoding.UTF8.GetBytes(sText);
            // The byte count passed with the buffer is the full length of the UTF-8 text.
            byte[] bEncrypted = aesCrypto.AESEncrypt(bText, bText.Length);
            tcpClient.GetStream().Write(bEncrypted, 0, bEncrypted.Length);
        }

        private static void AssertResponse(XmlDocument xmlResponse, string sRoot, string sRef, string sStatus)
        {
            // Ref must be echoed, and Sender and Receiver must be the request's pair swapped (AVG
            // to MC). TransmTime must have the shape "yyyy-MM-dd HH:mm:ss", and Status carries the
            // outcome under test.
            Assert.Equal(sRef, xmlResponse.SelectSingleNode(sRoot + "/Ref").InnerText);
            Assert.Equal("AVG", xmlResponse.SelectSingleNode(sRoot + "/Sender").InnerText);
            Assert.Equal("MC", xmlResponse.SelectSingleNode(sRoot + "/Receiver").InnerText);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", xmlResponse.SelectSingleNode(sRoot + "/TransmTime").InnerText);
            Assert.Equal(sStatus, xmlResponse.SelectSingleNode(sRoot + "/Status").InnerText);
        }

        // Ansluter som AlarmViewer och kontrollerar hälsningen STX "AVGATEWAY" ETX
        private static TcpClient ConnectAlarmViewer(int iPort)
        {
            TcpClient tcpAlarmViewer = Gateway.Connect(iPort);
            // The literal is split because \x takes up to four hex digits, so "\x02AVG" would read
            // 02A as one character. The greeting is 11 bytes: STX, nine letters, ETX.
            Assert.Equal("\x02" + "AVGATEWAY\x03", Encoding.ASCII.GetString(Gateway.Receive(tcpAlarmViewer, 11)));
            return tcpAlarmViewer;
        }

        // Tar emot en ram som SendEventToAlarmViewer bygger den, kontrollerar den och returnerar flaggor och data
        private static string ReceiveFrame(TcpClient tcpAlarmViewer, char cProtocolType, out byte bFlags)
        {
            // Byte 3 of the four-byte head holds the frame length minus 2, so bHead[3] - 2 more
            // bytes complete the frame. For example, 10 data bytes give a 27-byte frame with
            // bHead[3] = 25.
            byte[] bHead = Gateway.Receive(tcpAlarmViewer, 4);
            byte[] bFrame = bHead.Concat(Gateway.Receive(tcpAlarmViewer, bHead[3] - 2)).ToArray();
            // The checksum sums every byte after STX, up to but not including the two checksum
            // bytes and ETX. Only its low 16 bits are compared, high byte first.
            int iChecksum = bFrame.Skip(1).Take(bFrame.Length - 4).Sum(b => b);
            Assert.Equal(new byte[] { 0x02, 0x20, 0x20 }, bFrame.Take(3));
            Assert.Equal((byte)'P', bFrame[4]);
            Assert.Equal((byte)cProtocolType, bFrame[11]);
            Assert.Equal(new byte[] { (byte)(iChecksum >> 8), (byte)iChecksum, 0x03 }, bFrame.Skip(bFrame.Length - 3));
            bFlags = bFrame[12];
            // Data starts at index 14 and stops before the last three bytes. Bytes 5 to 10 and
            // byte 13 are not checked.
            return Encoding.ASCII.GetString(bFrame, 14, bFrame.Length - 17);
        }

        [Fact]
        public void AlarmViewerPort_GreetsAndSendsBelEachTestTelegramInterval()
        {
            using (Gateway gateway = new Gateway("[Port/AV]\nPortType=1\nListenPort=47201\nTestTelegramInterval=300\n"))
            {
                gateway.Start();
                using (TcpClient tcpAlarmViewer = ConnectAlarmViewer(47201))
                {
                    // With TestTelegramInterval=300, two BEL bytes (0x07) must follow the
                    // greeting. Each Receive waits up to the 5 s timeout.
                    Assert.Equal(new byte[] { 0x07, 0x07 }, Gateway.Receive(tcpAlarmViewer, 2));
                }
            }
        }

        [Fact]
        public void MulticomPort_AnswersTestRequestWithStatus5WithoutAndStatus0WithAlarmViewer_AlsoInTwoPieces_AndAfterTwoInOneRead()
        {
            using (Gateway gateway = new Gateway("[Port/AV]\nPortType=1\nListenPort=47211\n[Port/MC]\nPortType=100\nListenPort=47212\n"))
            {
                gateway.Start();
                using (TcpClient tcpMulticom = Gateway.Connect(47212))
                {
                    Gateway.Send(tcpMulticom, TestRequest);
                    // No AlarmViewer is connected yet, so the answer must carry status 5.
                    AssertResponse(ReceiveXml(tcpMulticom, "TestResponse"), "TestResponse", "17", "5");

                    using (TcpClient tcpAlarmViewer = ConnectAlarmViewer(47211))
                    {
                        // The 300 ms pause makes the two halves arrive in separate reads, so the
                        // gateway has to join them before it can answer.
                        Gateway.Send(tcpMulticom, TestRequest.Substring(0, 50));
                        Thread.Sleep(300);
                        Gateway.Send(tcpMulticom, TestRequest.Substring(50));
                        AssertResponse(ReceiveXml(tcpMulticom, "TestResponse"), "TestResponse", "17", "0");

                        // Två meddelanden i samma läsning går inte att avkoda; de kastas och nästa besvaras
                        Gateway.Send(tcpMulticom, TestRequest + TestRequest);
                        // The pause keeps the doubled send in a read of its own, apart from the
                        // single request that follows.
                        Thread.Sleep(300);
                        Gateway.Send(tcpMulticom, TestRequest);
                        AssertResponse(ReceiveXml(tcpMulticom, "TestResponse"), "TestResponse", "17", "0");
                    }
                }
            }
        }

        [Fact]
        public void AlarmRequest_RelayedInBlocks_AlarmResponseStatus0AfterEveryAck_Status5OnNack()
        {
            using (Gateway gateway = new Gateway("[Port/AV]\nPortType=1\nListenPort=47221\n[Port/MC]\nPortType=100\nListenPort=47222\n"))
            {
                gateway.Start();
                using (TcpClient tcpAlarmViewer = ConnectAlarmViewer(47221))
                using (TcpClient tcpMulticom = Gateway.Connect(47222))
                {
                    string sRequest = AlarmRequest(new string('A', 320));
                    Gateway.Send(tcpMulticom, sRequest);
                    byte bFlags1, bFlags2, bFlags3;
                    // The three frames' data, joined in order, must equal the whole request byte
                    // for byte.
                    Assert.Equal(sRequest, ReceiveFrame(tcpAlarmViewer, 'n', out bFlags1) + ReceiveFrame(tcpAlarmViewer, 'n', out bFlags2) + ReceiveFrame(tcpAlarmViewer, 'n', out bFlags3));
                    // The flag byte differs per block. The last block carries 0, as does a request
                    // that fits in one frame.
                    Assert.Equal(new byte[] { 0x30, 0x10, 0x00 }, new[] { bFlags1, bFlags2, bFlags3 });

                    // Svaret kommer först när alla tre blocken kvitterats
                    for (int i = 0; i < 2; i++)
                    {
                        tcpAlarmViewer.GetStream().WriteByte(0x06);
                        Thread.Sleep(300);
                        // After each of the first two ACK bytes (0x06), nothing may be waiting on
                        // the Multicom socket 300 ms later.
                        Assert.Equal(0, tcpMulticom.Available);
                    }
                    tcpAlarmViewer.GetStream().WriteByte(0x06);
                    AssertResponse(ReceiveXml(tcpMulticom, "AlarmResponse"), "AlarmResponse", "42", "0");

                    Gateway.Send(tcpMulticom, AlarmRequest("Brand"));
                    Assert.Equal(AlarmRequest("Brand"), ReceiveFrame(tcpAlarmViewer, 'n', out bFlags1));
                    Assert.Equal(0, bFlags1);
                    // A NAK byte (0x15) from the AlarmViewer must turn the answer into status 5.
                    tcpAlarmViewer.GetStream().WriteByte(0x15);
                    AssertResponse(ReceiveXml(tcpMulticom, "AlarmResponse"), "AlarmResponse", "42", "5");
                }
            }
        }

        [Fact]
        public void EncryptedPort_AnswersEncryptedRequestsEncrypted_AndPlainRequestsPlain()
        {
            using (Gateway gateway = new Gateway("[Port/AV]\nPortType=1\nListenPort=47231\n[Port/Krypterad]\nPortType=101\nListenPort=47232\nAESPassword=Hemligt\n"))
            {
                gateway.Start();
                // The client uses the same password as the port section, so its encryption matches
                // the port's.
                AESCrypto aesCrypto = new AESCrypto("Hemligt");
                using (TcpClient tcpAlarmViewer = ConnectAlarmViewer(47231))
                using (TcpClient tcpMulticom = Gateway.Connect(47232))
                {
                    SendEncrypted(tcpMulticom, aesCrypto, TestRequest);
                    // An AlarmViewer is connected, so the status must be 0, and the response must
                    // come back encrypted.
                    AssertResponse(ReceiveEncryptedXml(tcpMulticom, aesCrypto), "TestResponse", "17", "0");

                    SendEncrypted(tcpMulticom, aesCrypto, AlarmRequest("Inbrott"));
                    byte bFlags;
                    // The decrypted request must reach the AlarmViewer as plain text inside an
                    // ordinary frame.
                    Assert.Equal(AlarmRequest("Inbrott"), ReceiveFrame(tcpAlarmViewer, 'n', out bFlags));
                    tcpAlarmViewer.GetStream().WriteByte(0x06);
                    AssertResponse(ReceiveEncryptedXml(tcpMulticom, aesCrypto), "AlarmResponse", "42", "0");

                    // Unencrypted text on the same port must still be accepted and answered
                    // unencrypted.
                    Gateway.Send(tcpMulticom, TestRequest);
                    AssertResponse(ReceiveXml(tcpMulticom, "TestResponse"), "TestResponse", "17", "0");
                }
            }
        }

        [Fact]
        public void LinkSupervision_SendsFailCodeOnceWhenTestRequestsStop_AndOkCodeOnNextTestRequest()
        {
            using (Gateway gateway = new Gateway("[Port/AV]\nPortType=1\nListenPort=47241\n[Port/MC]\nPortType=100\nListenPort=47242\nTestRequestTimeout=1000\nTestRequestFailCode=LINKFEL\nTestRequestOkCode=LINKOK\n"))
            {
                gateway.Start();
                using (TcpClient tcpAlarmViewer = ConnectAlarmViewer(47241))
                using (TcpClient tcpMulticom = Gateway.Connect(47242))
                {
                    byte bFlags;
                    // With TestRequestTimeout=1000 and no test requests, the fail code must arrive
                    // as a frame with protocol type '0', within the 5 s receive timeout.
                    Assert.Equal("LINKFEL", ReceiveFrame(tcpAlarmViewer, '0', out bFlags));
                    Thread.Sleep(1500);
                    // Nothing further may be waiting 1.5 s later, so the fail code is sent only
                    // once.
                    Assert.Equal(0, tcpAlarmViewer.Available);

                    Gateway.Send(tcpMulticom, TestRequest);
                    AssertResponse(ReceiveXml(tcpMulticom, "TestResponse"), "TestResponse", "17", "0");
                    // After the test request is answered, the ok code must follow as another type
                    // '0' frame.
                    Assert.Equal("LINKOK", ReceiveFrame(tcpAlarmViewer, '0', out bFlags));
                }
            }
        }

        [Fact]
        public void IdleClient_IsDisconnectedAfterTimeOut()
        {
            using (Gateway gateway = new Gateway("[Port/MC]\nPortType=100\nListenPort=47251\nTimeOut=300\n"))
            {
                gateway.Start();
                using (TcpClient tcpMulticom = Gateway.Connect(47251))
                {
                    // With TimeOut=300 and nothing sent, the server must close the connection, so
                    // Read returns 0 well within the 5 s receive timeout.
                    Assert.Equal(0, tcpMulticom.GetStream().Read(new byte[1], 0, 1));
                    // The log line must name the client by this socket's local port and give
                    // timeout as the reason.
                    gateway.WaitFor("Port/MC - klient 127.0.0.1:" + ((System.Net.IPEndPoint)tcpMulticom.Client.LocalEndPoint).Port + " stänger anslutning (timeout)");
                }
            }
        }

        [Fact]
        public void DisabledAndUnknownPortSections_AreLogged_OtherPortsStillWork()
        {
            using (Gateway gateway = new Gateway("[Port/AV]\nPortType=1\nListenPort=70000\n[Port/Okand]\nPortType=7\nListenPort=47261\n[Port/MC]\nPortType=100\nListenPort=47262\n"))
            {
                gateway.Start();
                // 70000 is above the highest TCP port, 65535, so Port/AV must be logged as
                // disabled. PortType 7 must be logged as an unknown protocol type.
                Assert.Contains("Port/AV - är disablad, felaktigt portnummer 70000", gateway.Output);
                Assert.Contains("Okänd protokolltyp i sektion [Port/Okand]", gateway.Output);
                using (TcpClient tcpMulticom = Gateway.Connect(47262))
                {
                    Gateway.Send(tcpMulticom, TestRequest);
                    // Status must be 5, since the only AlarmViewer port is disabled, while the
                    // Multicom port keeps working.
                    AssertResponse(ReceiveXml(tcpMulticom, "TestResponse"), "TestResponse", "17", "5");
                }
            }
        }
    }
}
