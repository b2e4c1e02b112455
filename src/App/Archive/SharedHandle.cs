/*
 * Provides a reference-counted handle around a disposable resource. The public constructor starts
 * a shared counter at one. Each AcquireHandle adds a reference and returns a new handle on the
 * same resource and counter, and each handle's Dispose releases one reference. When the count
 * reaches zero, the resource is disposed under a lock on it, so every acquired handle must be
 * disposed before the resource is released.
 */
using System;
using System.Threading;

namespace App.Archive
{
    public class SharedHandle<TResource> : HandleBase<TResource>, IDisposable
        where TResource : class, IDisposable
    {
        private readonly TResource resource;
        private readonly ReferenceCounter counter;
        private int disposed;

        public SharedHandle(TResource resource)
        {
            this.counter = new ReferenceCounter(resource);
            this.resource = resource;
        }

        private SharedHandle(TResource resource, ReferenceCounter counter)
        {
            this.counter = counter;
            this.resource = resource;
        }

        public TResource GetResource()
        {
            return resource;
        }

        public HandleBase<TResource> AcquireHandle()
        {
            counter.AddReference();
            return new SharedHandle<TResource>(resource, counter);
        }

        /// <summary>
        /// Disposing the same handle more than once takes away only one reference.
        /// </summary>
        public void Dispose()
        {
            // The atomic swap ensures that only one of several repeated or concurrent Dispose
            // calls on this handle sees 0 and releases a reference.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                counter.ReleaseReference();
            }
        }

        private class ReferenceCounter
        {
            private int count;
            private readonly TResource resource;

            public ReferenceCounter(TResource resource)
            {
                this.count = 1;
                this.resource = resource;
            }

            internal void AddReference()
            {
                Interlocked.Increment(ref count);
            }

            internal void ReleaseReference()
            {
                // For example, an original handle plus two acquired handles brings the count to 3,
                // and the third Dispose among them brings it to 0 and disposes the resource.
                if (Interlocked.Decrement(ref count) == 0)
                {
                    DisposeResource();
                }
            }

            private void DisposeResource()
            {
                lock (resource)
                {
                    if (resource != null)
                    {
                        resource.Dispose();
                    }
                }
            }
        }
    }
}
