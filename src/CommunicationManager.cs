/*
 * Schedules uploads of the collected journal after a random delay that grows with consecutive
 * network failures, and hands each batch to a CommunicationWorker. New-data hints from the message
 * bus queue a send. When the send runs, it takes the cached journal from the MessageProcessor,
 * puts the blobs back into the current cache on failure, and starts another round if new messages
 * are waiting. Only one round is queued at a time, tracked by communicationQueued and
 * communicationTask under communicationWorkerLock. SendStoredData separately flushes older journal
 * files from disk.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Threading;

using Xamarin.InsightsCore.States;


namespace Xamarin.InsightsCore
{
    class CommunicationManager : IDisposable
    {
        readonly object communicationWorkerLock = new object();



        volatile MessageProcessor messageProcessor;
        volatile CommunicationWorker communicationWorker;
        readonly INetworkAvailability networkAvailability;
        bool communicationQueued = false;
        Task communicationTask;

        CancellationTokenSource queueCancellationSource;

        const int baseQueueWaitTime = 5000; // Start with 5 seconds before trying to send data if network failure
        const int maximumQueueWaitTime = 60000 * 60; // 1 hour

        /// <summary>
        /// Count of consecutive failures that drives the delay; it is incremented in SendData and
        /// cleared only through ResetFailures.
        /// </summary>
        int networkFaults;

        bool disposedValue;

        public CommunicationManager (string givenApiKey, MessageProcessor givenMessageProcessor, INetworkAvailability givenNetworkAvailability, IWebPoster givenWebPoster)
        {
            this.messageProcessor = givenMessageProcessor;
            this.networkAvailability = givenNetworkAvailability;
            this.communicationWorker = new CommunicationWorker (givenApiKey, givenNetworkAvailability, givenWebPoster);
            MessageBus.AddListener (MessageBusEvent.HintNewData, (messageName, data) => {
                GetLatestJournalAndQueueCommunication ();
            });
        }

        public Task GetLatestJournalAndQueueCommunication (int queueTime = -1)
        {
            // Don't queue data if it's disabled
            // accessing communicationTask needs to be done with a lock on the communicationWorkerLock object.

            if (Config.disableDataCommunication || communicationWorker.IsBusy || communicationQueued) {
                lock (communicationWorkerLock) {
                    return communicationTask ?? Utilities.GetCompletedTask ();
                }
            }

            lock (communicationWorkerLock) {
                // Checked again under the lock because another thread may have queued a round
                // after the unlocked test above.
                if (communicationQueued)
                    return communicationTask ?? Utilities.GetCompletedTask ();
                
                communicationQueued = true;

                queueCancellationSource = new CancellationTokenSource ();
            }

            if (queueTime < 0) {
                // The upper bound is 5 s × 2^faults, capped at one hour. With 0 faults the delay
                // is exactly 5000 ms, since Random.Next returns the minimum when both bounds
                // match. With 3 faults it falls in [5000, 40000). With 10 faults the bound would
                // be 5,120,000 and is capped to 3,600,000.
                var waitTime = (int)Math.Min (baseQueueWaitTime * Math.Pow (2, networkFaults), maximumQueueWaitTime);
                queueTime = new Random ().Next (baseQueueWaitTime, waitTime);
            }


            communicationTask = Utilities.Delay (queueTime, queueCancellationSource.Token).ContinueWith (SendData).Unwrap ();
                
            return communicationTask;
        }

        Task SendData (Task task)
        {
            // A canceled delay, such as one caused by Dispose, clears the queued state so that a
            // later call can schedule again.
            if (task.IsCanceled || task.IsFaulted) {
                lock (communicationWorkerLock) {
                    communicationQueued = false;
                    communicationTask = null;
                    queueCancellationSource = null;
                }
                return Utilities.GetCompletedTask ();
            }

            this.queueCancellationSource = null;

            Journal journalToSend = null;

            if (messageProcessor.HasCachedData ()) {
                journalToSend = messageProcessor.TakeCachedJournal ();
            }

            return communicationWorker.QueueCommunication (journalToSend).ContinueWith ((resultTask) => {

                var hasMore = false;

                // A faulted or canceled task has no Result; its failure keeps the taken journal.
                var communicationResult = resultTask.IsFaulted || resultTask.IsCanceled ? CommunicationWorker.CommunicationResult.Failure (resultTask.Exception, journalToSend) : resultTask.Result;

                if (resultTask.IsFaulted || resultTask.IsCanceled) {
                    Device.PlatformServices.LogWarning ("Could not post to webapi: " + resultTask.Exception);

                    networkFaults++;

                    // The taken journal's blobs go back into the current cache so they are retried
                    // on the next round rather than lost.
                    if (communicationResult.QueuedJournal != null)
                        messageProcessor.AddBlobsToCurrentCache (communicationResult.QueuedJournal);

               } else if (communicationResult.Exception != null) {
                    Device.PlatformServices.LogWarning ("Could not post to webapi: " + communicationResult.Exception.Message);

                    networkFaults++;

                    if (communicationResult.QueuedJournal != null) {
                        messageProcessor.AddBlobsToCurrentCache (communicationResult.QueuedJournal);
                    }

                }

                // if we have more messages, repeat sending the journal so that we can send
                // N messages per M duration, instead of N messages per M*2 duration.
                if (messageProcessor.HasNewMessages ()) {
                    hasMore = true;
                }

                // The state is cleared before requeuing; otherwise the call below would still see
                // communicationQueued set and return without scheduling.
                lock (communicationWorkerLock) {
                    communicationQueued = false;
                    communicationTask = null;
                    queueCancellationSource = null;
                }

                if (hasMore) {
                    GetLatestJournalAndQueueCommunication ();
                }
            });
        }   

        public Task GetLatestJournalAndBeginCommunication ()
        {
            // A zero delay skips the backoff, but a round that is already queued or busy is still
            // returned instead of a new one being started.
            return GetLatestJournalAndQueueCommunication (0);
        }

        // Don't dequeue any cache files until you've sent the data off to the server.

        public Task SendStoredData () // Always runs on background thread; can block.
        {
            // When collection is disabled or silently disabled, nothing is sent and a finished
            // task is returned.
            if (DoChecks ()) {
                return Utilities.GetCompletedTask ();
            }

            return Task.Factory.StartNew (delegate {
                try {
                    communicationWorker.TestCommunication (); // should set network state.
                    // The journal currently in use is passed so its file is not posted as old
                    // data; any exception ends the attempt silently.
                    communicationWorker.SendOldJournals (messageProcessor.CurrentJournalName ());
                } catch (Exception) {
                    // Don't do anything, since this is just catching the final communication at the end.
                }
            });
        }

        /**
         * If the data shouldn't be worked on, returns true.
         */
        bool DoChecks ()
        {
            return (Config.silentDisable || Config.disableCollection);
        }

        /**
         * We are in a good network state
         */
        public void ResetFailures ()
        {
            networkFaults = 0;
        }


        #region IDisplosable implementation

        protected virtual void Dispose (bool disposing)
        {
            if (!this.disposedValue) {
                if (disposing) {
                    if (this.queueCancellationSource != null) {
                        // Canceling the pending delay makes SendData take its cancel branch, so no
                        // upload starts after disposal.
                        queueCancellationSource.Cancel ();
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose ()
        {
            Dispose (true);
        }

        #endregion
    }
}
