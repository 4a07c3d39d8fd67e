using BusinessObjects;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Warp10.Framework.BaseObjects;

namespace ExportFileGeneratorSvc
{
    /// <summary>
    /// Only the worker loop touches this list, so it needs no locking.
    /// </summary>
    public class ThreadManager
    {
        private List<Thread> m_threads = new List<Thread>();

        public List<Thread> ActiveThreads
        {
            get { return m_threads; }
            set { m_threads = value; }
        }
    }

    public class Worker : Microsoft.Extensions.Hosting.BackgroundService
    {
        /// <summary>
        /// Runs at most five export threads at once, polling every 2 to 3 seconds when a slot is
        /// free.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            ThreadManager threadManager = new ThreadManager();
            while ( !stoppingToken.IsCancellationRequested)
            {
                // Remove completed threads from management
                for ( int i = threadManager.ActiveThreads.Count - 1; i >= 0; i-- )
                {
                    Thread thread = threadManager.ActiveThreads[i];
                    if ( !thread.IsAlive )
                    {
                        threadManager.ActiveThreads.RemoveAt(i);
                    }
                }

                // Check thread count before processing
                if ( threadManager.ActiveThreads.Count >= 5 )
                {
                    try
                    {
                        // Cancelling ends the wait at once; the loop then ends, joins the threads and clears the locks.
                        await Task.Delay(500, stoppingToken);    // based on testing 100ms was to fast, 500ms seems better
                    }
                    catch { /* ignore */ }
                    continue;
                }

                // Process new export
                BusinessObjects.RptExport newRecord = ExportHelper.FindReport();
                // A record that is still new means no queued export was found.
                if ( !newRecord.IsNew() )
                {
                    // Each export gets the stopping token so it can end early on shutdown; an
                    // exception thrown on this thread is not caught here.
                    Thread tempThread = new Thread( () => ExportHelper.ExportData( newRecord, stoppingToken ) );
                    tempThread.Start();
                    threadManager.ActiveThreads.Add(tempThread);
                }

                // Check for cancellation before delay
                if ( !stoppingToken.IsCancellationRequested )
                {
                    try
                    {
                        // A random 2 to 3 second delay keeps several instances from polling the
                        // database in step; cancelling ends the wait at once.
                        await Task.Delay( GlobalInfo.Random.Next( 2000, 3000 ), stoppingToken);
                    }
                    catch { /* ignore */ }
                }
            }

            // Wait for all threads to complete before exiting
            foreach ( Thread? thread in threadManager.ActiveThreads )
            {
                if ( thread.IsAlive )
                {
                    thread.Join();
                }
            }

            // Clear the thread list
            threadManager.ActiveThreads.Clear();

            ExportHelper.ClearAllLocks();
        }
    }
}
