/*
 * A service that, once a message arrives, sends the "name" query value, or a counter rising from 0
 * when that value is missing or empty, once a second until the session closes.
 */
using System;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace vs.com.galretro.dds.util.websocket.service
{
    internal class EchoService : WebSocketBehavior
    {
        /// <summary>
        /// OnClose sets this and the OnMessage loop reads it; volatile so the loop sees the change.
        /// </summary>
        private volatile bool m_IsStopped = false;
        protected override void OnMessage(MessageEventArgs e)
        {
            int i = 0;
            string sVal = Context.QueryString["name"];
            while (true)
            {
                string sOut = sVal;
                if (string.IsNullOrEmpty(sOut))
                {
                    sOut = string.Format("計數器: {0}", i);
                    i++;
                }
                Send(sOut);
                Thread.Sleep(1000);
                // Checked only after the send and the one-second sleep, so at least one reply is
                // always sent.
                if (m_IsStopped)
                    break;
            }

            Console.WriteLine("EchoService.OnMessage(): done.");
        }

        protected override void OnClose(CloseEventArgs e)
        {
            m_IsStopped = true;

            Console.WriteLine("EchoService.OnClose(): m_IsStopped = true.");
        }
    }
}
