/*
 * Declares the shutdown hook a licensed console app exposes, and a delegate for raising coded
 * errors.
 */
namespace TELTATRO.ConsoleLicensingKit
{
    using System;

    public interface ILicenseApplication
    {
        void ShutdownLicenseController();
    }

    public delegate void RaiseCodedExceptionHandler(String format, Int32 errorCode, params object[] args);
}
