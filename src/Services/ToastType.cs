/*
 * Severity levels for toast notifications: info, success, warning, error.
 */
namespace MelreRix.Services
{
    public enum ToastType { Info, Success, Warning, Error }
}
