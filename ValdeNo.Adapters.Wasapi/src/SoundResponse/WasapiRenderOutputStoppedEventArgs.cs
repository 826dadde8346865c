/*
 * Event data carrying an optional exception; null means none was given.
 */
using System;

namespace ValdeNo.Adapters.Wasapi.SoundResponse
{
    public sealed class WasapiRenderOutputStoppedEventArgs(Exception? exception) : EventArgs
    {
        public Exception? Exception { get; } = exception;
    }
}
