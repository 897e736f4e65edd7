// Stand-in for the NativeWebSocket package, over System.Net.WebSockets.ClientWebSocket: events
// are raised on the thread that awaits (the main thread under the engine), and received
// messages wait in a queue until DispatchMessageQueue hands them on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace NativeWebSocket
{
    public class WebSocket
    {
        readonly Uri uri;
        ClientWebSocket socket;
        readonly List<byte[]> queue = new List<byte[]>();

        public event Action OnOpen;
        public event Action<byte[]> OnMessage;
        public event Action<string> OnError;
        /// <summary>
        /// The close code comes as a plain int here, where NativeWebSocket passes its
        /// WebSocketCloseCode enum.
        /// </summary>
        public event Action<int> OnClose;

        public WebSocket(string url) { uri = new Uri(url); }

        /// <summary>Connects a fresh socket and receives until it closes or fails.</summary>
        public async Task Connect()
        {
            var closeCode = (int)WebSocketCloseStatus.NormalClosure;
            try
            {
                socket = new ClientWebSocket();
                await socket.ConnectAsync(uri, CancellationToken.None);
                OnOpen?.Invoke();
                var buffer = new byte[8192];
                while (socket.State == WebSocketState.Open)
                {
                    var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        closeCode = (int)(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure);
                        break;
                    }
                    lock (queue) queue.Add(message.ToArray());
                }
            }
            catch (Exception e)
            {
                closeCode = (int)WebSocketCloseStatus.EndpointUnavailable;
                OnError?.Invoke(e.Message);
            }
            OnClose?.Invoke(closeCode);
        }

        public void DispatchMessageQueue()
        {
            List<byte[]> messages;
            lock (queue) { messages = new List<byte[]>(queue); queue.Clear(); }
            foreach (var m in messages) OnMessage?.Invoke(m);
        }

        public async Task Close()
        {
            if (socket?.State == WebSocketState.Open)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
    }
}
