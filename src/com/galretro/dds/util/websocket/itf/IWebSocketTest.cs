/*
 * Contract for a WebSocket client: connect to a URL, send text, hex-format binary or a file, then
 * close.
 */
namespace vs.com.galretro.dds.util.websocket.itf
{
    public interface IWebSocketTest
    {
        int connect(string sServiceURL, int IsAsyn);
        void sendText(string sTextData);
        void sendBinary(string sHexFormatBinaryData);
        void sendFile(string sFileName);
        int close();
    }
}
