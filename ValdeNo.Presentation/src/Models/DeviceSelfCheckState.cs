/*
 * The states of a device self-check: idle, running, completed, cancelled.
 */
namespace ValdeNo.Presentation.Models;

public enum DeviceSelfCheckState
{
    Idle,
    Running,
    Completed,
    Cancelled
}
