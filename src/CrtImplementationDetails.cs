/*
 * Supplies the module's load-failure exception types and one shared uninitializer that hooks a
 * handler to both app-domain unload and process exit.
 */
using System;

namespace CrtImplementationDetails
{
    internal enum Progress
    {
        NotStarted
    }

    internal class ModuleLoadException : Exception
    {
        internal ModuleLoadException(string message)
            : base(message)
        {
        }

        internal ModuleLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            // Kept apart from the inner exception so both failures stay reachable; the get-only
            // property is set once, here.
            NestedException = nestedException;
        }

        internal Exception NestedException { get; }
    }

    internal class ModuleUninitializer
    {
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        internal void AddHandler(EventHandler handler)
        {
            // Subscribing to both events means the handler may run twice if both are raised, and
            // each AddHandler call adds another subscription.
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }
    }

    internal class ThisModule
    {
    }

    internal struct LanguageSupport
    {
        internal ErrorMessageHandle ErrorMessage;
    }
}
