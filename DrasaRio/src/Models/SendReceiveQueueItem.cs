/*
 * Bundles one queued request: the message to send, a callback that handles each reply and returns
 * an int, a timeout in milliseconds, and whether the caller blocks.
 */
using System;

namespace DrasaRio.Models
{
    public class SendReceiveQueueItem<T>
    {
        public Func<T, int> Callback;
        public T SendMessage;
        public int Timeout_ms;
        public bool BlockUntilCallback;
        /// <summary>
        /// The defaults match SAEVehicle.SendReceiveAsync: a timeout of 0 and blocking on.
        /// </summary>
        public SendReceiveQueueItem(Func<T, int> callback, T sendMessage, int timeout_ms = 0, bool blockUntilCallback = true)
        {
            Callback = callback;
            SendMessage = sendMessage;
            Timeout_ms = timeout_ms;
            BlockUntilCallback = blockUntilCallback;
        }
    }
}
