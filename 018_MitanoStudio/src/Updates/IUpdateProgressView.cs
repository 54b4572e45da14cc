/*
 * Delegate types for update progress callbacks. Callers may omit the parameters that have
 * defaults, in which case currentTask and finishMessage arrive as null.
 */
namespace Telmevio.SKZV110.Configuration.Updates
{
    public delegate void OnShowInfoMessage(string infoMessage);
    public delegate void InfoDelegate();
    public delegate void OnShowError(string errorMessage);

    public delegate void OnShowTaskProgress(double progress, string currentTask = null);

    public delegate void OnErrorInTask(string errorMessage);

    public delegate void OnWaitTaskStart(string taskName);

    public delegate void OnWainTaskFinish(string finishMessage = null);

    public delegate void OnStartTask(string taskName, int maxValue);

    public delegate void OnFinishTask(string taskName);
}
