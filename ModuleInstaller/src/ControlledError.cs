/*
 * Exception whose message text the installer window shows to the user unchanged.
 */
using System;

namespace ModuleInstaller
{
    class ControlledError : Exception
    {
        String message;

        public string Message { get => message; }

        public ControlledError(String message)
        {
            this.message = message;
        }
    }
}
