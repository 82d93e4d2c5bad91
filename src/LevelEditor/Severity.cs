/*
 * Two severity levels: Error, valued zero, and Warning, valued one.
 */
namespace Maui.LevelEditor
{
    public enum Severity
    {
        Error,
        Warning,
    }
}
