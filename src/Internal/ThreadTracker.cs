/*
 * Counts running threads so that shutdown can wait for them to finish. ThreadStarted increments
 * the count and returns a handle, and disposing the handle decrements it. ShutDown stops new
 * starts and waits until the count reaches zero or the timeout expires. _doneEvent serves as both
 * the lock and the completion signal. For example, with two handles outstanding, ShutDown(500)
 * returns once both are disposed or after 500 ms.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace NationalInstruments.Skyline.ServiceManager.Internal
{
   internal sealed class ThreadTracker : IDisposable
   {
      public ThreadTracker()
      {
         _doneEvent = new ManualResetEventSlim();
      }

      public IDisposable ThreadStarted()
      {
         if (_disposed)
         {
            throw new ObjectDisposedException(GetType().FullName);
         }

         lock (_doneEvent)
         {
            if (_shuttingDown)
            {
               // Once shutdown has begun, callers receive null instead of a handle and must check
               // for it.
               return null;
            }

            _numActive++;
         }

         return new ThreadRunningHandle(this);
      }

      public void ShutDown(int millisecondsTimeout)
      {
         if (_disposed)
         {
            throw new ObjectDisposedException(GetType().FullName);
         }

         lock (_doneEvent)
         {
            _shuttingDown = true;
            // With no active threads, the method returns at once without waiting on the event.
            if (_numActive == 0)
            {
               return;
            }
         }

         // Timeout.Infinite means wait without limit; any other value is a bound in milliseconds,
         // and the wait returns silently when it expires.
         if (millisecondsTimeout == Timeout.Infinite)
         {
            _doneEvent.Wait();
         }
         else
         {
            _doneEvent.Wait(millisecondsTimeout);
         }
      }

      public void Dispose()
      {
         if (!_disposed)
         {
            _doneEvent.Dispose();
            _disposed = true;
         }
      }

      private void ThreadFinished()
      {
         if (_disposed)
         {
            // After Dispose the event no longer exists, so late handle disposals are ignored.
            return;
         }

         lock (_doneEvent)
         {
            _numActive--;
            // The event is set only while shutting down, because before that nothing waits on it.
            if (_shuttingDown && _numActive == 0)
            {
               _doneEvent.Set();
            }
         }
      }

      private bool _disposed;

      private int _numActive;

      private bool _shuttingDown;

      private readonly ManualResetEventSlim _doneEvent;

      private class ThreadRunningHandle : IDisposable
      {
         public ThreadRunningHandle(ThreadTracker owner)
         {
            _owner = owner;
         }

         public void Dispose()
         {
            _owner.ThreadFinished();
         }

         private readonly ThreadTracker _owner;
      }
   }
}
