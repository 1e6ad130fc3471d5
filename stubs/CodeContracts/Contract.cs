// Stand-in for the Code Contracts rewriter: without it, Contract.Requires<TException> fails fast.
// Here a false condition throws TException, as the rewritten code does.
using System;

namespace System.Diagnostics.Contracts
{
    internal static class Contract
    {
        public static void Requires<TException>(bool condition) where TException : Exception
        {
            if (!condition)
                throw (TException)Activator.CreateInstance(typeof(TException));
        }

        public static void Requires<TException>(bool condition, string userMessage) where TException : Exception
        {
            if (!condition)
                throw (TException)Activator.CreateInstance(typeof(TException), userMessage);
        }
    }
}
