/*
 * Receives text commands from other processes over a named pipe and reports events as lines on
 * standard output. Start runs a listener loop on the thread pool that keeps one server instance
 * waiting and hands each connected client to its own task. That task raises CommandReceived for
 * every line until the client disconnects or Stop cancels the shared token. The ReadLineAsync
 * extension makes those reads respond to the token.
 */
using System;
using System.Threading;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Security.Principal;

namespace TelsaRo.RdpSidecar
{
    public class IpcService : IDisposable
    {
        private CancellationTokenSource _cts;
        private string _pipeName;
        private Task _listenerTask;
        private readonly string _connectionId;

        public event Action<string> CommandReceived;
        public event Action<Exception> ErrorOccurred;

        public IpcService(string connectionId)
        {
            _connectionId = connectionId;
        }

        public void Start(string pipeName)
        {
            // Stopping first means a second Start cancels the previous listener instead of leaving
            // two loops running.
            Stop();
            _pipeName = pipeName;
            _cts = new CancellationTokenSource();
            _listenerTask = Task.Run(() => ListenLoopAsync(_cts.Token), _cts.Token);
        }

        public void Stop()
        {
            // Stop does not wait for the listener task, and client readers end at their next
            // cancelled read.
            if (_cts != null)
            {
                try { _cts.Cancel(); } catch { }
                try { _cts.Dispose(); } catch { }
                _cts = null;
            }
            _listenerTask = null;
        }

        private async Task ListenLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A new instance per iteration lets several clients stay connected at once.
                    var pipeServer = new NamedPipeServerStream(
                        _pipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Message,
                        PipeOptions.Asynchronous
                    );

                    // A wait that ends without a client (stop or pipe error) releases its instance.
                    try { await pipeServer.WaitForConnectionAsync(token); }
                    catch { pipeServer.Dispose(); throw; }

                    // This task is not awaited, so the loop returns at once to waiting for the
                    // next client. CommandReceived therefore fires on pool threads, possibly for
                    // several clients at the same time.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            using (pipeServer)
                            using (var reader = new System.IO.StreamReader(pipeServer, Encoding.UTF8, false, 1024, leaveOpen: true))
                            {
                                while (!token.IsCancellationRequested && pipeServer.IsConnected)
                                {
                                    // Explicit cancellation token ensures the loop exits properly on shutdown/disconnect
                                    var line = await reader.ReadLineAsync(token);
                                    if (line == null)
                                        break; // client disconnected

                            CommandReceived?.Invoke(line);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Cancellation comes from Stop and is not reported as an error.
                            if (!(ex is OperationCanceledException))
                                ErrorOccurred?.Invoke(ex);
                        }
                    }, token);
                }
                catch (OperationCanceledException) { break; }
                catch (System.IO.IOException ioEx)
                {
                    ErrorOccurred?.Invoke(ioEx);
                    // A 200 ms pause stops a repeating pipe failure from spinning the loop, and a
                    // cancelled delay ends the loop.
                    try { await Task.Delay(200, token); } catch { break; }
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(ex);
                    try { await Task.Delay(200, token); } catch { break; }
                }
            }
        }

        public void EmitEventToTauri(string eventName, object payload)
        {
            try
            {
                // The property names are serialized as written. Example: with connection id "c1",
                // EmitEventToTauri("connected", null) prints [telsaro::event]
                // {"event_name":"connected","payload":null,"connection_id":"c1"}.
                var msg = new
                {
                    event_name = eventName,
                    payload = payload,
                    connection_id = _connectionId
                };
                var json = JsonSerializer.Serialize(msg);
                // The "[telsaro::event]" prefix lets the reader of stdout tell event lines apart
                // from log lines.
                Console.WriteLine($"[telsaro::event] {json}");
            }
            catch (Exception ex)
            {
                // Serialization failures go to stderr, so stdout gets no partial event line.
                Console.Error.WriteLine("Error serializing event to Tauri: " + ex.Message);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }

    internal static class StreamReaderExtensions
    {
        /// <summary>
        /// net48's StreamReader has no ReadLineAsync(CancellationToken): this one ends with
        /// OperationCanceledException when the token is cancelled, even while the read waits.
        /// </summary>
        public static async Task<string?> ReadLineAsync(this System.IO.StreamReader reader, CancellationToken token)
        {
            // The read starts first; if the token is already cancelled, Register runs the callback
            // at once and the wait ends immediately.
            var read = reader.ReadLineAsync();
            var cancelled = new TaskCompletionSource<bool>();
            // The registration is released after each line, so none pile up on a long connection.
            using (token.Register(() => cancelled.TrySetResult(true)))
            {
                await Task.WhenAny(read, cancelled.Task);
            }
            // Cancellation takes precedence: once the token is cancelled, the call throws even
            // when the read has finished.
            token.ThrowIfCancellationRequested();
            return await read;
        }
    }
}
