/*
 * Connects to a gRPC gateway and pulls stream frames from it. CheckServerReady starts a background
 * thread that polls the standard health service over a channel shared across calls. It reports
 * progress through the callback until the service is serving and a first GetStreaming call
 * succeeds. GetStreaming uses the client that KeepChannel built during the check, so it returns
 * null until a check has created one. Starting a new check cancels the previous one.
 */
using System;
using System.Threading;
using Grpc.Core;
using Grpc.Health.V1;
using Proto.GateService;
using Rtspstream;
using Channel = Grpc.Core.Channel;

namespace MrGrpcStreamView
{
    /// <summary>
    /// Client of the camera gateway
    /// </summary>
    public class GrpcStreamClient
    {
        /// <summary>
        /// Negative, so callers can tell it apart from the try counts and wait seconds, which are
        /// positive.
        /// </summary>
        public const int SERVER_READY = -111;

        private const int MAX_TRY_COUNT = 10;
        private const int RETRY_WAIT_SEC = 30;
        private const int CALL_TIMEOUT_SEC = 5;

        private readonly object channelLock = new object();
        private Channel channel = null;
        private GateService.GateServiceClient client = null;
        private CancellationTokenSource checkCancel = null;

        /// <summary>
        /// Calls back SERVER_READY once the gateway serves, else the try number; after MAX_TRY_COUNT tries, RETRY_WAIT_SEC
        /// and waits that long
        /// </summary>
        public void CheckServerReady(string host, string port, AuthToken token, Action<int> callback)
        {
            CancelCheckServerReady();

            // The thread captures its own source, so its token stays valid after a later call
            // replaces checkCancel.
            var cancel = checkCancel = new CancellationTokenSource();

            // The callback is invoked on this background thread, not on the caller's thread.
            new Thread(() => CheckServerLoop(host + ":" + port, token, callback, cancel.Token)) { IsBackground = true }.Start();
        }

        public void CancelCheckServerReady()
        {
            // Signals the running loop, which stops at its next cancellation check or ends its
            // wait at once.
            checkCancel?.Cancel();
        }

        private void CheckServerLoop(string target, AuthToken token, Action<int> callback, CancellationToken cancel)
        {
            var tryCount = 0;

            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    var options = new CallOptions(deadline: DateTime.UtcNow.AddSeconds(CALL_TIMEOUT_SEC), cancellationToken: cancel);
                    var health = new Health.HealthClient(KeepChannel(target)).Check(new HealthCheckRequest(), options);

                    if (health.Status == HealthCheckResponse.Types.ServingStatus.Serving)
                    {
                        // A first frame call checks that the stream itself answers. If it throws,
                        // the loop retries as it does after a failed health check.
                        client.GetStreaming(token, options);

                        // A cancel that arrives during the two calls suppresses the ready
                        // callback.
                        if (!cancel.IsCancellationRequested)
                        {
                            callback(SERVER_READY);
                        }
                        return;
                    }
                }
                catch (Exception e) when (e is RpcException || e is ObjectDisposedException)
                {
                }

                if (cancel.IsCancellationRequested)
                {
                    return;
                }

                var waitSec = 1;
                // With MAX_TRY_COUNT at 10, failures 1 to 9 report 1 to 9 and wait 1 second each.
                // The tenth failure reports 30, resets the count and waits 30 seconds, and the
                // cycle repeats.
                if (++tryCount < MAX_TRY_COUNT)
                {
                    callback(tryCount);
                }
                else
                {
                    tryCount = 0;
                    waitSec = RETRY_WAIT_SEC;
                    callback(RETRY_WAIT_SEC);
                }

                // Waiting on the handle lets a cancel end the wait at once, instead of after up to
                // 30 seconds.
                cancel.WaitHandle.WaitOne(TimeSpan.FromSeconds(waitSec));
            }
        }

        // One channel per target, which reconnects by itself
        private Channel KeepChannel(string target)
        {
            lock (channelLock)
            {
                // A check against a different host or port replaces the channel and the client
                // together.
                if (channel == null || channel.Target != target)
                {
                    // a call still on the old channel fails
                    channel?.ShutdownAsync();

                    // Reconnect backoff is capped at 1000 ms, so a restarted gateway is picked up
                    // within about a second.
                    channel = new Channel(target, ChannelCredentials.Insecure, new[] { new ChannelOption("grpc.max_reconnect_backoff_ms", 1000) });
                    client = new GateService.GateServiceClient(channel);
                }
                return channel;
            }
        }

        /// <summary>
        /// Next frame, or null when the call fails
        /// </summary>
        public StreamData GetStreaming(AuthToken token)
        {
            try
            {
                // WaitForReady makes the call wait for the channel to connect instead of failing
                // at once, up to the 5-second deadline.
                return client?.GetStreaming(token, new CallOptions(deadline: DateTime.UtcNow.AddSeconds(CALL_TIMEOUT_SEC)).WithWaitForReady());
            }
            catch (Exception e) when (e is RpcException || e is ObjectDisposedException)
            {
                return null;
            }
        }
    }
}
