/*
 * An enum naming a background task's state: running, completed, failed or stopped.
 */
namespace Fenrefen.Agent.Core.Services;

public enum BackgroundTaskStatus { Running, Completed, Failed, Stopped }
