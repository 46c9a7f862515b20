/*
 * Gives subclasses a one-time release: Dispose locks the instance, runs FreeRessources once,
 * passes any exception to D.Dump and cancels finalization; the finalizer calls the same Dispose.
 */
using System;
using System.Runtime.CompilerServices;

namespace LansaLin
{
    internal abstract class DisposableClass : IDisposable
    {
        bool myIsDisposed;
        protected abstract void FreeRessources();
        ~DisposableClass()
        {
            Dispose();
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Dispose()
        {
            if (myIsDisposed)
                return;
            // Set before FreeRessources so a call that throws or re-enters still never runs it
            // twice.
            myIsDisposed = true;
            try
            {
                FreeRessources();
            }
            catch (Exception ex)
            {
                D.Dump(D.LEVEL.CRITICAL, ex, null, 0);
            }
            GC.SuppressFinalize(this);
        }
        public bool IsDisposed => myIsDisposed;
    }
}
