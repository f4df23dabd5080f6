/*
 * Wraps a value so that disposing the wrapper releases it, either through Dispose or through the
 * finalizer. An explicit Dispose first calls the tenant's own Dispose when it implements
 * IDisposable. If the tenant is a COM object, Marshal.ReleaseComObject is then called and Tenant
 * is cleared. The finalizer skips the tenant's Dispose. A flag makes the release happen at most
 * once.
 */
using System;
using System.Runtime.InteropServices;

namespace GalsaLia.EmailManager.Features.Com
{
    /// <summary>
    /// COM object wrapper to handle automatic COM memory cleanup through use using / standard C# disposal pattern
    /// </summary>
    public class LandLord<TWrapped> : IDisposable
    {
        #region Constructors

        public LandLord(TWrapped tenant)
        {
            _disposed = false;
            Tenant = tenant;
        }

        #endregion

        #region Public Properties

        public TWrapped Tenant { get; private set; }

        #endregion

        #region Public Methods

        #region IDisposable Implementation

        public void Dispose()
        {
            Evict(true);
            // The finalizer is suppressed because Evict has already run. If it did run, it would
            // pass false and skip the tenant's Dispose.
            GC.SuppressFinalize(this);
        }

        #endregion

        #endregion

        #region Protected Methods

        protected virtual void Evict(bool byManagement)
        {
            try
            {
                if (_disposed)
                {
                    return;
                }

                if (byManagement)
                {
                    // The as cast yields null for tenants that are not disposable, and using a
                    // null reference is allowed, so such tenants pass through untouched.
                    using ((Tenant as IDisposable)) { }
                }

                if (Tenant != null && Marshal.IsComObject(Tenant))
                {
                    // Tenant is reset to default after the release, so the wrapper no longer hands
                    // out the released object.
                    Marshal.ReleaseComObject(Tenant);
                    Tenant = default(TWrapped);
                }
            }
            finally
            {
                // Set in finally so that even a release that throws marks the wrapper as disposed.
                // Later Dispose or finalizer calls then return early.
                _disposed = true;
            }
        }

        #endregion

        #region Destructor

        ~LandLord()
        {
            Evict(false);
        }

        #endregion

        #region Constants and Fields

        private bool _disposed;

        #endregion
    }
}
