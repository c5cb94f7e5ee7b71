/*
 * Loads photo bitmaps on a background thread, taking each photo from its cache when present and
 * otherwise downloading it, with at most a set number of downloads in flight. Callers add jobs
 * with QueueJob and may call OrderJobsIntoView so jobs near the visible range run first; both
 * touch shared state only under syncBlock and pulse the worker. Each pass the worker moves shared
 * requests and finished responses into local queues, handles up to five of each, and posts the
 * gathered streams to the UI dispatcher. There bitmaps are built and handed to the photos,
 * downloaded data is cached, and Completed is raised once no job is unfinished. Stop sets a flag
 * and wakes the worker so its loop ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.IO;
using PicasaPhone.ViewModels;
using System.Windows.Media.Imaging;
using System.Windows;
using CommonLibrary;


namespace PicasaPhone
{
    class PhotoLoadScheduler
    {
        private Thread thread;
        /// <summary>
        /// Created on the worker thread with simultaniousDownloads slots; a slot is taken before
        /// each web request and given back by the response callback, or at once if starting the
        /// request throws.
        /// </summary>
        private Semaphore downloadSemaphore;
        /// <summary>
        /// Set by Stop from another thread and checked by the worker at the top of each pass and
        /// after each wait.
        /// </summary>
        private bool exiting;
        private int simultaniousDownloads;
        /// <summary>
        /// A requested view range not yet applied; the worker reorders its local requests by it
        /// once and then clears both values to null.
        /// </summary>
        private int? viewStartPos;
        private int? viewEndPos;
        // Jobs queued and not yet finished: waiting, downloading or with a response to read.
        private int unfinishedJobs;
        public event EventHandler Completed;

        /// <summary>
        /// Shared with callers and the response callback and touched only under syncBlock; the
        /// worker empties both into its own queues each pass.
        /// </summary>
        private readonly Queue<PendingRequest> pendingRequests = new Queue<PendingRequest>();
        private readonly Queue<IAsyncResult> pendingResponses = new Queue<IAsyncResult>();
        private readonly object syncBlock = new object();

        public PhotoLoadScheduler(int simultaniousDownloads)
        {
            this.simultaniousDownloads = simultaniousDownloads;

            // start photo load thread
            thread = new Thread(WorkerThreadProc);
            // A background thread doesn't keep the process alive on exit.
            thread.IsBackground = true;
            thread.Name = "Job Scheduler Thread";
            thread.Start();
        }

        /// <summary>
        /// viewVerticalPosition is the job's place in the view and matters only when
        /// OrderJobsIntoView reorders waiting jobs.
        /// </summary>
        public void QueueJob(IPhotoProvider photo, int viewVerticalPosition)
        {
            lock (syncBlock)
            {
                // add one load job
                pendingRequests.Enqueue(new PendingRequest(photo, viewVerticalPosition));
                // Counted down when the job is served from cache, fails to start, or has its
                // response taken by the worker.
                Interlocked.Increment(ref unfinishedJobs);

                // notify the loading thread
                Monitor.Pulse(this.syncBlock);
            }
        }

        /// <summary>
        /// Waits at most 100 ms for the lock; if it is busy the pulse is skipped, and a worker that
        /// isn't waiting sees exiting at the top of its next pass.
        /// </summary>
        public void Stop()
        {
            this.exiting = true;
            if (Monitor.TryEnter(this.syncBlock, 100))
            {
                Monitor.Pulse(this.syncBlock);
                Monitor.Exit(this.syncBlock);
            }
        }

        /// <summary>
        /// Only records the latest range; it takes effect when the worker next empties the shared
        /// queues, and a second call before then overwrites the first.
        /// </summary>
        public void OrderJobsIntoView(int viewStartPos, int viewEndPos)
        {
            lock (syncBlock)
            {
                this.viewStartPos = viewStartPos;
                this.viewEndPos = viewEndPos;
            }
        }

        private void WorkerThreadProc(object unused)
        {
            downloadSemaphore = new Semaphore(simultaniousDownloads);

            // These queues belong to the worker alone, so work on them runs outside the lock.
            Queue<PendingRequest> localPendingRequests = new Queue<PendingRequest>();
            Queue<IAsyncResult> localPendingResponses = new Queue<IAsyncResult>();

            // start loading photos
            while (!exiting)
            {
                lock (syncBlock)
                {
                    // get handles to pending responses and requests
                    if (pendingRequests.Count == 0 && pendingResponses.Count == 0 && localPendingRequests.Count == 0 && localPendingResponses.Count == 0)
                    {
                        // Sleeps only when every queue is empty; QueueJob, HandleGetResponseResult
                        // and Stop pulse to wake it.
                        Monitor.Wait(syncBlock);
                        if (exiting)
                        {
                            return;
                        }
                    }

                    // Taking everything out lets callers keep queuing while this pass downloads
                    // without holding the lock.
                    while (0 < pendingRequests.Count)
                    {
                        localPendingRequests.Enqueue(pendingRequests.Dequeue());
                    }

                    while (0 < pendingResponses.Count)
                    {
                        localPendingResponses.Enqueue(pendingResponses.Dequeue());
                    }

                    // The range is applied to the local queue, which also holds older jobs not yet
                    // started, so every waiting job is reordered.
                    if (this.viewStartPos.HasValue && this.viewEndPos.HasValue)
                    {
                        DoOrderJobsIntoView(localPendingRequests, this.viewStartPos.Value, this.viewEndPos.Value);
                        this.viewStartPos = null;
                        this.viewEndPos = null;
                    }
                }

                Queue<PendingCompletion> pendingCompletions = new Queue<PendingCompletion>();
                // At most WorkItemQuantum requests per pass, so responses and UI dispatch still
                // get turns when many requests wait.
                for (int i = 0; i < localPendingRequests.Count && i < WorkItemQuantum; i++)
                {
                    // get the first job
                    PendingRequest request = localPendingRequests.Peek();

                    // try to read photo from cache first
                    Stream stream = request.Photo.GetFromCache();

                    // has not found in photo cache
                    if (stream == null)
                    {
                        // Blocks while all download slots are busy until a response callback
                        // releases one; the job stays at the head of the queue until then.
                        downloadSemaphore.WaitOne();

                        // download from the web
                        localPendingRequests.Dequeue();

                        try
                        {
                            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(request.Photo.PhotoUrl);
                            // Buffering means the whole body is already in memory when the
                            // callback runs, so the UI thread can read the stream without blocking
                            // on the network.
                            webRequest.AllowReadStreamBuffering = true;
                            // ResponseState carries the request and photo to the callback so the
                            // worker can call EndGetResponse on them later.
                            webRequest.BeginGetResponse(HandleGetResponseResult, new ResponseState(webRequest, request.Photo));
                        }
                        catch (Exception)
                        {
                            // If creating or starting the request throws, no callback will come,
                            // so the slot and the job count are given back here.
                            downloadSemaphore.Release();
                            Interlocked.Decrement(ref unfinishedJobs);
                        }
                    }
                    else
                    {
                        localPendingRequests.Dequeue();
                        // A cache hit ends the job at once; its completion is marked not to be
                        // written back to the cache.
                        Interlocked.Decrement(ref unfinishedJobs);

                        // found it in photo cache
                        PendingCompletion completion = new PendingCompletion(request.Photo, stream, false);
                        pendingCompletions.Enqueue(completion);
                    }

                    Thread.Sleep(1);
                }

                // process reponses
                for (int i = 0; i < localPendingResponses.Count && i < WorkItemQuantum; i++)
                {
                    IAsyncResult result = localPendingResponses.Dequeue();
                    // The job counts as finished when its response is taken, whether or not
                    // reading it then succeeds.
                    Interlocked.Decrement(ref unfinishedJobs);

                    try
                    {
                        ResponseState state = (ResponseState)result.AsyncState;
                        // A failed download throws WebException here, and that job ends with no
                        // completion.
                        WebResponse response = state.WebRequest.EndGetResponse(result);

                        PendingCompletion completion = new PendingCompletion(state.Photo, response.GetResponseStream(), true);
                        pendingCompletions.Enqueue(completion);
                    }
                    catch (WebException)
                    {
                        // web download failed. we'll ignore it.
                    }

                    Thread.Sleep(1);
                }

                // dispatch completed bitmaps to UI thread; with none, a pass that finished the last
                // jobs (all downloads failed) still dispatches so Completed is raised.
                if (0 < pendingCompletions.Count || unfinishedJobs == 0)
                {
                    // Each pass builds a fresh completions queue, so once it is posted only the UI
                    // thread touches it.
                    var dispatcher = Deployment.Current.Dispatcher;
                    dispatcher.BeginInvoke(delegate
                    {
                        while (0 < pendingCompletions.Count)
                        {
                            PendingCompletion completion = pendingCompletions.Dequeue();

                            // If the photo can't take a new source, the bitmap step is skipped but
                            // a downloaded stream is still cached and closed.
                            if (completion.Photo.CanUpdatePhotoSource())
                            {
                                BitmapImage bitmap = new BitmapImage();
                                try
                                {
                                    bitmap.SetSource(completion.Stream);

                                    // update UI on the UI thread
                                    completion.Photo.UpdatePhotoSource(bitmap);
                                }
                                catch
                                {
                                    // failed to create source - maybe sourse jpg file is corrupted.
                                    completion.Stream.Close();
                                    // Skips the caching step, so data that failed to decode is
                                    // never written to the cache.
                                    continue;
                                }
                            }

                            // True only for downloads; streams read from the cache aren't written
                            // back.
                            if (completion.SaveToCache)
                            {
                                // put full image in cache
                                completion.Photo.AddToCache(completion.Stream);
                            }

                            completion.Stream.Close();
                        }

                        if (null != Completed)
                        {
                            // The count is checked when the delegate runs, not when it was posted,
                            // so jobs queued in between hold the event back.
                            lock (syncBlock)
                            {
                                // Completed fires only when the worker has nothing queued, pending
                                // or in flight.
                                if (unfinishedJobs == 0)
                                {
                                    Completed(this, EventArgs.Empty);
                                }
                            }
                        }
                    });
                }
            }
            this.downloadSemaphore.Dispose();
        }

        /// <summary>
        /// Runs when a download's response is ready; it only queues the result and frees a slot,
        /// leaving EndGetResponse to the worker.
        /// </summary>
        private void HandleGetResponseResult(IAsyncResult result)
        {
            lock (syncBlock)
            {
                // release semaphore to allow another download slot
                pendingResponses.Enqueue(result);
                downloadSemaphore.Release();

                // notify the loading thread
                Monitor.Pulse(syncBlock);
            } // lock
        }

        /// <summary>
        /// Rebuilds the queue as the jobs inside the inclusive range in their old order, then jobs
        /// above and below the view taken alternately, nearest first on each side. Example: view 10
        /// to 20 with jobs at 5, 15, 2, 25, 30 gives 15, 5, 25, 2, 30.
        /// </summary>
        private static void DoOrderJobsIntoView(Queue<PendingRequest> requests, int viewStartPos, int viewEndPos)
        {
            if (requests.Count == 0)
            {
                return;
            }

            PendingRequest[] array = requests.ToArray();
            requests.Clear();

            List<PendingRequest> topQueue = new List<PendingRequest>(array.Length);
            List<PendingRequest> bottomQueue = new List<PendingRequest>(array.Length);

            // assign jobs to the ordered queues
            foreach (PendingRequest request in array)
            {
                if (request.ViewVerticalPosition < viewStartPos)
                {
                    topQueue.Add(request);
                    continue;
                }

                if (request.ViewVerticalPosition > viewEndPos)
                {
                    bottomQueue.Add(request);
                    continue;
                }

                requests.Enqueue(request);
            }

            // sort jobs containing positions outside of the view.
            topQueue.Sort(JobPositionComparer.Descending);
            bottomQueue.Sort(JobPositionComparer.Ascending);

            int i = 0;
            int j = 0;
            while (i < topQueue.Count && j < bottomQueue.Count)
            {
                requests.Enqueue(topQueue[i]);
                requests.Enqueue(bottomQueue[j]);

                i++;
                j++;
            }

            // Once one side runs out, the rest of the other side follows in its sorted order.
            while (i < topQueue.Count)
            {
                requests.Enqueue(topQueue[i]);
                i++;
            }

            while (j < bottomQueue.Count)
            {
                requests.Enqueue(bottomQueue[j]);
                j++;
            }
        }

        private class PendingRequest
        {
            public PendingRequest(IPhotoProvider photo, int viewVerticalPosition)
            {
                this.Photo = photo;
                this.ViewVerticalPosition = viewVerticalPosition;
            }

            public IPhotoProvider Photo { get; private set; }
            public int ViewVerticalPosition { get; private set; }
        }

        private class ResponseState
        {
            public ResponseState(WebRequest webRequest, IPhotoProvider photo)
            {
                WebRequest = webRequest;
                Photo = photo;
            }
            public WebRequest WebRequest { get; private set; }
            public IPhotoProvider Photo { get; private set; }
        }

        /// <summary>
        /// Carries an open stream from the worker to the UI thread, where it is always closed after
        /// use.
        /// </summary>
        private class PendingCompletion
        {
            public PendingCompletion(IPhotoProvider photo, Stream stream, bool saveToCache)
            {
                this.Photo = photo;
                this.Stream = stream;
                this.SaveToCache = saveToCache;
            }

            public IPhotoProvider Photo { get; private set; }
            public Stream Stream { get; private set; }
            public bool SaveToCache { get; private set; }
        }

        /// <summary>
        /// Orders by ViewVerticalPosition with nulls first; direction -1 flips every result, so
        /// Descending also puts nulls last.
        /// </summary>
        private class JobPositionComparer : IComparer<PendingRequest>
        {
            private int direction;

            private JobPositionComparer(int direction)
            {
                this.direction = direction;
            }

            public int Compare(PendingRequest x, PendingRequest y)
            {
                int offset;

                if (x == null && y == null)
                {
                    offset = 0;
                }
                else if (x == null)
                {
                    offset = -1;
                }
                else if (y == null)
                {
                    offset = 1;
                }
                else if (x.ViewVerticalPosition == y.ViewVerticalPosition)
                {
                    offset = 0;
                }
                else if (x.ViewVerticalPosition > y.ViewVerticalPosition)
                {
                    offset = 1;
                }
                else
                {
                    offset = -1;
                }

                return this.direction * offset;
            }

            public static readonly IComparer<PendingRequest> Ascending = new JobPositionComparer(+1);
            public static readonly IComparer<PendingRequest> Descending = new JobPositionComparer(-1);
        }

        /// <summary>
        /// The same per-pass cap applies to the request loop and to the response loop.
        /// </summary>
        private const int WorkItemQuantum = 5;
    }
}
