/*
 * Handles -activate and -deactivate command lines; for any other command line it returns false
 * with code -1. Otherwise it attaches to the parent console, creates T and runs it with the raw
 * args. In every case it then shuts down T's license controller, sends Enter and frees the
 * console.
 */
namespace TELTATRO.ConsoleLicensingKit
{
    using System;
    using TELTATRO.CoreKit;
    using TELTATRO.ConsoleKit;
    using TELTATRO.AppKit;

    public static class ConsoleLicenseHelper
    {
        public static Boolean TryCommandLineActivation<T>(string[] args, out Int32 returnCode) where T : ConsoleApplication, ILicenseApplication, new()
        {
            // && binds tighter than ||, so this is true when there are no args or neither flag is
            // present; the flags must match exactly and case-sensitively.
            if (args.Length < 1 || Array.IndexOf(args, "-activate") < 0 && Array.IndexOf(args, "-deactivate") < 0)
            {
                returnCode = -1;
                return false;
            }

            Win32.AttachConsole(-1);

            T app = new T();
            try
            {
                app.Title = app.ProductConfiguration.ProductTitle;
                returnCode = app.Run(args);
                return true;
            }
            finally
            {
                // cleanly shut down
                app.ShutdownLicenseController();

                // send an enter so the calling interpreter gets the prompt back
                System.Windows.Forms.SendKeys.SendWait("{ENTER}");

                Win32.FreeConsole();
            }
        }
    }
}
