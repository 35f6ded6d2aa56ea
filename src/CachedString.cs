/*
 * Keeps a string in memory and persists it to disk under a given id: the string itself when
 * DoNotHash is true, otherwise only its hash. Update stores new data and either writes it at once
 * or schedules a write about a second later. Scheduled writes coalesce bursts of updates into one
 * write and raise FlushedToDisk afterwards. One lock guards the fields across the constructor,
 * Update and the disk write.
 */
using System;
using System.Security.Cryptography;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
    class CachedString
    {
        public delegate void SavedEventHandler (object sender);

        string hash;
        string cache;

        object lockObj = new object();

        public event SavedEventHandler FlushedToDisk;

        readonly string id;
        // The operation to delay and save has been queued
        volatile bool flushQueued;
        public readonly bool DoNotHash;

        public CachedString (string id, bool doNotHash = false)
        {
            cache = "";
            DoNotHash = doNotHash;


            lock (lockObj) {
                try {
                    if (DoNotHash) {
                        cache = IOWriter.ReadDiskImage (id);
                    } else {
                        // In hashed mode only the stored hash is loaded, so ToString returns an
                        // empty string until the first Update.
                        hash = IOWriter.ReadDiskImage (id);
                    }
                } catch (System.IO.FileNotFoundException) {
                    hash = "";
                    cache = "";
                } catch (System.IO.IOException) {
                    hash = "";
                    cache = "";
                    IOWriter.DeleteFile (id);
                } catch (Exception e) {
                    Device.PlatformServices.LogWarning (string.Format ("Unexpected exception when reading disk image ({0}): {1}", id, e.Message));
                    hash = "";
                    cache = "";
                    IOWriter.DeleteFile (id);
                }
            }
            flushQueued = false;
            this.id = id;
        }

        public override string ToString ()
        {
            return cache;
        }

        public bool Update (string data, bool sync = false)
        {
            lock (lockObj) {
                if (!DoNotHash) {
                    string newHash = ComputeHash (data);

                    // Unchanged data, judged by equal hashes, returns false and skips the write;
                    // in DoNotHash mode every call counts as a change.
                    if (string.Compare (newHash, hash, StringComparison.Ordinal) == 0) {
                        return false;
                    }

                    hash = newHash;
                }

                this.cache = data;

                if (sync) {
                    FlushToDisk (false);
                } else {
                    QueueFlush ();
                }
            }


            return true;
        }


        // set a timer to persist to disk in n seconds
        void QueueFlush ()
        {
            // Later updates within the delay return here; the pending write reads the fields when
            // it runs, so updates at 0 s and 0.3 s produce one write holding the second value.
            if (flushQueued) {
                return;
            }
            flushQueued = true;
            Utilities.Delay (1000).ContinueWith ((task) => {
                // Cleared first, so an update made during the write queues another one.
                flushQueued = false;
                FlushToDisk (true);
            }); // schedule a timer to save to disk
        }


        // writes to disk immediately
        void FlushToDisk (bool fireEvent)
        {
            lock (lockObj) {
                IOWriter.WriteDiskImage (id, DoNotHash ? cache : hash, CompressionMode.Uncompressed);

                if (fireEvent && FlushedToDisk != null) {
                    FlushedToDisk (this);
                }
            }
        }

        static string ComputeHash (string data)
        {
            return Device.PlatformServices.GenerateHash (data);
        }
    }
}
