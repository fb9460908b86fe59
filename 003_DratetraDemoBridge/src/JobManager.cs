/*
 * Runs builds one at a time on one background STA worker thread and keeps their status for
 * polling. Submit records a job in _jobs and queues it. The worker dequeues it, runs the Builder
 * outside the lock and writes progress, result or error back onto the Job. Get returns a copied
 * snapshot, and all access to jobs and the queue goes through _sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dratetra.DemoBridge {
    internal sealed class JobManager {
        /// <summary>
        /// Seconds a finished job stays retrievable, counted from CreatedAt rather than from when
        /// it finished.
        /// </summary>
        public const double JobTtl = 3600;

        private readonly Builder _builder;
        private readonly object _sync = new object();
        private readonly Dictionary<string, Job> _jobs = new Dictionary<string, Job>(StringComparer.Ordinal);
        private readonly Queue<Job> _queue = new Queue<Job>();

        public JobManager(Builder builder) {
            _builder = builder;
            var thread = new Thread(WorkerLoop) { IsBackground = true, Name = "dratetra-bridge-worker" };
            // The apartment state must be set before Start, as it cannot be changed once the
            // thread runs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public int QueueLen { get { lock (_sync) { return _queue.Count; } } }

        public string Submit(Spec spec) {
            // The id is the first 12 of the 32 hex digits of a new GUID.
            var job = new Job {
                Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                Spec = spec,
                CreatedAt = Now(),
            };
            lock (_sync) {
                // Expiry only runs here, so when no new jobs are submitted, old ones are never
                // removed.
                Cleanup();
                _jobs[job.Id] = job;
                _queue.Enqueue(job);
                // Wakes the worker if it is blocked on an empty queue.
                Monitor.PulseAll(_sync);
            }
            Log.Write("job " + job.Id + " queued: " + spec.Pick + " / " + spec.Title);
            return job.Id;
        }

        public Dictionary<string, object> Get(string id) {
            lock (_sync) {
                Job job;
                return _jobs.TryGetValue(id, out job) ? Snapshot(job) : null;
            }
        }

        private void WorkerLoop() {
            while (true) {
                Job job;
                // The while loop guards against waking with an empty queue, and Wait releases
                // _sync while blocked.
                lock (_sync) {
                    while (_queue.Count == 0) Monitor.Wait(_sync);
                    job = _queue.Dequeue();
                    job.Status = "running";
                    job.StartedAt = Now();
                }
                try {
                    // The build runs without holding _sync, so Submit and Get are not blocked
                    // meanwhile; the progress callback runs on this thread and takes the lock
                    // itself.
                    var result = _builder(job.Spec, delegate(string label, int percent, string note) {
                        AddProgress(job, label, percent, note);
                    });
                    lock (_sync) {
                        job.Status = "done";
                        job.Percent = 100;
                        job.File = result.File;
                        job.Pdf = result.Pdf;
                        job.Slides = result.Slides;
                        job.Kind = result.Kind;
                        job.Rows = result.Rows;
                        job.Pages = result.Pages;
                        job.Docx = result.Docx;
                        job.FinishedAt = Now();
                        // Dropping the Spec lets it be collected while the finished job stays in
                        // _jobs.
                        job.Spec = null;
                    }
                    Log.Write("job " + job.Id + " done: " + result.File);
                } catch (Exception exc) {
                    string message = (exc.Message ?? "").Trim();
                    // A blank message, e.g. "  ", is replaced by the exception type name, so Error
                    // is never empty.
                    if (message.Length == 0) message = exc.GetType().FullName ?? "Exception";
                    lock (_sync) {
                        job.Status = "error";
                        job.Error = message;
                        job.FinishedAt = Now();
                        job.Spec = null;
                    }
                    Log.Write("job " + job.Id + " error: " + exc);
                }
            }
        }

        private void AddProgress(Job job, string label, int percent, string note) {
            lock (_sync) {
                job.Steps.Add(new Dictionary<string, object> { { "label", label }, { "percent", percent }, { "note", note } });
                // Percent never goes backwards: reports of 40 then 30 leave it at 40, though both
                // steps are recorded.
                job.Percent = Math.Max(job.Percent, percent);
            }
        }

        private void Cleanup() {
            double now = Now();
            var gone = new List<string>();
            foreach (var kv in _jobs) {
                var j = kv.Value;
                // Queued and running jobs are kept whatever their age.
                if ((j.Status == "done" || j.Status == "error") && j.CreatedAt + JobTtl < now) gone.Add(kv.Key);
            }
            // Keys are removed after the scan because changing a Dictionary during foreach throws.
            foreach (var id in gone) _jobs.Remove(id);
        }

        private static Dictionary<string, object> Snapshot(Job job) {
            // Step dictionaries are copied so the snapshot can be used outside the lock while the
            // worker keeps appending.
            return new Dictionary<string, object> {
                { "id", job.Id },
                { "status", job.Status },
                { "percent", job.Percent },
                { "steps", job.Steps.Select(delegate(Dictionary<string, object> step) { return new Dictionary<string, object>(step); }).ToList() },
                { "file", job.File },
                { "pdf", job.Pdf },
                { "slides", job.Slides },
                { "kind", job.Kind },
                { "rows", job.Rows },
                { "pages", job.Pages },
                { "docx", job.Docx },
                { "error", job.Error },
                { "created_at", job.CreatedAt },
                { "finished_at", job.FinishedAt },
            };
        }

        private static double Now() {
            // Unix time in seconds, with a fractional part.
            return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
