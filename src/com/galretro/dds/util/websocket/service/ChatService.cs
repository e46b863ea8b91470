/*
 * Sends each received message, with a suffix added, to every session on the same service path.
 */
using System;

namespace vs.com.galretro.dds.util.websocket.service
{
    using WebSocketSharp;
    using WebSocketSharp.Server;

    internal class ChatService : WebSocketBehavior
    {
        private string _suffix;

        protected override void OnMessage(MessageEventArgs e)
        {
            Sessions.Broadcast(e.Data + _suffix);
        }

        public ChatService()
          : this(null)
        {
        }

        public ChatService(string suffix)
        {
            // Null becomes empty, so broadcasts match the received text.
            _suffix = suffix ?? String.Empty;
        }
    }
}
