/*
 * Connects to an X2 base unit over USB through a native C interface and presents it as an
 * ISdkConnection. Open initialises the native layer, finds the device by vendor and product id,
 * then starts a background loop that polls for frames. The loop classifies each frame it gets by
 * its text into a fixed file name and raises it through FileReceived. WriteFile splits outgoing
 * data into fixed-size frames, and ReadFile returns a single received frame. _isOpen and a
 * cancellation token source are shared between callers and the loop: Close cancels the token,
 * waits up to one second for the loop, then cleans up the native layer.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using X2Sdk.Interfaces;
using X2Sdk;
using EltaVex;
using EltaVex.Native;

namespace priritia.Services
{
    public class MacSdkConnection : ISdkConnection
    {
        public string Name { get; private set; } = "SelvoDor X2 Base Unit";
        public bool IsOpen => _isOpen;
        public string Address { get => "USB"; }

        /// <summary>
        /// _isOpen is set by Open and cleared by Close, and the polling loop stops once it reads
        /// false. _isClosing keeps Close from running again while it is already running, for
        /// example when called from a Closed handler.
        /// </summary>
        private bool _isOpen;
        private bool _isClosing;
        /// <summary>
        /// Both are created in Open and nulled in Close's finally block.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private Task _backgroundPollingTask;

        public event FileReceivedEventHandler FileReceived;
        public event Action<ISdkConnection> Opened;
        public event Action<ISdkConnection> Closed;
        public event Action<ISdkConnection, Exception> BackgroundException;

        public MacSdkConnection()
        {
        }

        /// <summary>
        /// Initialisation must succeed before the device search. If initialisation fails, nothing
        /// is cleaned up; if the search fails, the native layer is cleaned up before throwing, and
        /// _isOpen stays false in both cases.
        /// </summary>
        public void Open()
        {
            try
            {
                // Initialize the device using C API
                var initResult = X2NativeInterface.x2_init_device();
                if (initResult != 0)
                {
                    throw new InvalidOperationException($"Failed to initialize device: error code {initResult}");
                }

                // Find and connect to X2 device (VID: 0x24D9, PID: 0x09CE)
                var findResult = X2NativeInterface.x2_find_device(X2NativeInterface.Constants.X2_VENDOR_ID, X2NativeInterface.Constants.X2_PRODUCT_ID);
                if (findResult != 0)
                {
                    X2NativeInterface.x2_cleanup_device();
                    throw new InvalidOperationException($"Failed to find X2 device: error code {findResult}");
                }

                // Set before the loop starts, because the loop exits at once while _isOpen is
                // false.
                _isOpen = true;
                _cancellationTokenSource = new CancellationTokenSource();

                // Start background polling for incoming data
                _backgroundPollingTask = Task.Run(() => BackgroundPollingLoop(_cancellationTokenSource.Token));

                // Raised on the caller's thread after polling has begun, so frames may arrive
                // while handlers are still running.
                Opened?.Invoke(this);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Calling Close when never opened still runs the native cleanup and raises Closed, since
        /// the token source and task are simply null. The wait is capped at 1000 ms, and cleanup
        /// goes ahead even if the loop has not ended by then. Any exception is swallowed, which
        /// skips clearing _isOpen and raising Closed; the finally block still resets the fields.
        /// </summary>
        public void Close()
        {
            if (_isClosing) return;
            _isClosing = true;

            try
            {
                _cancellationTokenSource?.Cancel();
                _backgroundPollingTask?.Wait(1000);

                // Cleanup native resources
                X2NativeInterface.x2_cleanup_device();

                _isOpen = false;
                Closed?.Invoke(this);
            }
            catch (Exception)
            {
            }
            finally
            {
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
                _backgroundPollingTask = null;
                _isClosing = false;
            }
        }

        public void WriteFile(string fileName, byte[] fileData, FileProgressEventHandler progressCallback = null, long? messageTimeouts = null)
        {
            try
            {
                // Notify progress callback
                if (progressCallback != null)
                {
                    progressCallback.Invoke(fileName, 0, 100);
                }

                // Send data in 64-byte frames using C API
                int frameSize = X2NativeInterface.Constants.FRAME_SIZE;
                // Ceiling division: if FRAME_SIZE is 64, 130 bytes give (130 + 63) / 64 = 3 frames
                // of 64, 64 and 2 bytes. Empty data gives 0 frames, so nothing is sent and only
                // the 0 progress report is made.
                int totalFrames = (fileData.Length + frameSize - 1) / frameSize;

                for (int frame = 0; frame < totalFrames; frame++)
                {
                    int offset = frame * frameSize;
                    int length = Math.Min(frameSize, fileData.Length - offset);

                    byte[] frameData = new byte[length];
                    Array.Copy(fileData, offset, frameData, 0, length);

                    // Send via C API
                    var sendResult = X2NativeInterface.x2_send_frame(frameData, length);
                    // A negative result throws, and frames already sent are not undone.
                    if (sendResult < 0)
                    {
                        throw new InvalidOperationException($"Failed to send frame {frame}: error code {sendResult}");
                    }

                    // Update progress
                    if (progressCallback != null)
                    {
                        // Integer division: with 3 frames, progress goes 33, 66, then exactly 100
                        // on the last frame.
                        int progressPercent = (frame + 1) * 100 / totalFrames;
                        progressCallback.Invoke(fileName, progressPercent, 100);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Makes a single receive call into a 4096-byte buffer, so at most 4096 bytes come back,
        /// and returns a copy trimmed to the count received; a result of 0 gives an empty array.
        /// The timeout defaults to DEFAULT_TIMEOUT_MS and is cast to int. fileName is used only in
        /// progress reports.
        /// </summary>
        public byte[] ReadFile(string fileName, FileProgressEventHandler progressCallback = null, long? timeout = null)
        {
            try
            {
                if (progressCallback != null)
                {
                    progressCallback.Invoke(fileName, 0, 100);
                }

                // Receive data via C API
                byte[] receivedData = new byte[4096];
                var timeoutValue = (int)(timeout ?? X2NativeInterface.Constants.DEFAULT_TIMEOUT_MS);

                var receiveResult = X2NativeInterface.x2_receive_frame(receivedData, receivedData.Length, timeoutValue);
                if (receiveResult < 0)
                {
                    throw new InvalidOperationException($"Failed to receive frame: error code {receiveResult}");
                }

                // Resize to actual data received
                byte[] actualData = new byte[receiveResult];
                Array.Copy(receivedData, actualData, receiveResult);

                if (progressCallback != null)
                {
                    progressCallback.Invoke(fileName, 100, 100);
                }

                return actualData;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void MuteAsyncFiles(bool mute)
        {
            // C API uses direct synchronous calls, no async muting needed
        }

        /// <summary>
        /// Each pass waits up to 100 ms for a frame, then 10 ms more, until cancellation or _isOpen
        /// turns false. A cancelled delay throws OperationCanceledException, which ends the loop.
        /// Any other exception is reported through BackgroundException and followed by a 100 ms
        /// back-off, so a failing device does not spin the loop.
        /// </summary>
        private async Task BackgroundPollingLoop(CancellationToken cancellationToken)
        {
            // One buffer is reused for every poll, which is why ProcessReceivedData copies the
            // bytes before handing them on.
            var buffer = new byte[4096];

            while (!cancellationToken.IsCancellationRequested && _isOpen)
            {
                try
                {
                    // Poll for incoming data using C API with 100ms polling timeout
                    var bytesReceived = X2NativeInterface.x2_receive_frame(buffer, buffer.Length, 100);
                    if (bytesReceived > 0)
                    {
                        // Awaited, so the next poll waits until the FileReceived handlers have
                        // returned; a slow handler delays polling.
                        await ProcessReceivedData(buffer, bytesReceived);
                    }

                    await Task.Delay(10, cancellationToken); // 10ms polling interval
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    BackgroundException?.Invoke(this, ex);
                    // A Close during the back-off ends the delay without throwing, so the loop ends
                    // normally and Close's wait goes on to the native cleanup.
                    await Task.Delay(100, cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                }
            }
        }

        private async Task ProcessReceivedData(byte[] buffer, int length)
        {
            var receivedData = new byte[length];
            Array.Copy(buffer, receivedData, length);

            // Identify async file type based on content patterns
            var fileName = IdentifyAsyncFileName(receivedData);

            // Frames that match no pattern give a null name and are dropped without any event.
            if (!string.IsNullOrEmpty(fileName))
            {
                // Invoke FileReceived on background thread to prevent UI blocking
                await Task.Run(() =>
                {
                    FileReceived?.Invoke(fileName, receivedData);
                });
            }
        }

        /// <summary>
        /// ContainsPattern succeeds when any one of its words occurs, and the first matching test
        /// wins, so a frame containing "sensor state" becomes measurement_event.xml.
        /// probe_state.xml needs "probe" or "state" with none of the first three words, and
        /// live_value.xml needs "value" or "reading" with none of the earlier words. Otherwise
        /// frames over 20 bytes become unknown_async_file.xml; 11 to 20 bytes need both '&lt;' and
        /// '&gt;', and shorter frames give null.
        /// </summary>
        private string IdentifyAsyncFileName(byte[] data)
        {
            if (data.Length < 4) return null;

            // Pattern matching for different async message types

            // Check for measurement event patterns
            if (ContainsPattern(data, "measurement", "sensor", "live"))
                return "measurement_event.xml";

            // Check for probe state patterns
            if (ContainsPattern(data, "probe", "sensor", "state"))
                return "probe_state.xml";

            // Check for live value patterns
            if (ContainsPattern(data, "live", "value", "reading"))
                return "live_value.xml";

            // Classify other structured async messages as a generic file
            if (data.Length > 10 && (ContainsXmlLikeData(data) || ContainsStructuredData(data)))
            {
                return "unknown_async_file.xml";
            }

            return null;
        }

        /// <summary>
        /// Decodes the whole frame on each call and compares lowercased text, so matching ignores
        /// case. Invalid UTF-8 bytes are replaced rather than thrown on, and any exception gives
        /// false.
        /// </summary>
        private bool ContainsPattern(byte[] data, params string[] patterns)
        {
            try
            {
                var text = System.Text.Encoding.UTF8.GetString(data).ToLowerInvariant();
                return patterns.Any(pattern => text.Contains(pattern.ToLowerInvariant()));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only checks that both characters appear somewhere, in any order, so "a&gt;b&lt;" counts.
        /// </summary>
        private bool ContainsXmlLikeData(byte[] data)
        {
            try
            {
                var text = System.Text.Encoding.UTF8.GetString(data);
                return text.Contains("<") && text.Contains(">");
            }
            catch
            {
                return false;
            }
        }

        private bool ContainsStructuredData(byte[] data)
        {
            // Treat data longer than 20 bytes as structured
            return data.Length > 20;
        }

        /// <summary>
        /// Same as Close, including running the native cleanup again if called after an earlier
        /// Close.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }
}
