/*
 * Extension method that reports whether an exception is one of six fixed runtime failure types,
 * matched with is so subclasses count too.
 */
using System;

namespace LORDETEC.Civil3D.Common.Helpers
{
    public static class ExceptionHelper
    {
        public static bool IsCriticalException(this Exception ex)
        {
            // A null exception counts as not critical instead of throwing.
            if (ex == null)
                return false;
                
            return ex is OutOfMemoryException || 
                   ex is StackOverflowException || 
                   ex is System.Threading.ThreadAbortException ||
                   ex is System.Threading.ThreadInterruptedException ||
                   ex is AccessViolationException ||
                   ex is ExecutionEngineException;
        }
    }
}
