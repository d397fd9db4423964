/*
 * Defines the exceptions reported when a C++ module fails to load, and a registry of cleanup
 * handlers that run when the application domain unloads or the process exits.
 * ModuleLoadExceptionHandlerException adds a second exception raised while the first was being
 * handled. It carries that exception through serialization under the key NestedException and
 * prints both exceptions in ToString. ModuleUninitializer is a single instance built by its static
 * constructor, which subscribes it to both shutdown events. AddHandler pushes handlers and
 * SingletonDomainUnload runs them, and both work under one static lock.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace b
{
    [Serializable]
    internal class ModuleLoadException : Exception
    {
        /// <summary>
        /// Rebuilds the exception during deserialization.
        /// </summary>
        protected ModuleLoadException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public ModuleLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public ModuleLoadException(string message)
            : base(message)
        {
        }

        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
    }

    /// <summary>
    /// Carries the exception that stopped the load as InnerException, plus a later one raised while
    /// handling it as NestedException.
    /// </summary>
    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key must match the one GetObjectData writes; GetValue throws when the key is
            // absent.
            this.NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        public Exception NestedException
        {
            get
            {
                return this.nestedException;
            }
            set
            {
                this.nestedException = value;
            }
        }

        /// <summary>
        /// With no inner or nested exception, both sections are still printed, each with its start
        /// and end markers around an empty line.
        /// </summary>
        public override string ToString()
        {
            string innerText = (this.InnerException != null) ? this.InnerException.ToString() : string.Empty;
            string nestedText = (this.NestedException != null) ? this.NestedException.ToString() : string.Empty;
            // Layout: type, message, primary exception, nested exception.
            return string.Format(ModuleLoadExceptionHandlerException.formatString, new object[]
            {
                base.GetType(),
                this.Message ?? string.Empty,
                innerText ?? string.Empty,
                nestedText ?? string.Empty
            });
        }

        /// <summary>
        /// Adds the nested exception after the base fields so the serialization constructor can
        /// read it back.
        /// </summary>
        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("NestedException", this.NestedException, typeof(Exception));
        }

        /// <summary>
        /// The placeholders {0} to {3} are filled in the order of the array built in ToString.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private Exception nestedException;
    }

    /// <summary>
    /// Handlers sit on a Stack, whose enumerator yields the newest first, so they run in reverse
    /// order of registration: handlers added A then B run B, then A.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// This is the single instance, set by the static constructor before any access.
        /// </summary>
        internal static ModuleUninitializer _ModuleUninitializer;
        /// <summary>
        /// Shared by AddHandler and SingletonDomainUnload so no handler is pushed while the stack
        /// is being enumerated, which would make the enumerator throw.
        /// </summary>
        private static object @lock = new object();

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            // Marks the try as a constrained execution region so the finally that releases the
            // lock is prepared in advance.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // lockTaken becomes true only once the lock is held, and the finally checks it
                // before exiting.
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
                // Prepares the handler ahead of time so it can run during shutdown without further
                // preparation.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
        }

        /// <summary>
        /// Private, so only the static constructor creates the instance and the events are
        /// subscribed once.
        /// </summary>
        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler unloadHandler = new EventHandler(this.SingletonDomainUnload);
            // The same stack of handlers runs for whichever of the two events fires.
            AppDomain.CurrentDomain.DomainUnload += unloadHandler;
            AppDomain.CurrentDomain.ProcessExit += unloadHandler;
        }

        /// <summary>
        /// An exception thrown by a handler ends the loop and skips the remaining handlers, while
        /// the finally blocks still dispose the enumerator and release the lock.
        /// </summary>
        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {

            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
                IEnumerator enumerator = this.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current)(source, arguments);
                    }
                }
                finally
                {
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }
    }
}
