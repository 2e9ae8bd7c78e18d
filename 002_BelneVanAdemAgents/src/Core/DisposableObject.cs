/*
 * Gives derived classes the standard dispose pattern. Dispose and the finalizer both route into
 * one private Dispose(bool). That method runs the managed hook only on an explicit Dispose and the
 * native hook in either case, each at most once per object. Exceptions from either hook are
 * swallowed, so disposal always runs to the end and marks the object disposed.
 */
namespace BelneVan.Adem.Agents.Core;

/// <summary>
/// Base implementation of <see cref="IDisposable"/> interface.
/// </summary>
public abstract class DisposableObject : IDisposable
{
    #region Instance Members

    /// <summary>
    /// Set at the end of the first pass, so any later Dispose call or finalizer run returns
    /// immediately.
    /// </summary>
    bool isDisposed;
    bool nativeResourceDisposed;

    #endregion

    #region Constructor, destructor and finalizer

    /// <summary>
    /// Initializes a new instance of <see cref="DisposableObject"/> class.
    /// </summary>
    protected DisposableObject()
    {
    }
    
    /// <summary>
    /// Finalize this instance before garbage collection.
    /// </summary>
    ~DisposableObject()
    {
        Dispose(false);
    }

    #endregion

    #region Public Methods

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(true);
        // After an explicit Dispose the finalizer is suppressed, so the GC never calls
        // Dispose(false) for this object afterwards.
        GC.SuppressFinalize(this);
    }

    #endregion
    #region Helpers
    
    /// <summary>
    /// Clear up this instance.
    /// </summary>
    /// <param name="disposing">
    /// - True: Dispose was called.
    /// - False: Finalizer was called.</param>
    private void Dispose(bool disposing)
    {
        if (isDisposed)
            return;
        
        if (disposing)
        {
            // For managed resources
            try { DoDisposeManagedResource(); } catch (Exception) { }
        }

        if (!nativeResourceDisposed)
        {
            // The flag is set before the hook is called, so DoDisposeNativeResource is never
            // entered a second time, even when it throws.
            nativeResourceDisposed = true;

            // For unmanaged resources.
            try { DoDisposeNativeResource(); } catch (Exception) { }
        }

        isDisposed = true;
    }

    /// <summary>
    /// When overridden by a derived class, clears the resources that were created by it.<br />
    /// Called directly when the Dispose was called.
    /// </summary>
    protected virtual void DoDisposeManagedResource()
    {
        //default implementation
    }
    
    /// <summary>
    /// When overridden by a derived class, clears the unmanaged resources that were created by it.<br />
    /// Called directly when the finalizer was called.
    /// </summary>
    protected virtual void DoDisposeNativeResource()
    {
        //default implementation
    }
    
    #endregion
}
