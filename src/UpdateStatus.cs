/*
 * Names two integer codes: 0 to continue execution, 1 to apply an update.
 */
namespace ClueSync
{
    public enum UpdateStatus : int
    {
        ContinueExecution = 0,
        ApplyUpdate = 1
    }
}
