/*
 * Replies to each message, text or binary, with one of two fixed strings, picked by whether the
 * payload equals BALUS.
 */
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace vs.com.galretro.dds.util.websocket.service
{
    internal class LaputaService : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            string sVal = e.Data;

            if (e.IsText)
            {
                Console.Out.WriteLine("LaputaService.OnMessage(): data format is TEXT");
            }
            else if (e.IsBinary)
            {
                Console.Out.WriteLine("LaputaService.OnMessage(): data format is BINARY");

                // Binary payloads are decoded as UTF-8 so they can be compared the same way as
                // text.
                sVal = System.Text.Encoding.UTF8.GetString(e.RawData);
            }

            // An exact, case-sensitive match.
            sVal = sVal == "BALUS"
                 ? "I've been balused already..."
                 : "I'm not available now.";

            Send(sVal);
        }
    }
}
